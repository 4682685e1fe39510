/*
 * Gets and sets sweep parameters on a device reached through Win32 file handles, with one 65-byte
 * command and reply exchange per method. Each method fills lpBuffer1 with byte 203 (getters) or
 * 202 (setters) plus a sub-code in byte02 and writes it on HandleToUSBDevice1. It then reads
 * replies on ReadHandle through the shared HIDOverlapped until one echoes the command byte in
 * byte01 or a one-second wait times out. On a read timeout both handles are closed and reopened
 * from DeviceName1. Failed writes, timeouts and rejected arguments all return -999. Replies are
 * decoded from big-endian byte fields, or from ASCII text when GenModel contains "15G".
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;

namespace teltaTia
{
  public partial class usb_gen
  {
    /// <summary>
    /// Returns reply bytes byte02 and byte03 as a big-endian 16-bit value in the range 0 to 65535.
    /// For example, byte02 = 1 and byte03 = 244 give 256 + 244 = 500. -999 means the write failed,
    /// the write wait timed out, or no matching reply arrived.
    /// </summary>
    public int PSweep_GetDwell()
    {
      long numberOfBytesWritten = 0;
      long numberOfBytesRead = 0;
      usb_gen.SECURITY_ATTRIBUTES securityAttributes = new usb_gen.SECURITY_ATTRIBUTES();
      usb_gen.ByteBuffer lpBuffer1 = new usb_gen.ByteBuffer();
      usb_gen.ByteBuffer lpBuffer2 = new usb_gen.ByteBuffer();
      // Command 203 with sub-code 4. Replies are matched only on byte01, so the sub-code is never
      // checked on the way back.
      lpBuffer1.byte00 = (byte)0;
      lpBuffer1.byte01 = (byte)203;
      lpBuffer1.byte02 = (byte)4;
      int hFile1 = HandleToUSBDevice1;
      int num3 = 65;
      int lpNumberOfBytesWritten1 = (int)numberOfBytesWritten;
      // The write is synchronous, since the last argument is 0 and no OVERLAPPED is passed, and it
      // always sends a fixed 65 bytes. The read phase starts only when WriteFile returns exactly
      // 1.
      int writeResult = usb_gen.WriteFile(hFile1, ref lpBuffer1, num3, ref lpNumberOfBytesWritten1, 0);
      numberOfBytesWritten = (long)lpNumberOfBytesWritten1;
      // Waits up to 1000 ms on the write handle itself. Only WAIT_TIMEOUT counts as failure here;
      // any other wait result lets the read phase run.
      int waitResult = usb_gen.WaitForSingleObject(HandleToUSBDevice1, 1000);
      // The non-short-circuit & evaluates both results. A failed write or a write-wait timeout
      // skips straight to -999 and leaves the handles as they are; only a read timeout reopens
      // them.
      if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
      {
        // Each pass starts an overlapped read into lpBuffer2 and waits up to 1000 ms on
        // ReadHandle. Reports whose byte01 is not 203 are dropped and a new read is issued, so
        // leftover replies to earlier commands are skipped.
        do
        {
          int hFile2 = ReadHandle;
          int num5 = 65;
          int lpNumberOfBytesRead1 = (int)numberOfBytesRead;
          int num6 = usb_gen.ReadFile(hFile2, ref lpBuffer2, num5, ref lpNumberOfBytesRead1, ref HIDOverlapped);
          numberOfBytesRead = (long)lpNumberOfBytesRead1;
          waitResult = usb_gen.WaitForSingleObject(ReadHandle, 1000);
        }
        while (!(lpBuffer2.byte01 == lpBuffer1.byte01 | waitResult == WAIT_TIMEOUT));
        // The loop ends either on a match or on a timeout, so waitResult is what decides whether
        // lpBuffer2 holds a usable reply.
        if (waitResult == WAIT_TIMEOUT)
        {
          // The CloseHandle results are discarded, and the reopen happens whether or not closing
          // succeeded.
          int num5 = (int)usb_gen.CloseHandle(HandleToUSBDevice1);
          int num6 = (int)usb_gen.CloseHandle(ReadHandle);
          // The write handle is recreated without flags and the read handle with
          // FILE_FLAG_OVERLAPPED, the same pairing the read loop relies on. Later calls then find
          // fresh handles, but this call still falls through to -999.
          HandleToUSBDevice1 = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
          ReadHandle = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
        }
        else
          return 256 * (int)lpBuffer2.byte02 + (int)lpBuffer2.byte03;
      }
      // Reached after a failed write, a write-wait timeout, or a read timeout.
      return -999;
    }

    /// <summary>
    /// Uses sub-code 3. Models without "15G" send five bytes, byte02 to byte06, as a 40-bit
    /// big-endian integer that is divided by 1,000,000. For example, 0, 0, 15, 66, 64 give 15*65536
    /// + 66*256 + 64 = 1,000,000, returned as 1.0. "15G" models send the value as text instead.
    /// </summary>
    public double PSweep_GetFreq()
    {
      long numberOfBytesWritten = 0;
      long numberOfBytesRead = 0;
      usb_gen.SECURITY_ATTRIBUTES securityAttributes = new usb_gen.SECURITY_ATTRIBUTES();
      usb_gen.ByteBuffer lpBuffer1 = new usb_gen.ByteBuffer();
      usb_gen.ByteBuffer lpBuffer2 = new usb_gen.ByteBuffer();
      string str = "";
      lpBuffer1.byte00 = (byte)0;
      lpBuffer1.byte01 = (byte)203;
      lpBuffer1.byte02 = (byte)3;
      // lpBuffer3 has 66 bytes, which covers every index from 2 to 60 that the text loop reads.
      byte[] lpBuffer3 = new byte[66];
      int hFile1 = HandleToUSBDevice1;
      int num1 = 65;
      int lpNumberOfBytesWritten1 = (int)numberOfBytesWritten;
      int writeResult = usb_gen.WriteFile(hFile1, ref lpBuffer1, num1, ref lpNumberOfBytesWritten1, 0);
      numberOfBytesWritten = (long)lpNumberOfBytesWritten1;
      int waitResult = usb_gen.WaitForSingleObject(HandleToUSBDevice1, 1000);
      if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
      {
        do
        {
          int hFile2 = ReadHandle;
          int num3 = 65;
          int lpNumberOfBytesRead1 = (int)numberOfBytesRead;
          int num4 = usb_gen.ReadFile(hFile2, ref lpBuffer2, num3, ref lpNumberOfBytesRead1, ref HIDOverlapped);
          numberOfBytesRead = (long)lpNumberOfBytesRead1;
          waitResult = usb_gen.WaitForSingleObject(ReadHandle, 1000);
        }
        while (!(lpBuffer2.byte01 == lpBuffer1.byte01 | waitResult == WAIT_TIMEOUT));
        if (waitResult == WAIT_TIMEOUT)
        {
          int num3 = (int)usb_gen.CloseHandle(HandleToUSBDevice1);
          int num4 = (int)usb_gen.CloseHandle(ReadHandle);
          HandleToUSBDevice1 = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
          ReadHandle = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
        }
        else
        {
          double num5;
          // Strings.InStr returns the 1-based position of "15G" in GenModel, or 0 when it is
          // absent. Any model name containing that text anywhere takes the text branch, and the
          // match is case-sensitive because CompareMethod.Binary is used.
          if (Strings.InStr(GenModel, "15G", CompareMethod.Binary) != 0)
          {
            // The text path reads characters from lpBuffer3 after UpdateReadBufferArray has been
            // called with both buffers. It does not read the ByteBuffer fields directly.
            this.UpdateReadBufferArray(ref lpBuffer3, ref lpBuffer2);
            str = "";
            // Characters are taken from index 2 and appended one at a time until a zero byte or
            // index 60, so at most 59 characters are used. For example, the bytes '1', '.', '5', 0
            // give "1.5".
            int index = 2;
            do
            {
              if ((int)lpBuffer3[index] == 0)
                break;
              str = str + Conversions.ToString(Strings.Chr((int)lpBuffer3[index]));
              checked { ++index; }
            }
            while (index <= 60);
            // Conversion.Val parses only the leading numeric part of the text. If the first byte
            // is already zero the string is empty and the result is 0, not -999.
            num5 = Conversion.Val(str);
          }
          else
          {
            // 256^4 times byte02 is computed first and the four lower bytes are added to it. Doing
            // this in double keeps the 40-bit sum exact, whereas it would overflow an int.
            num5 = Math.Pow(256.0, 4.0) * (double)lpBuffer2.byte02;
            double num3 = num5 + Math.Pow(256.0, 3.0) * (double)lpBuffer2.byte03 + Math.Pow(256.0, 2.0) * (double)lpBuffer2.byte04 + 256.0 * (double)lpBuffer2.byte05 + (double)lpBuffer2.byte06;
            num5 = num3 / 1000000.0;
          }
          // Both decoding branches return through here. A successful reply can therefore
          // legitimately be 0, but never the -999 failure marker unless the device text itself
          // says so.
          return num5;
        }
      }
      return -999.0;
    }

    /// <summary>
    /// Same exchange and 16-bit big-endian decode as PSweep_GetDwell, but with sub-code 5.
    /// </summary>
    public int PSweep_GetMaxDwell()
    {
      long numberOfBytesWritten = 0;
      long numberOfBytesRead = 0;
      usb_gen.SECURITY_ATTRIBUTES securityAttributes = new usb_gen.SECURITY_ATTRIBUTES();
      usb_gen.ByteBuffer lpBuffer1 = new usb_gen.ByteBuffer();
      usb_gen.ByteBuffer lpBuffer2 = new usb_gen.ByteBuffer();
      lpBuffer1.byte00 = (byte)0;
      lpBuffer1.byte01 = (byte)203;
      lpBuffer1.byte02 = (byte)5;
      int hFile1 = HandleToUSBDevice1;
      int num3 = 65;
      int lpNumberOfBytesWritten1 = (int)numberOfBytesWritten;
      int writeResult = usb_gen.WriteFile(hFile1, ref lpBuffer1, num3, ref lpNumberOfBytesWritten1, 0);
      numberOfBytesWritten = (long)lpNumberOfBytesWritten1;
      int waitResult = usb_gen.WaitForSingleObject(HandleToUSBDevice1, 1000);
      if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
      {
        do
        {
          int hFile2 = ReadHandle;
          int num5 = 65;
          int lpNumberOfBytesRead1 = (int)numberOfBytesRead;
          int num6 = usb_gen.ReadFile(hFile2, ref lpBuffer2, num5, ref lpNumberOfBytesRead1, ref HIDOverlapped);
          numberOfBytesRead = (long)lpNumberOfBytesRead1;
          waitResult = usb_gen.WaitForSingleObject(ReadHandle, 1000);
        }
        while (!(lpBuffer2.byte01 == lpBuffer1.byte01 | waitResult == WAIT_TIMEOUT));
        // On a read timeout the handles are reopened as in PSweep_GetDwell, and the method returns
        // -999.
        if (waitResult == WAIT_TIMEOUT)
        {
          int num5 = (int)usb_gen.CloseHandle(HandleToUSBDevice1);
          int num6 = (int)usb_gen.CloseHandle(ReadHandle);
          HandleToUSBDevice1 = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
          ReadHandle = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
        }
        else
          return 256 * (int)lpBuffer2.byte02 + (int)lpBuffer2.byte03;
      }
      return -999;
    }

    /// <summary>
    /// Same exchange and 16-bit big-endian decode as PSweep_GetDwell, but with sub-code 6.
    /// </summary>
    public int PSweep_GetMinDwell()
    {
      long numberOfBytesWritten = 0;
      long numberOfBytesRead = 0;
      usb_gen.SECURITY_ATTRIBUTES securityAttributes = new usb_gen.SECURITY_ATTRIBUTES();
      usb_gen.ByteBuffer lpBuffer1 = new usb_gen.ByteBuffer();
      usb_gen.ByteBuffer lpBuffer2 = new usb_gen.ByteBuffer();
      lpBuffer1.byte00 = (byte)0;
      lpBuffer1.byte01 = (byte)203;
      lpBuffer1.byte02 = (byte)6;
      int hFile1 = HandleToUSBDevice1;
      int num3 = 65;
      int lpNumberOfBytesWritten1 = (int)numberOfBytesWritten;
      int writeResult = usb_gen.WriteFile(hFile1, ref lpBuffer1, num3, ref lpNumberOfBytesWritten1, 0);
      numberOfBytesWritten = (long)lpNumberOfBytesWritten1;
      int waitResult = usb_gen.WaitForSingleObject(HandleToUSBDevice1, 1000);
      if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
      {
        do
        {
          int hFile2 = ReadHandle;
          int num5 = 65;
          int lpNumberOfBytesRead1 = (int)numberOfBytesRead;
          int num6 = usb_gen.ReadFile(hFile2, ref lpBuffer2, num5, ref lpNumberOfBytesRead1, ref HIDOverlapped);
          numberOfBytesRead = (long)lpNumberOfBytesRead1;
          waitResult = usb_gen.WaitForSingleObject(ReadHandle, 1000);
        }
        while (!(lpBuffer2.byte01 == lpBuffer1.byte01 | waitResult == WAIT_TIMEOUT));
        // On a read timeout the handles are reopened as in PSweep_GetDwell, and the method returns
        // -999.
        if (waitResult == WAIT_TIMEOUT)
        {
          int num5 = (int)usb_gen.CloseHandle(HandleToUSBDevice1);
          int num6 = (int)usb_gen.CloseHandle(ReadHandle);
          HandleToUSBDevice1 = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
          ReadHandle = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
        }
        else
          return 256 * (int)lpBuffer2.byte02 + (int)lpBuffer2.byte03;
      }
      return -999;
    }

    /// <summary>
    /// Uses sub-code 0. For models without "15G", byte02 is a sign flag and byte03 and byte04 are a
    /// big-endian magnitude in hundredths. For example, byte02 = 1, byte03 = 3 and byte04 = 232
    /// give 1000 / 100 = 10, negated to -10. Results range from -655.35 to 655.35.
    /// </summary>
    public float PSweep_GetStartPower()
    {
      long numberOfBytesWritten = 0;
      long numberOfBytesRead = 0;
      usb_gen.SECURITY_ATTRIBUTES securityAttributes = new usb_gen.SECURITY_ATTRIBUTES();
      usb_gen.ByteBuffer lpBuffer1 = new usb_gen.ByteBuffer();
      usb_gen.ByteBuffer lpBuffer2 = new usb_gen.ByteBuffer();
      string str = "";
      lpBuffer1.byte00 = (byte)0;
      lpBuffer1.byte01 = (byte)203;
      lpBuffer1.byte02 = (byte)0;
      byte[] lpBuffer3 = new byte[66];
      int hFile1 = HandleToUSBDevice1;
      int num1 = 65;
      int lpNumberOfBytesWritten1 = (int)numberOfBytesWritten;
      int writeResult = usb_gen.WriteFile(hFile1, ref lpBuffer1, num1, ref lpNumberOfBytesWritten1, 0);
      numberOfBytesWritten = (long)lpNumberOfBytesWritten1;
      int waitResult = usb_gen.WaitForSingleObject(HandleToUSBDevice1, 1000);
      if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
      {
        do
        {
          int hFile2 = ReadHandle;
          int num3 = 65;
          int lpNumberOfBytesRead1 = (int)numberOfBytesRead;
          int num4 = usb_gen.ReadFile(hFile2, ref lpBuffer2, num3, ref lpNumberOfBytesRead1, ref HIDOverlapped);
          numberOfBytesRead = (long)lpNumberOfBytesRead1;
          waitResult = usb_gen.WaitForSingleObject(ReadHandle, 1000);
        }
        while (!(lpBuffer2.byte01 == lpBuffer1.byte01 | waitResult == WAIT_TIMEOUT));
        if (waitResult == WAIT_TIMEOUT)
        {
          int num3 = (int)usb_gen.CloseHandle(HandleToUSBDevice1);
          int num4 = (int)usb_gen.CloseHandle(ReadHandle);
          HandleToUSBDevice1 = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
          ReadHandle = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
        }
        else
        {
          float num5;
          // Same "15G" test as PSweep_GetFreq, applied to the same GenModel field, so all getters
          // decode the same way for a given model.
          if (Strings.InStr(GenModel, "15G", CompareMethod.Binary) != 0)
          {
            this.UpdateReadBufferArray(ref lpBuffer3, ref lpBuffer2);
            str = "";
            int index = 2;
            do
            {
              if ((int)lpBuffer3[index] == 0)
                break;
              str = str + Conversions.ToString(Strings.Chr((int)lpBuffer3[index]));
              checked { ++index; }
            }
            while (index <= 60);
            // Val returns a double, and this narrowing cast to float can lose digits from long
            // text values.
            num5 = (float)Conversion.Val(str);
          }
          else
          {
            // The magnitude is built in float; every value up to 65535 is exact there before the
            // division by 100.
            float num3 = 256f * (float)(int)lpBuffer2.byte03 + (float)(int)lpBuffer2.byte04;
            num5 = num3 / 100f;
            // Only the value 1 means negative. Zero or any other byte leaves the result positive.
            if ((int)lpBuffer2.byte02 == 1)
              num5 = -1f * num5;
          }
          return num5;
        }
      }
      return -999f;
    }

    /// <summary>
    /// Uses sub-code 2 and the same signed hundredths or "15G" text decoding as
    /// PSweep_GetStartPower. A reply with byte02 = 1 therefore yields a negative step.
    /// </summary>
    public float PSweep_GetStepSize()
    {
      long numberOfBytesWritten = 0;
      long numberOfBytesRead = 0;
      usb_gen.SECURITY_ATTRIBUTES securityAttributes = new usb_gen.SECURITY_ATTRIBUTES();
      usb_gen.ByteBuffer lpBuffer1 = new usb_gen.ByteBuffer();
      usb_gen.ByteBuffer lpBuffer2 = new usb_gen.ByteBuffer();
      string str = "";
      lpBuffer1.byte00 = (byte)0;
      lpBuffer1.byte01 = (byte)203;
      lpBuffer1.byte02 = (byte)2;
      byte[] lpBuffer3 = new byte[66];
      int hFile1 = HandleToUSBDevice1;
      int num1 = 65;
      int lpNumberOfBytesWritten1 = (int)numberOfBytesWritten;
      int writeResult = usb_gen.WriteFile(hFile1, ref lpBuffer1, num1, ref lpNumberOfBytesWritten1, 0);
      numberOfBytesWritten = (long)lpNumberOfBytesWritten1;
      int waitResult = usb_gen.WaitForSingleObject(HandleToUSBDevice1, 1000);
      if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
      {
        do
        {
          int hFile2 = ReadHandle;
          int num3 = 65;
          int lpNumberOfBytesRead1 = (int)numberOfBytesRead;
          int num4 = usb_gen.ReadFile(hFile2, ref lpBuffer2, num3, ref lpNumberOfBytesRead1, ref HIDOverlapped);
          numberOfBytesRead = (long)lpNumberOfBytesRead1;
          waitResult = usb_gen.WaitForSingleObject(ReadHandle, 1000);
        }
        while (!(lpBuffer2.byte01 == lpBuffer1.byte01 | waitResult == WAIT_TIMEOUT));
        // On a read timeout the handles are reopened as in PSweep_GetDwell, and the method returns
        // -999.
        if (waitResult == WAIT_TIMEOUT)
        {
          int num3 = (int)usb_gen.CloseHandle(HandleToUSBDevice1);
          int num4 = (int)usb_gen.CloseHandle(ReadHandle);
          HandleToUSBDevice1 = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
          ReadHandle = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
        }
        else
        {
          float num5;
          if (Strings.InStr(GenModel, "15G", CompareMethod.Binary) != 0)
          {
            this.UpdateReadBufferArray(ref lpBuffer3, ref lpBuffer2);
            str = "";
            int index = 2;
            do
            {
              if ((int)lpBuffer3[index] == 0)
                break;
              str = str + Conversions.ToString(Strings.Chr((int)lpBuffer3[index]));
              checked { ++index; }
            }
            while (index <= 60);
            num5 = (float)Conversion.Val(str);
          }
          else
          {
            // For example, byte02 = 0, byte03 = 0 and byte04 = 50 give 50 / 100 = 0.5.
            float num3 = 256f * (float)(int)lpBuffer2.byte03 + (float)(int)lpBuffer2.byte04;
            num5 = num3 / 100f;
            if ((int)lpBuffer2.byte02 == 1)
              num5 = -1f * num5;
          }
          return num5;
        }
      }
      return -999f;
    }

    /// <summary>
    /// Uses sub-code 1 and the same signed hundredths or "15G" text decoding as
    /// PSweep_GetStartPower.
    /// </summary>
    public float PSweep_GetStopPower()
    {
      long numberOfBytesWritten = 0;
      long numberOfBytesRead = 0;
      usb_gen.SECURITY_ATTRIBUTES securityAttributes = new usb_gen.SECURITY_ATTRIBUTES();
      usb_gen.ByteBuffer lpBuffer1 = new usb_gen.ByteBuffer();
      usb_gen.ByteBuffer lpBuffer2 = new usb_gen.ByteBuffer();
      string str = "";
      lpBuffer1.byte00 = (byte)0;
      lpBuffer1.byte01 = (byte)203;
      lpBuffer1.byte02 = (byte)1;
      byte[] lpBuffer3 = new byte[66];
      int hFile1 = HandleToUSBDevice1;
      int num1 = 65;
      int lpNumberOfBytesWritten1 = (int)numberOfBytesWritten;
      int writeResult = usb_gen.WriteFile(hFile1, ref lpBuffer1, num1, ref lpNumberOfBytesWritten1, 0);
      numberOfBytesWritten = (long)lpNumberOfBytesWritten1;
      int waitResult = usb_gen.WaitForSingleObject(HandleToUSBDevice1, 1000);
      if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
      {
        do
        {
          int hFile2 = ReadHandle;
          int num3 = 65;
          int lpNumberOfBytesRead1 = (int)numberOfBytesRead;
          int num4 = usb_gen.ReadFile(hFile2, ref lpBuffer2, num3, ref lpNumberOfBytesRead1, ref HIDOverlapped);
          numberOfBytesRead = (long)lpNumberOfBytesRead1;
          waitResult = usb_gen.WaitForSingleObject(ReadHandle, 1000);
        }
        while (!(lpBuffer2.byte01 == lpBuffer1.byte01 | waitResult == WAIT_TIMEOUT));
        // On a read timeout the handles are reopened as in PSweep_GetDwell, and the method returns
        // -999.
        if (waitResult == WAIT_TIMEOUT)
        {
          int num3 = (int)usb_gen.CloseHandle(HandleToUSBDevice1);
          int num4 = (int)usb_gen.CloseHandle(ReadHandle);
          HandleToUSBDevice1 = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
          ReadHandle = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
        }
        else
        {
          float num5;
          if (Strings.InStr(GenModel, "15G", CompareMethod.Binary) != 0)
          {
            this.UpdateReadBufferArray(ref lpBuffer3, ref lpBuffer2);
            str = "";
            int index = 2;
            do
            {
              if ((int)lpBuffer3[index] == 0)
                break;
              str = str + Conversions.ToString(Strings.Chr((int)lpBuffer3[index]));
              checked { ++index; }
            }
            while (index <= 60);
            num5 = (float)Conversion.Val(str);
          }
          else
          {
            // For example, byte03 = 39 and byte04 = 16 give 10000 / 100 = 100, or -100 when byte02
            // is 1.
            float num3 = 256f * (float)(int)lpBuffer2.byte03 + (float)(int)lpBuffer2.byte04;
            num5 = num3 / 100f;
            if ((int)lpBuffer2.byte02 == 1)
              num5 = -1f * num5;
          }
          return num5;
        }
      }
      return -999f;
    }

    /// <summary>
    /// Uses sub-code 8 and returns reply byte02 unchanged as a value from 0 to 255. There is no
    /// model-specific text branch.
    /// </summary>
    public int PSweep_GetTriggerIn()
    {
      long numberOfBytesWritten = 0;
      long numberOfBytesRead = 0;
      usb_gen.SECURITY_ATTRIBUTES securityAttributes = new usb_gen.SECURITY_ATTRIBUTES();
      usb_gen.ByteBuffer lpBuffer1 = new usb_gen.ByteBuffer();
      usb_gen.ByteBuffer lpBuffer2 = new usb_gen.ByteBuffer();
      lpBuffer1.byte00 = (byte)0;
      lpBuffer1.byte01 = (byte)203;
      lpBuffer1.byte02 = (byte)8;
      int hFile1 = HandleToUSBDevice1;
      int num3 = 65;
      int lpNumberOfBytesWritten1 = (int)numberOfBytesWritten;
      int writeResult = usb_gen.WriteFile(hFile1, ref lpBuffer1, num3, ref lpNumberOfBytesWritten1, 0);
      numberOfBytesWritten = (long)lpNumberOfBytesWritten1;
      int waitResult = usb_gen.WaitForSingleObject(HandleToUSBDevice1, 1000);
      if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
      {
        do
        {
          int hFile2 = ReadHandle;
          int num5 = 65;
          int lpNumberOfBytesRead1 = (int)numberOfBytesRead;
          int num6 = usb_gen.ReadFile(hFile2, ref lpBuffer2, num5, ref lpNumberOfBytesRead1, ref HIDOverlapped);
          numberOfBytesRead = (long)lpNumberOfBytesRead1;
          waitResult = usb_gen.WaitForSingleObject(ReadHandle, 1000);
        }
        while (!(lpBuffer2.byte01 == lpBuffer1.byte01 | waitResult == WAIT_TIMEOUT));
        // On a read timeout the handles are reopened as in PSweep_GetDwell, and the method returns
        // -999.
        if (waitResult == WAIT_TIMEOUT)
        {
          int num5 = (int)usb_gen.CloseHandle(HandleToUSBDevice1);
          int num6 = (int)usb_gen.CloseHandle(ReadHandle);
          HandleToUSBDevice1 = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
          ReadHandle = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
        }
        else
          return (int)lpBuffer2.byte02;
      }
      return -999;
    }

    /// <summary>
    /// Uses sub-code 9 and returns reply byte02 unchanged, the same way as PSweep_GetTriggerIn.
    /// </summary>
    public int PSweep_GetTriggerOut()
    {
      long numberOfBytesWritten = 0;
      long numberOfBytesRead = 0;
      usb_gen.SECURITY_ATTRIBUTES securityAttributes = new usb_gen.SECURITY_ATTRIBUTES();
      usb_gen.ByteBuffer lpBuffer1 = new usb_gen.ByteBuffer();
      usb_gen.ByteBuffer lpBuffer2 = new usb_gen.ByteBuffer();
      lpBuffer1.byte00 = (byte)0;
      lpBuffer1.byte01 = (byte)203;
      lpBuffer1.byte02 = (byte)9;
      int hFile1 = HandleToUSBDevice1;
      int num3 = 65;
      int lpNumberOfBytesWritten1 = (int)numberOfBytesWritten;
      int writeResult = usb_gen.WriteFile(hFile1, ref lpBuffer1, num3, ref lpNumberOfBytesWritten1, 0);
      numberOfBytesWritten = (long)lpNumberOfBytesWritten1;
      int waitResult = usb_gen.WaitForSingleObject(HandleToUSBDevice1, 1000);
      if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
      {
        do
        {
          int hFile2 = ReadHandle;
          int num5 = 65;
          int lpNumberOfBytesRead1 = (int)numberOfBytesRead;
          int num6 = usb_gen.ReadFile(hFile2, ref lpBuffer2, num5, ref lpNumberOfBytesRead1, ref HIDOverlapped);
          numberOfBytesRead = (long)lpNumberOfBytesRead1;
          waitResult = usb_gen.WaitForSingleObject(ReadHandle, 1000);
        }
        while (!(lpBuffer2.byte01 == lpBuffer1.byte01 | waitResult == WAIT_TIMEOUT));
        // On a read timeout the handles are reopened as in PSweep_GetDwell, and the method returns
        // -999.
        if (waitResult == WAIT_TIMEOUT)
        {
          int num5 = (int)usb_gen.CloseHandle(HandleToUSBDevice1);
          int num6 = (int)usb_gen.CloseHandle(ReadHandle);
          HandleToUSBDevice1 = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
          ReadHandle = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
        }
        else
          return (int)lpBuffer2.byte02;
      }
      return -999;
    }

    /// <summary>
    /// Only 0, 1 and 2 are accepted; any other value returns -999 at once without touching the
    /// device. The value is sent in byte03 after command 202 with sub-code 5. The method returns 1
    /// as soon as a reply echoes 202 in byte01, and the rest of that reply is never examined.
    /// </summary>
    public int PSweep_SetDirection(int SweepDirection)
    {
      if (SweepDirection <= 2 & SweepDirection >= 0)
      {
        long numberOfBytesWritten = 0;
        long numberOfBytesRead = 0;
        usb_gen.SECURITY_ATTRIBUTES securityAttributes = new usb_gen.SECURITY_ATTRIBUTES();
        usb_gen.ByteBuffer lpBuffer1 = new usb_gen.ByteBuffer();
        usb_gen.ByteBuffer lpBuffer2 = new usb_gen.ByteBuffer();
        lpBuffer1.byte00 = (byte) 0;
        lpBuffer1.byte01 = (byte) 202;
        lpBuffer1.byte02 = (byte) 5;
        // This checked cast cannot throw, because the range test above already limits
        // SweepDirection to 0 through 2.
        lpBuffer1.byte03 = checked ((byte) SweepDirection);
        int hFile1 = this.HandleToUSBDevice1;
        int num1 = 65;
        int lpNumberOfBytesWritten = (int) numberOfBytesWritten;
        int writeResult = usb_gen.WriteFile(hFile1, ref lpBuffer1, num1, ref lpNumberOfBytesWritten, 0);
        numberOfBytesWritten = (long) lpNumberOfBytesWritten;
        int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
        // As in the getters, a failed write or a write-wait timeout gives -999 without reopening
        // the handles.
        if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
        {
          do
          {
            int hFile2 = this.ReadHandle;
            int num3 = 65;
            int lpNumberOfBytesRead = (int) numberOfBytesRead;
            int num4 = usb_gen.ReadFile(hFile2, ref lpBuffer2, num3, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
            numberOfBytesRead = (long) lpNumberOfBytesRead;
            waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
          }
          while (!(lpBuffer2.byte01 == lpBuffer1.byte01 | waitResult == WAIT_TIMEOUT));
          // On a read timeout the handles are recreated exactly as the getters do, and the method
          // returns -999 even though the device may have applied the setting.
          if (waitResult == WAIT_TIMEOUT)
          {
            int num3 = (int) usb_gen.CloseHandle(this.HandleToUSBDevice1);
            int num4 = (int) usb_gen.CloseHandle(this.ReadHandle);
            this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
            this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
          }
          else
            return 1;
        }
      }
      return -999;
    }

    /// <summary>
    /// Sends dwell_msec as two big-endian bytes after command 202 with sub-code 4, and returns 1
    /// once the device echoes 202.
    /// </summary>
    public int PSweep_SetDwell(int dwell_msec)
    {
      long numberOfBytesWritten = 0;
      long numberOfBytesRead = 0;
      usb_gen.SECURITY_ATTRIBUTES securityAttributes = new usb_gen.SECURITY_ATTRIBUTES();
      usb_gen.ByteBuffer lpBuffer1 = new usb_gen.ByteBuffer();
      usb_gen.ByteBuffer lpBuffer2 = new usb_gen.ByteBuffer();
      lpBuffer1.byte00 = (byte) 0;
      lpBuffer1.byte01 = (byte) 202;
      lpBuffer1.byte02 = (byte) 4;
      // For example, 1000 gives byte03 = Int(1000 / 256) = 3, leaving 1000 - 768 = 232 for byte04.
      // A value below 0 or above 65535 makes the checked byte conversion throw OverflowException
      // before anything is written. For instance, -1 floors to -1 and 65536 gives 256.
      long num1 = (long) dwell_msec;
      lpBuffer1.byte03 = checked ((byte) Math.Round(Conversion.Int((double) num1 / 256.0)));
      // Subtracting byte03 * 256 leaves a remainder from 0 to 255, so the second checked cast
      // cannot fail once the first has succeeded.
      num1 = checked (num1 - (long) ((int) lpBuffer1.byte03 * 256));
      lpBuffer1.byte04 = checked ((byte) Conversion.Int(num1));
      int hFile1 = this.HandleToUSBDevice1;
      int num2 = 65;
      int lpNumberOfBytesWritten = (int) numberOfBytesWritten;
      int writeResult = usb_gen.WriteFile(hFile1, ref lpBuffer1, num2, ref lpNumberOfBytesWritten, 0);
      numberOfBytesWritten = (long) lpNumberOfBytesWritten;
      int waitResult = usb_gen.WaitForSingleObject(this.HandleToUSBDevice1, 1000);
      if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
      {
        do
        {
          int hFile2 = this.ReadHandle;
          int num3 = 65;
          int lpNumberOfBytesRead = (int) numberOfBytesRead;
          int num4 = usb_gen.ReadFile(hFile2, ref lpBuffer2, num3, ref lpNumberOfBytesRead, ref this.HIDOverlapped);
          numberOfBytesRead = (long) lpNumberOfBytesRead;
          waitResult = usb_gen.WaitForSingleObject(this.ReadHandle, 1000);
        }
        while (!(lpBuffer2.byte01 == lpBuffer1.byte01 | waitResult == WAIT_TIMEOUT));
        // On a read timeout the handles are reopened as in the getters, and the method returns
        // -999.
        if (waitResult == WAIT_TIMEOUT)
        {
          int num6 = (int) usb_gen.CloseHandle(this.HandleToUSBDevice1);
          int num7 = (int) usb_gen.CloseHandle(this.ReadHandle);
          this.HandleToUSBDevice1 = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
          this.ReadHandle = usb_gen.CreateFile(this.DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
        }
        else
          return 1;
      }
      return -999;
    }

    /// <summary>
    /// Sends onoff in byte03 after command 202 with sub-code 8, and returns 1 on an echoed reply.
    /// Only the checked cast limits the value: anything outside 0 to 255 throws OverflowException
    /// before the write, and every value inside that range is sent as given.
    /// </summary>
    public int PSweep_SetMode(int onoff)
    {
      long numberOfBytesWritten = 0;
      long numberOfBytesRead = 0;
      usb_gen.SECURITY_ATTRIBUTES securityAttributes = new usb_gen.SECURITY_ATTRIBUTES();
      usb_gen.ByteBuffer lpBuffer1 = new usb_gen.ByteBuffer();
      usb_gen.ByteBuffer lpBuffer2 = new usb_gen.ByteBuffer();
      lpBuffer1.byte00 = (byte)0;
      lpBuffer1.byte01 = (byte)202;
      lpBuffer1.byte02 = (byte)8;
      lpBuffer1.byte03 = checked((byte)onoff);
      int hFile1 = HandleToUSBDevice1;
      int num1 = 65;
      int lpNumberOfBytesWritten1 = (int)numberOfBytesWritten;
      int writeResult = usb_gen.WriteFile(hFile1, ref lpBuffer1, num1, ref lpNumberOfBytesWritten1, 0);
      numberOfBytesWritten = (long)lpNumberOfBytesWritten1;
      int waitResult = usb_gen.WaitForSingleObject(HandleToUSBDevice1, 1000);
      if (writeResult == 1 & waitResult != WAIT_TIMEOUT)
      {
        do
        {
          int hFile2 = ReadHandle;
          int num3 = 65;
          int lpNumberOfBytesRead1 = (int)numberOfBytesRead;
          int num4 = usb_gen.ReadFile(hFile2, ref lpBuffer2, num3, ref lpNumberOfBytesRead1, ref HIDOverlapped);
          numberOfBytesRead = (long)lpNumberOfBytesRead1;
          waitResult = usb_gen.WaitForSingleObject(ReadHandle, 1000);
        }
        while (!(lpBuffer2.byte01 == lpBuffer1.byte01 | waitResult == WAIT_TIMEOUT));
        // On a read timeout the handles are reopened as in the getters, and the method returns
        // -999.
        if (waitResult == WAIT_TIMEOUT)
        {
          int num3 = (int)usb_gen.CloseHandle(HandleToUSBDevice1);
          int num4 = (int)usb_gen.CloseHandle(ReadHandle);
          HandleToUSBDevice1 = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, 0, 0);
          ReadHandle = usb_gen.CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref securityAttributes, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
        }
        else
          return 1;
      }
      // Also returned when the write fails or the write wait times out; in those cases the handles
      // are left unchanged.
      return -999;
    }
  }
}
