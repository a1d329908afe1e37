using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using UsbLibrary;

namespace UsbApp
{
	/// <summary>
	/// The main window: it opens the board, shows what the board holds and calls Flash for each
	/// button. Replies from the board come in through OnReport.
	/// </summary>
	internal class MainForm : Form
	{
		internal TextBox modelName, firmwareVersion, serialNumber, courseVersion;
		internal Button setSerialButton, setCourseButton, resetButton;
		internal Label status = new Label { Dock = DockStyle.Bottom, BorderStyle = BorderStyle.Fixed3D };

		// Open the board, lay out the window and read the board
		public MainForm()
		{
			HIDDevice.Open(OnReport);
			Text = HIDDevice.Name;
			SetClientSizeCore(460, 190);
			modelName = AddField("Model name", 0, true);
			firmwareVersion = AddField("Firmware version", 1, true);
			serialNumber = AddField("Serial number", 2, false);
			courseVersion = AddField("Course version", 3, false);
			setSerialButton = AddButton("Set", 370, 72, (s, e) => Run(() => Flash.SetSerialNumber(serialNumber.Text)));
			setCourseButton = AddButton("Set", 370, 102, (s, e) => Run(() => Flash.SetCourseVersion(courseVersion.Text)));
			AddButton("Read", 10, 140, (s, e) => Run(() => { }));
			resetButton = AddButton("Reset", 100, 140, (s, e) => { Flash.ResetDevice(); status.Text = "Board reset"; });
			AddButton("Upgrade firmware...", 190, 140, (s, e) => Pick(Upgrade));
			AddButton("Write course...", 320, 140, (s, e) => Pick(WriteCourse));
			Controls.Add(status);
			ReadBoard();
		}

		// Add a labelled text field in a row
		TextBox AddField(string text, int row, bool readOnly)
		{
			Controls.Add(new Label { Text = text, Left = 10, Top = 15 + row * 30, Width = 110 });
			var field = new TextBox { Left = 120, Top = 12 + row * 30, Width = 240, ReadOnly = readOnly };
			Controls.Add(field);
			return field;
		}

		// Add a button
		Button AddButton(string text, int left, int top, EventHandler click)
		{
			var button = new Button { Text = text, Left = left, Top = top, Width = text.Length > 5 ? 125 : 80 };
			button.Click += click;
			Controls.Add(button);
			return button;
		}

		// Receive an input report from the board; this runs on whatever thread the report arrives on
		static void OnReport(byte[] report)
		{
			Array.Copy(report, Flash.receiverBuf, Flash.receiverBuf.Length);
			Flash.response = RawDeserialize(Flash.receiverBuf);
			Flash.waitHandle.Set();
		}

		// Convert an array of bytes to a Command
		static Flash.Command RawDeserialize(byte[] rawdatas)
		{
			IntPtr buffer = Marshal.AllocHGlobal(rawdatas.Length);
			Marshal.Copy(rawdatas, 0, buffer, rawdatas.Length);
			var command = (Flash.Command)Marshal.PtrToStructure(buffer, typeof(Flash.Command));
			Marshal.FreeHGlobal(buffer);
			return command;
		}

		// Read the board into the fields
		void ReadBoard()
		{
			modelName.Text = Flash.GetModelName();
			firmwareVersion.Text = Flash.GetFirmwareVersion();
			serialNumber.Text = Flash.GetSerialNumber();
			courseVersion.Text = Flash.GetCourseVersion().ToString();
		}

		// Run a button's job and read the board again; what Flash lets through goes to the status line
		void Run(Action job)
		{
			try
			{
				job();
				ReadBoard();
				status.Text = "Done";
			}
			catch (Exception ex)
			{
				status.Text = ex.Message;
			}
		}

		// Pick a file and hand its path to a job
		void Pick(Action<string> job)
		{
			using (var dialog = new OpenFileDialog())
			{
				if (dialog.ShowDialog(this) == DialogResult.OK)
					job(dialog.FileName);
			}
		}

		// Write data to the board 4 KB at a time, the last sector padded with 0xff
		static void WriteImage(byte[] data, uint address)
		{
			for (int offset = 0; offset < data.Length; offset += 0x1000)
			{
				byte[] sector = new byte[0x1000];
				for (int i = 0; i < sector.Length; i++)
					sector[i] = offset + i < data.Length ? data[offset + i] : (byte)0xff;
				Flash.WriteSector(address + (uint)offset, sector);
			}
		}

		// Upgrade the board's firmware with an image file, then reset the board
		internal void Upgrade(string path)
		{
			byte[] image = File.ReadAllBytes(path);
			uint checksum = 0;
			foreach (byte b in image)
				checksum += b;

			Flash.EraseIdentity();
			WriteImage(image, HIDDevice.Name == "STM32Bootloader" ? (uint)Flash.MCU.FIRMWARE_ADDRESS : (uint)Flash.SPI.FIRMWARE_ADDRESS);
			Flash.WriteIdentity(checksum, (uint)image.Length);
			Flash.ResetDevice();
			status.Text = String.Format("Firmware written: {0} bytes, checksum 0x{1:x8}", image.Length, checksum);
		}

		// Write a course file to the board, then read the board again
		internal void WriteCourse(string path)
		{
			if (new FileInfo(path).Length > Flash.MAX_COURSE_SIZE)
			{
				status.Text = "The course file is larger than " + Flash.MAX_COURSE_SIZE + " bytes";
				return;
			}
			byte[] course = File.ReadAllBytes(path);
			WriteImage(course, (uint)Flash.SPI.COURSE_START);
			ReadBoard();
			status.Text = "Course written: " + course.Length + " bytes";
		}
	}
}
