/*
 * Exchanges 65-byte reports with the generator. Each call writes a report with byte 0 set to 0 and
 * a command code in byte 1, and waits up to 1000 ms. It then keeps reading on the shared
 * overlapped ReadHandle until a reply echoes that command byte or a read wait times out. ReadSN
 * sends command 41 and collects the serial number, SCPI_Query sends command 1 with the command
 * text, and SCPI_Command wraps SCPI_Query and drops the reply. On a read timeout both handles are
 * closed and reopened on DeviceName1, so later calls use the new handles.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace teltaTia
{
    public partial class usb_gen
    {
        // Reads the serial number through the handle it is given (callers scan generators they have not connected)
        private int ReadSN(ref long handle, ref string SN)
        {
            int result = 0;
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            byte[] responseBytes = new byte[66];
            // Cleared first so that every failure path hands back an empty serial number.
            SN = "";
            request.byte00 = 0;
            request.byte01 = 41;
            // The handle is narrowed to int with checked, so a value outside int range throws
            // OverflowException here, before anything is sent.
            int writeResult = WriteFile(checked((int)handle), ref request, 65, ref bytesWritten, 0);
            int waitResult = WaitForSingleObject(checked((int)handle), 1000);
            if (writeResult == 1 && waitResult != WAIT_TIMEOUT)
            {
                // Runs at least once and skips replies to other commands; it ends on a matching
                // echo in byte01 or on a 1000 ms wait with no reply.
                do
                {
                    ReadFile(ReadHandle, ref response, 65, ref bytesRead, ref HIDOverlapped);
                    waitResult = WaitForSingleObject(ReadHandle, 1000);
                }
                while (!(response.byte01 == request.byte01 || waitResult == WAIT_TIMEOUT));
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(checked((int)handle));
                    CloseHandle(ReadHandle);
                    // handle is passed by ref, so the caller receives the reopened write handle;
                    // result stays 0.
                    handle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    UpdateReadBufferArray(ref responseBytes, ref response);
                    // Text starts at index 2 and stops at the first zero byte or after index 64,
                    // so at most 63 characters: bytes A, B, 0 give SN = AB.
                    for (int index = 2; index <= 64 && responseBytes[index] != 0; index++)
                    {
                        SN += Conversions.ToString(Strings.Chr(responseBytes[index]));
                    }
                    result = 1;
                }
            }
            return result;
        }

        // Sends an SCPI command (SSG-6400HS); 1 when the generator answered, 0 otherwise
        private int SCPI_Command(string command)
        {
            string reply = "";
            return SCPI_Query(command, ref reply);
        }

        // Sends an SCPI command or query (SSG-6400HS) and hands back the generator's reply text
        private int SCPI_Query(string command, ref string reply)
        {
            int result = 0;
            int bytesWritten = 0;
            int bytesRead = 0;
            SECURITY_ATTRIBUTES security = default(SECURITY_ATTRIBUTES);
            ByteBuffer request = default(ByteBuffer);
            ByteBuffer response = default(ByteBuffer);
            byte[] requestBytes = new byte[66];
            byte[] responseBytes = new byte[66];
            requestBytes[0] = 0;
            requestBytes[1] = 1;
            // Command text goes in from index 2; characters past the 62nd are dropped, and the
            // zeroed rest of the array terminates shorter commands.
            for (int index = 1; index <= Strings.Len(command) && index <= 62; index++)
            {
                requestBytes[1 + index] = checked((byte)Strings.Asc(Strings.Mid(command, index, 1)));
            }
            UpdateWriteBufferWithArray(ref requestBytes, ref request);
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
                // reply is not assigned on this path or when the write fails, so callers keep
                // whatever text they passed in.
                if (waitResult == WAIT_TIMEOUT)
                {
                    CloseHandle(HandleToUSBDevice1);
                    CloseHandle(ReadHandle);
                    HandleToUSBDevice1 = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, 0, 0);
                    ReadHandle = CreateFile(DeviceName1, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                }
                else
                {
                    UpdateReadBufferArray(ref responseBytes, ref response);
                    reply = "";
                    for (int index = 2; index <= 64 && responseBytes[index] != 0; index++)
                    {
                        reply += Conversions.ToString(Strings.Chr(responseBytes[index]));
                    }
                    result = 1;
                }
            }
            return result;
        }
    }
}
