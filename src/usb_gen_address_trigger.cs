/*
 * Finds, addresses and triggers generators that show up as HID devices, using 65-byte reports.
 * Every command writes a report on the non-overlapped HandleToUSBDevice1 and waits up to a second.
 * It then reads replies on the overlapped ReadHandle until one echoes the command byte.
 * ConnectByAddress resolves a bus address to a device path by opening each matching generator in
 * turn and reading its stored address from EEPROM; it then opens the chosen one and records model,
 * firmware type and Status. The trigger commands pick register and bit from GenModel and
 * FirmwareType, so they rely on a successful connect having set those fields.
 */
using System;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace teltaTia
{
	
	public partial class usb_gen
	{
		/// <summary>
		/// Returns 2 when Status is already 1, without touching the device. Returns 0 when no
		/// generator could be opened. Otherwise it returns the new Status, which is 1 once the
		/// handle opened and model and firmware were read. Address 0 picks the first matching
		/// generator; any other value connects to the generator whose stored address equals it.
		/// </summary>
		public int ConnectByAddress([Optional, DefaultParameterValue(0)] ref int Address)
		{
			int result;
			int DeviceNo;
			int STATUS1;
			int ExtFirmwareNo = 0;
			int ExtFirmwareType = 0;
			int ExtFirmwareVersion = 0;
			int ExtFirmwareRevision = 0;
			if (Status == 1)
			{
				STATUS1 = 2;
				result = STATUS1;
				return result;
			}
			else
			{
				DeviceIsConnected = false;
				DeviceNo = 0;
				{
					// The handle goes through a long temporary because the reset works on a long.
					// The checked cast back throws OverflowException if the opened handle does not
					// fit in an int.
					long tempref_Handle = HandleToUSBDevice1;
					ResetConnectionToUSBDeviceByAdd(ref DeviceNo, ref tempref_Handle, ref Address);
					HandleToUSBDevice1 = checked((int)tempref_Handle);
				}
				// A handle below 1 means the reset opened nothing. DeviceIsConnected is cleared
				// again so the failed state is visible to later calls.
				if (HandleToUSBDevice1 < 1)
				{
					if (HandleToUSBDevice1 == - 95)
					{
						STATUS1 = 3;
					}
					else
					{
						STATUS1 = 0;
					}
					DeviceIsConnected = false;
					result = STATUS1;
					return result;
				}
				// The reset sets DeviceIsConnected only after USBOpenDevice returned a nonzero
				// handle, so the model and firmware queries below run against an open device.
				if (DeviceIsConnected)
				{
					Read_ModelName(ref GenModel);
					Read_ModelName(ref GenModel);
					string FirmwareDate = "";
					// GetExtFirmware fills its arguments by reference. Only the type value decides
					// FirmwareType here; its return value goes to the FirmwareNo field.
					FirmwareNo = GetExtFirmware(ref ExtFirmwareNo, ref ExtFirmwareType, ref ExtFirmwareVersion, ref ExtFirmwareRevision, ref FirmwareDate);
					// Types 25, 26 and 36 give FirmwareType 1, which makes Set_Trigger and
					// Clear_Trigger use register 66 instead of 68.
					if (ExtFirmwareType == 25 | ExtFirmwareType == 26 | ExtFirmwareType == 36)
					{
						FirmwareType = 1;
					}
					else
					{
						FirmwareType = 0;
					}
					// Status 1 is what makes a repeated connect return 2 without reopening the
					// device.
					Status = 1;
				}
				else
				{
					Status = 0;
				}
				
				STATUS1 = Status;
			}
			result = STATUS1;
			return result;
		}
		/// <summary>
		/// Closes any handle passed in, then opens the chosen generator and reports the outcome in
		/// DeviceIsConnected and the ref handle, which is 0 on every failure path. A successful
		/// open also overwrites the ReadHandle and DeviceName1 fields through USBOpenDevice.
		/// </summary>
		private void ResetConnectionToUSBDeviceByAdd(ref int DeviceNo, ref long HandleToUSBDevice1, ref int Address)
		{
			//checkclosing
			if (HandleToUSBDevice1 != 0)
			{
				// The write handle and the shared ReadHandle both belong to the current
				// connection, so both are closed before another device is opened.
				CloseHandle(checked((int)HandleToUSBDevice1));
				CloseHandle(ReadHandle);
				HandleToUSBDevice1 = 0;
			}
			
			// With no matching HID device present there is nothing to open, and the handle stays
			// 0.
			if (GetNoOfMyHid() == 0)
			{
				DeviceIsConnected = false;
				return ;
			}
			
			short HidIndex = 0;
			// Address 0 selects by enumeration order: DeviceNo is the ordinal among matching
			// devices, and 0 is the first one.
			if (Address == 0)
			{
				VariantType tempref_DeviceNo = (VariantType)DeviceNo;
				// GetMyHid_Info also returns true when matches exist but none has ordinal
				// DeviceNo. In that case DeviceName1 keeps its previous value and that path is
				// opened.
				bool Found = GetMyHid_Info(ref HidIndex, ref tempref_DeviceNo, ref DeviceName1);
				DeviceNo = (int)tempref_DeviceNo;
			
				if (!Found)
				{
					DeviceIsConnected = false;
					return ;
				}
		
			}
			else
			{
				// If no generator reports the address, nothing usable comes back, USBOpenDevice
				// returns 0 and the connect fails with 0.
				DeviceName1 = FindDeviceName4Address(Address);
			}

			// OpenFlags only fills USBOpenDevice's second parameter, which that method does not
			// read.
			long OpenFlags = 0;
			HandleToUSBDevice1 = USBOpenDevice(ref DeviceName1, ref OpenFlags);
			
			if (HandleToUSBDevice1 == 0)
			{
				DeviceIsConnected = false;
				return ;
			}
			
			DeviceIsConnected = true;
		}
		
		/// <summary>
		/// Opens every matching generator in enumeration order, reads its stored address with
		/// Read_Address and closes it again. It returns the device path of the last one whose
		/// address equals Address. Each open goes through USBOpenDevice, so afterwards ReadHandle
		/// holds a closed handle and DeviceName1 names the last scanned device. Any live connection
		/// must therefore be closed before this runs, as the reset does.
		/// </summary>
		private string FindDeviceName4Address(int Address)
		{
			string result = "";
			long HandleToUSBDevice1 = 0;
			int FirstDevice = 0, DeviceNo = 0;
			int[] ChipNoArray = null;
			int[] DeviceNumbers = null;
			string[] DeviceNameArray = null;
			string DevName = "";
			string AddressText = "";
			long DeviceIndex;
			short NoOfDevices = 0;
			short HidIndex = 0;

			DeviceNo = 0;
			// FirstDevice is 0, so NoOfDevices is the negated device count. With three generators
			// it is -3, and the bound below becomes 0 - (-3) - 1 = 2, visiting indexes 0, 1 and 2.
			NoOfDevices = checked((short)(FirstDevice - GetNoOfMyHid()));

			long loopTo = checked((short)(FirstDevice - NoOfDevices) - 1);
			for (DeviceIndex = 0; DeviceIndex <= loopTo; DeviceIndex++)
			{
				// DoEvents keeps the window responsive during a scan that can block up to a second
				// per wait. It also lets other UI handlers run between the steps.
				Application.DoEvents();
				DevName = "";
				VariantType tempref_DeviceNo = (VariantType)checked((int)DeviceIndex);
				// Each call re-enumerates all HID interfaces and puts the path of the
				// DeviceIndex-th match in DevName. It does not change the index, so the write-back
				// leaves DeviceIndex as it was.
				bool Found = GetMyHid_Info(ref HidIndex, ref tempref_DeviceNo, ref DevName);
				DeviceIndex = (int)tempref_DeviceNo;
	
				Application.DoEvents();
				if (Found)
				{
					Application.DoEvents();
					long OpenFlags = 0;
					HandleToUSBDevice1 = USBOpenDevice(ref DevName, ref OpenFlags);
					Application.DoEvents();
					// USBOpenDevice returns 0 on failure, so only devices that opened are queried
					// and counted.
					if (HandleToUSBDevice1 > 0)
					{
						// Read_Address yields one EEPROM byte, 0 to 255, so the checked cast to
						// short cannot overflow here.
						short SearchAddress = checked((short)Read_Address(ref HandleToUSBDevice1));
						// A match does not stop the scan. When two generators share an address,
						// the later one in enumeration order wins.
						if (SearchAddress == Address)
						{
							result = DevName;
						}
						
						Application.DoEvents();
						// The scanned device's handles are closed before the next open, because
						// USBOpenDevice replaces ReadHandle each time.
						CloseHandle(checked((int)HandleToUSBDevice1));
						CloseHandle(ReadHandle);
						HandleToUSBDevice1 = 0;
						Application.DoEvents();
						// DeviceNo counts devices that opened. The arrays grow to one more than
						// that, and index DeviceNo - 1 holds the current device.
						DeviceNo++;
						
						Array.Resize(ref DeviceNameArray , DeviceNo + 1);
						Array.Resize(ref DeviceNumbers , DeviceNo + 1);
						Array.Resize(ref ChipNoArray , DeviceNo + 1);
						
						DeviceNumbers[DeviceNo - 1] = (int)DeviceIndex;
						
						// The address is formatted without leading zeros, so 7 becomes "7".
						AddressText = Strings.Format(SearchAddress, "0");
						
						DeviceNameArray[DeviceNo - 1] = AddressText;
					}
				}
			}
			HandleToUSBDevice1 = 0;
			Application.DoEvents();
			return result;
		}
		
		/// <summary>
		/// Asks the connected generator for its address with command 24 and returns byte02 of the
		/// matching reply. It returns 0 when the write fails, the reply times out or an exception
		/// is thrown, so a result of 0 also stands for failure.
		/// </summary>
		private int Get_Address40()
		{
			int result;
			long ByteReturned = 0;
			SECURITY_ATTRIBUTES sa = default(SECURITY_ATTRIBUTES);
			ByteBuffer OutReportBuffer = default(ByteBuffer);
			long Cnt = 0;
			ByteBuffer InReportBuffer = default(ByteBuffer);
			int Status3 = 0;
			// The ProjectData calls keep the Visual Basic error state in step with the try and
			// catch. They do not affect the result.
			ProjectData.ClearProjectError();

			try
			{
				short Status1 = 0;
				// byte00 is report ID 0. The 65 bytes written are that ID followed by 64 payload
				// bytes.
				OutReportBuffer.byte00 = 0;
				//Command byte
				OutReportBuffer.byte01 = 24;
				
				int Written = checked((int)Cnt);
				// The write result is compared with 1 below, and any other value counts as a
				// failed write.
				int WriteResult = WriteFile(HandleToUSBDevice1, ref OutReportBuffer, 65, ref Written, 0);
				Cnt = Written;
				Status1 = checked((short)WriteResult);
				// A WAIT_TIMEOUT from this 1000 ms wait is treated like a failed write, and no
				// reply is read.
				Status3 = WaitForSingleObject(HandleToUSBDevice1, 1000);
				if (Status1 == 1 & Status3 != WAIT_TIMEOUT)
				{
					// Replies are read until one echoes the command byte in byte01, so stray
					// reports from earlier commands are skipped. Each read waits up to 1000 ms on
					// ReadHandle, and a timeout also ends the loop.
					do
					{
						int BytesRead = checked((int)ByteReturned);
						ReadFile(ReadHandle, ref InReportBuffer, 65, ref BytesRead, ref HIDOverlapped);
						ByteReturned = BytesRead;
						Status3 = WaitForSingleObject(ReadHandle, 1000);
					}
					while (!(InReportBuffer.byte01 == OutReportBuffer.byte01 | Status3 == WAIT_TIMEOUT));
					
					// On timeout both handles are closed and reopened on DeviceName1 with the same
					// access and flags USBOpenDevice uses, so the next command starts from fresh
					// handles. The method then returns 0.
					if (Status3 == WAIT_TIMEOUT)
					{
						Cnt = CloseHandle(HandleToUSBDevice1);
						Cnt = CloseHandle(ReadHandle);
						HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, 0, 0);
						ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					}
					else
					{
						//Slave address
						return InReportBuffer.byte02;
					}
				}
				result = 0;
			}
			catch (Exception exception)
			{
				ProjectData.SetProjectError(exception);
				result = 0;
				ProjectData.ClearProjectError();
			}
			
			return result;
		}
		/// <summary>
		/// Returns the connected generator's address. The model compared below is asked with
		/// command 24; every other model has the byte read from EEPROM through HandleToUSBDevice1.
		/// </summary>
		public int Get_Address()
		{
			int result;
			if (Operators.CompareString(GenModel, "SSG-6400HS", false) == 0)
			{
				result = Get_Address40();
			}
			else
			{
				// Read_Address knows at which offset each model keeps its address
				long DeviceHandle = HandleToUSBDevice1;
				result = Read_Address(ref DeviceHandle);
			}
			return result;
			
		}

		/// <summary>
		/// Reads one byte at the model's address offset from the device behind the given handle,
		/// which need not be the connected one. The model name is read from that same handle first.
		/// The result is 0 when the read does not complete, because the buffer starts zeroed.
		/// </summary>
		private int Read_Address(ref long HandleToUSBDevice1)
		{
			byte[] ReadBuffer = new byte[9];
			string ModelName = null;
			Read_ModelNamePrivate(HandleToUSBDevice1, ref ModelName);
			// The five models named here keep the address at EEPROM offset 40. All others keep it
			// at Gen_Comunication_Address, which is 64500.
			if (Operators.CompareString(ModelName, "SSG-6400HS", false) == 0 | Operators.CompareString(ModelName, "SSG-6000RC", false) == 0 | Operators.CompareString(ModelName, "SSG-6001RC", false) == 0 | Operators.CompareString(ModelName, "SSG-15G-RC", false) == 0 | Operators.CompareString(ModelName, "SSG-10G-RC", false) == 0)
			{

				ReadExternalEEPROM(HandleToUSBDevice1, 1, ReadBuffer, 40, false);
			}
			else
			{
				ReadExternalEEPROM(HandleToUSBDevice1, 1, ReadBuffer, Gen_Comunication_Address, false);
			}

			// Only the first of the nine buffer bytes is filled, since the read asks for one byte.
			return ReadBuffer[0];
		}
		/// <summary>
		/// Sends command 25 with the new address in byte02 and returns 1 when the device echoes the
		/// command, else 0. The checked byte cast throws for addresses outside 0 to 255. That
		/// OverflowException is caught, so such values also return 0 without anything being sent.
		/// </summary>
		private int Set_Address40(int Address)
		{
			int result;
			long ByteReturned = 0;
			long Cnt = 0;
			SECURITY_ATTRIBUTES sa = default(SECURITY_ATTRIBUTES);
			ByteBuffer OutReportBuffer = default(ByteBuffer);
			ByteBuffer InReportBuffer = default(ByteBuffer);
			int Status2 = 0;
			ProjectData.ClearProjectError();

			try
			{
				short Status1 = 0;
				OutReportBuffer.byte00 = 0;                 //Reportid
				OutReportBuffer.byte01 = 25;                //Commandbyte
				OutReportBuffer.byte02 = checked((byte)Address);
				int Written = checked((int)Cnt);
				int WriteResult = WriteFile(HandleToUSBDevice1, ref OutReportBuffer, 65, ref Written, 0);
				Cnt = Written;
				Status1 = checked((short)WriteResult);
				Status2 = WaitForSingleObject(HandleToUSBDevice1, 1000);
				if (Status1 == 1 & Status2 != WAIT_TIMEOUT)
				{

					do
					{
						int BytesRead = checked((int)ByteReturned);
						ReadFile(ReadHandle, ref InReportBuffer, 65, ref BytesRead, ref HIDOverlapped);
						ByteReturned = BytesRead;
						Status2 = WaitForSingleObject(ReadHandle, 1000);
					}
					while (!(InReportBuffer.byte01 == OutReportBuffer.byte01 | Status2 == WAIT_TIMEOUT));
					
					if (Status2 == WAIT_TIMEOUT)
					{
						Cnt = CloseHandle(HandleToUSBDevice1);
						Cnt = CloseHandle(ReadHandle);
						HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, 0, 0);
						ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					}
					else
					{
						// Status1 is 1 here, because the reply loop is only reached after a write
						// result of 1.
						return Status1;
					}
				}
				result = 0;
			}
			catch (Exception exception)
			{
				ProjectData.SetProjectError(exception);
				result = 0;
				ProjectData.ClearProjectError();
			}
			return result;
		}
		/// <summary>
		/// Sends command 13 with the register, the bit number and Zero_One in bytes 2 to 4, the
		/// same layout Set_Trigger and Clear_Trigger build by hand. It returns the echoed command
		/// byte on success or 0 otherwise. The report is written to the connected
		/// HandleToUSBDevice1.
		/// </summary>
		private long SetBit(long DeviceHandle, byte Reg, byte Bit, byte Zero_One)
		{
			long result;
			long ByteReturned = 0;
			long Cnt = 0;
			SECURITY_ATTRIBUTES sa = default(SECURITY_ATTRIBUTES);
			ByteBuffer OutReportBuffer = default(ByteBuffer);
			ByteBuffer InReportBuffer = default(ByteBuffer);
			int Status2 = 0;
			ProjectData.ClearProjectError();

			try
			{
				short Status1 = 0;
				//Reportid
				OutReportBuffer.byte00 = 0;
				//Command byte
				OutReportBuffer.byte01 = 13;
				//Register
				OutReportBuffer.byte02 = Reg;
				//Bit to change
				OutReportBuffer.byte03 = Bit;
				OutReportBuffer.byte04 = Zero_One;
				int Written = checked((int)Cnt);
				int WriteResult = WriteFile(HandleToUSBDevice1, ref OutReportBuffer, 65, ref Written, 0);
				Cnt = Written;
				Status1 = checked((short)WriteResult);
				Status2 = WaitForSingleObject(HandleToUSBDevice1, 1000);
				if (Status1 == 1 & Status2 != WAIT_TIMEOUT)
				{

					do
					{
						int BytesRead = checked((int)ByteReturned);
						ReadFile(ReadHandle, ref InReportBuffer, 65, ref BytesRead, ref HIDOverlapped);
						ByteReturned = BytesRead;
						Status2 = WaitForSingleObject(ReadHandle, 1000);
					}
					while (!(InReportBuffer.byte01 == OutReportBuffer.byte01 | Status2 == WAIT_TIMEOUT));
					
					if (Status2 == WAIT_TIMEOUT)
					{
						Cnt = CloseHandle(HandleToUSBDevice1);
						Cnt = CloseHandle(ReadHandle);
						HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, 0, 0);
						ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					}
					else
					{
						// The reply loop only exits without a timeout once byte01 equals the
						// command byte, so success always returns 13.
						return InReportBuffer.byte01;
					}
				}
				result = 0L;
			}
			catch (Exception exception)
			{
				ProjectData.SetProjectError(exception);
				result = 0L;
				ProjectData.ClearProjectError();
			}
			return result;
		}
		/// <summary>
		/// Treats any nonzero GetFirmware result as a live connection and returns 1, else 0.
		/// </summary>
		public int Check_Connection()
		{
			int result;
			if (GetFirmware() != 0)
			{
				result = 1;
			}
			else
			{
				result = 0;
			}
			return result;
		}
		/// <summary>
		/// Sends value 0 for the model's trigger register and bit. Returns 1 when the device echoes
		/// the command, and 0 on failure, timeout or exception.
		/// </summary>
		public byte Clear_Trigger()
		{
			byte result;
			long ByteReturned = 0;
			SECURITY_ATTRIBUTES sa = default(SECURITY_ATTRIBUTES);
			ByteBuffer OutReportBuffer = default(ByteBuffer);
			ByteBuffer InReportBuffer = default(ByteBuffer);
			long Cnt = 0;
			ProjectData.ClearProjectError();
			try
			{
				short Status1 = 0;
				
				OutReportBuffer.byte00 = 0;
				// The five models listed use command 116. All others use command 13, the bit
				// command that SetBit sends.
				if (Operators.CompareString(GenModel, "SSG-6000", false) == 0 | Operators.CompareString(GenModel, "SSG-6000RC", false) == 0 | Operators.CompareString(GenModel, "SSG-6001RC", false) == 0 | Operators.CompareString(GenModel, "SSG-15G-RC", false) == 0 | Operators.CompareString(GenModel, "SSG-10G-RC", false) == 0)
				{
					OutReportBuffer.byte01 = 116;
				}
				else
				{
					OutReportBuffer.byte01 = 13;
				}
				// Set_Trigger sets register 66 on an SSG-6400HS too
				if (FirmwareType == 1 | Operators.CompareString(GenModel, "SSG-6400HS", false) == 0)
				{
					// Register 66 bit 6 is used for FirmwareType 1 or the model compared above,
					// and register 68 bit 6 otherwise. byte04 is 0 here, where Set_Trigger sends
					// 1.
					OutReportBuffer.byte02 = 66;
					OutReportBuffer.byte03 = 6;
					OutReportBuffer.byte04 = 0;
				}
				else
				{
					OutReportBuffer.byte02 = 68;
					OutReportBuffer.byte03 = 6;
					OutReportBuffer.byte04 = 0;
				}
				// FirmwareType 2 is tested after the model choice and overrides it with register
				// 69 bit 5, whatever the model.
				if (FirmwareType == 2)
				{
					OutReportBuffer.byte02 = 69;
					OutReportBuffer.byte03 = 5;
					OutReportBuffer.byte04 = 0;
				}
				int Written = checked((int)Cnt);
				int WriteResult = WriteFile(HandleToUSBDevice1, ref OutReportBuffer, 65, ref Written, 0);
				Cnt = Written;
				Status1 = checked((short)WriteResult);
				int Status2 = WaitForSingleObject(HandleToUSBDevice1, 1000);
				if (Status1 == 1 & Status2 != WAIT_TIMEOUT)
				{

					do
					{
						int BytesRead = checked((int)ByteReturned);
						ReadFile(ReadHandle, ref InReportBuffer, 65, ref BytesRead, ref HIDOverlapped);
						ByteReturned = BytesRead;
						Status2 = WaitForSingleObject(ReadHandle, 1000);
					}
					while (!(InReportBuffer.byte01 == OutReportBuffer.byte01 | Status2 == WAIT_TIMEOUT));
					
					if (Status2 == WAIT_TIMEOUT)
					{
						Cnt = CloseHandle(HandleToUSBDevice1);
						Cnt = CloseHandle(ReadHandle);
						HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, 0, 0);
						ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					}
					else
					{
						// Status1 is 1 here, so a successful clear returns 1.
						return checked((byte)Status1);
					}
				}
				result = 0;
			}
			catch (Exception exception)
			{
				ProjectData.SetProjectError(exception);
				result = 0;
				ProjectData.ClearProjectError();
			}
			return result;
		}
		/// <summary>
		/// Sets the trigger with command 13 and value 1 in byte04. The register is 66 for the
		/// listed models or FirmwareType 1 and 68 otherwise, with bit 6; FirmwareType 2 switches to
		/// register 69 bit 5. Returns 1 on an echoed reply, 0 otherwise. For the models
		/// Clear_Trigger addresses with command 116, the two methods pick different registers
		/// unless FirmwareType is 1 or 2.
		/// </summary>
		public byte Set_Trigger()
		{
			byte result;
			long ByteReturned = 0;
			SECURITY_ATTRIBUTES sa = default(SECURITY_ATTRIBUTES);
			ByteBuffer OutReportBuffer = default(ByteBuffer);
			ByteBuffer InReportBuffer = default(ByteBuffer);
			long Cnt = 0;
			ProjectData.ClearProjectError();
			try
			{
				short Status1 = 0;
				
				OutReportBuffer.byte00 = 0;
				OutReportBuffer.byte01 = 13;
				// All six model comparisons and the FirmwareType test are evaluated, because the
				// non-short-circuit | is used.
				if (Operators.CompareString(GenModel, "SSG-6000", false) == 0 | Operators.CompareString(GenModel, "SSG-6000RC", false) == 0 | Operators.CompareString(GenModel, "SSG-6001RC", false) == 0 | Operators.CompareString(GenModel, "SSG-6400HS", false) == 0 | Operators.CompareString(GenModel, "SSG-15G-RC", false) == 0 | FirmwareType == 1 | Operators.CompareString(GenModel, "SSG-10G-RC", false) == 0)
				{
					OutReportBuffer.byte02 = 66;
				}
				else
				{
					OutReportBuffer.byte02 = 68;
				}
				OutReportBuffer.byte03 = 6;
				OutReportBuffer.byte04 = 1;
				if (FirmwareType == 2)
				{
					OutReportBuffer.byte02 = 69;
					OutReportBuffer.byte03 = 5;
				}
				int Written = checked((int)Cnt);
				int WriteResult = WriteFile(HandleToUSBDevice1, ref OutReportBuffer, 65, ref Written, 0);
				Cnt = Written;
				Status1 = checked((short)WriteResult);
				int Status2 = WaitForSingleObject(HandleToUSBDevice1, 1000);
				if (Status1 == 1 & Status2 != WAIT_TIMEOUT)
				{

					do
					{
						int BytesRead = checked((int)ByteReturned);
						ReadFile(ReadHandle, ref InReportBuffer, 65, ref BytesRead, ref HIDOverlapped);
						ByteReturned = BytesRead;
						Status2 = WaitForSingleObject(ReadHandle, 1000);
					}
					while (!(InReportBuffer.byte01 == OutReportBuffer.byte01 | Status2 == WAIT_TIMEOUT));
					
					if (Status2 == WAIT_TIMEOUT)
					{
						Cnt = CloseHandle(HandleToUSBDevice1);
						Cnt = CloseHandle(ReadHandle);
						HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, 0, 0);
						ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					}
					else
					{
						return checked((byte)Status1);
					}
				}
				result = 0;
			}
			catch (Exception exception)
			{
				ProjectData.SetProjectError(exception);
				result = 0;
				ProjectData.ClearProjectError();
			}
			return result;
		}
		/// <summary>
		/// Writes Size bytes from ByteArray1 to device EEPROM starting at Address, in chunks of at
		/// most 59 bytes. Each chunk is sent as command 6 with a two-byte address and a length
		/// byte, and its echo is awaited before the next chunk. It stops quietly on a failed write;
		/// on a reply timeout it reopens the handles and returns. Nothing tells the caller how far
		/// it got.
		/// </summary>
		private void WriteEEPROM(ref long DeviceHandle, ref long Size, ref byte[] ByteArray1, ref long Address)
		{
			long ByteReturned = 0;
			int Status3 = 0;
			SECURITY_ATTRIBUTES sa=default(SECURITY_ATTRIBUTES);
			long Cnt = 0;
			ByteBuffer OutReportBuffer = default(ByteBuffer);
			ByteBuffer InReportBuffer = default(ByteBuffer);
			byte[] WriteBuffer=new byte[66];
			int TransferLength = 59;
			// Example: Size 130 gives 2 full chunks and RestBytes 12, so NoOfBufferRW becomes 3.
			int NoOfBufferRW = checked((int)Math.Round(Conversion.Int(Size / (double)TransferLength)));
			int RestBytes = checked((int)(Size - NoOfBufferRW * TransferLength));
			long ActAddress = Address;
			if (RestBytes > 0)
			{
				NoOfBufferRW = checked(NoOfBufferRW + 1);
			}
			int DataIndex = 0;

			for ( int i = 0; i <= NoOfBufferRW - 1; i++)
			{
				if ( i > 0)
				{
					// The address advances before TransferLength shrinks for the last chunk. With
					// Size 130 the chunks therefore start at Address, Address + 59 and Address +
					// 118.
					ActAddress = checked(ActAddress + TransferLength);
				}
          
				if (RestBytes > 0 & i == NoOfBufferRW - 1)
				{
					TransferLength = RestBytes;
				}
				WriteBuffer[0] = 0;
				WriteBuffer[1] = 6;
				// The address is split high byte first: 64500 gives high byte 251 and low byte
				// 244, since 251 * 256 + 244 = 64500. The checked byte casts throw
				// OverflowException for addresses of 65536 or more, and nothing here catches it.
				short AddressHigh = checked((short)Math.Round(Conversion.Int(ActAddress / 256.0)));
				WriteBuffer[2] = checked((byte)AddressHigh);
				short AddressLow = checked((short)(ActAddress - AddressHigh * 256));
				WriteBuffer[3] = checked((byte)AddressLow);
				WriteBuffer[4] = checked((byte)TransferLength);
				int j;
				int loopTo1 = checked(TransferLength + 4);
				// Payload fills bytes 5 to TransferLength + 4, at most byte 63 of the 66-byte
				// buffer. DataIndex runs on across chunks, so ByteArray1 must hold at least Size
				// bytes.
				for (j = 5; j <= loopTo1; j++)
				{
					WriteBuffer[j] = ByteArray1[DataIndex];
					DataIndex = checked(DataIndex + 1);
				}
				// Only WriteBuffer[0] to WriteBuffer[64] are copied into the report struct that is
				// written.
				UpdateWriteBufferWithArray(ref WriteBuffer, ref OutReportBuffer);
				int Written = checked((int)Cnt);
				int WriteResult = WriteFile(HandleToUSBDevice1, ref OutReportBuffer, 65, ref Written, 0);
				Cnt = Written;
				short Status1 = checked((short)WriteResult);
				Status3 = WaitForSingleObject(HandleToUSBDevice1, 1000);
				// A failed or timed-out write ends the whole transfer, and the chunks already sent
				// stay written.
				if (!(Status1 == 1 & Status3 != WAIT_TIMEOUT))
				{
					break;
				}
				
				do
				{
					int BytesRead = checked((int)ByteReturned);
					ReadFile(ReadHandle, ref InReportBuffer, 65, ref BytesRead, ref HIDOverlapped);
					ByteReturned = BytesRead;
					Status3 = WaitForSingleObject(ReadHandle, 1000);
				}
				while (!(InReportBuffer.byte01 == OutReportBuffer.byte01 | Status3 == WAIT_TIMEOUT));
				if (Status3 == WAIT_TIMEOUT)
				{
					Cnt = CloseHandle(HandleToUSBDevice1);
					Cnt = CloseHandle(ReadHandle);
					HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, 0, 0);
					ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					return;
				}
			}
		}

		/// <summary>
		/// Fills ByteArray1[0..Size-1] from EEPROM starting at Address, asking for 63 bytes per
		/// command-5 report. The address is split into bytes 2 and 3 and the length goes in byte 5.
		/// Writes go through DeviceHandle but replies are read on ReadHandle, so that device must
		/// be the one USBOpenDevice opened last. Nothing happens for handle 0, and after a failure
		/// the bytes not yet copied keep their previous values.
		/// </summary>
		private void ReadExternalEEPROM(long DeviceHandle, int Size, byte[] ByteArray1, long Address, bool WithFrame)
		{
			long ByteReturned = 0;
			int Status3 = 0;
			SECURITY_ATTRIBUTES sa = default(SECURITY_ATTRIBUTES);
			int TransferLength;

			if (DeviceHandle != 0)
			{
				long Cnt = 0;
				byte[] ReadBuffer = new byte[66];
				ByteBuffer WriteBuffer = default(ByteBuffer);
				ByteBuffer ReadBuffer2 = default(ByteBuffer);
				TransferLength = 63;
				// The frame count is Size / 63 + 1, rounded: Size 1 gives 1 and Size 130 gives
				// round(3.06) = 3. The copy loop ends the transfer once Size bytes are in, so for
				// Size 63 the second frame is never requested.
				int NoOfBufferRW = checked((int)Math.Round((double)Size / TransferLength + 1));
				for (int i = 0; i <= NoOfBufferRW - 1; i++)
				{
					// Each frame's address steps by 63, so Address 64500 gives frames at 64500,
					// 64563 and 64626.
					long AddFrame = checked(Address + i * TransferLength);
					WriteBuffer.byte00 = 0;
					WriteBuffer.byte01 = 5;
					short Datai = checked((short)Math.Round(Conversion.Int(AddFrame / 256.0)));
					WriteBuffer.byte02 = checked((byte)Datai);
					short DataiRes = checked((short)(AddFrame - Datai * 256));
					WriteBuffer.byte03 = checked((byte)DataiRes);
					WriteBuffer.byte04 = 0;
					WriteBuffer.byte05 = checked((byte)TransferLength);
					int Written = checked((int)Cnt);
					int WriteResult = WriteFile(checked((int)DeviceHandle), ref WriteBuffer, 65, ref Written, 0);
					Cnt = Written;
					short Status1 = checked((short)WriteResult);
					Status3 = WaitForSingleObject(checked((int)DeviceHandle), 1000);
					if (!(Status1 == 1 & Status3 != WAIT_TIMEOUT))
					{
						break;
					}

					do
					{
						int BytesRead = checked((int)ByteReturned);
						ReadFile(ReadHandle, ref ReadBuffer2, 65, ref BytesRead, ref HIDOverlapped);
						ByteReturned = BytesRead;
						Status3 = WaitForSingleObject(ReadHandle, 1000);
					}
					while (!(ReadBuffer2.byte01 == WriteBuffer.byte01 | Status3 == WAIT_TIMEOUT));
					if (Status3 == WAIT_TIMEOUT)
					{

						// a generator that is only being scanned is closed by the caller: reopen only the connected one
						if (DeviceHandle != HandleToUSBDevice1) return;
						Cnt = CloseHandle(HandleToUSBDevice1);
						Cnt = CloseHandle(ReadHandle);
						HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, 0, 0);
						ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref sa, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
						return;

					}

					// The reply is copied into a byte array so it can be indexed. Payload starts
					// at ReadBuffer[2], after the report ID and the echoed command byte.
					UpdateReadBufferArray(ref ReadBuffer, ref ReadBuffer2);

					int NoOfBytes = checked(TransferLength - 1);

					int j;
					for (j = 0; j <= NoOfBytes; j++)
					{
						// Stops before the target index would pass Size - 1. The same test after
						// the loop ends the outer loop once the last byte was copied: with Size 1,
						// only ByteArray1[0] is written.
						if (checked(j + i * TransferLength > Size - 1))
						{
							break;
						}
						ByteArray1[checked(j + i * TransferLength)] = ReadBuffer[checked(j + 2)];
					}
					if (checked(j + i * TransferLength > Size - 1))
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Opens each matching generator in turn, reads its stored address and closes it. The
		/// address text goes to AddressArray and the enumeration index to DeviceNumbers, and
		/// ArraySize ends as the count of generators that opened. Once any device opened, the
		/// arrays have ArraySize + 1 slots and the last one is left unset. NoOfDevices is read but
		/// not changed.
		/// </summary>
		private void GetAddressList(ref long DeviceHandle1, ref short NoOfDevices, ref int ArraySize, ref string[] AddressArray, ref int[] DeviceNumbers, ref int[] ChipNoArray)
		{
			ArraySize = 0;
			// opening each generator takes over the read handle and name of a connected one: keep them
			int ConnectedReadHandle = ReadHandle;
			string ConnectedDeviceName = DeviceName1;
			string DevName = "";
			string AddressText;
			int HidIndex = 0;
			// The bound works out to the current device count minus one, whatever NoOfDevices
			// held. For example, NoOfDevices 4 with 5 devices now present gives FirstDevice -1 and
			// bound 4 - (-1) - 1 = 4.
			short FirstDevice = checked((short)(NoOfDevices - GetNoOfMyHid()));
			long loopTo = checked((short)(NoOfDevices - FirstDevice) - 1);
			for (long i = 0; i <= loopTo; i++)
			{
				Application.DoEvents();
				DevName = "";
				short tempref_HidIndex = checked((short)HidIndex);
				VariantType tempref_DeviceNo = (VariantType)checked((int)i);
				// HidIndex receives the total match count. The call does not change the index, so
				// i keeps its value.
				bool Found = GetMyHid_Info(ref tempref_HidIndex, ref tempref_DeviceNo, ref DevName);
				i = (int)tempref_DeviceNo;
				HidIndex = tempref_HidIndex;
				Application.DoEvents();
				if (Found)
				{
					Application.DoEvents();
					// Open the device
					long OpenFlags = 0;
					DeviceHandle1 = USBOpenDevice(ref DevName, ref OpenFlags);
					Application.DoEvents();
					if (DeviceHandle1 > 0)
					{
						// Read the address of the device
						AddressText = Strings.Format(Read_Address(ref DeviceHandle1), "0");
						AddressText = Strings.Format(Read_Address(ref DeviceHandle1), "0");
						Application.DoEvents();

						// Close device interface.
						CloseHandle(checked((int)DeviceHandle1));
						CloseHandle(ReadHandle);
						DeviceHandle1 = 0;
						Application.DoEvents();
						ArraySize = checked(ArraySize + 1);
						Array.Resize(ref AddressArray, checked(ArraySize + 1));
						Array.Resize(ref DeviceNumbers, checked(ArraySize + 1));
						Array.Resize(ref ChipNoArray, checked(ArraySize + 1));
						// Index ArraySize - 1 is the entry just added, so the first device that
						// opened lands at 0.
						DeviceNumbers[checked(ArraySize - 1)] = (int)i;
						AddressArray[checked(ArraySize - 1)] = AddressText;
					}
				}
			}
			DeviceHandle1 = 0;
			// The scan never closed the saved handle, because each close above targets only the
			// handle just opened. Restoring it and the name lets a connected generator keep
			// working after the scan.
			ReadHandle = ConnectedReadHandle;
			DeviceName1 = ConnectedDeviceName;
			Application.DoEvents();
		}
		/// <summary>
		/// Returns the number of matching generators and sets Add_List to their addresses separated
		/// by single spaces, such as "3 5 12". Generators that fail to open are counted but not
		/// listed. With none present it returns 0 and leaves Add_List unchanged.
		/// </summary>
		public int Get_Available_Address_List(ref string Add_List)
		{
			int result;
			string[] AddressArray = null;
			int[] DeviceNumbers = null;
			int[] ChipNoArray = null;
			long DevConnected = 0;
			int ArraySize = 0;
			
			long NrOfSlaves = GetNoOfMyHid();
			if (NrOfSlaves == 0)
			{
				result = 0;
			}
			else
			{
				if (NrOfSlaves > 0)
				{ 
					short NoOfDevices = checked((short)NrOfSlaves);
					// DevConnected only receives the scan's scratch handle and ends at 0.
					GetAddressList(ref DevConnected, ref NoOfDevices, ref ArraySize, ref AddressArray, ref DeviceNumbers, ref ChipNoArray);
					NrOfSlaves = NoOfDevices;
				}
				string temp_AvailableAddress = "";
				int loopTo = checked(ArraySize - 1);
				int i;
				for (i = 0; i <= loopTo; i++)
				{
					temp_AvailableAddress += " " + AddressArray[i];
				}
				// Trim removes the leading space that the first append adds.
				temp_AvailableAddress = Strings.Trim(temp_AvailableAddress);
				Add_List = temp_AvailableAddress;
				result = checked((int)NrOfSlaves);
			}
			return result;
		}
	}
}
