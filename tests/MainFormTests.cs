/*
 * Runs MainForm against the Board kept in HIDDevice.m_oFile and checks what lands in the board's
 * memory and in the window's fields and status line. Each test sets up board memory, opens the
 * form through Open, clicks a button or calls Upgrade or WriteCourse, then reads the memory back
 * with Board.Read. Board.Write delivers its reply to the form's OnReport before returning. Because
 * Flash and HIDDevice are static, the tests must run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UsbLibrary;
using Xunit;

// The tests share Flash's static state and the one board
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UsbApp.Tests
{
	/// <summary>
	/// xUnit builds a new instance for every test, so each test gets a fresh board whose sectors
	/// read 0xff until set.
	/// </summary>
	public class MainFormTests : IDisposable
	{
		const uint IDENTITY_SECTOR = 0x000bc000;
		/// <summary>
		/// The board must be in place before Open, because the MainForm constructor hands OnReport
		/// to whatever board HIDDevice.m_oFile holds.
		/// </summary>
		Board board = HIDDevice.m_oFile = new Board();
		/// <summary>
		/// Saved so that Dispose can undo the DFU test's change to HIDDevice.Name.
		/// </summary>
		string boardName = HIDDevice.Name;
		string file = Path.GetTempFileName();
		MainForm form;

		// Open the main window as the program does
		MainForm Open()
		{
			// The constructor already reads the board, so memory has to be set before this call.
			form = new MainForm();
			form.Show();
			return form;
		}

		// Close the window and put the board's name back
		public void Dispose()
		{
			form.Dispose();
			File.Delete(file);
			HIDDevice.Name = boardName;
		}

		// Make bytes that differ from their neighbours
		static byte[] Pattern(int length)
		{
			// The product wraps modulo 256; for example, index 37 gives 259, which is stored as 3.
			return Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
		}

		// Make bytes as erased memory holds them
		static byte[] Erased(int length)
		{
			return Enumerable.Repeat((byte)0xff, length).ToArray();
		}

		[Fact]
		public void OpeningShowsWhatTheBoardHolds()
		{
			board.Set((uint)Flash.SPI.SN_ADDRESS, Encoding.ASCII.GetBytes("SN-0001".PadRight(20, '\0')));
			board.Set((uint)Flash.SPI.COURSE_START, BitConverter.GetBytes(12));
			Open();
			Assert.Equal(new[] { board.ModelName, board.FirmwareVersion, "SN-0001", "12" },
				new[] { form.modelName.Text, form.firmwareVersion.Text, form.serialNumber.Text, form.courseVersion.Text });
		}

		[Fact]
		public void SetSerialNumberKeepsTheRestOfTheSettings()
		{
			board.Set((uint)Flash.SPI.SETTINGS_ADDRESS, Pattern(4096));
			Open().serialNumber.Text = "SN-0002";
			form.setSerialButton.PerformClick();
			byte[] expected = Pattern(4096);
			// The serial number takes 20 bytes at offset 0x18; every other byte of the pattern
			// must survive.
			Encoding.ASCII.GetBytes("SN-0002".PadRight(20, '\0')).CopyTo(expected, 0x18);
			Assert.Equal(expected, board.Read((uint)Flash.SPI.SETTINGS_ADDRESS, 4096));
			Assert.Equal("SN-0002", form.serialNumber.Text);
			// With the replies lost, nothing is written and the window says so
			board.Receiver = report => { };
			form.setSerialButton.PerformClick();
			Assert.Equal(expected, board.Read((uint)Flash.SPI.SETTINGS_ADDRESS, 4096));
			Assert.NotEqual("Done", form.status.Text);
		}

		[Fact]
		public void SetCourseVersionKeepsTheRestOfTheSector()
		{
			board.Set((uint)Flash.SPI.COURSE_START, Pattern(4096));
			Open().courseVersion.Text = "-5";
			form.setCourseButton.PerformClick();
			byte[] expected = Pattern(4096);
			BitConverter.GetBytes(-5).CopyTo(expected, 0);
			Assert.Equal(expected, board.Read((uint)Flash.SPI.COURSE_START, 4096));
			Assert.Equal("-5", form.courseVersion.Text);
			// With the replies lost, nothing is written and the window says so
			board.Receiver = report => { };
			form.setCourseButton.PerformClick();
			Assert.Equal(expected, board.Read((uint)Flash.SPI.COURSE_START, 4096));
			Assert.NotEqual("Done", form.status.Text);
		}

		[Fact]
		public void MistakesShowAMessageAndLeaveTheBoard()
		{
			// One character longer than the 20-byte field.
			Open().serialNumber.Text = new string('A', 21);
			form.setSerialButton.PerformClick();
			Assert.NotEqual("", form.status.Text);
			form.status.Text = "";
			form.courseVersion.Text = "abc";
			form.setCourseButton.PerformClick();
			Assert.NotEqual("", form.status.Text);
			Assert.Equal(Erased(4096), board.Read((uint)Flash.SPI.SETTINGS_ADDRESS, 4096));
			Assert.Equal(Erased(4096), board.Read((uint)Flash.SPI.COURSE_START, 4096));
		}

		[Fact]
		public void ResetReachesTheBoard()
		{
			Open().resetButton.PerformClick();
			Assert.Equal(1, board.Resets);
		}

		[Fact]
		public void UpgradeWritesTheImageAndItsIdentityThenResets()
		{
			// 4100 bytes fill one sector and 4 bytes of the next, and WriteImage pads that sector
			// with 4092 bytes of 0xff.
			byte[] image = Pattern(4100);
			File.WriteAllBytes(file, image);
			// A pattern here shows that the sector gets erased: afterwards only its last 16 bytes
			// differ from 0xff.
			board.Set(IDENTITY_SECTOR, Pattern(4096));
			Open().Upgrade(file);
			uint checksum = image.Aggregate(0u, (sum, b) => sum + b);
			Assert.Equal(image.Concat(Erased(4092)), board.Read((uint)Flash.SPI.FIRMWARE_ADDRESS, 8192));
			// 0xff0 erased bytes plus four 4-byte words make up the 4096-byte sector.
			Assert.Equal(Erased(0xff0).Concat(new[] { 0xaa55aa55, checksum, 4100u, 0xffffffff }.SelectMany(BitConverter.GetBytes)),
				board.Read(IDENTITY_SECTOR, 4096));
			Assert.Equal(1, board.Resets);
		}

		[Fact]
		public void UpgradeInDfuModeWritesTheMcuAndLeavesTheIdentity()
		{
			// Makes Upgrade write to the MCU address; the identity sector is expected to stay
			// untouched.
			HIDDevice.Name = "STM32Bootloader";
			File.WriteAllBytes(file, Pattern(100));
			board.Set(IDENTITY_SECTOR, Pattern(4096));
			Open().Upgrade(file);
			Assert.Equal(Pattern(100), board.Read((uint)Flash.MCU.FIRMWARE_ADDRESS, 100));
			Assert.Equal(Pattern(4096), board.Read(IDENTITY_SECTOR, 4096));
		}

		[Fact]
		public void WriteCourseWritesTheFileAndShowsItsVersion()
		{
			byte[] course = Pattern(5000);
			// The first four bytes of the course become the version that ReadBoard shows.
			BitConverter.GetBytes(31).CopyTo(course, 0);
			File.WriteAllBytes(file, course);
			Open().WriteCourse(file);
			Assert.Equal(course, board.Read((uint)Flash.SPI.COURSE_START, 5000));
			Assert.Equal("31", form.courseVersion.Text);
		}

		[Fact]
		public void CourseLargerThanTheAreaIsRefused()
		{
			// Sets the length one byte over the limit without writing any data; WriteCourse checks
			// the size before reading the file.
			using (var stream = File.OpenWrite(file))
				stream.SetLength(Flash.MAX_COURSE_SIZE + 1);
			Open().WriteCourse(file);
			Assert.NotEqual("", form.status.Text);
			Assert.Equal(Erased(4096), board.Read((uint)Flash.SPI.COURSE_START, 4096));
		}
	}
}
