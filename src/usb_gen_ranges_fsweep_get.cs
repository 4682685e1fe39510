/*
 * Reads range and frequency-sweep settings from a USB HID signal generator, each getter building a
 * 65-byte output report, sending it and then polling for the reply whose byte01 echoes the command
 * byte. For some GenModel values a getter returns a fixed number without device traffic. Every
 * device getter shares HandleToUSBDevice1, ReadHandle and HIDOverlapped with the rest of usb_gen,
 * and on a read timeout closes and reopens both handles from DeviceName1 so the next call starts
 * fresh. Failures return 0.0 from the range getters and -999 from the sweep getters. Binary
 * replies are big-endian byte groups; some models reply with ASCII text instead.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;

namespace teltaTia
{
    public partial class usb_gen
    {
        /// <summary>
        /// Returns the upper frequency limit, either fixed per model, from GetGenMaxFreqAlter, or
        /// queried with command byte 43; 0.0 means the query failed or timed out.
        /// </summary>
        public double GetGenMaxFreq()
        {
            // Only passed to CreateFile when the handles are reopened after a timeout; it is never
            // filled in.
            SECURITY_ATTRIBUTES lpSecurityAttributes = new SECURITY_ATTRIBUTES();
            double genMaxFreq;
            // The third CompareString argument false selects a binary, case-sensitive compare, and
            // the non-short-circuit | runs all three compares before the branch is chosen.
            if (Operators.CompareString(this.GenModel, "SSG-6000", false) == 0 | Operators.CompareString(this.GenModel, "SSG-6000RC", false) == 0 | Operators.CompareString(this.GenModel, "SSG-6001RC", false) == 0)
            {
                // These three models take their value from GetGenMaxFreqAlter rather than from
                // command 43.
                genMaxFreq = this.GetGenMaxFreqAlter();
            }
            else if (Operators.CompareString(this.GenModel, "SSG-6400HS", false) == 0)
            {
                // The fixed-value branches return at once without touching the device handles.
                genMaxFreq = 6400.0;
            }
            else if (Operators.CompareString(this.GenModel, "SSG-15G-RC", false) == 0)
            {
                genMaxFreq = 15000.0;
            }
            else if (Operators.CompareString(this.GenModel, "SSG-10G-RC", false) == 0)
            {
                genMaxFreq = 10000.0;
            }
            else
            {
                ByteBuffer lpBuffer = new ByteBuffer();
                ByteBuffer lpOutBuffer = new ByteBuffer();
                int lpNumberOfBytesWritten = 0;
                int lpNumberOfBytesRead = 0;
                // Stays 0.0 if the write fails, the write wait times out or the read loop times
                // out, so callers see 0.0 as the failure value.
                genMaxFreq = 0.0;
                // byte00 is left zero as the leading report-ID byte of a HID report; byte01
                // carries the command, and every later byte stays zero.
                lpBuffer.byte00 = (byte)0;
                lpBuffer.byte01 = (byte)43;
                // Sends the full 65-byte report on the handle opened without the overlapped flag;
                // a return of 1 means the write succeeded.
                int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref lpBuffer, 65, ref lpNumberOfBytesWritten, 0);
                // Waits up to 1000 ms on the write handle; the result is only tested against
                // WAIT_TIMEOUT.
                int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
                // The non-short-circuit & is harmless here since both values are already computed;
                // the read loop runs only when the write returned 1 and its wait did not time out.
                if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
                {
                    // Reads reports until one echoes byte01 of the request or a 1000 ms wait times
                    // out, so stale replies to earlier commands are skipped; waitResult from the
                    // last pass decides the outcome below.
                    do
                    {
                        usb_gen.ReadFile(this.ReadHandle, ref lpOutBuffer, 65, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
                        waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                    }
                    while (!(lpOutBuffer.byte01 == lpBuffer.byte01 | waitResult == WAIT_TIMEOUT));
                    // After a timeout both handles are closed and recreated so a stuck overlapped
                    // read does not block the next call; the result stays 0.0.
                    if (waitResult == WAIT_TIMEOUT)
                    {
                        usb_gen.CloseHandle(this.HandleToUSBDevice1);
                        usb_gen.CloseHandle(this.ReadHandle);
                        // The write handle is reopened without FILE_FLAG_OVERLAPPED, matching how
                        // WriteFile is called with no overlapped structure.
                        this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, 0, 0);
                        // The read handle is reopened with FILE_FLAG_OVERLAPPED because ReadFile
                        // is given HIDOverlapped and completion is detected by the wait.
                        this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        // Bytes 02 to 05 form a big-endian 32-bit count divided by 1,000,000; for
                        // example 0x00,0x98,0x96,0x80 gives 10,000,000 and so 10.0, the same scale
                        // as the fixed values above.
                        genMaxFreq = (System.Math.Pow(256.0, 3.0) * (double)lpOutBuffer.byte02 + System.Math.Pow(256.0, 2.0) * (double)lpOutBuffer.byte03 + 256.0 * (double)lpOutBuffer.byte04 + (double)lpOutBuffer.byte05) / 1000000.0;
                    }
                }
            }
            // Only one of the branches above assigns genMaxFreq, so each path returns its own
            // value.
            return genMaxFreq;
        }

        /// <summary>
        /// Returns the lower frequency limit, fixed for three models and otherwise queried with
        /// command byte 42; 0.0 signals a failed or timed-out query.
        /// </summary>
        public double GetGenMinFreq()
        {
            SECURITY_ATTRIBUTES lpSecurityAttributes = new SECURITY_ATTRIBUTES();
            double genMinFreq;
            if (Operators.CompareString(this.GenModel, "SSG-6400HS", false) == 0)
            {
                // Fixed limits skip the device round trip entirely.
                genMinFreq = 0.25;
            }
            else if (Operators.CompareString(this.GenModel, "SSG-15G-RC", false) == 0 | Operators.CompareString(this.GenModel, "SSG-10G-RC", false) == 0)
            {
                genMinFreq = 10.0;
            }
            else
            {
                ByteBuffer lpBuffer = new ByteBuffer();
                ByteBuffer lpOutBuffer = new ByteBuffer();
                int lpNumberOfBytesWritten = 0;
                int lpNumberOfBytesRead = 0;
                genMinFreq = 0.0;
                lpBuffer.byte00 = (byte)0;
                // Command byte 42 is sent in byte01 and also serves as the echo the read loop
                // waits for.
                lpBuffer.byte01 = (byte)42;
                int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref lpBuffer, 65, ref lpNumberOfBytesWritten, 0);
                int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
                if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
                {
                    // Same poll-until-echo loop as the other getters: a reply with a different
                    // byte01 is discarded and another read is issued.
                    do
                    {
                        usb_gen.ReadFile(this.ReadHandle, ref lpOutBuffer, 65, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
                        waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                    }
                    while (!(lpOutBuffer.byte01 == lpBuffer.byte01 | waitResult == WAIT_TIMEOUT));
                    // On timeout both handles are recreated and genMinFreq keeps its 0.0 default.
                    if (waitResult == WAIT_TIMEOUT)
                    {
                        usb_gen.CloseHandle(this.HandleToUSBDevice1);
                        usb_gen.CloseHandle(this.ReadHandle);
                        this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, 0, 0);
                        this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        // Same 32-bit big-endian decode and 1,000,000 divisor as the maximum;
                        // bytes 0x00,0x00,0x27,0x10 give 10,000 and so 0.01.
                        genMinFreq = (System.Math.Pow(256.0, 3.0) * (double)lpOutBuffer.byte02 + System.Math.Pow(256.0, 2.0) * (double)lpOutBuffer.byte03 + 256.0 * (double)lpOutBuffer.byte04 + (double)lpOutBuffer.byte05) / 1000000.0;
                    }
                }
            }
            return genMinFreq;
        }

        /// <summary>
        /// Returns the frequency step, fixed for three models and otherwise queried with command
        /// byte 44; 0.0 marks failure.
        /// </summary>
        public double GetGenStepFreq()
        {
            SECURITY_ATTRIBUTES lpSecurityAttributes = new SECURITY_ATTRIBUTES();
            double genStepFreq;
            if (Operators.CompareString(this.GenModel, "SSG-6400HS", false) == 0)
            {
                // Fixed step values are returned without any USB traffic.
                genStepFreq = 0.001;
            }
            else if (Operators.CompareString(this.GenModel, "SSG-15G-RC", false) == 0 | Operators.CompareString(this.GenModel, "SSG-10G-RC", false) == 0)
            {
                genStepFreq = 0.1;
            }
            else
            {
                ByteBuffer lpBuffer = new ByteBuffer();
                ByteBuffer lpOutBuffer = new ByteBuffer();
                int lpNumberOfBytesWritten = 0;
                int lpNumberOfBytesRead = 0;
                genStepFreq = 0.0;
                lpBuffer.byte00 = (byte)0;
                // Command byte 44 selects the step query and is the value the reply must echo in
                // byte01.
                lpBuffer.byte01 = (byte)44;
                int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref lpBuffer, 65, ref lpNumberOfBytesWritten, 0);
                int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
                if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
                {
                    do
                    {
                        usb_gen.ReadFile(this.ReadHandle, ref lpOutBuffer, 65, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
                        waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                    }
                    while (!(lpOutBuffer.byte01 == lpBuffer.byte01 | waitResult == WAIT_TIMEOUT));
                    // Timeout recovery reopens both handles and leaves the 0.0 default in place.
                    if (waitResult == WAIT_TIMEOUT)
                    {
                        usb_gen.CloseHandle(this.HandleToUSBDevice1);
                        usb_gen.CloseHandle(this.ReadHandle);
                        this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, 0, 0);
                        this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        // Unlike the two limits this divides by 1,000 rather than 1,000,000; bytes
                        // 0x00,0x00,0x03,0xE8 give 1,000 and so 1.0.
                        genStepFreq = (System.Math.Pow(256.0, 3.0) * (double)lpOutBuffer.byte02 + System.Math.Pow(256.0, 2.0) * (double)lpOutBuffer.byte03 + 256.0 * (double)lpOutBuffer.byte04 + (double)lpOutBuffer.byte05) / 1000.0;
                    }
                }
            }
            return genStepFreq;
        }

        /// <summary>
        /// Queries sweep sub-code 7 under command 201 and returns reply byte02 unchanged, 0 to 255,
        /// or -999 when the write fails or a wait times out.
        /// </summary>
        public int FSweep_GetDirection()
        {
            SECURITY_ATTRIBUTES lpSecurityAttributes = new SECURITY_ATTRIBUTES();
            ByteBuffer lpBuffer = new ByteBuffer();
            ByteBuffer lpOutBuffer = new ByteBuffer();
            lpBuffer.byte00 = (byte)0;
            // Command 201 is shared by all sweep getters; byte02 selects which setting is asked
            // for.
            lpBuffer.byte01 = (byte)201;
            lpBuffer.byte02 = (byte)7;
            int lpNumberOfBytesWritten = 0;
            int lpNumberOfBytesRead = 0;
            int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref lpBuffer, 65, ref lpNumberOfBytesWritten, 0);
            int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
            if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    // The loop stops on any reply whose byte01 is 201, so the sub-code in byte02
                    // is not compared against the request.
                    usb_gen.ReadFile(this.ReadHandle, ref lpOutBuffer, 65, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
                    waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                }
                while (!(lpOutBuffer.byte01 == lpBuffer.byte01 | waitResult == WAIT_TIMEOUT));
                // A reply in time returns byte02 directly; falling through means the read loop
                // timed out.
                if (waitResult != WAIT_TIMEOUT)
                    return lpOutBuffer.byte02;
                // Both handles are recreated before the -999 return so later calls get fresh
                // handles.
                usb_gen.CloseHandle(this.HandleToUSBDevice1);
                usb_gen.CloseHandle(this.ReadHandle);
                this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, 0, 0);
                this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
            }
            // Reached on a failed write, a write-wait timeout, or after the reopen above; no
            // reopen happens for the first two cases.
            return -999;
        }

        /// <summary>
        /// Queries sweep sub-code 4 and returns a 16-bit big-endian value from bytes 02 and 03, or
        /// -999 on failure.
        /// </summary>
        public int FSweep_GetDwell()
        {
            SECURITY_ATTRIBUTES lpSecurityAttributes = new SECURITY_ATTRIBUTES();
            ByteBuffer lpBuffer = new ByteBuffer();
            ByteBuffer lpOutBuffer = new ByteBuffer();
            lpBuffer.byte00 = (byte)0;
            lpBuffer.byte01 = (byte)201;
            lpBuffer.byte02 = (byte)4;
            int lpNumberOfBytesWritten = 0;
            int lpNumberOfBytesRead = 0;
            int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref lpBuffer, 65, ref lpNumberOfBytesWritten, 0);
            int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
            // The read loop runs only when the write succeeded and its 1000 ms wait did not time
            // out.
            if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    usb_gen.ReadFile(this.ReadHandle, ref lpOutBuffer, 65, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
                    waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                }
                while (!(lpOutBuffer.byte01 == lpBuffer.byte01 | waitResult == WAIT_TIMEOUT));
                // Value is 256*byte02 + byte03, range 0 to 65535, so the checked arithmetic cannot
                // overflow; bytes 1 and 244 give 500.
                if (waitResult != WAIT_TIMEOUT)
                    return checked(256 * (int)lpOutBuffer.byte02 + (int)lpOutBuffer.byte03);
                usb_gen.CloseHandle(this.HandleToUSBDevice1);
                usb_gen.CloseHandle(this.ReadHandle);
                this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, 0, 0);
                this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
            }
            // -999 lies outside the 0 to 65535 decode range, so it cannot be mistaken for a real
            // reading.
            return -999;
        }

        /// <summary>
        /// Same exchange and 16-bit decode as FSweep_GetDwell but with sub-code 5.
        /// </summary>
        public int FSweep_GetMaxDwell()
        {
            SECURITY_ATTRIBUTES lpSecurityAttributes = new SECURITY_ATTRIBUTES();
            ByteBuffer lpBuffer = new ByteBuffer();
            ByteBuffer lpOutBuffer = new ByteBuffer();
            lpBuffer.byte00 = (byte)0;
            lpBuffer.byte01 = (byte)201;
            lpBuffer.byte02 = (byte)5;
            int lpNumberOfBytesWritten = 0;
            int lpNumberOfBytesRead = 0;
            int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref lpBuffer, 65, ref lpNumberOfBytesWritten, 0);
            int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
            if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    usb_gen.ReadFile(this.ReadHandle, ref lpOutBuffer, 65, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
                    waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                }
                while (!(lpOutBuffer.byte01 == lpBuffer.byte01 | waitResult == WAIT_TIMEOUT));
                // Decoded as 256*byte02 + byte03; bytes 0x27 and 0x10 give 10,000.
                if (waitResult != WAIT_TIMEOUT)
                    return checked(256 * (int)lpOutBuffer.byte02 + (int)lpOutBuffer.byte03);
                usb_gen.CloseHandle(this.HandleToUSBDevice1);
                usb_gen.CloseHandle(this.ReadHandle);
                this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, 0, 0);
                this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
            }
            return -999;
        }

        /// <summary>
        /// Same exchange and 16-bit decode as FSweep_GetDwell but with sub-code 6.
        /// </summary>
        public int FSweep_GetMinDwell()
        {
            SECURITY_ATTRIBUTES lpSecurityAttributes = new SECURITY_ATTRIBUTES();
            ByteBuffer lpBuffer = new ByteBuffer();
            ByteBuffer lpOutBuffer = new ByteBuffer();
            lpBuffer.byte00 = (byte)0;
            lpBuffer.byte01 = (byte)201;
            lpBuffer.byte02 = (byte)6;
            int lpNumberOfBytesWritten = 0;
            int lpNumberOfBytesRead = 0;
            int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref lpBuffer, 65, ref lpNumberOfBytesWritten, 0);
            int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
            if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    usb_gen.ReadFile(this.ReadHandle, ref lpOutBuffer, 65, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
                    waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                }
                while (!(lpOutBuffer.byte01 == lpBuffer.byte01 | waitResult == WAIT_TIMEOUT));
                // Decoded as 256*byte02 + byte03; bytes 0 and 10 give 10.
                if (waitResult != WAIT_TIMEOUT)
                    return checked(256 * (int)lpOutBuffer.byte02 + (int)lpOutBuffer.byte03);
                usb_gen.CloseHandle(this.HandleToUSBDevice1);
                usb_gen.CloseHandle(this.ReadHandle);
                this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, 0, 0);
                this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
            }
            return -999;
        }

        /// <summary>
        /// Queries sweep sub-code 3 and returns a signed level, parsed from text when GenModel
        /// contains "15G" and decoded from bytes otherwise; -999f signals failure.
        /// </summary>
        public float FSweep_GetPower()
        {
            SECURITY_ATTRIBUTES lpSecurityAttributes = new SECURITY_ATTRIBUTES();
            ByteBuffer lpBuffer = new ByteBuffer();
            ByteBuffer lpOutBuffer = new ByteBuffer();
            string Expression = "";
            // Holds the reply as a plain byte array for the text path; 66 entries leave room for
            // indexes 2 to 60 read below.
            byte[] Buffer = new byte[66];
            lpBuffer.byte00 = (byte)0;
            lpBuffer.byte01 = (byte)201;
            lpBuffer.byte02 = (byte)3;
            int lpNumberOfBytesWritten = 0;
            int lpNumberOfBytesRead = 0;
            int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref lpBuffer, 65, ref lpNumberOfBytesWritten, 0);
            int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
            if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    usb_gen.ReadFile(this.ReadHandle, ref lpOutBuffer, 65, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
                    waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                }
                while (!(lpOutBuffer.byte01 == lpBuffer.byte01 | waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    usb_gen.CloseHandle(this.HandleToUSBDevice1);
                    usb_gen.CloseHandle(this.ReadHandle);
                    this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, 0, 0);
                    this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    float power;
                    // Strings.InStr returns 0 when "15G" is absent, so any model containing it
                    // takes the text path.
                    if (Strings.InStr(this.GenModel, "15G") != 0)
                    {
                        // Called with both the array and the reply struct before the array is
                        // scanned; the text path reads only Buffer afterwards.
                        this.UpdateReadBufferArray(ref Buffer, ref lpOutBuffer);
                        Expression = "";
                        // Collects characters from index 2 up to index 60, stopping early at the
                        // first zero byte, so the text may be at most 59 characters.
                        for (int index = 2; index <= 60 && Buffer[index] != 0; ++index)
                        {
                            Expression += Conversions.ToString(Strings.Chr((int)Buffer[index]));
                        }
                        // Conversion.Val parses the leading numeric part and ignores the rest;
                        // "12.5" gives 12.5 and an empty or non-numeric string gives 0.
                        power = (float)Conversion.Val(Expression);
                    }
                    else
                    {
                        // Magnitude is 256*byte03 + byte04 in hundredths, so the binary path
                        // covers 0 to 655.35 in size.
                        power = checked(256 * (int)lpOutBuffer.byte03 + (int)lpOutBuffer.byte04);
                        power /= 100f;
                        // A byte02 of exactly 1 marks a negative level; bytes 1, 0x03, 0xE8 give
                        // 1,000, then 10.0, then -10.0, and any other byte02 leaves it positive.
                        if ((int)lpOutBuffer.byte02 == 1)
                            power = -1f * power;
                    }
                    return power;
                }
            }
            // Returned after a failed write, a write-wait timeout or a read timeout; the binary
            // path can never produce -999 itself.
            return -999f;
        }

        /// <summary>
        /// Queries sweep sub-code 0 and returns the start value as text-parsed or as a 40-bit count
        /// over 1,000,000; -999.0 signals failure.
        /// </summary>
        public double FSweep_GetStartFreq()
        {
            SECURITY_ATTRIBUTES lpSecurityAttributes = new SECURITY_ATTRIBUTES();
            ByteBuffer lpBuffer = new ByteBuffer();
            ByteBuffer lpOutBuffer = new ByteBuffer();
            string Expression = "";
            byte[] Buffer = new byte[66];
            lpBuffer.byte00 = (byte)0;
            lpBuffer.byte01 = (byte)201;
            // Sub-code 0 in byte02 is written explicitly even though a new ByteBuffer already
            // holds zero there.
            lpBuffer.byte02 = (byte)0;
            int lpNumberOfBytesWritten = 0;
            int lpNumberOfBytesRead = 0;
            int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref lpBuffer, 65, ref lpNumberOfBytesWritten, 0);
            int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
            if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    usb_gen.ReadFile(this.ReadHandle, ref lpOutBuffer, 65, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
                    waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                }
                while (!(lpOutBuffer.byte01 == lpBuffer.byte01 | waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    usb_gen.CloseHandle(this.HandleToUSBDevice1);
                    usb_gen.CloseHandle(this.ReadHandle);
                    this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, 0, 0);
                    this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    double freq;
                    // Models whose name contains "15G" answer in ASCII text, read the same way as
                    // in FSweep_GetPower.
                    if (Strings.InStr(this.GenModel, "15G") != 0)
                    {
                        this.UpdateReadBufferArray(ref Buffer, ref lpOutBuffer);
                        Expression = "";
                        for (int index = 2; index <= 60 && Buffer[index] != 0; ++index)
                        {
                            Expression += Conversions.ToString(Strings.Chr((int)Buffer[index]));
                        }
                        // Val yields 0 for a reply with no leading number, which is returned as a
                        // real value rather than as -999.
                        freq = Conversion.Val(Expression);
                    }
                    else
                    {
                        // Five bytes, 02 to 06, form a big-endian 40-bit count;
                        // 0x00,0x3B,0x9A,0xCA,0x00 is 1,000,000,000, which divides to 1000.0.
                        freq = System.Math.Pow(256.0, 4.0) * (double)lpOutBuffer.byte02;
                        freq += System.Math.Pow(256.0, 3.0) * (double)lpOutBuffer.byte03;
                        freq += System.Math.Pow(256.0, 2.0) * (double)lpOutBuffer.byte04;
                        freq += 256.0 * (double)lpOutBuffer.byte05;
                        freq += (double)lpOutBuffer.byte06;
                        freq /= 1000000.0;
                    }
                    return freq;
                }
            }
            // Also reached when the timeout branch above has reopened the handles.
            return -999.0;
        }

        /// <summary>
        /// Queries sweep sub-code 2 and decodes the step with the same text or 40-bit rules as the
        /// start and stop values.
        /// </summary>
        public double FSweep_GetStepSize()
        {
            SECURITY_ATTRIBUTES lpSecurityAttributes = new SECURITY_ATTRIBUTES();
            ByteBuffer lpBuffer = new ByteBuffer();
            ByteBuffer lpOutBuffer = new ByteBuffer();
            string Expression = "";
            byte[] Buffer = new byte[66];
            lpBuffer.byte00 = (byte)0;
            lpBuffer.byte01 = (byte)201;
            lpBuffer.byte02 = (byte)2;
            int lpNumberOfBytesWritten = 0;
            int lpNumberOfBytesRead = 0;
            int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref lpBuffer, 65, ref lpNumberOfBytesWritten, 0);
            int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
            if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    usb_gen.ReadFile(this.ReadHandle, ref lpOutBuffer, 65, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
                    waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                }
                while (!(lpOutBuffer.byte01 == lpBuffer.byte01 | waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    usb_gen.CloseHandle(this.HandleToUSBDevice1);
                    usb_gen.CloseHandle(this.ReadHandle);
                    this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, 0, 0);
                    this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    double stepSize;
                    if (Strings.InStr(this.GenModel, "15G") != 0)
                    {
                        // Text path for "15G" models: characters from index 2 until a zero byte or
                        // index 60, then parsed with Val.
                        this.UpdateReadBufferArray(ref Buffer, ref lpOutBuffer);
                        Expression = "";
                        for (int index = 2; index <= 60 && Buffer[index] != 0; ++index)
                        {
                            Expression += Conversions.ToString(Strings.Chr((int)Buffer[index]));
                        }
                        stepSize = Conversion.Val(Expression);
                    }
                    else
                    {
                        // Same 40-bit big-endian decode; bytes 0,0,0x0F,0x42,0x40 give 1,000,000
                        // and so a step of 1.0.
                        stepSize = System.Math.Pow(256.0, 4.0) * (double)lpOutBuffer.byte02;
                        stepSize += System.Math.Pow(256.0, 3.0) * (double)lpOutBuffer.byte03;
                        stepSize += System.Math.Pow(256.0, 2.0) * (double)lpOutBuffer.byte04;
                        stepSize += 256.0 * (double)lpOutBuffer.byte05;
                        stepSize += (double)lpOutBuffer.byte06;
                        stepSize /= 1000000.0;
                    }
                    return stepSize;
                }
            }
            return -999.0;
        }

        /// <summary>
        /// Queries sweep sub-code 1 and returns the stop value with the same decoding as
        /// FSweep_GetStartFreq.
        /// </summary>
        public double FSweep_GetStopFreq()
        {
            SECURITY_ATTRIBUTES lpSecurityAttributes = new SECURITY_ATTRIBUTES();
            ByteBuffer lpBuffer = new ByteBuffer();
            ByteBuffer lpOutBuffer = new ByteBuffer();
            string Expression = "";
            byte[] Buffer = new byte[66];
            lpBuffer.byte00 = (byte)0;
            lpBuffer.byte01 = (byte)201;
            // Sub-code 1 in byte02; the reply is matched only on byte01 being 201.
            lpBuffer.byte02 = (byte)1;
            int lpNumberOfBytesWritten = 0;
            int lpNumberOfBytesRead = 0;
            int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref lpBuffer, 65, ref lpNumberOfBytesWritten, 0);
            int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
            if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    usb_gen.ReadFile(this.ReadHandle, ref lpOutBuffer, 65, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
                    waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                }
                while (!(lpOutBuffer.byte01 == lpBuffer.byte01 | waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    usb_gen.CloseHandle(this.HandleToUSBDevice1);
                    usb_gen.CloseHandle(this.ReadHandle);
                    this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, 0, 0);
                    this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    double freq;
                    if (Strings.InStr(this.GenModel, "15G") != 0)
                    {
                        // Text path for "15G" models, parsed the same way as the start value.
                        this.UpdateReadBufferArray(ref Buffer, ref lpOutBuffer);
                        Expression = "";
                        for (int index = 2; index <= 60 && Buffer[index] != 0; ++index)
                        {
                            Expression += Conversions.ToString(Strings.Chr((int)Buffer[index]));
                        }
                        freq = Conversion.Val(Expression);
                    }
                    else
                    {
                        // 40-bit big-endian count over 1,000,000; the largest possible value is
                        // 1,099,511,627,775 before division, about 1,099,511.63 after.
                        freq = System.Math.Pow(256.0, 4.0) * (double)lpOutBuffer.byte02;
                        freq += System.Math.Pow(256.0, 3.0) * (double)lpOutBuffer.byte03;
                        freq += System.Math.Pow(256.0, 2.0) * (double)lpOutBuffer.byte04;
                        freq += 256.0 * (double)lpOutBuffer.byte05;
                        freq += (double)lpOutBuffer.byte06;
                        freq /= 1000000.0;
                    }
                    return freq;
                }
            }
            return -999.0;
        }

        /// <summary>
        /// Queries sweep sub-code 8 and returns reply byte02 unchanged, 0 to 255, or -999 on
        /// failure.
        /// </summary>
        public int FSweep_GetTriggerIn()
        {
            SECURITY_ATTRIBUTES lpSecurityAttributes = new SECURITY_ATTRIBUTES();
            ByteBuffer lpBuffer = new ByteBuffer();
            ByteBuffer lpOutBuffer = new ByteBuffer();
            lpBuffer.byte00 = (byte)0;
            lpBuffer.byte01 = (byte)201;
            // Sub-code 8 selects this setting; as in every sweep getter only byte01 is echoed and
            // checked.
            lpBuffer.byte02 = (byte)8;
            int lpNumberOfBytesWritten = 0;
            int lpNumberOfBytesRead = 0;
            int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref lpBuffer, 65, ref lpNumberOfBytesWritten, 0);
            int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
            if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    usb_gen.ReadFile(this.ReadHandle, ref lpOutBuffer, 65, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
                    waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                }
                while (!(lpOutBuffer.byte01 == lpBuffer.byte01 | waitResult == WAIT_TIMEOUT));
                // A reply in time returns byte02 at once; otherwise the handles are recreated
                // before the -999 return.
                if (waitResult != WAIT_TIMEOUT)
                    return lpOutBuffer.byte02;
                usb_gen.CloseHandle(this.HandleToUSBDevice1);
                usb_gen.CloseHandle(this.ReadHandle);
                this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, 0, 0);
                this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref lpSecurityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
            }
            return -999;
        }
    }
}
