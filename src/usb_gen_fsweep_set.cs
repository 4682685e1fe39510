/*
 * Drives the frequency-sweep and power-sweep settings of a USB HID signal generator by exchanging
 * 65-byte reports through the class's shared handles: HandleToUSBDevice1 for writes and ReadHandle
 * for overlapped reads. Every method fills a ByteBuffer with a zero byte, then a command byte (200
 * to set a sweep value, 201 or 203 to query one), then a sub-command byte. It writes the report,
 * waits up to 1000 ms, and reads reports until one echoes the command byte. A timeout while
 * reading closes both handles and reopens them on DeviceName1, so the next call of any method uses
 * the fresh handles, while the interrupted call reports -999. Setters return 1 on an echoed reply
 * and -999 otherwise, getters return the reply's byte02, and numbers go out as ASCII text when
 * GenModel contains "15G" and as fixed big-endian byte fields otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace teltaTia
{
    public partial class usb_gen
    {
        /// <summary>
        /// Sends command 201 with sub-command 9 and returns byte02 of the matching reply. Because
        /// byte02 is a byte, a real answer is always 0 to 255, so any negative result can only be
        /// the -999 failure code.
        /// </summary>
        public int FSweep_GetTriggerOut()
        {
            // Retrieve the FSweep trigger-out mode
            // Return -999 if there was a communication error.
            int result;

            int BytesWritten = 0, BytesRead = 0;
            int retval, lngreturnvalue;
            // Security is only used by reference when CreateFile reopens the handles after a read
            // timeout; it keeps its default field values.
            SECURITY_ATTRIBUTES Security = new SECURITY_ATTRIBUTES();
            ByteBuffer writeBuffer = new ByteBuffer();
            ByteBuffer readBuffer = new ByteBuffer();

            // Every report built in this file starts with byte00 = 0, with the command in byte01
            // and the sub-command in byte02.
            writeBuffer.byte00 = 0;
            writeBuffer.byte01 = 201; // get FSweep parameter
            writeBuffer.byte02 = 9; // Get back Trigger Out

            retval = WriteFile(HandleToUSBDevice1, ref writeBuffer, 65, ref BytesWritten, 0);

            // WriteFile's result is kept here because retval is reused for the wait result on the
            // next line; only a value of 1 counts as a successful write.
            lngreturnvalue = (retval);

            // A timeout on this write wait skips the read loop and yields -999 without reopening
            // any handle; only a read timeout triggers the reconnect below.
            retval = WaitForSingleObject(HandleToUSBDevice1, 1000);

            if ((lngreturnvalue == 1) & (retval != WAIT_TIMEOUT)) // This indicates that the
                                                                                             // Write command was successful
                                                                                             // otherwise a timeout occurred
            {

                // loop until we get the response to the write
                do
                {
                    // Each pass starts an overlapped read into readBuffer with the shared
                    // HIDOverlapped; ReadFile's own return value is replaced at once, so only the
                    // following wait decides whether the pass timed out.
                    retval = ReadFile(ReadHandle, ref readBuffer, 65, ref BytesRead, ref HIDOverlapped);

                    // Reports whose byte01 differs from the command byte, such as a late reply to
                    // an earlier command, are skipped and another read is started. The loop ends
                    // on the first echo or the first 1000 ms read timeout, with no limit on how
                    // many reports it skips.
                    retval = WaitForSingleObject(ReadHandle, 1000);

                } while (!((readBuffer.byte01 == writeBuffer.byte01) | (retval == WAIT_TIMEOUT)));


                // The timeout test comes before the echo is used, so a pass that ended in a
                // timeout always counts as failure, and the caller gets no second attempt within
                // this call.
                if (retval == WAIT_TIMEOUT) // If there was a failure of the Read file due to timeout
                {
                    // Close the handle to the HID device, and then re-open it.
                    BytesRead = CloseHandle(HandleToUSBDevice1);
                    BytesRead = CloseHandle(ReadHandle);

                    // The write handle is reopened with no flags, matching the plain WriteFile
                    // calls. The read handle below gets FILE_FLAG_OVERLAPPED, so ReadFile can
                    // again be paired with HIDOverlapped and WaitForSingleObject.
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);

                    result = -999;
                }
                else
                {
                    // A successful reply puts the trigger-out value in byte02; it widens from byte
                    // to int, so the range is 0 to 255.
                    result = readBuffer.byte02;
                }
            }
            else
            {
                // Reached when WriteFile returned something other than 1 or its wait timed out;
                // the handles stay as they were.
                result = -999;
            }

            return result;
        }



        /// <summary>
        /// Values outside 0 to 2 are refused before the device is touched and return the same -999
        /// as a communication error, so a caller cannot tell the two apart.
        /// </summary>
        public int FSweep_SetDirection(int SweepDirection)
        {// Set the FSweep RF output sweep direction. 0 = Forward, 1 = Reverse, 2 = Bi-Directional
         // Returns -999 on a communications error

            int result;
            int lngBytesWritten = 0, lngNumBytesRead = 0;
            int retval, lngreturnvalue;
            SECURITY_ATTRIBUTES Security = new SECURITY_ATTRIBUTES();
            ByteBuffer writeBuffer = new ByteBuffer();
            ByteBuffer readBuffer = new ByteBuffer();


            // Example: 3 or -1 fail this test and fall straight through to the -999 at the end,
            // while 0, 1 and 2 are sent.
            if (!((SweepDirection > 2) | (SweepDirection < 0)))
            {
                writeBuffer.byte00 = 0;
                writeBuffer.byte01 = 200; // set FSweep parameter
                writeBuffer.byte02 = 5; // Set sweep direction
                // Convert.ToByte cannot overflow here because the check above lets only 0, 1 or 2
                // reach this line.
                writeBuffer.byte03 = System.Convert.ToByte(SweepDirection);
                retval = WriteFile(HandleToUSBDevice1, ref writeBuffer, 65, ref lngBytesWritten, 0);


                lngreturnvalue = (retval);

                // This is the same write-then-wait step as in FSweep_GetTriggerOut; a write
                // timeout skips the reads and ends in -999.
                retval = WaitForSingleObject(HandleToUSBDevice1, 1000);

                if ((lngreturnvalue == 1) & (retval != WAIT_TIMEOUT)) // This indicates that the
                                                                                                 // Write command was successful
                                                                                                 // otherwise a timeout occurred
                {

                    // loop until we get the response to the write
                    do
                    {
                        // Reads until a reply echoes command 200 in byte01 or a read wait times
                        // out.
                        retval = ReadFile(ReadHandle, ref readBuffer, 65, ref lngNumBytesRead, ref HIDOverlapped);

                        retval = WaitForSingleObject(ReadHandle, 1000);

                    } while (!((readBuffer.byte01 == writeBuffer.byte01) | (retval == WAIT_TIMEOUT)));


                    // After the handles are reopened, control leaves both if blocks and reaches
                    // the shared -999 return at the end of the method.
                    if (retval == WAIT_TIMEOUT)
                    {
                        // Close the handle to the HID device, and then re-open it.
                        lngBytesWritten = CloseHandle(HandleToUSBDevice1);
                        lngBytesWritten = CloseHandle(ReadHandle);

                        // Reopening replaces the shared fields, so whichever FSweep or PSweep
                        // method runs next works on the new handles.
                        HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, 0, 0);
                        ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        // Success means only that a reply echoing command 200 arrived; no other
                        // byte of readBuffer is checked.
                        result = 1;
                        return result;
                    }
                }
            }
            result = -999;
            return result;
        }


        /// <summary>
        /// Sends the dwell as a 16-bit big-endian value, with byte03 as the high byte and byte04 as
        /// the low byte. Negative values are refused with -999 and never sent.
        /// </summary>
        public int FSweep_SetDwell( int dwell_msec )
        {
            // Set the FSweep dwell time
            // Return -999 if there was a communication error.


             int result;


            int lngBytesWritten = 0, lngNumBytesRead = 0;
            int retval, lngreturnvalue;
            SECURITY_ATTRIBUTES Security = new SECURITY_ATTRIBUTES();
            ByteBuffer writeBuffer = new ByteBuffer();
            ByteBuffer readBuffer = new ByteBuffer();


            if (dwell_msec >= 0)
            {
                writeBuffer.byte00 = 0;
                writeBuffer.byte01 = 200; // set FSweep parameter
                writeBuffer.byte02 = 4; // Set sweep dwell

                // Work with dwell time held in a long
                long tempLong = (long)dwell_msec;
                // The high byte is the whole number of 256s. Example: 1000 ms gives Int(1000 /
                // 256.0) = 3. From 65536 ms upward the quotient reaches 256, the checked cast
                // throws OverflowException, and this method does not catch it.
                writeBuffer.byte03 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((tempLong) / 256.0)));
                // Removing the high part leaves 1000 - 3 * 256 = 232 in the example. The result
                // always lies in 0 to 255 because the quotient was truncated.
                tempLong -= writeBuffer.byte03 * 256;
                // byte04 takes the remainder, so 1000 ms goes out as 3 and 232.
                writeBuffer.byte04 = checked((byte)Microsoft.VisualBasic.Conversion.Int(tempLong));

                retval = WriteFile(HandleToUSBDevice1, ref writeBuffer, 65, ref lngBytesWritten, 0);

                lngreturnvalue = (retval);

                // Same write wait and failure path as in FSweep_SetDirection.
                retval = WaitForSingleObject(HandleToUSBDevice1, 1000);

                if ((lngreturnvalue == 1) & (retval != WAIT_TIMEOUT)) // This indicates that the
                                                                                                 // Write command was successful
                                                                                                 // otherwise a timeout occurred
                {

                    // loop until we get the response to the write
                    do
                    {
                        retval = ReadFile(ReadHandle, ref readBuffer, 65, ref lngNumBytesRead, ref HIDOverlapped);

                        retval = WaitForSingleObject(ReadHandle, 1000);

                    } while (!((readBuffer.byte01 == writeBuffer.byte01) | (retval == WAIT_TIMEOUT)));


                    // A read timeout reconnects both handles and then falls through to -999.
                    if (retval == WAIT_TIMEOUT) // If there was a failure of the Read file due to timeout
                    {
                        // Close the handle to the HID device, and then re-open it.
                        lngBytesWritten = CloseHandle(HandleToUSBDevice1);
                        lngBytesWritten = CloseHandle(ReadHandle);

                        HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, 0, 0);
                        ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        // Returns 1 as soon as the echo for command 200 arrives.
                        result = 1;
                        return result;
                    }
                }
            }
        result = -999; 
        return result;
        }


        /// <summary>
        /// Only 0 and 1 are accepted; any other value returns -999 and nothing is written.
        /// </summary>
        public int FSweep_SetMode(int onoff)
        {
            // Set the FSweep output mode = ON or OFF
            // Return -999 if there was a communication error.

            int result;

            int lngBytesWritten = 0, lngNumBytesRead = 0;
            int retval, lngreturnvalue;
            SECURITY_ATTRIBUTES Security = new SECURITY_ATTRIBUTES();
            ByteBuffer writeBuffer = new ByteBuffer();
            ByteBuffer readBuffer = new ByteBuffer();


            if ((onoff == 0) | (onoff == 1))
            {
                writeBuffer.byte00 = 0;
                writeBuffer.byte01 = 200; // set FSweep parameter
                writeBuffer.byte02 = 8; // Set sweep mode
                // Convert.ToByte always succeeds here because only 0 or 1 pass the check above.
                writeBuffer.byte03 = System.Convert.ToByte(onoff);

                retval = WriteFile(HandleToUSBDevice1, ref writeBuffer, 65, ref lngBytesWritten, 0);

                lngreturnvalue = (retval);

                // Same write wait as in the other setters; a write timeout gives -999 without
                // reconnecting.
                retval = WaitForSingleObject(HandleToUSBDevice1, 1000);

                if ((lngreturnvalue == 1) & (retval != WAIT_TIMEOUT)) // This indicates that the
                                                                                                 // Write command was successful
                                                                                                 // otherwise a timeout occurred
                {

                    // loop until we get the response to the write
                    do
                    {
                        retval = ReadFile(ReadHandle, ref readBuffer, 65, ref lngNumBytesRead, ref HIDOverlapped);

                        retval = WaitForSingleObject(ReadHandle, 1000);

                    } while (!((readBuffer.byte01 == writeBuffer.byte01) | (retval == WAIT_TIMEOUT)));


                    // A read timeout replaces both handles and ends in -999 below.
                    if (retval == WAIT_TIMEOUT)
                    {
                        // Close the handle to the HID device, and then re-open it.
                        lngBytesWritten = CloseHandle(HandleToUSBDevice1);
                        lngBytesWritten = CloseHandle(ReadHandle);

                        HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, 0, 0);
                        ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        // A reply echoing command 200 counts as success.
                        result = 1;
                        return result;
                    }
                }
            }
            result = -999;
            return result;
        }


        /// <summary>
        /// The whole body sits inside try/catch, so any exception, including an OverflowException
        /// from the checked casts below, becomes -999. Unlike the other setters in this file, this
        /// method never throws to its caller.
        /// </summary>
        public int FSweep_SetPower(float Pr)
        {
            // Set the FSweep RF output power
            int result;

            try
            {
                long myVal;
                int i, iNumChar;
                string strNumber = "";

                int lngBytesWritten = 0, lngNumBytesRead = 0;
                int retval, lngreturnvalue;
                SECURITY_ATTRIBUTES Security = new SECURITY_ATTRIBUTES();
                ByteBuffer writeBuffer = new ByteBuffer();
                ByteBuffer readBuffer = new ByteBuffer();
                // TempBuf holds the same header as writeBuffer in a plain array so the text branch
                // can place characters by index. Its 66 entries cover indices 0 to 62, the highest
                // index written below.
                byte[] TempBuf = new byte[66];

                writeBuffer.byte00 = 0;
                // The header goes into both buffers because only the text branch hands TempBuf on
                // to UpdateWriteBufferWithArray; the legacy branch fills writeBuffer directly.
                TempBuf[0] = 0;
                writeBuffer.byte01 = 200; // set FSweep parameter
                TempBuf[1] = 200;
                writeBuffer.byte02 = 3; // Set power
                TempBuf[2] = 3;

                // InStr returns the 1-based position of "15G" in GenModel, or 0 when it is absent,
                // and uses a case-sensitive Binary compare, so only that exact substring selects
                // the text form.
                if (Microsoft.VisualBasic.Strings.InStr(GenModel, "15G", Microsoft.VisualBasic.CompareMethod.Binary) != 0)  // This is a VHF device that needs a vriable length string
                {
                    // Pr is turned into text with the pattern "0.0#" by MyFormat; this model
                    // receives the characters, not a binary value.
                    strNumber = MyFormat(Pr, "0.0#");
                    iNumChar = Microsoft.VisualBasic.Strings.Len(strNumber);
                    // Capping the length at 60 characters keeps the highest index, 2 + 60 = 62,
                    // inside TempBuf.
                    if (iNumChar > 60)
                        iNumChar = 60;
                    for (i = 1; i <= iNumChar; i++)
                    {
                        // Mid and the loop counter are 1-based, so character i lands at TempBuf[2
                        // + i], right after the sub-command byte at index 2. Asc gives the
                        // character code, and a code above 255 makes the checked cast throw, which
                        // the catch turns into -999. Entries after the text stay 0.
                        TempBuf[2 + i] = checked((byte)Microsoft.VisualBasic.Strings.Asc(Microsoft.VisualBasic.Strings.Mid(strNumber, i, 1)));
                    }
                    // TempBuf and writeBuffer are both passed by reference to
                    // UpdateWriteBufferWithArray before the write, and the header bytes in both
                    // already agree.
                    UpdateWriteBufferWithArray(ref TempBuf, ref writeBuffer);
                }
                else // This is a legacy device that needs a sign, and then an integer value
                {
                    // Power goes out in hundredths. Example: Pr = -12.5 gives Round(-1250.0) =
                    // -1250.
                    myVal = checked((long)Math.Round(Pr * 100.0f));
                    // Sign and magnitude are sent separately: byte03 = 1 marks a negative value
                    // and 0 a non-negative one, and myVal becomes the absolute value, 1250 in the
                    // example.
                    if (myVal < 0)
                    {
                        myVal = -1 * myVal;
                        writeBuffer.byte03 = 1;
                    }
                    else
                    {
                        writeBuffer.byte03 = 0;
                    }
                    // byte04 is the high byte of the magnitude: Int(1250 / 256.0) = 4. A magnitude
                    // of 65536 or more, that is |Pr| above about 655.35, makes this checked cast
                    // throw, and the catch then returns -999.
                    writeBuffer.byte04 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int(myVal / 256.0)));
                    // Subtracting 4 * 256 leaves 226 for byte05, so the example report carries 1,
                    // 4 and 226 after the header.
                    myVal -= writeBuffer.byte04 * 256;
                    writeBuffer.byte05 = checked((byte)myVal);
                }

                retval = WriteFile(HandleToUSBDevice1, ref writeBuffer, 65, ref lngBytesWritten, 0);

                lngreturnvalue = (retval);

                // From here on, the write, wait and read-echo sequence is the same as in the other
                // setters.
                retval = WaitForSingleObject(HandleToUSBDevice1, 1000);

                if ((lngreturnvalue == 1) & (retval != WAIT_TIMEOUT)) // This indicates that the
                                                                                                 // Write command was successful
                                                                                                 // otherwise a timeout occurred
                {

                    // loop until we get the response to the write
                    do
                    {
                        retval = ReadFile(ReadHandle, ref readBuffer, 65, ref lngNumBytesRead, ref HIDOverlapped);

                        retval = WaitForSingleObject(ReadHandle, 1000);

                    } while (!((readBuffer.byte01 == writeBuffer.byte01) | (retval == WAIT_TIMEOUT)));


                    // A read timeout reconnects both handles and falls through to the -999 just
                    // below.
                    if (retval == WAIT_TIMEOUT) // If there was a failure of the Read file due to timeout
                    {
                        // Close the handle to the HID device, and then re-open it.
                        lngBytesWritten = CloseHandle(HandleToUSBDevice1);
                        lngBytesWritten = CloseHandle(ReadHandle);

                        HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, 0, 0);
                        ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        // A reply echoing command 200 means success.
                        result = 1;
                        return result;
                    }
                }
            // Reached after a write failure or timeout, or after the handles were reopened on a
            // read timeout.
            result = -999;
            return result;
            }
            catch(Exception ex)
            {
                // SetProjectError records the exception in the Visual Basic runtime error state
                // and ClearProjectError resets it again; the caller only sees the -999.
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                result = -999;
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                return result;
            }


        }


        /// <summary>
        /// Sends the start frequency under sub-command 0. FSweep_SetStopFreq and FSweep_SetStepSize
        /// use exactly the same encoding under sub-commands 1 and 2. There is no try/catch here, so
        /// overflow exceptions reach the caller.
        /// </summary>
        public int FSweep_SetStartFreq(double Fr)
        {
            // Set FSweep start frequency in MHz


            int result;

            double myVal;
            int i, iNumChar;
            string strNumber = "";

            int lngBytesWritten = 0, lngNumBytesRead = 0;
            int retval, lngreturnvalue;
            SECURITY_ATTRIBUTES Security = new SECURITY_ATTRIBUTES();
            ByteBuffer writeBuffer = new ByteBuffer();
            ByteBuffer readBuffer = new ByteBuffer();
            byte[] TempBuf = new byte[66];

            writeBuffer.byte00 = 0;
            TempBuf[0] = 0;
            writeBuffer.byte01 = 200; // set FSweep parameter
            TempBuf[1] = 200;
            writeBuffer.byte02 = 0; // Set frequency 0
            TempBuf[2] = 0;

            if (Microsoft.VisualBasic.Strings.InStr(GenModel, "15G", Microsoft.VisualBasic.CompareMethod.Binary) != 0)  // This is a VHF device that needs a vriable length string
            {
                // The text form uses the pattern "0.00#####" and then the same character layout as
                // FSweep_SetPower.
                strNumber = MyFormat(Fr, "0.00#####");
                iNumChar = Microsoft.VisualBasic.Strings.Len(strNumber);
                if (iNumChar > 60)
                    iNumChar = 60;
                for (i = 1; i <= iNumChar; i++)
                {
                    // Each character code goes to TempBuf[2 + i], for at most 60 characters; with
                    // no catch around it, a checked-cast overflow here propagates to the caller.
                    TempBuf[2 + i] = checked((byte)Microsoft.VisualBasic.Strings.Asc(Microsoft.VisualBasic.Strings.Mid(strNumber, i, 1)));
                }
                UpdateWriteBufferWithArray(ref TempBuf, ref writeBuffer);
            }
            else // This is a legacy device that requires control over individual bytes
            {
                // The legacy form is a 40-bit big-endian count of Hz spread over byte03, the most
                // significant byte, down to byte07.
                myVal = Fr * 1000000; // conver to Hz

                // Enter value for constant 0 during a sweep, byte 3
                writeBuffer.byte03 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((myVal / 4294967296.0) + 0.0000001)));
                // byte03 holds the whole number of 2^32-Hz units. The 0.0000001 added before Int
                // lets a quotient that floating-point error left just below a whole number, such
                // as 58.99999999, count as that whole number. Example: 1000 MHz = 1,000,000,000 Hz
                // gives byte03 = 0, and this subtraction leaves the value unchanged. From 2^40 Hz,
                // about 1,099,511.6 MHz, upward the checked cast throws OverflowException.
                myVal = myVal - (writeBuffer.byte03 * 4294967296.0);

                // Enter value for constant 1 during a sweep, byte 4
                writeBuffer.byte04 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((myVal / 16777216.0) + 0.0000001)));
                // The example continues with Int(1,000,000,000 / 16,777,216) = 59 in byte04, and
                // the subtraction leaves 10,144,256.
                myVal = myVal - (writeBuffer.byte04 * 16777216.0);

                // Enter value for constant 2 during a sweep, byte 5
                writeBuffer.byte05 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((myVal / 65536.0) + 0.0000001)));
                // Int(10,144,256 / 65,536) = 154 goes into byte05, leaving 51,712.
                myVal = myVal - (writeBuffer.byte05 * 65536.0);

                // Enter value for constant 3 during a sweep, byte 6
                writeBuffer.byte06 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((myVal / 256.0) + 0.0000001)));
                // Int(51,712 / 256) = 202 goes into byte06, leaving 0, so 1000 MHz goes out as 0,
                // 59, 154, 202, 0.
                myVal = myVal - (writeBuffer.byte06 * 256.0);

                // Enter value for constant 4 during a sweep, byte 7
                if (myVal < 0)
                    myVal = 0;
                // When the nudge rounds an earlier digit up, the remainder can end a hair below
                // zero, so it is clamped to 0 above before the last byte is taken. The nudge here
                // likewise turns something like 201.99999999 into 202.
                writeBuffer.byte07 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int(myVal + 0.0000001)));
            }
            retval = WriteFile(HandleToUSBDevice1, ref writeBuffer, 65, ref lngBytesWritten, 0);

            lngreturnvalue = (retval);

            // Same write wait and -999 path as in the other setters.
            retval = WaitForSingleObject(HandleToUSBDevice1, 1000);

            if ((lngreturnvalue == 1) & (retval != WAIT_TIMEOUT)) // This indicates that the
                                                                                             // Write command was successful
                                                                                             // otherwise a timeout occurred
            {

                // loop until we get the response to the write
                do
                {
                    retval = ReadFile(ReadHandle, ref readBuffer, 65, ref lngNumBytesRead, ref HIDOverlapped);

                    retval = WaitForSingleObject(ReadHandle, 1000);

                } while (!((readBuffer.byte01 == writeBuffer.byte01) | (retval == WAIT_TIMEOUT)));


                // A read timeout reconnects both shared handles and then returns -999.
                if (retval == WAIT_TIMEOUT) // If there was a failure of the Read file due to timeout
                {
                    // Close the handle to the HID device, and then re-open it.
                    lngBytesWritten = CloseHandle(HandleToUSBDevice1);
                    lngBytesWritten = CloseHandle(ReadHandle);

                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    // Returns 1 once command 200 is echoed; the frequency itself is not read back.
                    result = 1;
                    return result;
                }
            }
            result = -999;
            return result;

        }


        /// <summary>
        /// Encodes the step under sub-command 2 with the text or 40-bit form of
        /// FSweep_SetStartFreq. Example: 0.001 MHz is 1000 Hz, which goes out as 0, 0, 0, 3, 232,
        /// because 1000 = 3 * 256 + 232.
        /// </summary>
        public int FSweep_SetStepSize(double Fr)
        {
            // Set the step size

            int result;

            double myVal;
            int i, iNumChar;
            string strNumber = "";

            int lngBytesWritten = 0, lngNumBytesRead = 0;
            int retval, lngreturnvalue;
            SECURITY_ATTRIBUTES Security = new SECURITY_ATTRIBUTES();
            ByteBuffer writeBuffer = new ByteBuffer();
            ByteBuffer readBuffer = new ByteBuffer();
            byte[] TempBuf = new byte[66];

            writeBuffer.byte00 = 0;
            TempBuf[0] = 0;
            writeBuffer.byte01 = 200; // set FSweep parameter
            TempBuf[1] = 200;
            writeBuffer.byte02 = 2; // Set step size
            TempBuf[2] = 2;

            if (Microsoft.VisualBasic.Strings.InStr(GenModel, "15G", Microsoft.VisualBasic.CompareMethod.Binary) != 0)  // This is a VHF device that needs a vriable length string
            {
                // Same text pattern and character layout as FSweep_SetStartFreq.
                strNumber = MyFormat(Fr, "0.00#####");
                iNumChar = Microsoft.VisualBasic.Strings.Len(strNumber);
                if (iNumChar > 60)
                    iNumChar = 60;
                for (i = 1; i <= iNumChar; i++)
                {
                    TempBuf[2 + i] = checked((byte)Microsoft.VisualBasic.Strings.Asc(Microsoft.VisualBasic.Strings.Mid(strNumber, i, 1)));
                }
                UpdateWriteBufferWithArray(ref TempBuf, ref writeBuffer);
            }
            else // This is a legacy device that requires control over individual bytes
            {
                // Same 40-bit Hz split as FSweep_SetStartFreq, with the same 0.0000001 nudge and
                // the same overflow limit of 2^40 Hz.
                myVal = Fr * 1000000; // conver to Hz

                // Enter value for constant 0 during a sweep, byte 3
                writeBuffer.byte03 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((myVal / 4294967296.0) + 0.0000001)));
                myVal = myVal - (writeBuffer.byte03 * 4294967296.0);

                // Enter value for constant 1 during a sweep, byte 4
                writeBuffer.byte04 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((myVal / 16777216.0) + 0.0000001)));
                myVal = myVal - (writeBuffer.byte04 * 16777216.0);

                // Enter value for constant 2 during a sweep, byte 5
                writeBuffer.byte05 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((myVal / 65536.0) + 0.0000001)));
                myVal = myVal - (writeBuffer.byte05 * 65536.0);

                // Enter value for constant 3 during a sweep, byte 6
                writeBuffer.byte06 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((myVal / 256.0) + 0.0000001)));
                // The remainder left here is below 256, apart from the small negative case clamped
                // before byte07.
                myVal = myVal - (writeBuffer.byte06 * 256.0);

                // Enter value for constant 4 during a sweep, byte 7
                if (myVal < 0)
                    myVal = 0;
                writeBuffer.byte07 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int(myVal + 0.0000001)));
            }
            retval = WriteFile(HandleToUSBDevice1, ref writeBuffer, 65, ref lngBytesWritten, 0);

            lngreturnvalue = (retval);

            // Same write wait as in the other setters.
            retval = WaitForSingleObject(HandleToUSBDevice1, 1000);

            if ((lngreturnvalue == 1) & (retval != WAIT_TIMEOUT)) // This indicates that the
                                                                                             // Write command was successful
                                                                                             // otherwise a timeout occurred
            {

                // loop until we get the response to the write
                do
                {
                    retval = ReadFile(ReadHandle, ref readBuffer, 65, ref lngNumBytesRead, ref HIDOverlapped);

                    retval = WaitForSingleObject(ReadHandle, 1000);

                } while (!((readBuffer.byte01 == writeBuffer.byte01) | (retval == WAIT_TIMEOUT)));


                // A read timeout reconnects both handles and then returns -999.
                if (retval == WAIT_TIMEOUT) // If there was a failure of the Read file due to timeout
                {
                    // Close the handle to the HID device, and then re-open it.
                    lngBytesWritten = CloseHandle(HandleToUSBDevice1);
                    lngBytesWritten = CloseHandle(ReadHandle);

                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    // A reply echoing command 200 means success.
                    result = 1;
                    return result;
                }
            }
            result = -999;
            return result;
        }


        /// <summary>
        /// Sends the stop frequency under sub-command 1 with the encoding of FSweep_SetStartFreq;
        /// this method does not compare it with the start frequency.
        /// </summary>
        public int FSweep_SetStopFreq(double Fr)
        {
            // Set FSweep stop frequency in MHz
            int result;


            double myVal;
            int i, iNumChar;
            string strNumber = "";

            int lngBytesWritten = 0, lngNumBytesRead = 0;
            int retval, lngreturnvalue;
            SECURITY_ATTRIBUTES Security = new SECURITY_ATTRIBUTES();
            ByteBuffer writeBuffer = new ByteBuffer();
            ByteBuffer readBuffer = new ByteBuffer();
            byte[] TempBuf = new byte[66];

            writeBuffer.byte00 = 0;
            TempBuf[0] = 0;
            writeBuffer.byte01 = 200; // set FSweep parameter
            TempBuf[1] = 200;
            writeBuffer.byte02 = 1; // Set frequency 1
            TempBuf[2] = 1;

            if (Microsoft.VisualBasic.Strings.InStr(GenModel, "15G", Microsoft.VisualBasic.CompareMethod.Binary) != 0)  // This is a VHF device that needs a vriable length string
            {
                // Same text pattern as the start frequency, limited to 60 characters.
                strNumber = MyFormat(Fr, "0.00#####");
                iNumChar = Microsoft.VisualBasic.Strings.Len(strNumber);
                if (iNumChar > 60)
                    iNumChar = 60;
                for (i = 1; i <= iNumChar; i++)
                {
                    TempBuf[2 + i] = checked((byte)Microsoft.VisualBasic.Strings.Asc(Microsoft.VisualBasic.Strings.Mid(strNumber, i, 1)));
                }
                UpdateWriteBufferWithArray(ref TempBuf, ref writeBuffer);
            }
            else // This is a legacy device that requires control over individual bytes
            {
                // Same five-byte big-endian Hz split as FSweep_SetStartFreq.
                myVal = Fr * 1000000; // conver to Hz

                // Enter value for firecuency setting, byte 3
                writeBuffer.byte03 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((myVal / 4294967296.0) + 0.0000001)));
                myVal = myVal - (writeBuffer.byte03 * 4294967296.0);

                // Enter value for frequency setting, byte 4
                writeBuffer.byte04 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((myVal / 16777216.0) + 0.0000001)));
                myVal = myVal - (writeBuffer.byte04 * 16777216.0);

                // Enter value for frequency setting, byte 5
                writeBuffer.byte05 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((myVal / 65536.0) + 0.0000001)));
                myVal = myVal - (writeBuffer.byte05 * 65536.0);

                // Enter value for frequency setting, byte 6
                writeBuffer.byte06 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int((myVal / 256.0) + 0.0000001)));
                myVal = myVal - (writeBuffer.byte06 * 256.0);

                // Enter value for frequency setting, byte 7
                if (myVal < 0)
                    myVal = 0;
                // The remainder is clamped at 0 above so that the nudge on earlier digits cannot
                // push this checked cast below zero.
                writeBuffer.byte07 = checked((byte)Math.Round(Microsoft.VisualBasic.Conversion.Int(myVal + 0.0000001)));
            }
            retval = WriteFile(HandleToUSBDevice1, ref writeBuffer, 65, ref lngBytesWritten, 0);

            lngreturnvalue = (retval);

            // Same write wait as in the other setters.
            retval = WaitForSingleObject(HandleToUSBDevice1, 1000);

            if ((lngreturnvalue == 1) & (retval != WAIT_TIMEOUT)) // This indicates that the
                                                                                                         // Write command was successful
                                                                                                         // otherwise a timeout occurred
            {

                // loop until we get the response to the write
                do
                {
                    retval = ReadFile(ReadHandle, ref readBuffer, 65, ref lngNumBytesRead, ref HIDOverlapped);

                    retval = WaitForSingleObject(ReadHandle, 1000);

                } while (!((readBuffer.byte01 == writeBuffer.byte01) | (retval == WAIT_TIMEOUT)));


                // A read timeout reconnects both handles and then returns -999.
                if (retval == WAIT_TIMEOUT) // If there was a failure of the Read file due to timeout
                {
                    // Close the handle to the HID device, and then re-open it.
                    lngBytesWritten = CloseHandle(HandleToUSBDevice1);
                    lngBytesWritten = CloseHandle(ReadHandle);

                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    // A reply echoing command 200 means success.
                    result = 1;
                    return result;
                }
            }
            result = -999;
            return result;
        }


        /// <summary>
        /// There is no range check: the value goes straight into byte03, and Convert.ToByte throws
        /// OverflowException for values outside 0 to 255, which reaches the caller.
        /// </summary>
        public int FSweep_SetTriggerIn(int SweepTriggerIn)
        {
            // Sets the FSweep trigger-in mode
            // Returns -999 if there was a communication error.

            int result;


            int lngBytesWritten = 0, lngNumBytesRead = 0;
            int retval, lngreturnvalue;
            SECURITY_ATTRIBUTES Security = new SECURITY_ATTRIBUTES();
            ByteBuffer writeBuffer = new ByteBuffer();
            ByteBuffer readBuffer = new ByteBuffer();


            writeBuffer.byte00 = 0;
            writeBuffer.byte01 = 200; // set FSweep parameter
            writeBuffer.byte02 = 6; // Set trigger in 
            writeBuffer.byte03 = System.Convert.ToByte(SweepTriggerIn);

            retval = WriteFile(HandleToUSBDevice1, ref writeBuffer, 65, ref lngBytesWritten, 0);

            lngreturnvalue = (retval);

            // Same write wait as in the other setters.
            retval = WaitForSingleObject(HandleToUSBDevice1, 1000);

            if ((lngreturnvalue == 1) & (retval != WAIT_TIMEOUT)) // This indicates that the
                                                                                             // Write command was successful
                                                                                             // otherwise a timeout occurred
            {

                // loop until we get the response to the write
                do
                {
                    retval = ReadFile(ReadHandle, ref readBuffer, 65, ref lngNumBytesRead, ref HIDOverlapped);

                    retval = WaitForSingleObject(ReadHandle, 1000);

                } while (!((readBuffer.byte01 == writeBuffer.byte01) | (retval == WAIT_TIMEOUT)));


                // A read timeout reconnects both handles and then returns -999.
                if (retval == WAIT_TIMEOUT) // If there was a failure of the Read file due to timeout
                {
                    // Close the handle to the HID device, and then re-open it.
                    lngBytesWritten = CloseHandle(HandleToUSBDevice1);
                    lngBytesWritten = CloseHandle(ReadHandle);

                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    // A reply echoing command 200 means success.
                    result = 1;
                    return result; 
                }
            }
        result = -999;
        return result;
        }



        /// <summary>
        /// Writes the trigger-out mode under sub-command 7, the value FSweep_GetTriggerOut later
        /// reads back under command 201 with sub-command 9. As in FSweep_SetTriggerIn, values
        /// outside 0 to 255 make Convert.ToByte throw.
        /// </summary>
        public int FSweep_SetTriggerOut(int SweepTriggerOut)
        {
            // Sets the FSweep trigger-out mode
            int result;

            // Returns -999 if there was a communication error.

            int lngBytesWritten = 0, lngNumBytesRead = 0;
            int retval, lngreturnvalue;
            SECURITY_ATTRIBUTES Security = new SECURITY_ATTRIBUTES();
            ByteBuffer writeBuffer = new ByteBuffer();
            ByteBuffer readBuffer = new ByteBuffer();


            writeBuffer.byte00 = 0;
            writeBuffer.byte01 = 200; // set FSweep parameter
            writeBuffer.byte02 = 7; // Set trigger out 
            writeBuffer.byte03 = System.Convert.ToByte(SweepTriggerOut);

            retval = WriteFile(HandleToUSBDevice1, ref writeBuffer, 65, ref lngBytesWritten, 0);

            lngreturnvalue = (retval);

            // Same write wait as in the other setters.
            retval = WaitForSingleObject(HandleToUSBDevice1, 1000);

            if ((lngreturnvalue == 1) & (retval != WAIT_TIMEOUT)) // This indicates that the
                                                                                                         // Write command was successful
                                                                                                         // otherwise a timeout occurred
            {

                // loop until we get the response to the write
                do
                {
                    retval = ReadFile(ReadHandle, ref readBuffer, 65, ref lngNumBytesRead, ref HIDOverlapped);

                    retval = WaitForSingleObject(ReadHandle, 1000);

                } while (!((readBuffer.byte01 == writeBuffer.byte01) | (retval == WAIT_TIMEOUT)));


                // A read timeout reconnects both handles and then returns -999.
                if (retval == WAIT_TIMEOUT) // If there was a failure of the Read file due to timeout
                {
                    // Close the handle to the HID device, and then re-open it.
                    lngBytesWritten = CloseHandle(HandleToUSBDevice1);
                    lngBytesWritten = CloseHandle(ReadHandle);

                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    // A reply echoing command 200 means success.
                    result = 1;
                    return result;
                }
            }
        result = -999;
       return result;
        }


        /// <summary>
        /// Queries with command 203 and sub-command 7. Like FSweep_GetTriggerOut, it returns the
        /// reply's byte02 (0 to 255) or -999.
        /// </summary>
        public int PSweep_GetDirection()
        {
            // Retrieve the PSweep direction
            int result;

            int lngBytesWritten = 0, lngNumBytesRead = 0;
            int retval, lngreturnvalue;
            SECURITY_ATTRIBUTES Security = new SECURITY_ATTRIBUTES();
            ByteBuffer writeBuffer = new ByteBuffer();
            ByteBuffer readBuffer = new ByteBuffer();


            writeBuffer.byte00 = 0;
            writeBuffer.byte01 = 203; // get PSweep parameter
            writeBuffer.byte02 = 7;

            retval = WriteFile(HandleToUSBDevice1, ref writeBuffer, 65, ref lngBytesWritten, 0);

            lngreturnvalue = (retval);

            // A write timeout skips the reads and returns -999 without reconnecting.
            retval = WaitForSingleObject(HandleToUSBDevice1, 1000);

            if ((lngreturnvalue == 1) & (retval != WAIT_TIMEOUT)) // This indicates that the
                                                                                             // Write command was successful
                                                                                             // otherwise a timeout occurred
            {

                // loop until we get the response to the write
                do
                {
                    retval = ReadFile(ReadHandle, ref readBuffer, 65, ref lngNumBytesRead, ref HIDOverlapped);

                    retval = WaitForSingleObject(ReadHandle, 1000);

                } while (!((readBuffer.byte01 == writeBuffer.byte01) | (retval == WAIT_TIMEOUT)));


                // A read timeout replaces both shared handles before -999 is returned.
                if (retval == WAIT_TIMEOUT) // If there was a failure of the Read file due to timeout
                {
                    // Close the handle to the HID device, and then re-open it.
                    lngBytesWritten = CloseHandle(HandleToUSBDevice1);
                    lngBytesWritten = CloseHandle(ReadHandle);

                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    // Returns from inside the branch; every failure path, whether a write failure
                    // or a read timeout after reconnecting, falls through to the -999 below.
                    result = readBuffer.byte02;
                    return result;
                }
            }
            result = -999;
            return result;
        }

    }
}
