/*
 * Reads and sets generator state, choosing a path by GenModel. The model handled through
 * SCPI_Query uses text queries, and the other models use binary 65-byte reports written on
 * HandleToUSBDevice1 and answered on ReadHandle. Each binary exchange writes a command code in
 * byte01, then reads until a reply echoes it or a 1000 ms wait times out. On a timeout both
 * handles are closed and reopened on DeviceName1, and the method returns its failure value.
 * Replies carry numbers either as bytes with a separate sign byte in hundredths, or as ASCII text
 * ended by CR or zero.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Windows.Forms;

namespace teltaTia
{
    public partial class usb_gen
    {
        /// <summary>
        /// Sends command 47 and returns reply byte02 as it is; -1 means the write failed or no
        /// matching reply arrived. GetGenREF treats only 1 as an external reference.
        /// </summary>
        public int ExtRefDetected()
        {
            int result = -1;
            int bytesWritten = 0;
            int bytesRead = 0;
            usb_gen.SECURITY_ATTRIBUTES securityAttributes = default(usb_gen.SECURITY_ATTRIBUTES);
            usb_gen.ByteBuffer request = default(usb_gen.ByteBuffer);
            usb_gen.ByteBuffer reply = default(usb_gen.ByteBuffer);
            request.byte00 = 0;
            request.byte01 = 47;
            int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
            int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
            // WriteFile must report 1 and the write handle must signal within 1000 ms; otherwise
            // no read is attempted and -1 stands.
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                // Reads at least once and discards replies whose byte01 is not the command sent,
                // such as late answers to earlier commands.
                do
                {
                    usb_gen.ReadFile(this.ReadHandle, ref reply, 65, ref bytesRead, ref this.HIDOverlapped);
                    waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                }
                while (!(reply.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    // Both handles are reopened on DeviceName1 so the next exchange uses new
                    // handles. The write handle is opened without FILE_FLAG_OVERLAPPED and the
                    // read handle with it, matching how each is used above.
                    usb_gen.CloseHandle(this.HandleToUSBDevice1);
                    usb_gen.CloseHandle(this.ReadHandle);
                    this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
                    this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    result = reply.byte02;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a fixed lower power limit for the model strings in the first three branches. Any
        /// other model is asked with command 45, and 0 is returned if that exchange fails.
        /// </summary>
        public float GetGenMinPower()
        {
            float minPower;
            if (Operators.CompareString(this.GenModel, "SSG-6400HS", false) == 0)
            {
                minPower = -75f;
            }
            else if (Operators.CompareString(this.GenModel, "SSG-15G-RC", false) == 0 | Operators.CompareString(this.GenModel, "SSG-10G-RC", false) == 0)
            {
                minPower = -45f;
            }
            else if (Operators.CompareString(this.GenModel, "SSG-6000", false) == 0 | Operators.CompareString(this.GenModel, "SSG-6000RC", false) == 0 | Operators.CompareString(this.GenModel, "SSG-6001RC", false) == 0)
            {
                minPower = -60f;
            }
            else
            {
                minPower = 0f;
                int bytesWritten = 0;
                int bytesRead = 0;
                usb_gen.SECURITY_ATTRIBUTES securityAttributes = default(usb_gen.SECURITY_ATTRIBUTES);
                usb_gen.ByteBuffer request = default(usb_gen.ByteBuffer);
                usb_gen.ByteBuffer reply = default(usb_gen.ByteBuffer);
                request.byte00 = 0;
                request.byte01 = 45;
                int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
                int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
                if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
                {
                    do
                    {
                        usb_gen.ReadFile(this.ReadHandle, ref reply, 65, ref bytesRead, ref this.HIDOverlapped);
                        waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                    }
                    while (!(reply.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                    if (waitResult == WAIT_TIMEOUT)
                    {
                        usb_gen.CloseHandle(this.HandleToUSBDevice1);
                        usb_gen.CloseHandle(this.ReadHandle);
                        this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
                        this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        // The magnitude is byte03 as high byte and byte04 as low byte, in
                        // hundredths, and byte02 equal to 1 marks it negative: bytes 1, 0x1D, 0x4C
                        // give 7500 / 100 = 75, negated to -75.
                        minPower = reply.byte03 * 256 + reply.byte04;
                        minPower /= 100f;
                        if (reply.byte02 == 1)
                        {
                            minPower = -1f * minPower;
                        }
                    }
                }
            }
            return minPower;
        }

        /// <summary>
        /// Works like GetGenMinPower but with command 46. Only two model branches are fixed here,
        /// so every other model is asked, including those with a fixed minimum.
        /// </summary>
        public float GetGenMaxPower()
        {
            float maxPower;
            if (Operators.CompareString(this.GenModel, "SSG-6400HS", false) == 0)
            {
                maxPower = 10f;
            }
            else if (Operators.CompareString(this.GenModel, "SSG-15G-RC", false) == 0 | Operators.CompareString(this.GenModel, "SSG-10G-RC", false) == 0)
            {
                maxPower = 10f;
            }
            else
            {
                maxPower = 0f;
                int bytesWritten = 0;
                int bytesRead = 0;
                usb_gen.SECURITY_ATTRIBUTES securityAttributes = default(usb_gen.SECURITY_ATTRIBUTES);
                usb_gen.ByteBuffer request = default(usb_gen.ByteBuffer);
                usb_gen.ByteBuffer reply = default(usb_gen.ByteBuffer);
                request.byte00 = 0;
                request.byte01 = 46;
                int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
                int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
                if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
                {
                    do
                    {
                        usb_gen.ReadFile(this.ReadHandle, ref reply, 65, ref bytesRead, ref this.HIDOverlapped);
                        waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                    }
                    while (!(reply.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                    if (waitResult == WAIT_TIMEOUT)
                    {
                        usb_gen.CloseHandle(this.HandleToUSBDevice1);
                        usb_gen.CloseHandle(this.ReadHandle);
                        this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
                        this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        // Decoded like the minimum: bytes 0, 0x03, 0xE8 give 1000 / 100 = 10, and
                        // byte02 equal to 1 would make it -10.
                        maxPower = reply.byte03 * 256 + reply.byte04;
                        maxPower /= 100f;
                        if (reply.byte02 == 1)
                        {
                            maxPower = -1f * maxPower;
                        }
                    }
                }
            }
            return maxPower;
        }

        /// <summary>
        /// Fills the six ref values from the generator and returns 1 on success. When Status is 0
        /// it returns 0 and leaves every ref argument untouched.
        /// </summary>
        public int GetGenStatus(ref byte Locked, ref int PowerIsOn, ref double Fr, ref float pr, ref int UNLEVELHigh, ref int UNLEVELLow)
        {
            int result;
            if (this.Status == 0)
            {
                result = 0;
            }
            else if (Operators.CompareString(this.GenModel, "SSG-15G-RC", false) == 0 | Operators.CompareString(this.GenModel, "SSG-10G-RC", false) == 0)
            {
                result = this.GetGenStatusAlter_SSG15(ref Locked, ref PowerIsOn, ref Fr, ref pr, ref UNLEVELHigh, ref UNLEVELLow);
            }
            else if (Operators.CompareString(this.GenModel, "SSG-6400HS", false) == 0)
            {
                result = this.GetGenStatusSSG_6400HS(ref Locked, ref PowerIsOn, ref Fr, ref pr, ref UNLEVELHigh, ref UNLEVELLow);
            }
            else
            {
                result = this.GetGenStatusAlter(ref Locked, ref PowerIsOn, ref Fr, ref pr, ref UNLEVELHigh, ref UNLEVELLow);
            }
            return result;
        }

        /// <summary>
        /// Binary status read with command 105 for models without their own reader. Returns
        /// writeResult, which is 1 on success; timeouts and exceptions give 0. Ref values assigned
        /// before an exception keep their new contents.
        /// </summary>
        private int GetGenStatusAlter(ref byte Locked, ref int PowerIsOn, ref double Fr, ref float pr, ref int UNLEVELHigh, ref int UNLEVELLow)
        {
            int result = 0;
            try
            {
                int bytesWritten = 0;
                int bytesRead = 0;
                usb_gen.SECURITY_ATTRIBUTES securityAttributes = default(usb_gen.SECURITY_ATTRIBUTES);
                usb_gen.ByteBuffer request = default(usb_gen.ByteBuffer);
                usb_gen.ByteBuffer reply = default(usb_gen.ByteBuffer);
                request.byte00 = 0;
                request.byte01 = 105;
                int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
                int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
                if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
                {
                    do
                    {
                        usb_gen.ReadFile(this.ReadHandle, ref reply, 65, ref bytesRead, ref this.HIDOverlapped);
                        waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                    }
                    while (!(reply.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                    if (waitResult == WAIT_TIMEOUT)
                    {
                        usb_gen.CloseHandle(this.HandleToUSBDevice1);
                        usb_gen.CloseHandle(this.ReadHandle);
                        this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
                        this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        // byte02 is taken as the power flag and byte03 as the lock flag, both
                        // stored as received.
                        PowerIsOn = reply.byte02;
                        Locked = reply.byte03;
                        // The frequency is a 40-bit big-endian count in byte04 to byte08, divided
                        // by 1,000,000: bytes 0, 0x3B, 0x9A, 0xCA, 0x00 give 1,000,000,000, so Fr
                        // = 1000.
                        Fr = Math.Pow(256.0, 4.0) * reply.byte04;
                        Fr = Fr + Math.Pow(256.0, 3.0) * reply.byte05;
                        Fr = Fr + Math.Pow(256.0, 2.0) * reply.byte06;
                        Fr = Fr + 256.0 * reply.byte07;
                        Fr = Fr + reply.byte08;
                        Fr /= 1000000.0;
                        // Power is a magnitude in hundredths in byte10 and byte11, and byte09
                        // equal to 1 is the sign: 0x04, 0x1A with sign 1 give 1050 / 100 = -10.5.
                        pr = reply.byte10 * 256 + reply.byte11;
                        pr /= 100f;
                        if (reply.byte09 == 1)
                        {
                            pr = -1f * pr;
                        }
                        UNLEVELHigh = reply.byte12;
                        UNLEVELLow = reply.byte13;
                        result = writeResult;
                    }
                }
            }
            catch (Exception)
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Builds the status from three SCPI queries. Locked is always reported as 1 and both
        /// unlevel flags as 0, and the method always returns 1, whatever the queries return.
        /// </summary>
        private int GetGenStatusSSG_6400HS(ref byte Locked, ref int PowerIsOn, ref double Fr, ref float pr, ref int UNLEVELHigh, ref int UNLEVELLow)
        {
            int result;
            string text = "";
            Locked = 1;
            this.SCPI_Query(":PWR:RF?", ref text);
            // Only an exact, case-sensitive ON counts as power on; any other reply gives 0.
            if (Operators.CompareString(text, "ON", false) == 0)
            {
                PowerIsOn = 1;
            }
            else
            {
                PowerIsOn = 0;
            }
            // text is reused. SCPI_Query leaves it unchanged when no reply arrives, so after a
            // failed query the previous reply is parsed instead.
            this.SCPI_Query(":FREQ?", ref text);
            // Conversion.Val reads the leading number and ignores what follows, giving 0 when the
            // text does not start with one.
            Fr = Conversion.Val(text);
            this.SCPI_Query(":PWR?", ref text);
            pr = (float)Conversion.Val(text);
            UNLEVELHigh = 0;
            UNLEVELLow = 0;
            result = 1;
            return result;
        }

        /// <summary>
        /// Only the SCPI model gets a phase command, built as :PHASE: plus the value formatted by
        /// MyFormat plus deg. The returned byte is the 1 or 0 from SCPI_Command; every other model
        /// returns 0 and nothing is sent.
        /// </summary>
        public byte SetPhase(float phas)
        {
            byte result = 0;
            if (Operators.CompareString(this.GenModel, "SSG-6400HS", false) == 0)
            {
                result = checked((byte)this.SCPI_Command(":PHASE:" + this.MyFormat(phas, "0.0#") + "deg"));
            }
            return result;
        }

        /// <summary>
        /// Returns 0 for every other model without talking to the device.
        /// </summary>
        public float GetGenPhase()
        {
            float num = 0f;
            if (Operators.CompareString(this.GenModel, "SSG-6400HS", false) == 0)
            {
                string text = null;
                this.SCPI_Query(":PHASE?", ref text);
                num = (float)Conversion.Val(text);
            }
            return num;
        }

        /// <summary>
        /// The SCPI model returns the raw reply to :REF?, which stays null if no reply arrives.
        /// Other models map ExtRefDetected: 1 gives EXT, while 0, any other byte and the -1 failure
        /// value all give INT.
        /// </summary>
        public string GetGenREF()
        {
            string result;
            if (Operators.CompareString(this.GenModel, "SSG-6400HS", false) == 0)
            {
                string text = null;
                this.SCPI_Query(":REF?", ref text);
                result = text;
            }
            else if (this.ExtRefDetected() == 1)
            {
                result = "EXT";
            }
            else
            {
                result = "INT";
            }
            return result;
        }

        /// <summary>
        /// Status reader for the two listed models. It uses the same command 105 and handshake as
        /// GetGenStatusAlter, but frequency and power come back as ASCII text in fixed slots, not
        /// as binary fields.
        /// </summary>
        private int GetGenStatusAlter_SSG15(ref byte Locked, ref int PowerIsOn, ref double Fr, ref float Pr, ref int UNLEVELHigh, ref int UNLEVELLow)
        {
            int result = 0;
            try
            {
                int bytesWritten = 0;
                int bytesRead = 0;
                usb_gen.SECURITY_ATTRIBUTES securityAttributes = default(usb_gen.SECURITY_ATTRIBUTES);
                usb_gen.ByteBuffer request = default(usb_gen.ByteBuffer);
                usb_gen.ByteBuffer reply = default(usb_gen.ByteBuffer);
                byte[] readArray = new byte[66];
                request.byte00 = 0;
                request.byte01 = 105;
                int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
                int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
                if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
                {
                    do
                    {
                        usb_gen.ReadFile(this.ReadHandle, ref reply, 65, ref bytesRead, ref this.HIDOverlapped);
                        waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                    }
                    while (!(reply.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                    if (waitResult == WAIT_TIMEOUT)
                    {
                        usb_gen.CloseHandle(this.HandleToUSBDevice1);
                        usb_gen.CloseHandle(this.ReadHandle);
                        this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
                        this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        // After UpdateReadBufferArray, readArray is read with index 2 as the power
                        // flag and index 3 as the lock flag.
                        this.UpdateReadBufferArray(ref readArray, ref reply);
                        PowerIsOn = readArray[2];
                        Locked = readArray[3];
                        string text = "";
                        // Frequency text starts at index 4 and ends at the first CR (13) or zero
                        // byte: a reply of 1000.5 followed by CR gives Fr = 1000.5.
                        for (int i = 1; i <= 60; i++)
                        {
                            if (readArray[3 + i] == 13 || readArray[3 + i] == 0)
                            {
                                break;
                            }
                            text += Conversions.ToString(Strings.Chr(readArray[3 + i]));
                        }
                        Fr = Conversion.Val(text);
                        text = "";
                        // Power text starts at index 21, the slot that SetFreqAndPowerAlter_SSG15
                        // writes power into, and ends the same way.
                        for (int j = 1; j <= 60; j++)
                        {
                            if (readArray[20 + j] == 13 || readArray[20 + j] == 0)
                            {
                                break;
                            }
                            text += Conversions.ToString(Strings.Chr(readArray[20 + j]));
                        }
                        Pr = (float)Conversion.Val(text);
                        // The unlevel flags sit at indices 41 and 42, after both text slots.
                        UNLEVELHigh = readArray[41];
                        UNLEVELLow = readArray[42];
                        result = writeResult;
                    }
                }
            }
            catch (Exception)
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Sends command 101 with the frequency as zero-terminated text from index 2 and a
        /// trigger-out flag at index 41. Returns 1 once a matching reply arrives; the contents of
        /// the reply are not checked.
        /// </summary>
        private int SetFreqAlter_SSG15(double Fr, int TriggerOut)
        {
            int result = 0;
            try
            {
                int bytesWritten = 0;
                int bytesRead = 0;
                usb_gen.SECURITY_ATTRIBUTES securityAttributes = default(usb_gen.SECURITY_ATTRIBUTES);
                usb_gen.ByteBuffer request = default(usb_gen.ByteBuffer);
                usb_gen.ByteBuffer reply = default(usb_gen.ByteBuffer);
                byte[] writeArray = new byte[66];
                request.byte00 = 0;
                writeArray[0] = 0;
                request.byte01 = 101;
                writeArray[1] = 101;
                string text = this.MyFormat(Fr, "0.0000000");
                int length = Strings.Len(text);
                int i;
                for (i = 1; i <= length; i++)
                {
                    // Each character code goes through a checked byte conversion, so a code above
                    // 255 throws, and the catch turns that into a 0 result.
                    writeArray[1 + i] = checked((byte)Strings.Asc(Strings.Mid(text, i, 1)));
                }
                // After the loop i is length + 1, so the zero lands right after the last
                // character: a 12-character text fills indices 2 to 13 and index 14 gets 0.
                writeArray[1 + i] = 0;
                // Any positive TriggerOut sets the flag to 1; zero and negative values send 0.
                if (TriggerOut > 0)
                {
                    writeArray[41] = 1;
                }
                else
                {
                    writeArray[41] = 0;
                }
                // request.byte01 was also set to 101 above, so the echo check below compares
                // replies against 101.
                this.UpdateWriteBufferWithArray(ref writeArray, ref request);
                int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
                int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
                if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
                {
                    do
                    {
                        usb_gen.ReadFile(this.ReadHandle, ref reply, 65, ref bytesRead, ref this.HIDOverlapped);
                        waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                    }
                    while (!(reply.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                    if (waitResult == WAIT_TIMEOUT)
                    {
                        usb_gen.CloseHandle(this.HandleToUSBDevice1);
                        usb_gen.CloseHandle(this.ReadHandle);
                        this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
                        this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        result = 1;
                    }
                }
            }
            catch (Exception)
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Works like SetFreqAlter_SSG15 but with command 103 and a second text slot. Frequency
        /// text goes from index 2 and power text from index 21, formatted by MyFormat with pattern
        /// 0.000. Each is zero-terminated, and the trigger flag is at index 41.
        /// </summary>
        private int SetFreqAndPowerAlter_SSG15(double Fr, float Pr, int TriggerOut)
        {
            int result = 0;
            try
            {
                int bytesWritten = 0;
                int bytesRead = 0;
                usb_gen.SECURITY_ATTRIBUTES securityAttributes = default(usb_gen.SECURITY_ATTRIBUTES);
                usb_gen.ByteBuffer request = default(usb_gen.ByteBuffer);
                usb_gen.ByteBuffer reply = default(usb_gen.ByteBuffer);
                byte[] writeArray = new byte[66];
                request.byte00 = 0;
                writeArray[0] = 0;
                request.byte01 = 103;
                writeArray[1] = 103;
                string text = this.MyFormat(Fr, "0.0000000");
                int length = Strings.Len(text);
                int i;
                for (i = 1; i <= length; i++)
                {
                    writeArray[1 + i] = checked((byte)Strings.Asc(Strings.Mid(text, i, 1)));
                }
                writeArray[1 + i] = 0;
                text = this.MyFormat(Pr, "0.000");
                length = Strings.Len(text);
                for (i = 1; i <= length; i++)
                {
                    writeArray[20 + i] = checked((byte)Strings.Asc(Strings.Mid(text, i, 1)));
                }
                // The power slot runs from index 21 to the trigger byte at 41, so power text of up
                // to 19 characters leaves room for its terminator at index 40 or earlier.
                writeArray[20 + i] = 0;
                if (TriggerOut > 0)
                {
                    writeArray[41] = 1;
                }
                else
                {
                    writeArray[41] = 0;
                }
                this.UpdateWriteBufferWithArray(ref writeArray, ref request);
                int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
                int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
                if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
                {
                    do
                    {
                        usb_gen.ReadFile(this.ReadHandle, ref reply, 65, ref bytesRead, ref this.HIDOverlapped);
                        waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                    }
                    while (!(reply.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                    if (waitResult == WAIT_TIMEOUT)
                    {
                        usb_gen.CloseHandle(this.HandleToUSBDevice1);
                        usb_gen.CloseHandle(this.ReadHandle);
                        this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
                        this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                    }
                    else
                    {
                        result = 1;
                    }
                }
            }
            catch (Exception)
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Binary set of frequency and power with command 103. Returns 0 while Status is 0, and
        /// also on timeout or exception. Returns writeResult, which is 1, once a matching reply
        /// arrives.
        /// </summary>
        private int SetFreqAndPowerAlter(ref double Fr, ref float pr, ref int TriggerOut)
        {
            int result = 0;
            try
            {
                if (this.Status == 0)
                {
                    result = 0;
                }
                else
                {
                    int bytesWritten = 0;
                    int bytesRead = 0;
                    usb_gen.SECURITY_ATTRIBUTES securityAttributes = default(usb_gen.SECURITY_ATTRIBUTES);
                    usb_gen.ByteBuffer request = default(usb_gen.ByteBuffer);
                    usb_gen.ByteBuffer reply = default(usb_gen.ByteBuffer);
                    request.byte00 = 0;
                    request.byte01 = 103;
                    // Frequency is sent as a 40-bit big-endian integer in byte02 to byte06, taken
                    // off in turn by dividing by 2^32, 2^24, 2^16 and 2^8 and subtracting each
                    // part. For Fr = 1000, the value 1,000,000,000 gives bytes 0, 59, 154, 202, 0.
                    double value = Fr * 1000000.0;
                    // The 1E-07 added before truncating stops a quotient that floating point
                    // leaves just under a whole number from losing one. A byte above 255 throws
                    // OverflowException, which the catch turns into 0.
                    request.byte02 = checked((byte)Math.Round(Conversion.Int(value / 4294967296.0 + 1E-07)));
                    value -= request.byte02 * 4294967296.0;
                    request.byte03 = checked((byte)Math.Round(Conversion.Int(value / 16777216.0 + 1E-07)));
                    value -= request.byte03 * 16777216.0;
                    request.byte04 = checked((byte)Math.Round(Conversion.Int(value / 65536.0 + 1E-07)));
                    value -= request.byte04 * 65536.0;
                    request.byte05 = checked((byte)Math.Round(Conversion.Int(value / 256.0 + 1E-07)));
                    value -= request.byte05 * 256.0;
                    // Clamped so that a slightly negative remainder left by the added 1E-07 is not
                    // passed to the final checked conversion.
                    if (value < 0.0)
                    {
                        value = 0.0;
                    }
                    request.byte06 = checked((byte)Math.Round(Conversion.Int(value + 1E-07)));
                    // Power is sent as whole hundredths, rounded through text formatting. byte07
                    // is the sign, and byte08 and byte09 are the high and low bytes: pr = -10.5
                    // gives 1050, sign 1, bytes 4 and 26.
                    value = Conversion.Val(Strings.Format(pr * 100f, "0"));
                    if (value < 0.0)
                    {
                        value = -1.0 * value;
                        request.byte07 = 1;
                    }
                    else
                    {
                        request.byte07 = 0;
                    }
                    request.byte08 = checked((byte)Math.Round(Conversion.Int(value / 256.0 + 0.0001)));
                    value -= 256.0 * request.byte08;
                    request.byte09 = checked((byte)Math.Round(Conversion.Int(value + 0.0001)));
                    // The trigger flag sits in byte10, right after the power bytes.
                    if (TriggerOut > 0)
                    {
                        request.byte10 = 1;
                    }
                    else
                    {
                        request.byte10 = 0;
                    }
                    int writeResult = usb_gen.WriteFile(this.HandleToUSBDevice1, ref request, 65, ref bytesWritten, 0);
                    int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
                    if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
                    {
                        do
                        {
                            usb_gen.ReadFile(this.ReadHandle, ref reply, 65, ref bytesRead, ref this.HIDOverlapped);
                            waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
                        }
                        while (!(reply.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                        if (waitResult == WAIT_TIMEOUT)
                        {
                            usb_gen.CloseHandle(this.HandleToUSBDevice1);
                            usb_gen.CloseHandle(this.ReadHandle);
                            this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
                            this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                        }
                        else
                        {
                            result = writeResult;
                        }
                    }
                }
            }
            catch (Exception)
            {
                result = 0;
            }
            return result;
        }
    }
}
