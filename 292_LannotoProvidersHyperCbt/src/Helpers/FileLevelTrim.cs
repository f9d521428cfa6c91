/*
 * Declares named control-code constants and value types whose field order mirrors native request
 * layouts for file-level trim, zeroing a byte range and offload writes.
 */
#region

using System;
using System.Runtime.InteropServices;
using System.Security;

#endregion

namespace Lannoto.Providers.HyperCbt.Helpers
{
    /// <summary>
    ///     Structures and constants used for triming SSD/flash media.
    /// </summary>
    public static class SsdControlCodes
    {
        public const Int64 FSCTL_FILE_LEVEL_TRIM = 623112;
        public const Int64 FSCTL_SET_ZERO_DATA = 622792;
        public const Int64 FSCTL_OFFLOAD_WRITE = 623208;
    }


    public struct SsdZeroDataInfo
    {
        public LargeInteger FileOffset;
        public LargeInteger BeyondFinalZero;
    }

    public struct SsdFileLevelTrim
    {
        public UInt32 Key;
        public UInt32 NumRanges;
        /// <summary>
        /// ByValArray with SizeConst 1 marshals exactly one range inline, whatever NumRanges says.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] public SsdFileLevelTrimRange[] Ranges;
    }

    public struct SsdFileLevelTrimRange
    {
        public UInt64 Offset;
        public UInt64 Length;
    }

    public struct SsdOffloadWrite
    {
        public UInt32 Size;
        public UInt32 Flags;
        public UInt64 FileOffset;
        public UInt64 CopyLength;
        public UInt64 TransferOffset;
        /// <summary>
        /// Marshaled as a fixed 512-byte inline buffer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)] public byte[] Token;
    }

    /// <summary>
    /// All three fields share the same eight bytes: QuadPart reads them as one signed 64-bit value,
    /// while Struct and u are identical low/high views.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct LargeInteger
    {
        [FieldOffset(0)] public LowHighParts Struct;
        [FieldOffset(0)] public LowHighParts u;
        [FieldOffset(0)] public Int64 QuadPart;
    };

    public struct LowHighParts
    {
        public UInt32 LowPart;
        public Int32 HighPart;
    }
}
