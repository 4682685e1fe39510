/*
 * Drives a generator's frequency-hopping table and reads its firmware identity over a USB HID
 * link, one 65-byte report per command. Every method follows the same exchange. It fills a
 * ByteBuffer with byte00 zero, a command byte in byte01 and usually a sub-command in byte02, then
 * writes it on HandleToUSBDevice1. It then reads from ReadHandle with HIDOverlapped until a reply
 * echoes byte01 or a one-second wait times out. A timeout closes and reopens both shared handles
 * on DeviceName1, so later calls start with fresh handles. Models whose GenModel contains "15G"
 * exchange point values as ASCII text, while others use packed binary fields.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;

namespace teltaTia
{
    public partial class usb_gen
    {
        /// <summary>
        /// Asks the device for the frequency and power stored at hop point PointNo (command 205,
        /// sub-command 1) and writes them to HopFreq and HopPower. Returns 1 on success and -999
        /// when the write fails or any wait times out; on failure both ref arguments are left
        /// unchanged. PointNo must fit 0..255, since the checked cast throws OverflowException
        /// otherwise.
        /// </summary>
        public int Hop_GetPoint(int PointNo, ref double HopFreq, ref float HopPower)
        {
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            // Holds a byte-array form of the reply for the text-format branch; 66 slots cover
            // every index up to 40 that the parsing loops touch.
            byte[] responseBytes = new byte[66];
            double frequency;
            float power;
            string text;
            int index;
            // byte00 is the leading byte of the 65-byte report and is always zero in the requests
            // this class builds.
            request.byte00 = 0;
            request.byte01 = 205;
            request.byte02 = 1;
            request.byte03 = checked((byte)PointNo);
            // The write is synchronous on HandleToUSBDevice1 and success is tested as exactly 1;
            // the following wait on the same handle adds a one-second guard before any read is
            // issued.
            int writeResult = WriteFile(HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
            int waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                // Reads repeat until a reply carries the same byte01 as the request, so replies
                // belonging to other commands are skipped. Each read gets at most one second, and
                // a single timeout ends the loop.
                do
                {
                    ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                    waitResult = WaitForSingleObject(ReadHandle, 1000);
                }
                while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                // After a timeout both shared handles are reopened. The write handle gets no
                // flags, and the read handle gets FILE_FLAG_OVERLAPPED so later ReadFile calls can
                // keep using HIDOverlapped. Control then falls through to return -999.
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(HandleToUSBDevice1);
                    CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    // InStr returns 0 when "15G" is absent, and the binary compare makes the match
                    // case-sensitive, so only model strings containing exactly "15G" take the text
                    // branch.
                    if (Strings.InStr(this.GenModel, "15G", CompareMethod.Binary) != 0)
                    {
                        // UpdateReadBufferArray is given responseBytes and the reply, and the
                        // parsing below indexes responseBytes rather than the struct fields.
                        this.UpdateReadBufferArray(ref responseBytes, ref response);
                        text = "";
                        // The frequency text starts at byte 2 and runs until a zero byte or
                        // through byte 20, whichever comes first; for example, bytes
                        // '2','5','0','0',0 give "2500".
                        index = 2;
                        do
                        {
                            if (responseBytes[index] == 0)
                            {
                                break;
                            }
                            text += Conversions.ToString(Strings.Chr((int)responseBytes[index]));
                            index = checked(index + 1);
                        }
                        while (index <= 20);
                        // Val parses the leading numeric part and yields 0 for an empty string, so
                        // a reply with a zero at byte 2 reports frequency 0 instead of failing.
                        frequency = Conversion.Val(text);
                        text = "";
                        // The power text occupies bytes 22 to 40 with the same zero terminator,
                        // and Val keeps a leading minus sign, so "-12.5" becomes -12.5.
                        index = 22;
                        do
                        {
                            if (responseBytes[index] == 0)
                            {
                                break;
                            }
                            text += Conversions.ToString(Strings.Chr((int)responseBytes[index]));
                            index = checked(index + 1);
                        }
                        while (index <= 40);
                        power = (float)Conversion.Val(text);
                        HopFreq = frequency;
                        HopPower = power;
                    }
                    else
                    {
                        // Binary models send the frequency as five big-endian bytes, byte02 most
                        // significant, which are then divided by one million. For example,
                        // 0,59,154,202,0 gives 59·16777216 + 154·65536 + 202·256 = 1,000,000,000,
                        // so HopFreq is 1000.
                        frequency = Math.Pow(256.0, 4.0) * (double)response.byte02;
                        frequency += Math.Pow(256.0, 3.0) * (double)response.byte03;
                        frequency += Math.Pow(256.0, 2.0) * (double)response.byte04;
                        frequency += 256.0 * (double)response.byte05;
                        frequency += (double)response.byte06;
                        frequency /= 1000000.0;
                        HopFreq = frequency;
                        // Power is a 16-bit magnitude in hundredths, high byte08 then low byte09,
                        // with byte07 as a sign flag. For example, 4 and 226 give 1250, which is
                        // 12.5, and byte07 = 1 turns it into -12.5. Any other byte07 value leaves
                        // the power positive.
                        power = (float)checked(256 * (int)response.byte08 + (int)response.byte09);
                        power /= 100f;
                        if (response.byte07 == 1)
                        {
                            power = -1f * power;
                        }
                        HopPower = power;
                    }
                    // Both encodings report success as 1 once a matching reply has arrived.
                    return 1;
                }
            }
            return -999;
        }

        /// <summary>
        /// Queries the trigger-in setting (command 205, sub-command 8) and returns the raw reply
        /// byte02, which lies in 0..255 and so cannot collide with the -999 returned on write
        /// failure or timeout.
        /// </summary>
        public int Hop_GetTriggerIn()
        {
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            request.byte00 = 0;
            request.byte01 = 205;
            request.byte02 = 8;
            int writeResult = WriteFile(HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
            int waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                    waitResult = WaitForSingleObject(ReadHandle, 1000);
                }
                while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(HandleToUSBDevice1);
                    CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    return response.byte02;
                }
            }
            return -999;
        }

        /// <summary>
        /// Same exchange as Hop_GetTriggerIn but with sub-command 9; returns byte02 from the echoed
        /// reply, or -999 after a failed write or a timeout.
        /// </summary>
        public int Hop_GetTriggerOut()
        {
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            request.byte00 = 0;
            request.byte01 = 205;
            request.byte02 = 9;
            int writeResult = WriteFile(HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
            int waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                    waitResult = WaitForSingleObject(ReadHandle, 1000);
                }
                while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(HandleToUSBDevice1);
                    CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    return response.byte02;
                }
            }
            return -999;
        }

        /// <summary>
        /// Sends sub-command 5 of command 204 with SweepDirection in byte03 and returns 1 once the
        /// device echoes the command. Values outside 0..2 never reach the device and return -999,
        /// the same code used for write failures and timeouts.
        /// </summary>
        public int Hop_SetDirection(int SweepDirection)
        {
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            // The non-short-circuit & evaluates both comparisons, which changes nothing here since
            // neither has side effects.
            if (SweepDirection <= 2 & SweepDirection >= 0)
            {
                request.byte00 = 0;
                request.byte01 = 204;
                request.byte02 = 5;
                request.byte03 = checked((byte)SweepDirection);
                int writeResult = WriteFile(HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
                int waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
                if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
                {
                    do
                    {
                        ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                        waitResult = WaitForSingleObject(ReadHandle, 1000);
                    }
                    while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                    if (waitResult == WAIT_TIMEOUT)
                    {
                        CloseHandle(HandleToUSBDevice1);
                        CloseHandle(ReadHandle);
                        HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                        ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        return 1;
                    }
                }
            }
            return -999;
        }

        /// <summary>
        /// Sends the dwell time as a 16-bit value, high byte in byte03 and low byte in byte04,
        /// under command 204 sub-command 4. Returns 1 on an echoed reply and -999 otherwise.
        /// </summary>
        public int Hop_SetDwell(int dwell_msec)
        {
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            request.byte00 = 0;
            request.byte01 = 204;
            request.byte02 = 4;
            long dwell = (long)dwell_msec;
            // Inside checked, a dwell above 65535 pushes byte03 past 255 and a negative dwell
            // gives a negative byte; both throw OverflowException before anything is sent.
            // Example: 1000 ms gives Int(3.906) = 3 for byte03, then 1000 - 768 = 232 for byte04.
            checked
            {
                request.byte03 = (byte)Math.Round(Conversion.Int((double)dwell / 256.0));
                dwell -= (long)request.byte03 * 256L;
                request.byte04 = (byte)Conversion.Int(dwell);
            }
            int writeResult = WriteFile(HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
            int waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                    waitResult = WaitForSingleObject(ReadHandle, 1000);
                }
                while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(HandleToUSBDevice1);
                    CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    return 1;
                }
            }
            return -999;
        }

        /// <summary>
        /// Sends onoff unchanged in byte03 under sub-command 8 of command 204, and returns 1 on an
        /// echoed reply or -999 otherwise. The only range check is the checked cast, which throws
        /// for values outside 0..255.
        /// </summary>
        public int Hop_SetMode(int onoff)
        {
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            request.byte00 = 0;
            request.byte01 = 204;
            request.byte02 = 8;
            request.byte03 = checked((byte)onoff);
            int writeResult = WriteFile(HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
            int waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                    waitResult = WaitForSingleObject(ReadHandle, 1000);
                }
                while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(HandleToUSBDevice1);
                    CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    return 1;
                }
            }
            return -999;
        }

        /// <summary>
        /// Sends the number of hop points in byte03 with sub-command 0 of command 204; counts above
        /// 255 throw OverflowException from the checked cast. Returns 1 on an echoed reply and -999
        /// otherwise.
        /// </summary>
        public int Hop_SetNoOfPoints(int HopNoOfPoints)
        {
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            request.byte00 = 0;
            request.byte01 = 204;
            request.byte02 = 0;
            request.byte03 = checked((byte)HopNoOfPoints);
            int writeResult = WriteFile(HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
            int waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                    waitResult = WaitForSingleObject(ReadHandle, 1000);
                }
                while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(HandleToUSBDevice1);
                    CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    return 1;
                }
            }
            return -999;
        }

        /// <summary>
        /// Stores frequency and power for hop point PointNo with command 204 sub-command 1. Returns
        /// 1 when the device echoes the command and -999 on write failure or timeout. Because
        /// byte03 holds PointNo, every data field here sits two bytes later than in the reply
        /// Hop_GetPoint decodes.
        /// </summary>
        public int Hop_SetPoint(int PointNo, double HopFreq, float HopPower)
        {
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            byte[] requestBytes = new byte[66];
            string text;
            int length;
            int index;
            double remainder;
            long powerValue;
            request.byte00 = 0;
            // The header is set both in the struct and in requestBytes. The text branch passes
            // requestBytes to UpdateWriteBufferWithArray together with request, so both carry the
            // same four leading bytes.
            requestBytes[0] = 0;
            request.byte01 = 204;
            requestBytes[1] = 204;
            request.byte02 = 1;
            requestBytes[2] = 1;
            request.byte03 = checked((byte)PointNo);
            requestBytes[3] = checked((byte)PointNo);
            if (Strings.InStr(this.GenModel, "15G", CompareMethod.Binary) != 0)
            {
                // MyFormat renders the frequency with the pattern "0.00#####". Mid is 1-based, so
                // character 1 lands in requestBytes[4] and the text runs upward from there.
                text = this.MyFormat(HopFreq, "0.00#####");
                length = Strings.Len(text);
                // Capping at 60 keeps the highest index written, 3 + 60 = 63, inside the 66-byte
                // array.
                if (length > 60)
                {
                    length = 60;
                }
                for (index = 1; index <= length; index = checked(index + 1))
                {
                    requestBytes[checked(3 + index)] = checked((byte)Strings.Asc(Strings.Mid(text, index, 1)));
                }
                // The power text is formatted with the pattern "0.0#", and its first character
                // lands in requestBytes[24].
                text = this.MyFormat(HopPower, "0.0#");
                length = Strings.Len(text);
                if (length > 60)
                {
                    length = 60;
                }
                for (index = 1; index <= length; index = checked(index + 1))
                {
                    requestBytes[checked(23 + index)] = checked((byte)Strings.Asc(Strings.Mid(text, index, 1)));
                }
                this.UpdateWriteBufferWithArray(ref requestBytes, ref request);
            }
            else
            {
                // Binary models split HopFreq·1,000,000 into five big-endian bytes, byte04 to
                // byte08, dividing by 256^4, 256^3, 256^2 and 256 in turn. Each byte's share is
                // subtracted before the next division. The 1E-07 nudge lets a quotient that
                // floating-point error left just under a whole number still truncate to that
                // number. A negative frequency, or one needing more than five bytes, makes a
                // checked byte cast throw.
                checked
                {
                    remainder = HopFreq * 1000000.0;
                    // Worked example for HopFreq 1000. Dividing 1e9 by 4294967296 gives 0; the
                    // next divisions give 59 with 10,144,256 left, then 154 with 51,712 left, then
                    // 202 with 0 left. So byte04 to byte08 are 0,59,154,202,0, the bytes
                    // Hop_GetPoint decodes back to 1000.
                    request.byte04 = (byte)Math.Round(Conversion.Int(remainder / 4.294967296E+09 + 1E-07));
                    remainder -= (double)request.byte04 * 4.294967296E+09;
                    request.byte05 = (byte)Math.Round(Conversion.Int(remainder / 1.6777216E+07 + 1E-07));
                    remainder -= (double)request.byte05 * 1.6777216E+07;
                    request.byte06 = (byte)Math.Round(Conversion.Int(remainder / 65536.0 + 1E-07));
                    remainder -= (double)request.byte06 * 65536.0;
                    request.byte07 = (byte)Math.Round(Conversion.Int(remainder / 256.0 + 1E-07));
                    remainder -= (double)request.byte07 * 256.0;
                    // The nudge can round byte07 up and leave the remainder slightly below zero.
                    // Clamping keeps byte08 from a negative cast, which would throw under checked.
                    if (remainder < 0.0)
                    {
                        remainder = 0.0;
                    }
                    request.byte08 = (byte)Math.Round(Conversion.Int(remainder + 1E-07));
                    // Power is rounded to hundredths, its sign moved to byte09 (1 for negative),
                    // and the magnitude split into byte10 high and byte11 low. For example, -12.5
                    // gives 1250, byte09 = 1, byte10 = 4 and byte11 = 226. Magnitudes above 655.35
                    // push byte10 past 255 and throw.
                    powerValue = (long)Math.Round((double)(HopPower * 100f));
                    if (powerValue < 0L)
                    {
                        powerValue = -1L * powerValue;
                        request.byte09 = 1;
                    }
                    else
                    {
                        request.byte09 = 0;
                    }
                    request.byte10 = (byte)Math.Round(Conversion.Int((double)powerValue / 256.0));
                    powerValue -= (long)request.byte10 * 256L;
                    request.byte11 = (byte)powerValue;
                }
            }
            // The send, echo wait and timeout recovery below are shared by both encodings.
            int writeResult = WriteFile(HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
            int waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                    waitResult = WaitForSingleObject(ReadHandle, 1000);
                }
                while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(HandleToUSBDevice1);
                    CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    return 1;
                }
            }
            return -999;
        }

        /// <summary>
        /// Sends SweepTriggerIn in byte03 with sub-command 6 of command 204. Returns 1 on an echoed
        /// reply and -999 otherwise; values outside 0..255 throw before anything is sent.
        /// </summary>
        public int Hop_SetTriggerIn(int SweepTriggerIn)
        {
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            request.byte00 = 0;
            request.byte01 = 204;
            request.byte02 = 6;
            request.byte03 = checked((byte)SweepTriggerIn);
            int writeResult = WriteFile(HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
            int waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                    waitResult = WaitForSingleObject(ReadHandle, 1000);
                }
                while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(HandleToUSBDevice1);
                    CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    return 1;
                }
            }
            return -999;
        }

        /// <summary>
        /// Sends SweepTriggerOut in byte03 with sub-command 7 of command 204. Returns 1 on an
        /// echoed reply and -999 otherwise; values outside 0..255 throw before anything is sent.
        /// </summary>
        public int Hop_SetTriggerOut(int SweepTriggerOut)
        {
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            request.byte00 = 0;
            request.byte01 = 204;
            request.byte02 = 7;
            request.byte03 = checked((byte)SweepTriggerOut);
            int writeResult = WriteFile(HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
            int waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                    waitResult = WaitForSingleObject(ReadHandle, 1000);
                }
                while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(HandleToUSBDevice1);
                    CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    return 1;
                }
            }
            return -999;
        }

        /// <summary>
        /// Reads the firmware identity with command 99 and no sub-command. It fills a0 to a3 from
        /// byte02 to byte05 and DocFirmware from byte06 and byte07 taken as two characters, then
        /// returns byte02, the same value as a0. Failure returns 0 rather than -999 and leaves the
        /// ref arguments untouched, so a result of 0 alone cannot tell a failed exchange from a
        /// reply whose byte02 is 0.
        /// </summary>
        public int GetExtFirmware(ref int a0, ref int a1, ref int a2, ref int a3, ref string DocFirmware)
        {
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            request.byte00 = 0;
            request.byte01 = 99;
            int writeResult = WriteFile(HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
            int waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                    waitResult = WaitForSingleObject(ReadHandle, 1000);
                }
                while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(HandleToUSBDevice1);
                    CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    a0 = (int)response.byte02;
                    a1 = (int)response.byte03;
                    a2 = (int)response.byte04;
                    a3 = (int)response.byte05;
                    // Chr maps each byte to exactly one character, so a zero byte yields a NUL
                    // character instead of shortening the string.
                    DocFirmware = Conversions.ToString(Strings.Chr((int)response.byte06)) + Conversions.ToString(Strings.Chr((int)response.byte07));
                    return (int)response.byte02;
                }
            }
            return 0;
        }

        /// <summary>
        /// Sends the same command 99 as GetExtFirmware but returns only byte02. It returns 0 when
        /// the write fails or a wait times out, after the usual reopening of both handles.
        /// </summary>
        public int GetFirmware()
        {
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            request.byte00 = 0;
            request.byte01 = 99;
            int writeResult = WriteFile(HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
            int waitResult = WaitForSingleObject(HandleToUSBDevice1, 1000);
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                do
                {
                    ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                    waitResult = WaitForSingleObject(ReadHandle, 1000);
                }
                while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(HandleToUSBDevice1);
                    CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    return (int)response.byte02;
                }
            }
            return 0;
        }
    }
}
