/*
 * Declares the fixed-layout structures that usb_gen passes to native Windows calls: a 65-byte
 * report buffer for the device, plus mirrors of SetupAPI and HID structures. Sequential layout
 * keeps fields in declaration order, so each struct matches native memory byte for byte when the
 * marshaller copies it in and out. All of them are private nested types, so only usb_gen's own
 * members can use them.
 */
using System;
using System.Runtime.InteropServices;

namespace teltaTia
{
    public partial class usb_gen
    {
        // 65-byte HID report: byte00 is the report id, byte01 the command code
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ByteBuffer
        {
            /// <summary>
            /// Pack = 1 removes all padding, so byteNN sits at offset NN and Marshal.SizeOf returns
            /// exactly 65.
            /// </summary>
            public byte byte00, byte01, byte02, byte03, byte04, byte05, byte06, byte07, byte08, byte09;
            public byte byte10, byte11, byte12, byte13, byte14, byte15, byte16, byte17, byte18, byte19;
            public byte byte20, byte21, byte22, byte23, byte24, byte25, byte26, byte27, byte28, byte29;
            public byte byte30, byte31, byte32, byte33, byte34, byte35, byte36, byte37, byte38, byte39;
            public byte byte40, byte41, byte42, byte43, byte44, byte45, byte46, byte47, byte48, byte49;
            public byte byte50, byte51, byte52, byte53, byte54, byte55, byte56, byte57, byte58, byte59;
            public byte byte60, byte61, byte62, byte63, byte64;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public int lpSecurityDescriptor;
            public int bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct OVERLAPPED
        {
            public int Internal;
            public int InternalHigh;
            public int Offset;
            public int OffsetHigh;
            public int hEvent;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct GUIDD
        {
            /// <summary>
            /// Mirrors a GUID as 4 + 2 + 2 + 8 = 16 bytes, with Data4 copied inline as exactly
            /// eight bytes.
            /// </summary>
            public int Data1;
            public short Data2;
            public short Data3;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] Data4;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVICE_INTERFACE_DATA
        {
            public int cbSize;
            public GUIDD InterfaceClassGuid;
            public int Flags;
            /// <summary>
            /// Reserved is pointer-sized, so the struct is 4 + 16 + 4 = 24 bytes plus an 8-aligned
            /// pointer (32 in all) in a 64-bit process, and 28 bytes in a 32-bit one; cbSize must
            /// match.
            /// </summary>
            public IntPtr Reserved;
        }

        // cbSize is the size of the ANSI structure (8 on 64-bit, 5 on 32-bit), not of this one
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            public int cbSize;
            /// <summary>
            /// ByValTStr with CharSet.Ansi stores 256 one-byte characters inline, so the struct is
            /// 260 bytes and holds a path of up to 255 characters plus its terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DevicePath;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public GUIDD ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct HIDP_CAPS
        {
            public short Usage;
            public short UsagePage;
            public short InputReportByteLength;
            public short OutputReportByteLength;
            public short FeatureReportByteLength;
            /// <summary>
            /// The 17 reserved shorts bring the total to 5 + 17 + 10 = 32 shorts, the 64 bytes the
            /// native structure takes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public short[] Reserved;
            public short NumberLinkCollectionNodes;
            public short NumberInputButtonCaps;
            public short NumberInputValueCaps;
            public short NumberInputDataIndices;
            public short NumberOutputButtonCaps;
            public short NumberOutputValueCaps;
            public short NumberOutputDataIndices;
            public short NumberFeatureButtonCaps;
            public short NumberFeatureValueCaps;
            public short NumberFeatureDataIndices;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct HIDD_ATTRIBUTES
        {
            public int Size;
            /// <summary>
            /// These are signed shorts, so an ID of 0x8000 or above reads back negative; alignment
            /// to the int pads the struct from 10 to 12 bytes.
            /// </summary>
            public short VendorID;
            public short ProductID;
            public short VersionNumber;
        }
    }
}
