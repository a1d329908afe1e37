/*
 * Talks to a flash-storing device over a HID connection by sending fixed-size command reports and,
 * for requests that expect an answer, waiting for a reply. Each request builds a packed Command,
 * serializes it with RawSerialize, stamps a one-byte checksum into byte 9 and writes it through
 * HIDDevice.m_oFile. Replies are taken from the static response field once waitHandle is signalled
 * within 100 ms. Only one request can be outstanding at a time, and each caller resets the handle
 * and clears the response before writing. The sector helpers move 4 KB in 32-byte packets, and the
 * serial number and course version setters use them to read, patch and write back a whole sector.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.InteropServices;
using UsbLibrary;

namespace UsbApp
{
	internal class Flash
	{
		public const uint USB_COMMAND_WRITE					= 0x65aa5571;

		public const uint USB_COMMAND_READ						= 0x65aa5572;
		public const uint USB_COMMAND_ENTER_RUN_MODE	= 0x65aa5000;
		public const uint USB_COMMAND_GET_MODEL_NAME	= 0x65aa5001;
		public const uint USB_COMMAND_GET_FIRMWARE_VERSION = 0x65aa5002;
		public const uint USB_COMMAND_DEVICE_RESET		= 0x65aa5003;
		public const uint USB_COMMAND_GET_SERIAL_NAME = 0x65aa5004;
		public const uint USB_COMMAND_SET_SERIAL_NAME = 0x65aa5005;
		public const uint USB_COMMAND_GET_COURSE_VERSION = 0x65aa5006;
		public const uint USB_COMMAND_SET_COURSE_VERSION = 0x65aa5007;
		/// <summary>
		/// Equals the span of the course area: COURSE_END - COURSE_START = 0x02000000 - 0x00100000
		/// = 0x01f00000.
		/// </summary>
		public const uint MAX_COURSE_SIZE					= 0x01f00000;
		/// <summary>
		/// Caps the data bytes per packet even though m_data holds 48; ReadPacket and WritePacket
		/// return false for any larger length.
		/// </summary>
		public const uint MAX_PACKET_DATA_SIZE			= 32;

		public enum SPI: uint
		{
			FIRMWARE_ADDRESS	= 0x00080000,
			SETTINGS_ADDRESS	= 0x000fd000,
			/// <summary>
			/// Lies 0x18 bytes into the settings sector that begins at SETTINGS_ADDRESS.
			/// </summary>
			SN_ADDRESS			= 0x000fd018,
			COURSE_START		= 0x00100000,
			COURSE_END			= 0x02000000
		}
	
		public enum MCU: uint
		{
			FIRMWARE_ADDRESS	= 0x08003000,
		}

		/// <summary>
		/// With Pack=1 the layout is 1+4+4+4+4+48 = 65 bytes with no padding, and m_checksum
		/// occupies bytes 9 to 12, so sendbuf[9] is its first byte.
		/// </summary>
		[Serializable]
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		public struct Command
		{
			public byte m_report_id;
			public uint m_command;
			public uint m_address;
			public uint m_checksum;
			public uint m_length;
			[MarshalAs(UnmanagedType.ByValArray , SizeConst=48)] public byte[] m_data;
			public Command(uint command, uint address, uint length)
			{
				m_report_id = 0;
				m_command = command;
				m_address = address;
				m_checksum = 0;
				m_length = length;
				// The array must exist with exactly 48 elements to marshal as the fixed-size
				// field.
				m_data = new byte[48];
			}
		
			/// <summary>
			/// Only the command code is zeroed. The wait code compares m_command against the
			/// request code, so this keeps a stale reply from an earlier request from passing that
			/// check.
			/// </summary>
			public void Clear()
			{
				m_command = 0;
			}
		}
		
	    public int SearchN;
      	
      	int ExitFlag;

		public static byte[] receiverBuf = new byte[HIDDevice.m_nOutputReportLength];

		public static Command response = new Command(0,0,0);
		/// <summary>
		/// Both this handle and response are shared by every request. A manual-reset handle stays
		/// signalled until Reset is called, which is why each request resets it before writing.
		/// </summary>
		public static EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
		
		public bool DFU_Mode  = false;
		
		// Convert a struct to an array of bytes
		public static byte[] RawSerialize(object anything) 
		{
			// For a Command this is the marshaled size of 65 bytes, not the managed size.
			int rawsize = Marshal.SizeOf(anything);
			IntPtr buffer = Marshal.AllocHGlobal(rawsize);
			Marshal.StructureToPtr(anything, buffer, false);
			byte[] rawdatas = new byte[rawsize];
			Marshal.Copy(buffer, rawdatas, 0, rawsize);
			Marshal.FreeHGlobal(buffer);
			return rawdatas;
		} 
		
		// Calculates a simple additive checksum on an array of bytes
		static byte CalcChecksum(byte[] buffer)
		{
			uint sum = 0;

			for (int i = 0; i < buffer.Length; ++i)
			{
				sum += buffer[i];
			}
			// The result makes all bytes plus the checksum sum to 255 modulo 256; for a byte sum
			// of 300, (byte)(255 - 300) = 211, and 300 + 211 = 511, which is 255 modulo 256.
			return (byte)(255 - sum);
		}

		// Receive a packet via USB
		static Boolean ReadPacket(uint address, ref byte[] data, uint index, uint length)
		{
			if (length > MAX_PACKET_DATA_SIZE)
				return false;
	
			try	
			{
 				Command command = new Command(USB_COMMAND_READ, address, length);		
				byte[] sendbuf = RawSerialize(command); 
				// The checksum field is still zero here, so the sum covers only the other bytes,
				// and only the low byte of the field is set.
				sendbuf[9] = CalcChecksum(sendbuf);  
	
				Flash.waitHandle.Reset();
				Flash.response.Clear();
	
				HIDDevice.m_oFile.Write(sendbuf, 0, HIDDevice.m_nOutputReportLength);
				if (Flash.waitHandle.WaitOne(100, false) == true)    
				{
					if (Flash.response.m_command == USB_COMMAND_READ)
					{
						// Copies the length reported in the reply, not the requested length, so
						// data must have room for response.m_length bytes starting at index.
						Array.Copy(response.m_data, 0, data, index, response.m_length);
						return true;
					}
				}
				
				return false;	
			}
			catch(Exception)
			{
				return false;
			}
		}

		// Send a packet via USB
		public static Boolean WritePacket(uint address, byte[] writeData, uint index, uint length)
		{
			if (length > Flash.MAX_PACKET_DATA_SIZE)
				return false;

			try
			{
 				Command command = new Command(Flash.USB_COMMAND_WRITE , address, length);
				
				if (writeData != null && length > 0)
				    Array.Copy(writeData, index, command.m_data, 0, length);
					
				byte[] sendbuf = RawSerialize(command);	
				sendbuf[9] = CalcChecksum(sendbuf);	
					
				HIDDevice.m_oFile.Write(sendbuf, 0, HIDDevice.m_nOutputReportLength);
				return true;                                	
			}
			catch(Exception)
			{
				return false;
			}
		}
	
		// Receive sector from device
		static Boolean ReadSector(uint address, ref byte[] data)
	    {
			Command command = new Command(USB_COMMAND_READ, address, MAX_PACKET_DATA_SIZE);
			// 0x1000 / 32 = 128 round trips. index advances with sectorAddress, so each packet
			// lands at its offset within the sector, and data must hold at least 4096 bytes.
			for (uint sectorAddress = 0, index = 0; sectorAddress < 0x1000; sectorAddress += MAX_PACKET_DATA_SIZE, index += MAX_PACKET_DATA_SIZE)
			{
				command.m_address = address + sectorAddress;
				try
				{		
					byte[] sendbuf = RawSerialize(command); 
	
					sendbuf[9] = CalcChecksum(sendbuf);  
				    Flash.waitHandle.Reset();    
				    Flash.response.Clear(); 
				    HIDDevice.m_oFile.Write(sendbuf, 0, HIDDevice.m_nOutputReportLength);
					if (Flash.waitHandle.WaitOne(100, false) == true)
					{
						if (Flash.response.m_command == USB_COMMAND_READ)
						{
							Array.Copy(response.m_data, 0, data, index, response.m_length);
						}
						else
						{
							return false;
						}
					}
					else // timed out
					{
						// Packets read before the timeout stay in data, so a false result can
						// leave a partly filled buffer.
						return false;
					};	
				}
			    catch(Exception)
			    {
			    	return false;
			    }
			}
			return true;
		}	
	
		// Send sector to device
		public static Boolean WriteSector(uint address, byte[] writeData)
	    {
		 	Command command = new Command(Flash.USB_COMMAND_WRITE, address, MAX_PACKET_DATA_SIZE);
			// Packets are written back to back without waiting for any reply from the device.
			for (uint sectorAddress = 0, index = 0; sectorAddress < 0x1000; sectorAddress += MAX_PACKET_DATA_SIZE, index += MAX_PACKET_DATA_SIZE)
			{
				command.m_address = address + sectorAddress;
				// This copy sits outside the try block, so a writeData shorter than 4096 bytes
				// throws to the caller instead of returning false.
				Array.Copy(writeData, index, command.m_data, 0, MAX_PACKET_DATA_SIZE);

		        try
		        {
 					byte[] sendbuf = RawSerialize(command);	
					sendbuf[9] = CalcChecksum(sendbuf);	
					HIDDevice.m_oFile.Write(sendbuf, 0, HIDDevice.m_nOutputReportLength);
		        }
		        catch(Exception)
		        {
		        	return false;
		        }
			}
			return true;
		}
		
		// Get model name from device
		public static String GetModelName()
		{
			try
			{
 				Command command = new Command(USB_COMMAND_GET_MODEL_NAME, 0, 0);
				
				byte[] sendbuf = RawSerialize(command);	
				sendbuf[9] = CalcChecksum(sendbuf);	
				
				Flash.waitHandle.Reset();
				Flash.response.Clear();
				
				HIDDevice.m_oFile.Write(sendbuf, 0, HIDDevice.m_nOutputReportLength);
				if (Flash.waitHandle.WaitOne(100, false) == true)
				{
					if (Flash.response.m_command == USB_COMMAND_GET_MODEL_NAME)
					{						
						var ModelName = Encoding.ASCII.GetString(response.m_data).TrimEnd('\0');	
						// After the trailing NULs are removed, the name is cut at the first
						// embedded NUL, so reply bytes "AB\0CD\0\0" give "AB".
						int nameEnd = ModelName.IndexOf('\0');
						if (nameEnd >= 0)
							ModelName = ModelName.Substring(0, nameEnd);
						return ModelName;
					}
				}
				return null;
			}
			catch(Exception)
			{
				return null;
			}
		}
		
		// Get firmware version from device
		public static String GetFirmwareVersion()
		{
			try
			{
 				Command command = new Command(USB_COMMAND_GET_FIRMWARE_VERSION, 0, 0);
				
				byte[] sendbuf = RawSerialize(command);	
				sendbuf[9] = CalcChecksum(sendbuf);	
				
				Flash.waitHandle.Reset();
				Flash.response.Clear();
				
				HIDDevice.m_oFile.Write(sendbuf, 0, HIDDevice.m_nOutputReportLength);
				if (Flash.waitHandle.WaitOne(100, false) == true)
				{
					if (Flash.response.m_command == USB_COMMAND_GET_FIRMWARE_VERSION)
					{
						// Only trailing NULs are removed; any text after an embedded NUL is kept.
						return Encoding.ASCII.GetString(response.m_data).TrimEnd('\0');	
					}
				}
				return null;
			}
			catch(Exception)
			{
				return null;
			}
		}
		
		// Get serial number from device
		public static String GetSerialNumber()
		{
			try
			{
 				// Reads the 20 bytes at SN_ADDRESS with the generic READ command rather than a
 				// dedicated serial command.
 				Command command = new Command(USB_COMMAND_READ, (uint)SPI.SN_ADDRESS, 20);
				
				byte[] sendbuf = RawSerialize(command);	
				sendbuf[9] = CalcChecksum(sendbuf);	
				
				Flash.waitHandle.Reset();
				Flash.response.Clear();
				
				HIDDevice.m_oFile.Write(sendbuf, 0, HIDDevice.m_nOutputReportLength);
				if (Flash.waitHandle.WaitOne(100, false) == true)
				{
					if (Flash.response.m_command == USB_COMMAND_READ)
					{
						return Encoding.ASCII.GetString(response.m_data, 0, 20).TrimEnd('\0');	
					}
				}
				return null;
			}
			catch(Exception)
			{
				return null;
			}
		}

		// Set serial number on device
		public static void SetSerialNumber(String serialNumber)
		{
			byte[] buffer = new byte[4096];
			// Zero-filled, so a shorter serial number also clears the rest of the old value in the
			// 20-byte field.
			byte[] serialNumberBuffer = new byte[20];

			// The encoded serial number must be at most 20 bytes, or Array.Copy throws.
			byte[] serialNumberBytes = Encoding.Default.GetBytes(serialNumber);
			Array.Copy(serialNumberBytes, 0, serialNumberBuffer, 0, serialNumberBytes.Length);

			// SN_ADDRESS & 0xfffff000 = 0x000fd000. The whole sector is read and then written
			// back, so the other settings in it are kept; a failed read throws and nothing is
			// written. The serial number sits at offset 0x18 = 24 within that sector.
			if (!ReadSector((uint)Flash.SPI.SN_ADDRESS & 0xfffff000, ref buffer))
				throw new IOException("The settings sector could not be read; nothing was written");
			Array.Copy(serialNumberBuffer, 0, buffer, 24, serialNumberBuffer.Length);
			WriteSector((uint)Flash.SPI.SN_ADDRESS & 0xfffff000, buffer);
		}

		// Get course version from device
		public static int GetCourseVersion()
		{
			// Stays -1 on a timeout, on a reply with a different command code, or on any
			// exception.
			int courseVersion = -1;
			
			try
			{
 				Command command = new Command(USB_COMMAND_READ, (uint)SPI.COURSE_START, 4);
				
				byte[] sendbuf = RawSerialize(command);	
				sendbuf[9] = CalcChecksum(sendbuf);	
				
				Flash.waitHandle.Reset();
				Flash.response.Clear();
				
				HIDDevice.m_oFile.Write(sendbuf, 0, HIDDevice.m_nOutputReportLength);
				if (Flash.waitHandle.WaitOne(100, false) == true)
				{
					if (Flash.response.m_command == USB_COMMAND_READ)
					{
						// Takes the first four reply bytes at COURSE_START in the machine's byte
						// order.
						courseVersion = BitConverter.ToInt32(response.m_data, 0);
					}
				}
				return courseVersion;
			}
			catch(Exception)
			{
				return courseVersion;
			}
		}
		
		// Set course version on device
		public static void SetCourseVersion(String courseVersion)
		{
			byte[] buffer = new byte[4096];
			
			// Convert.ToInt32 throws for non-numeric or out-of-range text before any device
			// access, and returns 0 for null. The four bytes use the machine's byte order, as
			// GetCourseVersion reads them.
			byte[] courseVersionBytes = BitConverter.GetBytes(Convert.ToInt32(courseVersion));
			
			// COURSE_START is already sector-aligned. The rest of the sector is read first and
			// preserved; a failed read throws and nothing is written.
			if (!ReadSector((uint)Flash.SPI.COURSE_START, ref buffer))
				throw new IOException("The course sector could not be read; nothing was written");
			Array.Copy(courseVersionBytes, 0, buffer, 0, courseVersionBytes.Length);
			WriteSector((uint)Flash.SPI.COURSE_START, buffer);
		}
		
		
    	// Reset the device    
    	public static void ResetDevice()
    	{
			// Sent without waiting for any reply.
			byte[] sendbuf = RawSerialize(new Command(Flash.USB_COMMAND_DEVICE_RESET, 0, 0));	
			sendbuf[9] = CalcChecksum(sendbuf);	
			HIDDevice.m_oFile.Write(sendbuf, 0, HIDDevice.m_nOutputReportLength);  
    	}
    	
    	// Erase identity stamp for upgrade
    	public static void EraseIdentity()
    	{
    		// DFU mode doesn't have anything like this...
    		if (HIDDevice.Name == "STM32Bootloader")
    			return;
    		
			// With null data and length 0 the copy is skipped, so the packet carries only the
			// command, the address and a zero length.
			WritePacket(0x000bc000, null, 0, 0); 
    	}
    	
    	// Write identity stamp for upgrade
    	public static void WriteIdentity(uint checksum, uint size)
    	{   		
    		// DFU mode doesn't have anything like this...
    		if (HIDDevice.Name == "STM32Bootloader")
    			return;
    		
    		// The 16-byte stamp goes to 0x000bcff0, the last 16 bytes of the 4 KB block at
    		// 0x000bc000 that EraseIdentity addresses. It holds the signature, checksum, size and
    		// version at offsets 0, 4, 8 and 12.
    		byte[] buffer = new byte[16];
    		
			Array.Copy(BitConverter.GetBytes(0xaa55aa55), 0, buffer, 0, 4); 								// Signature  	
			Array.Copy(BitConverter.GetBytes(checksum), 0, buffer, 4, 4); 								// Checksum for firmware image
			Array.Copy(BitConverter.GetBytes(size), 0, buffer, 8, 4); 									// Length of firmware image
			Array.Copy(BitConverter.GetBytes(0xffffffff), 0, buffer, 12, 4); 							// Version 0xffffffff means not set

			WritePacket(0x000bcff0, buffer, 0, 16); 
			// The caller is held for one second after the stamp is sent.
			Thread.Sleep(1000);
    	}	
		
	}
}
