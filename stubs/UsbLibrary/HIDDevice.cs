// Stand-in for the USB HID library UsbLibrary and for the robot's controller board at the other end
// of the cable: no HID device exists on these machines. It holds only the members that UsbApp calls.
using System;
using System.Collections.Generic;
using System.Text;

namespace UsbLibrary
{
	public class HIDDevice
	{
		public static int m_nOutputReportLength = 65;
		public static Board m_oFile = new Board();
		// STM32Bootloader is the board in DFU mode
		public static string Name = Environment.GetEnvironmentVariable("BOARD_NAME") ?? "Robot Controller";

		// Open the board and hand it the receiver of its input reports
		public static void Open(Action<byte[]> receiver)
		{
			m_oFile.Receiver = receiver;
		}
	}

	/// <summary>
	/// The board: answers each output report as its firmware does. Its memory starts erased and is
	/// kept per 4 KB sector.
	/// </summary>
	public class Board
	{
		public string ModelName = "RC-1";
		public string FirmwareVersion = "1.0.0";
		public int Resets;
		public Action<byte[]> Receiver;
		Dictionary<uint, byte[]> sectors = new Dictionary<uint, byte[]>();

		// Get the sector that holds an address, erased when first touched
		byte[] Sector(uint address)
		{
			byte[] sector;
			if (!sectors.TryGetValue(address & 0xfffff000, out sector))
			{
				sector = new byte[0x1000];
				for (int i = 0; i < sector.Length; i++)
					sector[i] = 0xff;
				sectors[address & 0xfffff000] = sector;
			}
			return sector;
		}

		// Read memory from an address
		public byte[] Read(uint address, int length)
		{
			byte[] data = new byte[length];
			for (uint i = 0; i < length; i++)
				data[i] = Sector(address + i)[(address + i) & 0xfff];
			return data;
		}

		// Set memory from an address
		public void Set(uint address, byte[] data)
		{
			for (uint i = 0; i < data.Length; i++)
				Sector(address + i)[(address + i) & 0xfff] = data[i];
		}

		// Take one output report; a reply goes to the receiver before this returns
		public void Write(byte[] buffer, int offset, int count)
		{
			byte sum = 0;
			for (int i = offset; i < offset + count; i++)
				sum += buffer[i];
			if (sum != 0xff)
				return;

			uint command = BitConverter.ToUInt32(buffer, offset + 1);
			uint address = BitConverter.ToUInt32(buffer, offset + 5);
			int length = BitConverter.ToInt32(buffer, offset + 13);
			byte[] data = new byte[length];
			byte[] reply = new byte[65];
			Array.Copy(buffer, offset, reply, 0, 17);
			switch (command)
			{
				case 0x65aa5571:	// USB_COMMAND_WRITE
					if ((address & 0xfff) == 0)
						sectors.Remove(address);
					Array.Copy(buffer, offset + 17, data, 0, length);
					Set(address, data);
					return;
				case 0x65aa5572:	// USB_COMMAND_READ
					data = Read(address, length);
					break;
				case 0x65aa5001:	// USB_COMMAND_GET_MODEL_NAME
					data = Encoding.ASCII.GetBytes(ModelName);
					break;
				case 0x65aa5002:	// USB_COMMAND_GET_FIRMWARE_VERSION
					data = Encoding.ASCII.GetBytes(FirmwareVersion);
					break;
				case 0x65aa5003:	// USB_COMMAND_DEVICE_RESET
					Resets++;
					return;
				default:
					return;
			}
			Array.Copy(data, 0, reply, 17, data.Length);
			Receiver(reply);
		}
	}
}
