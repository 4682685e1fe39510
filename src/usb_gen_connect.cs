/*
 * Holds the connection state and the Win32 HID calls shared by the generator commands. It
 * enumerates present HID interfaces through SetupAPI and keeps those whose path carries the
 * generator's vid and pid. A chosen device is opened twice: a plain handle for writing reports and
 * an overlapped ReadHandle for reading replies. Connect closes any old connection, picks a device
 * by enumeration order or by the string passed in, then reads model and firmware and sets Status,
 * which every later Connect checks first. Small helpers for binary strings, logarithms, extremes
 * and sensor interpolation sit alongside.
 */
using System;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices; //for calling Kernel32 Sleep()
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace teltaTia
{
    public partial class usb_gen
    {

        /// <summary>
        /// Set from GetExtFirmware's return value on each successful connect.
        /// </summary>
        private int FirmwareNo;
        /// <summary>
        /// 1 after a successful connect and 0 after a failed one. While it is 1, Connect and
        /// ConnectByAddress return 2 at once.
        /// </summary>
        private short Status;
        /// <summary>
        /// Model string read on connect. The trigger and address commands compare it with fixed
        /// model names to choose command bytes, registers and EEPROM offsets.
        /// </summary>
        private string GenModel;
        /// <summary>
        /// After a connect this is 1 when the extended firmware type is 25, 26 or 36 and 0
        /// otherwise. Value 1 selects trigger register 66, and value 2 selects register 69.
        /// </summary>
        private int FirmwareType;

        /// <summary>
        /// Non-overlapped handle used for every report write to the connected generator; 0 means
        /// none is open. It is an int, so long handles from USBOpenDevice are cast on the way in.
        /// </summary>
        int HandleToUSBDevice1;
        /// <summary>
        /// Overlapped handle used for every report read. USBOpenDevice replaces it on each
        /// successful open, including opens made only to scan devices.
        /// </summary>
        int ReadHandle;
        short USBChipNo;

        private const int SensorInfoEEPROMAddress = 62000;
        /// <summary>
        /// EEPROM offset where Read_Address finds the address byte on models it does not list.
        /// </summary>
        private const int Gen_Comunication_Address = 64500;

        /// <summary>
        /// Device path of the current device, set by USBOpenDevice. The timeout paths reopen both
        /// handles from it.
        /// </summary>
        private string DeviceName1;
        /// <summary>
        /// Result flag of the reset step, true only after a nonzero handle was opened.
        /// </summary>
        private bool DeviceIsConnected;

        private byte FileVer;

        private float CurrentTemperature;
        private float CalTemperature;
        private short Channel;

        private const long MyVendorID = 8398;
        private const long MyProductID = 18;

        /// <summary>
        /// Reports carry 64 payload bytes. With the leading report ID this gives the 65-byte length
        /// every WriteFile and ReadFile call passes.
        /// </summary>
        private const int Rx_Buffer_Size = 64;
        private const int Tx_Buffer_Size = 64;

        /// <summary>
        /// SetupAPI flags that list only devices present now and return device interfaces of the
        /// given class.
        /// </summary>
        private const int DIGCF_PRESENT = 0x2;
        private const int DIGCF_DEVICEINTERFACE = 0x10;

        /// <summary>
        /// Opens a handle for asynchronous I/O. Only ReadHandle is opened with it, so reads need an
        /// OVERLAPPED while writes block.
        /// </summary>
        private const int FILE_FLAG_OVERLAPPED = 0x40000000;

        private const int FILE_SHARE_READ = 0x1;
        private const int FILE_SHARE_WRITE = 0x2;
        private const int FORMAT_MESSAGE_FROM_SYSTEM = 0x1000;

        /// <summary>
        /// Access and share flags used by every CreateFile call, so the write handle and the read
        /// handle can be open on the same device at once.
        /// </summary>
        private const int GENERIC_READ = unchecked((int)0x80000000);
        private const int GENERIC_WRITE = 0x40000000;

        private const int HidP_Input = 0;
        private const int HidP_Output = 1;
        private const int HidP_Feature = 2;

        private const int OPEN_EXISTING = 3;
        /// <summary>
        /// The value WaitForSingleObject returns when its timeout elapses. Every command compares
        /// against it after each 1000 ms wait.
        /// </summary>
        private const long WAIT_TIMEOUT = 258;
        private const int WAIT_OBJECT_0 = 0;

        private const int CTL_CODE_SEND_PACKET = 0x222028;

        private const int HKEY_LOCAL_MACHINE = unchecked((int)0x80000002);

        /// <summary>
        /// Returns nonzero on success. The commands keep the result in Cnt or FuncValue without
        /// acting on it.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "CloseHandle", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int CloseHandle(int hObject);

        [DllImport("kernel32", EntryPoint = "DeleteFileA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int DeleteFile([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpFileName);

        [DllImport("kernel32", EntryPoint = "Sleep", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern void Sleep(int dwMilliseconds);

        /// <summary>
        /// The report struct is passed by reference so its bytes are marshaled as the buffer. A
        /// last argument of 0 means no OVERLAPPED, so the write completes before the call returns.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int WriteFile(int hFile, ref ByteBuffer lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, int lpOverlapped);

        /// <summary>
        /// Reads pass HIDOverlapped, whose event PrepareForOverlappedTransfer sets. The call can
        /// return before data arrives, which is why each read is followed by a wait on ReadHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(int hFile, ref ByteBuffer lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, ref OVERLAPPED lpOverlapped);

        [DllImport("kernel32", EntryPoint = "WaitForSingleObject", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int WaitForSingleObject(int hHandle, int dwMilliseconds);

        /// <summary>
        /// bManualReset and bInitialState are passed as -1, which Win32 takes as TRUE.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "CreateEventA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int CreateEvent(ref SECURITY_ATTRIBUTES lpSecurityAttributes, int bManualReset, int bInitialState, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpName);

        /// <summary>
        /// Returns -1 on failure, which USBOpenDevice's test for a positive result rejects.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, ref SECURITY_ATTRIBUTES lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);

        [DllImport("kernel32", EntryPoint = "RtlMoveMemory", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int RtlMoveMemory(int dest, SP_DEVICE_INTERFACE_DETAIL_DATA src, int Count);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("hid.dll", EntryPoint = "HidD_GetPreparsedData", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int HidD_GetPreparsedData(int HidDeviceObject, ref int PreparsedData);

        [DllImport("hid.dll", EntryPoint = "HidP_GetCaps", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int HidP_GetCaps(int PreparsedData, ref HIDP_CAPS Capabilities);

        [DllImport("hid.dll", EntryPoint = "HidP_GetValueCaps", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int HidP_GetValueCaps(short ReportType, ref byte ValueCaps, ref short ValueCapsLength, int PreparsedData);

        [DllImport("hid.dll", EntryPoint = "HidD_FreePreparsedData", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int HidD_FreePreparsedData(int PreparsedData);

        [DllImport("hid.dll", EntryPoint = "HidD_GetHidGuid", SetLastError = true)]
        static extern void HidD_GetHidGuid(ref GUIDD lpHidGuid);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern IntPtr SetupDiGetClassDevs(ref GUIDD ClassGuid, [MarshalAs(UnmanagedType.VBByRefStr)] ref string Enumerator, int hwndParent, int Flags);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInterfaces", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, int DeviceInfoData, ref GUIDD InterfaceClassGuid, int MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        /// <summary>
        /// This overload passes null buffers to learn RequiredSize first. The overload below then
        /// fills the detail struct.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetail", SetLastError = true)]
        static extern int SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA lpDeviceInterfaceData, IntPtr aPtr, int detailSize, ref int requiredSize, IntPtr bPtr);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetail", SetLastError = true)]
        static extern int SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
            ref SP_DEVICE_INTERFACE_DETAIL_DATA DeviceInterfaceDetailData, int DeviceInterfaceDetailDataSize, ref int RequiredSize,
            IntPtr DeviceInfoData);

        [DllImport("hid.dll", SetLastError = true)]
        static extern int HidD_GetAttributes(int hObject, ref HIDD_ATTRIBUTES Attributes);


        [DllImport("advapi32.dll", EntryPoint = "RegCreateKeyA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int RegCreateKey(int hKey, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpSubKey, int phkResult);

        [DllImport("advapi32.dll", EntryPoint = "RegCreateKeyExA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int RegCreateKeyEx(int hKey, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpSubKey, int Reserved, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpClass, int dwOptions, int samDesired, SECURITY_ATTRIBUTES lpSecurityAttributes, int phkResult, int lpdwDisposition);

        [DllImport("advapi32.dll", EntryPoint = "RegSetValueA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int RegSetValue(int hKey, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpSubKey, int dwType, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpData, int cbData);

        [DllImport("advapi32.dll", EntryPoint = "RegCloseKey", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int RegCloseKey(int hKey);

        [DllImport("advapi32", EntryPoint = "RegOpenKeyExA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int RegOpenKeyEx(int hKey, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpSubKey, int ulOptions, int samDesired, int phkResult);
        [DllImport("advapi32", EntryPoint = "RegQueryValueExA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        static extern int RegQueryValueEx(int hKey, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpValueName, int lpReserved, ref int lpType, [MarshalAs(UnmanagedType.VBByRefStr)] ref string szData, ref int lpcbData);

        SECURITY_ATTRIBUTES Security;
        /// <summary>
        /// Event handle created once by PrepareForOverlappedTransfer and reused for every
        /// overlapped read; 0 means it has not been created yet.
        /// </summary>
        int EventObject;
        /// <summary>
        /// OVERLAPPED block passed by reference to every ReadFile on ReadHandle.
        /// </summary>
        OVERLAPPED HIDOverlapped;
        /// <summary>
        /// Receives the CloseHandle results in ResetConnectionToUSBDevice. GetDeviceCapabilities
        /// declares its own local of the same name.
        /// </summary>
        int FuncValue;

        /// <summary>
        /// Copies the 65 report bytes into RArray[0..64], so RArray needs at least 65 elements.
        /// ReadExternalEEPROM passes a 66-byte array.
        /// </summary>
        private void UpdateReadBufferArray(ref byte[] RArray, ref ByteBuffer RBuffer)
        {
            RArray[0] = RBuffer.byte00;
            RArray[1] = RBuffer.byte01;
            RArray[2] = RBuffer.byte02;
            RArray[3] = RBuffer.byte03;
            RArray[4] = RBuffer.byte04;
            RArray[5] = RBuffer.byte05;
            RArray[6] = RBuffer.byte06;
            RArray[7] = RBuffer.byte07;
            RArray[8] = RBuffer.byte08;
            RArray[9] = RBuffer.byte09;
            RArray[10] = RBuffer.byte10;
            RArray[11] = RBuffer.byte11;
            RArray[12] = RBuffer.byte12;
            RArray[13] = RBuffer.byte13;
            RArray[14] = RBuffer.byte14;
            RArray[15] = RBuffer.byte15;
            RArray[16] = RBuffer.byte16;
            RArray[17] = RBuffer.byte17;
            RArray[18] = RBuffer.byte18;
            RArray[19] = RBuffer.byte19;
            RArray[20] = RBuffer.byte20;
            RArray[21] = RBuffer.byte21;
            RArray[22] = RBuffer.byte22;
            RArray[23] = RBuffer.byte23;
            RArray[24] = RBuffer.byte24;
            RArray[25] = RBuffer.byte25;
            RArray[26] = RBuffer.byte26;
            RArray[27] = RBuffer.byte27;
            RArray[28] = RBuffer.byte28;
            RArray[29] = RBuffer.byte29;
            RArray[30] = RBuffer.byte30;
            RArray[31] = RBuffer.byte31;
            RArray[32] = RBuffer.byte32;
            RArray[33] = RBuffer.byte33;
            RArray[34] = RBuffer.byte34;
            RArray[35] = RBuffer.byte35;
            RArray[36] = RBuffer.byte36;
            RArray[37] = RBuffer.byte37;
            RArray[38] = RBuffer.byte38;
            RArray[39] = RBuffer.byte39;
            RArray[40] = RBuffer.byte40;
            RArray[41] = RBuffer.byte41;
            RArray[42] = RBuffer.byte42;
            RArray[43] = RBuffer.byte43;
            RArray[44] = RBuffer.byte44;
            RArray[45] = RBuffer.byte45;
            RArray[46] = RBuffer.byte46;
            RArray[47] = RBuffer.byte47;
            RArray[48] = RBuffer.byte48;
            RArray[49] = RBuffer.byte49;
            RArray[50] = RBuffer.byte50;
            RArray[51] = RBuffer.byte51;
            RArray[52] = RBuffer.byte52;
            RArray[53] = RBuffer.byte53;
            RArray[54] = RBuffer.byte54;
            RArray[55] = RBuffer.byte55;
            RArray[56] = RBuffer.byte56;
            RArray[57] = RBuffer.byte57;
            RArray[58] = RBuffer.byte58;
            RArray[59] = RBuffer.byte59;
            RArray[60] = RBuffer.byte60;
            RArray[61] = RBuffer.byte61;
            RArray[62] = RBuffer.byte62;
            RArray[63] = RBuffer.byte63;
            RArray[64] = RBuffer.byte64;
        }

        /// <summary>
        /// Copies WArray[0..64] into the report struct, so WArray needs at least 65 elements.
        /// WriteEEPROM builds its report in a 66-byte array and converts it here.
        /// </summary>
        private void UpdateWriteBufferWithArray(ref byte[] WArray, ref ByteBuffer WBuffer)
        {
            WBuffer.byte00 = WArray[0];
            WBuffer.byte01 = WArray[1];
            WBuffer.byte02 = WArray[2];
            WBuffer.byte03 = WArray[3];
            WBuffer.byte04 = WArray[4];
            WBuffer.byte05 = WArray[5];
            WBuffer.byte06 = WArray[6];
            WBuffer.byte07 = WArray[7];
            WBuffer.byte08 = WArray[8];
            WBuffer.byte09 = WArray[9];
            WBuffer.byte10 = WArray[10];
            WBuffer.byte11 = WArray[11];
            WBuffer.byte12 = WArray[12];
            WBuffer.byte13 = WArray[13];
            WBuffer.byte14 = WArray[14];
            WBuffer.byte15 = WArray[15];
            WBuffer.byte16 = WArray[16];
            WBuffer.byte17 = WArray[17];
            WBuffer.byte18 = WArray[18];
            WBuffer.byte19 = WArray[19];
            WBuffer.byte20 = WArray[20];
            WBuffer.byte21 = WArray[21];
            WBuffer.byte22 = WArray[22];
            WBuffer.byte23 = WArray[23];
            WBuffer.byte24 = WArray[24];
            WBuffer.byte25 = WArray[25];
            WBuffer.byte26 = WArray[26];
            WBuffer.byte27 = WArray[27];
            WBuffer.byte28 = WArray[28];
            WBuffer.byte29 = WArray[29];
            WBuffer.byte30 = WArray[30];
            WBuffer.byte31 = WArray[31];
            WBuffer.byte32 = WArray[32];
            WBuffer.byte33 = WArray[33];
            WBuffer.byte34 = WArray[34];
            WBuffer.byte35 = WArray[35];
            WBuffer.byte36 = WArray[36];
            WBuffer.byte37 = WArray[37];
            WBuffer.byte38 = WArray[38];
            WBuffer.byte39 = WArray[39];
            WBuffer.byte40 = WArray[40];
            WBuffer.byte41 = WArray[41];
            WBuffer.byte42 = WArray[42];
            WBuffer.byte43 = WArray[43];
            WBuffer.byte44 = WArray[44];
            WBuffer.byte45 = WArray[45];
            WBuffer.byte46 = WArray[46];
            WBuffer.byte47 = WArray[47];
            WBuffer.byte48 = WArray[48];
            WBuffer.byte49 = WArray[49];
            WBuffer.byte50 = WArray[50];
            WBuffer.byte51 = WArray[51];
            WBuffer.byte52 = WArray[52];
            WBuffer.byte53 = WArray[53];
            WBuffer.byte54 = WArray[54];
            WBuffer.byte55 = WArray[55];
            WBuffer.byte56 = WArray[56];
            WBuffer.byte57 = WArray[57];
            WBuffer.byte58 = WArray[58];
            WBuffer.byte59 = WArray[59];
            WBuffer.byte60 = WArray[60];
            WBuffer.byte61 = WArray[61];
            WBuffer.byte62 = WArray[62];
            WBuffer.byte63 = WArray[63];
            WBuffer.byte64 = WArray[64];
        }

        // Returns number as integer from input string of consecutive zeros
        // and ones (e.g. "00001010" --> 10)
        private short BinaryToInt(ref string str1)
        {
            short functionReturnValue = 0;

            short i;
            i = 0;
            do
            {
                // Only the first eight characters count, weighted 128 down to 1 from the left.
                // "1000000011" is read as "10000000" and gives 128.
                functionReturnValue = (short)Math.Round((functionReturnValue + (Math.Pow((double)2, (double)(7 - i)) * Conversion.Val(Strings.Mid(str1, i + 1, 1)))));

                i = (short)(i + 1);
            } while (i <= 7);

            return functionReturnValue;
        }

        // Apply linear interpolation to V1Array and P1Array and calculate Power
        private double CalculatePower(ref short N, ref double v, ref double Freq, ref double[] V1Array, ref double[] P1Array, ref double[] V2Array, ref double[] P2Array, ref double f1, ref double f2)
        {
            double functionReturnValue = 0;
            double xp = 0, xp1 = 0, cx = 0, cx1 = 0, xv11 = 0, xp11 = 0, xv1 = 0, xp1_Sen1 = 0, xp2_Sen2 = 0;
            short i;

            // Table 1 belongs to frequency f1 and table 2 to f2. Each table is searched only when
            // Freq differs from the other table's frequency, so an exact match at f1 or f2 skips
            // the table that is not needed.
            if ((Freq != f2))
            {
                // The voltage table is scanned for the first entry at or below v, so entries must
                // be in descending order. N is the table length.
                for (i = 0; i <= (short)(N - 1); i = (short)(i + 1))
                {
                    if (V1Array[i] <= v)
                    {
                        break;
                    }
                }
                // v at or above the first entry gives -999, and v below every entry gives 999.
                // These values go into the frequency step unchanged.
                if (i == 0 | i == N)
                {
                    if (i == 0)
                    {
                        xp1_Sen1 = -999;
                    }
                    else
                    {
                        xp1_Sen1 = 999;
                    }
                }
                else
                {
                    xv11 = V1Array[i];
                    xp11 = P1Array[i];
                    xv1 = V1Array[i - 1];
                    xp1 = P1Array[i - 1];
                    // Draws a straight line through points i-1 and i. Example: V1 = {5, 3, 1}, P1
                    // = {-10, 0, 10} and v = 4 stop at i = 1; cx = (-10 - 0) / (5 - 3) = -5, cx1 =
                    // -10 + 25 = 15, and the result is -5 * 4 + 15 = -5.
                    cx = (xp1 - xp11) / (xv1 - xv11);
                    cx1 = xp1 - cx * xv1;
                    xp1_Sen1 = cx * v + cx1;
                }
            }
            if ((Freq != f1))
            {
                for (i = 0; i <= (short)(N - 1); i = (short)(i + 1))
                {
                    if (V2Array[i] <= v)
                        break;
                }
                if (i == 0 | i == N)
                {
                    if (i == 0)
                    {
                        xp2_Sen2 = -999;
                    }
                    else
                    {
                        xp2_Sen2 = 999;
                    }
                }
                else
                {
                    xv11 = V2Array[i];
                    xp11 = P2Array[i];
                    xv1 = V2Array[i - 1];
                    xp1 = P2Array[i - 1];
                    cx = (xp1 - xp11) / (xv1 - xv11);
                    cx1 = xp1 - cx * xv1;
                    xp2_Sen2 = cx * v + cx1;
                }
            }

            if ((Freq == f1))
            {
                xp = xp1_Sen1;
            }
            else if ((Freq == f2))
            {
                xp = xp2_Sen2;
            }
            else
            {
                // Between the two frequencies the powers are interpolated linearly in Freq. With
                // f1 = 1, f2 = 3 and powers -5 and -1, cx = 2 and cx1 = -7, so Freq 2 yields -3. A
                // Freq outside f1 to f2 is extrapolated along the same line.
                xv11 = f1;
                xp11 = xp1_Sen1;
                xv1 = f2;
                xp1 = xp2_Sen2;
                cx = (xp1 - xp11) / (xv1 - xv11);
                cx1 = xp1 - cx * xv1;
                xp2_Sen2 = cx * v + cx1;
                xp = cx * Freq + cx1;
            }

            functionReturnValue = xp;

            return functionReturnValue;
        }

        // Get device capabilities 
        private void GetDeviceCapabilities(ref int hidp)
        {
            int PreparsedData = hidp;
            byte[] read_caps = new byte[30];
            int FuncValue;

            object object1, obj;

            int intobj;
            object1 = VariantType.Empty;
            intobj = (int)object1;
            // The preparsed data must be fetched before HidP_GetCaps and HidP_GetValueCaps can use
            // it, and it is freed afterwards. The capabilities are held in locals only.
            FuncValue = HidD_GetPreparsedData(PreparsedData, ref intobj);
            object1 = intobj;

            //Obtain the device capabilities
            HIDP_CAPS Capabilities = new HIDP_CAPS();
            // Fills Capabilities, including the NumberInputValueCaps passed by reference in the
            // next call.
            FuncValue = HidP_GetCaps((int)object1, ref Capabilities);

            byte[] inputValueCaps;

            inputValueCaps = new byte[1024];
            // inputValueCaps is a raw 1024-byte buffer whose first element anchors the marshaled
            // array.
            FuncValue = HidP_GetValueCaps(HidP_Input, ref inputValueCaps[0], ref Capabilities.NumberInputValueCaps, (int)object1);
            obj = object1;
            intobj = (int)obj;
            FuncValue = HidD_FreePreparsedData(intobj);
            obj = intobj;
        }

        // Get information about MY HID device
        private bool GetMyHid_Info(ref short MyHIDTotalNo, ref VariantType Index, ref string DName)
        {
            bool functionReturnValue = false;
            //returns true if a device with the matching VID and PID is found
            short usageCounter = 0;
            int Result = default;
            string DevicePathName;
            IntPtr DevInfo;
            int memberIndex;
            int AttributeSize = 0;
            SP_DEVINFO_DATA DevInfoData = new SP_DEVINFO_DATA();
            SP_DEVICE_INTERFACE_DETAIL_DATA FunctionClassDeviceData;
            FunctionClassDeviceData = new SP_DEVICE_INTERFACE_DETAIL_DATA();
            SP_DEVICE_INTERFACE_DATA MyDeviceInterfaceData;
            MyDeviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
            byte[] HidOutBufferBytes;
            HidOutBufferBytes = new byte[8];
            bool Myhid_found;

            bool NoMoreItems = default;
            GUIDD HidGuid = new GUIDD();

            NoMoreItems = false;
            Myhid_found = false;

            var MySecurity = new SECURITY_ATTRIBUTES();
            MySecurity.lpSecurityDescriptor = 0;
            MySecurity.bInheritHandle = -1;
            MySecurity.nLength = Strings.Len(MySecurity);
            // The HID interface class GUID drives both the SetupDiGetClassDevs query and each
            // SetupDiEnumDeviceInterfaces call.
            HidD_GetHidGuid(ref HidGuid);
            string dum = "";
            // dum is the enumerator filter. The flags restrict the set to present devices that
            // expose the HID interface.
            DevInfo = SetupDiGetClassDevs(ref HidGuid, ref dum, 0, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);

            memberIndex = 0;
            // memberIndex walks every HID interface present. SetupDiEnumDeviceInterfaces returning
            // 0 marks the end and stops the loop after that pass.
            do
            {
                MyDeviceInterfaceData.cbSize = Marshal.SizeOf(MyDeviceInterfaceData); //set the size of the structure
                var X2Res = SetupDiEnumDeviceInterfaces(DevInfo, 0, ref HidGuid, memberIndex, ref MyDeviceInterfaceData);
                if ((X2Res == 0))
                {
                    NoMoreItems = true;
                }
                if ((X2Res != 0))
                {
                    DevInfoData.cbSize = Marshal.SizeOf(MyDeviceInterfaceData); // initializes the structure and sets the size parameter
                    // get the required size for detailData structure
                    SetupDiGetDeviceInterfaceDetail(DevInfo, ref MyDeviceInterfaceData, System.IntPtr.Zero, 0, ref AttributeSize, System.IntPtr.Zero);
                    int lOngSize;
                    // AttributeSize now holds the byte size the detail call needs, and it is
                    // passed as the buffer size for the second call.
                    lOngSize = AttributeSize;
                    byte[] detailDataBuffer;
                    // Size of the structure is different with 32-bit and 64-bit OS
                    // OS is 64-bit
                    if (System.IntPtr.Size == 8)
                    {
                        FunctionClassDeviceData.cbSize = 8;
                    }
                    // OS is 32-bit
                    else
                    {
                        FunctionClassDeviceData.cbSize = 5;
                    }
                    detailDataBuffer = new byte[AttributeSize + 1];

                    // Retrieves detail information about device specified by its index
                    SetupDiGetDeviceInterfaceDetail(DevInfo, ref MyDeviceInterfaceData, ref FunctionClassDeviceData, lOngSize, ref AttributeSize, new System.IntPtr());

                    // DevicePath is the path that CreateFile later opens for this interface.
                    DevicePathName = FunctionClassDeviceData.DevicePath;

                    // Lowercasing makes the vid and pid match independent of how the path is
                    // capitalised.
                    if ((Strings.InStr(Strings.LCase(DevicePathName), "vid_20ce&pid_0012", CompareMethod.Binary) > 0))
                    {
                        Myhid_found = true;

                        // Index counts matching devices only, not all HID interfaces: with matches
                        // at members 2 and 5, Index 1 selects the path at member 5. An Index at or
                        // past the match count leaves DName unchanged, yet the method still
                        // returns true.
                        if ((int)Index == usageCounter)
                        {
                            DName = DevicePathName;
                        }
                        usageCounter = (short)(usageCounter + 1);
                        CloseHandle(Result);
                    }
                    else
                    {
                        CloseHandle(Result);
                    }
                }
                memberIndex = memberIndex + 1;
            } while (!NoMoreItems);
            // The device information set from SetupDiGetClassDevs is released once, after the last
            // enumeration.
            SetupDiDestroyDeviceInfoList(DevInfo);

            // If there was a match then return tue function value, otherwise set it false
            if (Myhid_found)
            {
                functionReturnValue = true;
            }
            else
            {
                functionReturnValue = false;
            }

            // MyHIDTotalNo becomes the number of matches, which is 0 when none were found.
            MyHIDTotalNo = usageCounter;
            // Return total HID enumerated
            return functionReturnValue;
        }

        // Get number of MY HID device in the USB
        private short GetNoOfMyHid()
        {
            string DName = "";
            short MyHIDTotalNo = default;
            // VariantType.Empty is 0, so DName receives the first match's path, which is then
            // discarded. Every call re-enumerates all HID interfaces, so a loop that calls this
            // repeats a full SetupAPI scan each time.
            VariantType Index = VariantType.Empty;
            short GetNoOfMyHid_ = 0;

            //*****************************************************************************
            // Get total number of enumerated MY Hid devices which match my VID and PID
            //*****************************************************************************
            if ((GetMyHid_Info(ref MyHIDTotalNo, ref Index, ref DName) == false))
            {
                GetNoOfMyHid_ = 0;
            }
            else
            {
                GetNoOfMyHid_ = MyHIDTotalNo;
            }

            return GetNoOfMyHid_;
        }

        /// <summary>
        /// Reports Status as last set by a connect attempt.
        /// </summary>
        public short GetStatus()
        {
            //Returns the state of USB-Peripheral

            return Status;
        }

        // Get binary number from input decimnal
        private string IntToBin(ref short Num1)
        {
            string functionReturnValue;

            string strx;
            short TA;
            short TB;

            // Zero and negative input give "0" and leave Num1 unchanged.
            if (Num1 <= 0)
            {
                return "0";
            }

            strx = "";
            // Repeated halving prepends each remainder: 10 leaves remainders 0, 1, 0, 1, so the
            // result is "1010". There are no leading zeros, and because Num1 is passed by
            // reference the caller's variable ends at 0.
            while (Num1 > 0)
            {
                TA = (short)Math.Round(Conversion.Int(Num1 / 2.0));
                TB = (short)(Num1 - TA * 2);
                strx = Strings.Format(TB, "0") + strx;
                Num1 = TA;
            }

            functionReturnValue = strx;
            return functionReturnValue;
        }

        // Calculate Log10 of input
        private double Log10(ref object X)
        {
            double functionReturnValue = 0;

            double xx;

            Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            try
            {
                xx = Math.Log10(Conversions.ToDouble(X));
                // Log10 of zero or a negative number gives no exception but -Infinity or NaN
                if (double.IsNaN(xx) || double.IsNegativeInfinity(xx))
                {
                    xx = -999;
                }

            }
            catch (Exception e)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError((Exception)e);
                xx = -999;
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            functionReturnValue = xx;

            return functionReturnValue;
        }

        // Calculate maximum value of two signle values
        private double Max2Single(ref double f11, ref double f22)
        {
            double functionReturnValue = 0;
            double m = 0;

            // Equal values return f22. The ref parameters are only read.
            if ((f11 > f22))
            {
                m = f11;
            }
            else
            {
                m = f22;
            }

            functionReturnValue = m;

            return functionReturnValue;
        }

        // Calculate minumum value of two signle values
        private double Min2Single(ref double f11, ref double f22)
        {
            double functionReturnValue = 0;
            double m = 0;

            // Equal values return f22. The ref parameters are only read.
            if ((f11 < f22))
            {
                m = f11;
            }
            else
            {
                m = f22;
            }

            functionReturnValue = m;

            return functionReturnValue;
        }

        // Calculate minumum value of four signle values
        private double Min4Single(ref double A1, ref double A2, ref double A3, ref double A4)
        {
            double functionReturnValue = 0;
            double mm = 0;
            double mmm1;
            double mmm2 = 0;

            // The result is the smaller of the two pair minima. On ties the value from A3 and A4
            // is returned.
            mmm1 = Min2Single(ref A1, ref A2);
            mm = Min2Single(ref A3, ref A4);

            if ((mmm1 < mm))
            {
                mmm2 = mmm1;
            }
            else
            {
                mmm2 = mm;
            }

            functionReturnValue = mmm2;

            return functionReturnValue;
        }

        // Prepare for reading overlapped device
        private void PrepareForOverlappedTransfer(ref OVERLAPPED HIDOverlapped)
        {
            // The event is created only on the first call. Later calls reset the offsets and
            // attach the same event.
            if ((EventObject == 0))
            {
                string EventName = "";
                EventObject = CreateEvent(ref Security, -1, -1, ref EventName);
            }

            // The parameter shadows the HIDOverlapped field, so this fills whichever OVERLAPPED
            // the caller passes by reference.
            HIDOverlapped.Offset = 0;
            HIDOverlapped.OffsetHigh = 0;
            HIDOverlapped.hEvent = EventObject;
        }

        // The object stays pinned, so that the address it gives stays valid
        private IntPtr VarPtr(object e)
        {
            GCHandle gch = GCHandle.Alloc(e, GCHandleType.Pinned);
            IntPtr returnValue = gch.AddrOfPinnedObject();
            return returnValue;
        }

        //Equivalent to VB string array formatter...added to ease code parsing
        private string String_EA(ref short n, ref string c)
        {
            string functionReturnValue;
            functionReturnValue = "";
            {


                // Appends c n times, so n = 3 and c = "ab" give "ababab". An n of 0 or less skips
                // the loop.
                for (short k = 1; k <= n; k++)
                {
                    functionReturnValue = functionReturnValue + c;
                }
            }

            return functionReturnValue;

        }

        // Open USB device
        private long USBOpenDevice(ref string DeviceName, ref long dumy1)
        {
            long functionReturnValue = 0;

            long result;
            SECURITY_ATTRIBUTES Security = default;

            // The first handle is non-overlapped and used for writes. Only after it opens is the
            // overlapped ReadHandle opened on the same path, and DeviceName1 is updated so the
            // timeout paths can reopen both.
            result = CreateFile(DeviceName, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, 0, 0);
            // CreateFile signals failure with -1, so only positive handles count as opened. On
            // failure ReadHandle and DeviceName1 keep their old values.
            if ((result > 0))
            {
                ReadHandle = CreateFile(DeviceName, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, ref Security, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                functionReturnValue = result;
                DeviceName1 = DeviceName;
            }
            else
            {
                functionReturnValue = 0;
            }

            if ((functionReturnValue < 0))
            {
                functionReturnValue = 0;
            }

            return functionReturnValue;
        }

        // Reset connection
        private void ResetConnectionToUSBDevice(ref int DeviceNo, ref long HandleToUSBDevice1, ref string SN)
        {
            short MyHIDTotalNo = 0;

            // Closes USB connection
            if ((HandleToUSBDevice1 != 0))
            {
                FuncValue = CloseHandle((int)HandleToUSBDevice1);
                FuncValue = CloseHandle(ReadHandle);
                HandleToUSBDevice1 = 0;
            }

            // Gets number of MY HIDdevices connected. If no device found, just exit since device is not connected
            if ((GetNoOfMyHid() == 0))
            {
                DeviceIsConnected = false;
                return;
            }

            // An empty or null SN picks a device by enumeration order, with DeviceNo as the
            // ordinal among matches. Otherwise FindDeviceName4SN supplies the path.
            if ((string.IsNullOrEmpty(SN)))
            {
                VariantType Index = (VariantType)DeviceNo;
                // Collects the first MY HID device device name
                bool Found = GetMyHid_Info(ref MyHIDTotalNo, ref Index, ref DeviceName1);
                // GetMyHid_Info does not change Index, so DeviceNo keeps its value.
                DeviceNo = (int)Index;

                if (!Found)
                {
                    DeviceIsConnected = false;
                    return;
                }
            }
            else
            {
                DeviceName1 = FindDeviceName4SN(ref SN);
            }

            // Collects the handle to USB device using the name collected above
            // overlapped device
            long OpenFlags = 0;
            HandleToUSBDevice1 = USBOpenDevice(ref DeviceName1, ref OpenFlags);

            // out if the handle is zero
            if ((HandleToUSBDevice1 == 0))
            {
                DeviceIsConnected = false;
                return;
            }

            // Device is connected
            DeviceIsConnected = true;
        }

        // Unless specified, assume tht only one device is conected
        public int Connect([Optional, DefaultParameterValue("")] ref string SN)
        {
            // Returns 2 while Status is 1 and 0 when no device could be opened. Otherwise it
            // returns Status, which is 1 after model and firmware were read. It follows the same
            // steps as ConnectByAddress, but the device is chosen by SN.
            int functionReturnValue = 0;

            int FirmwareNo1 = 0;
            int FirmwareNo2 = 0;
            int FirmwareNo3 = 0;
            int FirmwareNo4 = 0;
            long DeviceHandle;
            int DeviceNo;

            if ((Status == 1))
            {
                functionReturnValue = 2;
                return functionReturnValue;
            }

            // DoEvents lets pending window messages run before the enumeration and the opens,
            // which can take a while.
            Application.DoEvents();

            // Defaulted to False. If a device is connected this will be set to True.
            DeviceIsConnected = false;

            // This selects the first device to be connected if there are more LIBs connected

            DeviceNo = 0;
            DeviceHandle = HandleToUSBDevice1;
            ResetConnectionToUSBDevice(ref DeviceNo, ref DeviceHandle, ref SN);
            // Unlike ConnectByAddress, the cast back to int here is unchecked.
            HandleToUSBDevice1 = (int)DeviceHandle;
            if ((HandleToUSBDevice1 < 1))
            {
                if ((HandleToUSBDevice1 == -95))
                {
                    functionReturnValue = 3;
                }
                else
                {
                    functionReturnValue = 0;
                }
                DeviceIsConnected = false;
                return functionReturnValue;
            }
            if ((DeviceIsConnected == true))
            {
                Read_ModelName(ref GenModel);
                Read_ModelName(ref GenModel);

                string FirmwareDate = "";
                // Only FirmwareNo2, the extended type, decides FirmwareType. Values 25, 26 and 36
                // give 1, which routes Set_Trigger and Clear_Trigger to register 66.
                this.FirmwareNo = GetExtFirmware(ref FirmwareNo1, ref FirmwareNo2, ref FirmwareNo3, ref FirmwareNo4, ref FirmwareDate);
                if ((FirmwareNo2 == 25 | FirmwareNo2 == 26 | FirmwareNo2 == 36))
                {
                    FirmwareType = 1;
                }
                else
                {
                    FirmwareType = 0;
                }
                // Status 1 makes later Connect calls return 2 without touching the device.
                Status = 1;
            }
            else
            {
                Status = 0;
            }
            Application.DoEvents();
            functionReturnValue = Status;
            return functionReturnValue;
        }
    }
}
