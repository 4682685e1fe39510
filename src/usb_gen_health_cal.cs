/*
 * Reads identification, health and calibration values from a USB HID generator by exchanging
 * 65-byte reports over the class-wide handles HandleToUSBDevice1 (writes) and ReadHandle
 * (overlapped reads through HIDOverlapped). Every query uses the same sequence: put a command code
 * in byte01 and write the report, wait up to 1000 ms, then keep reading until a reply echoes that
 * code in its byte01 or a wait times out. On a timeout both handles are closed and reopened from
 * DeviceName1, so the next query starts on fresh handles while this one returns its default value.
 * Because all queries share ReadHandle and HIDOverlapped, one query must finish before another
 * starts, and both handles must already be open. FindDeviceName4SN opens each enumerated HID
 * device in turn to match a serial number to a device path.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Linq;
using System.Windows.Forms;


 
// This library implements user-space native USB support
// Public client functions use HID Write/Read Reports to perform desired task
 
namespace teltaTia
{
	// *************************************************************************************************/
	// Name of the class for this project can't be called ?usb?
	// because it conflicts with .NET VB standard global declarations in VBIDE

	public partial class usb_gen
	{
		
		// *************************************************************************************************/
		
		private string FindDeviceName4SN(ref string SNRequest)
		{
			// Holds the result: it stays empty unless some enumerated device reports a serial
			// equal to SNRequest, in which case it becomes that device's path. SNRequest is only
			// read, even though it is passed by ref.
			string FindDeviceName4SN = "";
			long tmpHandle;
			int MyHid_Info_Size = 0, N4Hids = 0;
			long i;
			short MyHid_Info_Indx = 0;
			
			short j;
			string[] MyHid_SN_List = null;
			int[] MyHid_Indx_List = null, MyHid_remove_List = null;
			string mPath;
			string tmpSN = null;
			
			// MyHid_Info_Size is 0 here, so j is minus the device count and the loop bound below
			// is count - 1. For example, 3 devices give j = -3 and a bound of 0 - (-3) - 1 = 2, so
			// i runs 0, 1, 2. The checked short casts throw OverflowException if the count does
			// not fit in a short.
			j = checked((short)(MyHid_Info_Size - GetNoOfMyHid()));
			{
				for (i = 0; i <= (checked((short)(MyHid_Info_Size - j)) - 1); i = checked(i + 1))
				{
					// Lets the Windows Forms message loop handle pending messages between the
					// blocking device calls, so the UI keeps responding during the scan. Event
					// handlers can therefore run while the scan is in progress.
					Application.DoEvents();
					
					// *************************************************************************************************/
					
					mPath = "";
					// The loop index goes through a VariantType-typed ref argument and is read
					// back afterwards, so any value GetMyHid_Info writes there replaces the loop
					// counter.
					VariantType argIndex = (VariantType)checked((int)i);
					// Looks up entry i and fills mPath with its device path. When it reports no
					// entry found, the device is skipped and nothing is opened.
					bool argFound = GetMyHid_Info(ref MyHid_Info_Indx, ref argIndex, ref mPath);
					i = (int)argIndex;
					
					Application.DoEvents();
					
					if (argFound)
					{
						
						Application.DoEvents();
						
						// *************************************************************************************************/
						long argOption = 0;
						// Opens the candidate device by its path. Only a positive handle counts as
						// success; zero or negative results skip the serial read and the close
						// calls.
						tmpHandle = USBOpenDevice(ref mPath, ref argOption);
						
						Application.DoEvents();
						
						if (tmpHandle > 0L)
						{
							// Reads the device's serial into tmpSN. tmpSN is shared across loop
							// iterations, so it can still hold the previous device's serial if
							// this read leaves it unchanged.
							var argtmpResult = ReadSN(ref tmpHandle, ref tmpSN);
							
							// A blank serial gets one more read attempt, because a first reply can
							// come back empty. Operators.CompareString treats a null string the
							// same as "", so a null tmpSN also triggers the retry.
							if (Operators.CompareString(tmpSN, "", false) == 0)
							{
								var argtmpResult1 = ReadSN(ref tmpHandle, ref tmpSN);
							}
							
							// The comparison is binary (case-sensitive, ordinal). The loop does
							// not stop at a match, so when several devices carry the same serial,
							// the last one scanned decides the returned path.
							if (Operators.CompareString(tmpSN, SNRequest, false) == 0)
							{
								FindDeviceName4SN = mPath;
							}
							
							Application.DoEvents();
							
							// Closes the probe handle and also the shared ReadHandle. Every query
							// method in this file reads through ReadHandle, so it must be valid
							// again before any of them runs.
							var argtmpResult2 = CloseHandle(checked((int)tmpHandle));
							// The OS defined handle
							var argtmpResult3 = CloseHandle(ReadHandle);
							// The OS defined handle
							tmpHandle = 0;
							// The usb_LANVATO defined handle
							Application.DoEvents();
							// Each opened device grows the three local lists by one slot.
							// Utils.CopyArray keeps the existing elements, and each array ends
							// with one slot more than the number of entries, so entry k sits at
							// index k - 1.
							N4Hids = checked(N4Hids + 1);
							checked {
								MyHid_SN_List = (string[])Utils.CopyArray((Array)MyHid_SN_List, new string[N4Hids + 1]);
								MyHid_Indx_List = (int[])Utils.CopyArray((Array)MyHid_Indx_List, new int[N4Hids + 1]);
								MyHid_remove_List = (int[])Utils.CopyArray((Array)MyHid_remove_List, new int[N4Hids + 1]);
							}
							// Records the enumeration index and the serial read for the device
							// just probed, whether or not it matched.
							MyHid_Indx_List[checked(N4Hids - 1)] = checked((int)i);
							MyHid_SN_List[checked(N4Hids - 1)] = tmpSN;
						}
					}
					
					// *************************************************************************************************/
				}
			}
			
			// *************************************************************************************************/
			tmpHandle = 0;
			// The usb_LANVATO defined handle
			Application.DoEvents();
			// *************************************************************************************************/
			return FindDeviceName4SN;
		}
		// *****************************************************************************
		// Read the Noise_Spur_Mode value from the device eeprom
		// *****************************************************************************
		public int Get_Noise_Spur_Mode(ref int nsm)
		{
			// Returns 1 when the device answered and nsm was set from the reply, and 0 on a write
			// failure, a timeout or any exception. nsm keeps its old value in every failing case.
			int Get_Noise_Spur_Mode = default;
			int BytesWritten = 0;
			int BytesRead = 0;
			int waitResult;
			ByteBuffer ReadBuffer = default;
			ByteBuffer WriteBuffer = default;
			SECURITY_ATTRIBUTES MySecurityAttributes = default;
			
			Get_Noise_Spur_Mode = 0;
			try
			{
				// *************************************************************************************************/
				WriteBuffer.byte00 = 0;
				// The command code goes in byte01 and is also the echo the read loop waits for.
				// byte02 = 1 is an extra request argument, which the other queries in this file
				// leave at zero.
				WriteBuffer.byte01 = 107;
				WriteBuffer.byte02 = 1;
				// The assignment replaces the byte count with the value WriteFile returns, so
				// BytesWritten == 1 below tests whether the call succeeded, not how many bytes
				// were sent.
				BytesWritten = WriteFile(HandleToUSBDevice1, ref WriteBuffer, 65, ref BytesWritten, 0);
				// *************************************************************************************************/
				//readbuffer is the data packet sent back by the trainer
				waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
				
				// The single & evaluates both operands. Both are plain comparisons, so the outcome
				// is the same as with &&.
				if (BytesWritten == 1 & waitResult != WAIT_TIMEOUT)
				{
					// Replies whose byte01 is not this command's code are discarded and another
					// report is read. The loop ends only on a matching echo or a 1000 ms wait
					// timeout, so a device that keeps sending unrelated reports keeps the loop
					// running.
					do
					{
						// *************************************************************************************************/
						ReadFile(ReadHandle, ref ReadBuffer, 65, ref BytesRead, ref HIDOverlapped);
						// *************************************************************************************************/
						waitResult = WaitForSingleObject(ReadHandle, 1000);
					} while (!(ReadBuffer.byte01 == WriteBuffer.byte01 | waitResult == WAIT_TIMEOUT));
					
					// A timeout leaves the result at 0 and resets the connection: both handles are
					// closed and reopened from DeviceName1.
					if (waitResult == WAIT_TIMEOUT)
					{
						Get_Noise_Spur_Mode = 0;
						
						// *************************************************************************************************/
						var argtmpResult = CloseHandle(HandleToUSBDevice1);
						var argtmpResult1 = CloseHandle(ReadHandle);
						// The write handle is opened without flags (synchronous), while ReadHandle
						// gets FILE_FLAG_OVERLAPPED because the read loop passes HIDOverlapped to
						// ReadFile. The opposite order would break the read loop.
						HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref 
																						MySecurityAttributes, OPEN_EXISTING, 0, 0);
						ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref 
																						MySecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
						// *************************************************************************************************/
					}
					else
					{
						// The mode is the single byte after the echoed command code, so nsm is
						// always in 0 to 255.
						nsm = ReadBuffer.byte02;
						Get_Noise_Spur_Mode = 1;
					}
				}
			}
			catch (Exception exc)
			{
				// The exception is swallowed: the caller sees only the 0 result.
				Get_Noise_Spur_Mode = 0;
			}
			
			return Get_Noise_Spur_Mode;
		}

		/// <summary>
		/// Returns the temperature as parsed from the reply's text, or 0 when the write fails or
		/// the reply times out. Unlike Get_Noise_Spur_Mode, this method has no try/catch, so
		/// exceptions from the device calls reach the caller.
		/// </summary>
		public float GetDeviceTemperature()
		{
			float GetDeviceTemperature = default;
			int BytesWritten = 0;
			int BytesRead = 0;
			int waitResult;
			byte[] Buf = new byte[66];
			ByteBuffer ReadBuffer = default;
			ByteBuffer WriteBuffer = default;
			SECURITY_ATTRIBUTES MySecurityAttributes = default;
			string sBuf;
			int i;
			
			
			// *************************************************************************************************/
			WriteBuffer.byte00 = 0;
			WriteBuffer.byte01 = 114;
			// The same protocol as Get_Noise_Spur_Mode, with only the command code set in the
			// request.
			BytesWritten = WriteFile(HandleToUSBDevice1, ref WriteBuffer, 65, ref BytesWritten, 0);
			// *************************************************************************************************/
			
			//readbuffer is the data packet sent back by the trainer
			waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
			
			// When the write fails, no read is attempted and the method returns 0. 0 is also
			// returned on a timeout, so the caller cannot tell a failure from a reading of zero.
			if (BytesWritten == 1 & waitResult != WAIT_TIMEOUT)
			{
				do
				{
					// *************************************************************************************************/
					ReadFile(ReadHandle, ref ReadBuffer, 65, ref BytesRead, ref HIDOverlapped);
					// *************************************************************************************************/
					waitResult = WaitForSingleObject(ReadHandle, 1000);
				} while (!(ReadBuffer.byte01 == WriteBuffer.byte01 | waitResult == WAIT_TIMEOUT));
				
				// The connection reset leaves the result at its default of 0.
				if (waitResult == WAIT_TIMEOUT)
				{
					// *************************************************************************************************/
					var argtmpResult = CloseHandle(HandleToUSBDevice1);
					var argtmpResult1 = CloseHandle(ReadHandle);
					HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, 0, 0);
					ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					// *************************************************************************************************/
				}
				else
				{
					
					// Copies the reply report into Buf, which is then scanned byte by byte.
					UpdateReadBufferArray(ref Buf, ref ReadBuffer);
					
					sBuf = "";
					// Collects up to 20 characters starting at Buf[2] and stops at the first zero
					// byte. A reply whose first text byte is zero yields an empty string, and text
					// longer than 20 bytes is cut off.
					for (i = 0; i <= 19; i++)
					{
						if (Buf[2 + i] != 0)
						{
							sBuf = sBuf + Strings.Chr((Buf[2 + i]));
						}
						else
						{
							break;
						}
					}
					
					// Conversion.Val parses the leading number and ignores what follows. For
					// example, "36.5C" gives 36.5, and an empty or non-numeric string gives 0.
					GetDeviceTemperature = (float)Conversion.Val(sBuf) ;
				}
			}
			
			return GetDeviceTemperature;
		}
		
	
		/// <summary>
		/// Returns the counter parsed from the reply's text, or 0 on a write failure or a timeout.
		/// The text is decoded the same way as in GetDeviceTemperature, then converted to a whole
		/// number.
		/// </summary>
		private long GetGenOnOffCounter()
		{
			long GetGenOnOffCounter = default;
			int BytesWritten = 0;
			int BytesRead = 0;
			int waitResult;
			byte[] Buf = new byte[66];
			ByteBuffer ReadBuffer = default;
			ByteBuffer WriteBuffer = default;
			SECURITY_ATTRIBUTES MySecurityAttributes = default;
			string sBuf;
			int i;
			
			
			// *************************************************************************************************/
			WriteBuffer.byte00 = 0;
			WriteBuffer.byte01 = 50;
			BytesWritten = WriteFile(HandleToUSBDevice1, ref WriteBuffer, 65, ref BytesWritten, 0);
			// *************************************************************************************************/
			
			//readbuffer is the data packet sent back by the trainer
			waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
			
			if (BytesWritten == 1 & waitResult != WAIT_TIMEOUT)
			{
				do
				{
					// *************************************************************************************************/
					ReadFile(ReadHandle, ref ReadBuffer, 65, ref BytesRead, ref HIDOverlapped);
					// *************************************************************************************************/
					waitResult = WaitForSingleObject(ReadHandle, 1000);
				} while (!(ReadBuffer.byte01 == WriteBuffer.byte01 | waitResult == WAIT_TIMEOUT));
				
				if (waitResult == WAIT_TIMEOUT)
				{
					// *************************************************************************************************/
					var argtmpResult = CloseHandle(HandleToUSBDevice1);
					var argtmpResult1 = CloseHandle(ReadHandle);
					HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, 0, 0);
					ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					// *************************************************************************************************/
				}
				else
				{
					
					UpdateReadBufferArray(ref Buf, ref ReadBuffer);
					
					sBuf = "";
					for (i = 0; i <= 19; i++)
					{
						if (Buf[2 + i] != 0)
						{
							sBuf = sBuf + Strings.Chr((Buf[2 + i]));
						}
						else
						{
							break;
						}
					}
					
					// Math.Round rounds halves to the nearest even number, so "12.5" gives 12 and
					// "13.5" gives 14. The checked cast throws OverflowException for values beyond
					// the long range, and nothing here catches it.
					GetGenOnOffCounter = checked((long)Math.Round(Conversion.Val(sBuf)));
				}
			}
			
			return GetGenOnOffCounter;
		}
		
		
		
		/// <summary>
		/// Returns the operation time parsed as a whole number from the reply's text, or 0 on a
		/// write failure or a timeout. It follows the same exchange and decoding as
		/// GetGenOnOffCounter, with its own command code.
		/// </summary>
		public long GetGenOperationTime()
		{
			long GetGenOperationTime = default;
			int BytesWritten = 0;
			int BytesRead = 0;
			int waitResult;
			byte[] Buf = new byte[66];
			ByteBuffer ReadBuffer = default;
			ByteBuffer WriteBuffer = default;
			SECURITY_ATTRIBUTES MySecurityAttributes = default;
			string sBuf;
			
			int i;
			
			// *************************************************************************************************/
			WriteBuffer.byte00 = 0;
			WriteBuffer.byte01 = 52;
			BytesWritten = WriteFile(HandleToUSBDevice1, ref WriteBuffer, 65, ref BytesWritten, 0);
			// *************************************************************************************************/
			
			//readbuffer is the data packet sent back by the trainer
			waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
			
			if (BytesWritten == 1 & waitResult != WAIT_TIMEOUT)
			{
				do
				{
					// *************************************************************************************************/
					ReadFile(ReadHandle, ref ReadBuffer, 65, ref BytesRead, ref HIDOverlapped);
					// *************************************************************************************************/
					waitResult = WaitForSingleObject(ReadHandle, 1000);
				} while (!(ReadBuffer.byte01 == WriteBuffer.byte01 | waitResult == WAIT_TIMEOUT));
				
				if (waitResult == WAIT_TIMEOUT)
				{
					// *************************************************************************************************/
					var argtmpResult = CloseHandle(HandleToUSBDevice1);
					var argtmpResult1 = CloseHandle(ReadHandle);
					HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, 0, 0);
					ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					// *************************************************************************************************/
				}
				else
				{
					
					UpdateReadBufferArray(ref Buf, ref ReadBuffer);
					
					 
					sBuf = "";
					for (i = 0; i <= 19; i++)
					{
						if (Buf[2 + i] != 0)
						{
							sBuf = sBuf + Strings.Chr((Buf[2 + i]));
						}
						else
						{
							break;
						}
					}
					
					// As in GetGenOnOffCounter, a non-numeric reply gives 0, and an out-of-range
					// value throws OverflowException to the caller.
					GetGenOperationTime = checked((long)Math.Round(Conversion.Val(sBuf)));
				}
			}
			
			return GetGenOperationTime;
		}
		
		/// <summary>
		/// Returns the numeric value parsed from the reply's text, rounded to a whole number, or 0
		/// when the exchange fails or times out.
		/// </summary>
		public long GetCALReminderOTVal()
		{
			long GetCALReminderOTVal = default;
			int BytesWritten = 0;
			int BytesRead = 0;
			int waitResult;
			byte[] Buf = new byte[66];
			ByteBuffer ReadBuffer = default;
			ByteBuffer WriteBuffer = default;
			SECURITY_ATTRIBUTES MySecurityAttributes = default;
			string sBuf;
			int i;
			
			// *************************************************************************************************/
			WriteBuffer.byte00 = 0;
			WriteBuffer.byte01 = 59;
			BytesWritten = WriteFile(HandleToUSBDevice1, ref WriteBuffer, 65, ref BytesWritten, 0);
			// *************************************************************************************************/
			//readbuffer is the data packet sent back by the trainer
			waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
			
			if (BytesWritten == 1 & waitResult != WAIT_TIMEOUT)
			{
				do
				{
					// *************************************************************************************************/
					ReadFile(ReadHandle, ref ReadBuffer, 65, ref BytesRead, ref HIDOverlapped);
					// *************************************************************************************************/
					waitResult = WaitForSingleObject(ReadHandle, 1000);
				} while (!(ReadBuffer.byte01 == WriteBuffer.byte01 | waitResult == WAIT_TIMEOUT));
				
				if (waitResult == WAIT_TIMEOUT)
				{
					// *************************************************************************************************/
					var argtmpResult = CloseHandle(HandleToUSBDevice1);
					var argtmpResult1 = CloseHandle(ReadHandle);
					HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, 0, 0);
					ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					// *************************************************************************************************/
				}
				else
				{
					
					UpdateReadBufferArray(ref Buf, ref ReadBuffer);
					
					sBuf = "";
					for (i = 0; i <= 19; i++)
					{
						if (Buf[2 + i] != 0)
						{
							sBuf = sBuf + Strings.Chr((Buf[2 + i]));
						}
						else
						{
							break;
						}
					}
					
					// The text goes through Conversion.Val, then banker's rounding, then a checked
					// cast, so "1500" gives 1500 and "abc" gives 0.
					GetCALReminderOTVal = checked((long)Math.Round(Conversion.Val(sBuf)));
				}
			}
			
			return GetCALReminderOTVal;
		}

		/// <summary>
		/// Returns the raw byte after the echoed command code (0 to 255). Failure also returns 0,
		/// so a 0 result is ambiguous.
		/// </summary>
		public int GetCALReminderOTValIsRequired()
		{
		    int GetCALReminderOTValIsRequired = default;
		    int BytesWritten = 0;
		    int BytesRead = 0;
		    int waitResult;
		    byte[] Buf = new byte[66];
		    ByteBuffer ReadBuffer = default;
		    ByteBuffer WriteBuffer = default;
		    SECURITY_ATTRIBUTES MySecurityAttributes = default;

		    // *************************************************************************************************/
		    WriteBuffer.byte00 = 0;
		    WriteBuffer.byte01 = 64;
		    BytesWritten = WriteFile(HandleToUSBDevice1, ref WriteBuffer, 65, ref BytesWritten, 0);
		    // *************************************************************************************************/
		    //readbuffer is the data packet sent back by the trainer
		    waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);

		    if (BytesWritten == 1 & waitResult != WAIT_TIMEOUT)
		    {
		        do
		        {
		            // *************************************************************************************************/
		            ReadFile(ReadHandle, ref ReadBuffer, 65, ref BytesRead, ref HIDOverlapped);
		            // *************************************************************************************************/
		            waitResult = WaitForSingleObject(ReadHandle, 1000);
		        } while (!(ReadBuffer.byte01 == WriteBuffer.byte01 | waitResult == WAIT_TIMEOUT));

		        if (waitResult == WAIT_TIMEOUT)
		        {
		            // *************************************************************************************************/
		            var argtmpResult = CloseHandle(HandleToUSBDevice1);
		            var argtmpResult1 = CloseHandle(ReadHandle);
		            HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, 0, 0);
		            ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
		            // *************************************************************************************************/
		        }
		        else
		        {
		            UpdateReadBufferArray(ref Buf, ref ReadBuffer);

		            // The flag comes from the report struct directly. The Buf copy made just above
		            // is not read here.
		            GetCALReminderOTValIsRequired = ReadBuffer.byte02;
		        }
		    }

		    return GetCALReminderOTValIsRequired;
		}
		
		/// <summary>
		/// Returns the reply's text, up to 20 characters, unconverted. On a write failure or a
		/// timeout it returns null (the string default) rather than "", so callers have to handle
		/// null.
		/// </summary>
		public string GetCALReminderDate()
		{
			string GetCALReminderDate = default;
			int BytesWritten = 0;
			int BytesRead = 0;
			int waitResult;
			byte[] Buf = new byte[66];
			ByteBuffer ReadBuffer = default;
			ByteBuffer WriteBuffer = default;
			SECURITY_ATTRIBUTES MySecurityAttributes = default;
			string sBuf;
			int i;
			
			// *************************************************************************************************/
			WriteBuffer.byte00 = 0;
			WriteBuffer.byte01 = 57;
			BytesWritten = WriteFile(HandleToUSBDevice1, ref WriteBuffer, 65, ref BytesWritten, 0);
			// *************************************************************************************************/
			
			//readbuffer is the data packet sent back by the trainer
			waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
			
			if (BytesWritten == 1 & waitResult != WAIT_TIMEOUT)
			{
				do
				{
					// *************************************************************************************************/
					ReadFile(ReadHandle, ref ReadBuffer, 65, ref BytesRead, ref HIDOverlapped);
					// *************************************************************************************************/
					waitResult = WaitForSingleObject(ReadHandle, 1000);
				} while (!(ReadBuffer.byte01 == WriteBuffer.byte01 | waitResult == WAIT_TIMEOUT));
				
				if (waitResult == WAIT_TIMEOUT)
				{
					// *************************************************************************************************/
					var argtmpResult = CloseHandle(HandleToUSBDevice1);
					var argtmpResult1 = CloseHandle(ReadHandle);
					HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, 0, 0);
					ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					// *************************************************************************************************/
				}
				else
				{
					
					UpdateReadBufferArray(ref Buf, ref ReadBuffer);
					
					sBuf = "";
					// Stops at the first zero byte or after 20 characters, whichever comes first.
					for (i = 0; i <= 19; i++)
					{
						if (Buf[2 + i] != 0)
						{
							sBuf = sBuf + Strings.Chr((Buf[2 + i]));
						}
						else
						{
							break;
						}
					}
					
					// The text is returned as the device sent it, with no parsing or validation.
					GetCALReminderDate = sBuf;
				}
			}
			
			return GetCALReminderDate;
		}
		
		
		/// <summary>
		/// Like GetCALReminderOTValIsRequired, it returns the raw byte after the echo, or 0 when
		/// the exchange fails or times out.
		/// </summary>
		public int GetCALReminderDateIsRequired()
		{
			int GetCALReminderDateIsRequired = default;
			int BytesWritten = 0;
			int BytesRead = 0;
			int waitResult;
			byte[] Buf = new byte[66];
			ByteBuffer ReadBuffer = default;
			ByteBuffer WriteBuffer = default;
			SECURITY_ATTRIBUTES MySecurityAttributes = default;
			
			// *************************************************************************************************/
			WriteBuffer.byte00 = 0;
			WriteBuffer.byte01 = 65;
			BytesWritten = WriteFile(HandleToUSBDevice1, ref WriteBuffer, 65, ref BytesWritten, 0);
			// *************************************************************************************************/
			
			//readbuffer is the data packet sent back by the trainer
			waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
			
			if (BytesWritten == 1 & waitResult != WAIT_TIMEOUT)
			{
				do
				{
					// *************************************************************************************************/
					ReadFile(ReadHandle, ref ReadBuffer, 65, ref BytesRead, ref HIDOverlapped);
					// *************************************************************************************************/
					waitResult = WaitForSingleObject(ReadHandle, 1000);
				} while (!(ReadBuffer.byte01 == WriteBuffer.byte01 | waitResult == WAIT_TIMEOUT));
				
				if (waitResult == WAIT_TIMEOUT)
				{
					// *************************************************************************************************/
					var argtmpResult = CloseHandle(HandleToUSBDevice1);
					var argtmpResult1 = CloseHandle(ReadHandle);
					HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, 0, 0);
					ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					// *************************************************************************************************/
				}
				else
				{
					
					UpdateReadBufferArray(ref Buf, ref ReadBuffer);
					
					// The flag is the single byte after the echoed command code.
					GetCALReminderDateIsRequired = ReadBuffer.byte02;
				}
			}
			
			return GetCALReminderDateIsRequired;
		}
		
		
		
		
		
		/// <summary>
		/// Builds a five-byte big-endian integer from byte02 to byte06 and divides it by one
		/// million. It returns 0 on a write failure or a timeout.
		/// </summary>
		private double GetGenMaxFreqAlter()
		{
			double GetGenMaxFreqAlter = default;
			int BytesWritten = 0;
			int waitResult;
			int BytesRead = 0;
			ByteBuffer ReadBuffer = default;
			ByteBuffer WriteBuffer = default;
			SECURITY_ATTRIBUTES MySecurityAttributes = default;
			
			// *************************************************************************************************/
			WriteBuffer.byte00 = 0;
			WriteBuffer.byte01 = 43;
			BytesWritten = WriteFile(HandleToUSBDevice1, ref WriteBuffer, 65, ref BytesWritten, 0);
			// *************************************************************************************************/
			
			//readbuffer is the data packet sent back by the trainer
			waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
			
			if (BytesWritten == 1 & waitResult != WAIT_TIMEOUT)
			{
				do
				{
					// *************************************************************************************************/
					ReadFile(ReadHandle, ref ReadBuffer, 65, ref BytesRead, ref HIDOverlapped);
					// *************************************************************************************************/
					waitResult = WaitForSingleObject(ReadHandle, 1000);
				} while (!(ReadBuffer.byte01 == WriteBuffer.byte01 | waitResult == WAIT_TIMEOUT));
				
				if (waitResult == WAIT_TIMEOUT)
				{
					// *************************************************************************************************/
					var argtmpResult = CloseHandle(HandleToUSBDevice1);
					var argtmpResult1 = CloseHandle(ReadHandle);
					HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, 0, 0);
					ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
					// *************************************************************************************************/
				}
				else
				{
					
					// byte02 is the most significant byte. For example, bytes 0, 0x3B, 0x9A, 0xCA,
					// 0x00 give 1,000,000,000, which divides to 1000.0. The largest possible value
					// is 256^5 - 1, about 1.1e12, so the result stays below about 1,099,511.63,
					// and the double holds it exactly before the division.
					GetGenMaxFreqAlter = ((Math.Pow(256, 4) * ReadBuffer.byte02 + Math.Pow(256, 3) * ReadBuffer.byte03 + Math.Pow(256, 2) * ReadBuffer.byte04 + 256 * ReadBuffer.byte05 + ReadBuffer.byte06)) / (1000 * 1000);
					
				}
			}
			
			return GetGenMaxFreqAlter;
		}
		
		
		/// <summary>
		/// Fills ModelName with the reply's text (up to 20 characters) and returns the WriteFile
		/// success value, 1 in practice. On a write failure, a timeout or an exception it returns 0
		/// and sets ModelName to "", so callers can test either the return value or the name.
		/// </summary>
		public int Read_ModelName(ref string ModelName)
		{
			int Read_ModelName = default;
			int BytesWritten = 0;
			int waitResult;
			int BytesRead = 0;
			byte[] Buf = new byte[66];
			ByteBuffer ReadBuffer = default;
			ByteBuffer WriteBuffer = default;
			SECURITY_ATTRIBUTES MySecurityAttributes = default;
			int i;
			
			try
			{
				// *************************************************************************************************/
				WriteBuffer.byte00 = 0;
				WriteBuffer.byte01 = 40;
				BytesWritten = WriteFile(HandleToUSBDevice1, ref WriteBuffer, 65, ref BytesWritten, 0);
				// *************************************************************************************************/
				
				//readbuffer is the data packet sent back by the trainer
				waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
				
				if (BytesWritten == 1 & waitResult != WAIT_TIMEOUT)
				{
					
					do
					{
						// *************************************************************************************************/
						ReadFile(ReadHandle, ref ReadBuffer, 65, ref BytesRead, ref HIDOverlapped);
						// *************************************************************************************************/
						waitResult = WaitForSingleObject(ReadHandle, 1000);
					} while (!(ReadBuffer.byte01 == WriteBuffer.byte01 | waitResult == WAIT_TIMEOUT));
					
					if (waitResult == WAIT_TIMEOUT)
					{
						// *************************************************************************************************/
						var argtmpResult = CloseHandle(HandleToUSBDevice1);
						var argtmpResult1 = CloseHandle(ReadHandle);
						HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, 0, 0);
						ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
						// *************************************************************************************************/
						Read_ModelName = 0;
						// On a timeout, ModelName is cleared as well as the result zeroed, so the
						// caller never gets a stale name.
						ModelName = "";
					}
					else
					{
						
						UpdateReadBufferArray(ref Buf, ref ReadBuffer);
						
						//create buffer for model name                        
						ModelName = "";
						// Same text extraction as the other queries: bytes from Buf[2] onward,
						// stopping at a zero byte or after 20 characters.
						for (i = 0; i <= 19; i++)
						{
							if (Buf[2 + i] != 0)
							{
								ModelName = ModelName + Strings.Chr((Buf[2 + i]));
							}
							else
							{
								break;
							}
						}
						
						// Returns the value WriteFile returned, which equals 1 here because the
						// branch requires it.
						Read_ModelName = (int)BytesWritten;
					}
				}
				else
				{
					// A failed write also clears ModelName.
					Read_ModelName = 0;
					ModelName = "";
				}
			}
			
			catch (Exception exc)
			{
				// Any exception from the device calls ends with the same cleared result as a
				// failed write.
				Read_ModelName = 0;
				ModelName = "";
			}
			return Read_ModelName;
		}
		
		
		
		/// <summary>
		/// Sends the model-name request through the given DeviceHandle, but reads the reply through
		/// the shared ReadHandle. ModelName changes only on success, and every failure returns 0.
		/// </summary>
		private int Read_ModelNamePrivate(long DeviceHandle, ref string ModelName)
		{
			int Read_ModelNamePrivate = default;
			int BytesWritten = 0;
			int waitResult;
			int BytesRead = 0;
			byte[] Buf = new byte[66];
			ByteBuffer ReadBuffer = default;
			ByteBuffer WriteBuffer = default;
			SECURITY_ATTRIBUTES MySecurityAttributes = default;
			int i;
			
			try
			{
				// *************************************************************************************************/
				WriteBuffer.byte00 = 0;
				WriteBuffer.byte01 = 40;
				// The checked cast throws OverflowException for a handle above the int range. The
				// catch below turns that into a 0 result.
				BytesWritten = WriteFile(checked((int)DeviceHandle), ref WriteBuffer, 65, ref BytesWritten, 0);
				// *************************************************************************************************/
				
				//readbuffer is the data packet sent back by the trainer
				waitResult = WaitForSingleObject(checked((int)DeviceHandle), 1000);
				
				if (BytesWritten == 1 & waitResult != WAIT_TIMEOUT)
				{
					
					do
					{
						// *************************************************************************************************/
						ReadFile(ReadHandle, ref ReadBuffer, 65, ref BytesRead, ref HIDOverlapped);
						// *************************************************************************************************/
						waitResult = WaitForSingleObject(ReadHandle, 1000);
					} while (!(ReadBuffer.byte01 == WriteBuffer.byte01 | waitResult == WAIT_TIMEOUT));
					
					// On a timeout the method returns 0 and ModelName keeps its previous value.
					if (waitResult == WAIT_TIMEOUT)
					{
						// *************************************************************************************************/
						// a generator that is only being scanned is closed by the caller: reopen only the connected one
						if (DeviceHandle != HandleToUSBDevice1) return Read_ModelNamePrivate;
						// This point is reached only when DeviceHandle is the connected device, so
						// resetting the shared handles affects that device alone.
						var argtmpResult = CloseHandle(HandleToUSBDevice1);
						var argtmpResult1 = CloseHandle(ReadHandle);
						HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, 0, 0);
						ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref MySecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
						// *************************************************************************************************/
					}
					else
					{
						
						UpdateReadBufferArray(ref Buf, ref ReadBuffer);
						
						//create buffer for model name                        
						ModelName = "";
						for (i = 0; i <= 19; i++)
						{
							if (Buf[2 + i] != 0)
							{
								ModelName = ModelName + Strings.Chr((Buf[2 + i]));
							}
							else
							{
								break;
							}
						}
						
						// Returns the value WriteFile returned, which is 1 on this path.
						Read_ModelNamePrivate = (int)BytesWritten;
					}
				}
				else
				{
					// A failed write returns 0 without touching ModelName.
					Read_ModelNamePrivate = 0;
				}
				 
				
			}
			
			catch (Exception exc)
			{
				// Exceptions, including the overflow from the handle cast, give 0 and leave
				// ModelName unchanged.
				Read_ModelNamePrivate = 0;
			}
			return Read_ModelNamePrivate;
		}
		
	
	}
}
