/*
 * Values exchanged with the VSS tracker: option flags, result codes, backup states and the allowed
 * bitmap granularities.
 */
namespace Lannoto.Providers.Snapshot.VssTracker.Data
{
    using System;

    [Flags]
    public enum VssTrackerFlags : uint
    {
        UseExtendedIndexBehavior = 1u << 0,
        // Asks the tracker to checksum what it writes (used on client editions); this build's bit.
        WriteChecksum = 1u << 2,
        DebugLogging = 1u << 30,
        TraceLogging = 1u << 31
    }

    public enum VssTrackerErrorCode
    {
        Ok = 0,
        /// <summary>
        /// Success is an alias of Ok; both are 0.
        /// </summary>
        Success = Ok,
        BufferIsNull = 1,
        Eof = 2,

        BufferTooSmall = -1,
        InvalidParameters = -2,
        FileNotFound = -3,
        EvalExpired = -1000,
    }

    public enum VssTrackerBackupStatus : byte
    {
        InProgress = 0,
        Success,
        Failed
    }

    /// <summary>
    /// Bytes covered by one bitmap bit; 16u &lt;&lt; 10 is 16384, and K4 is written out as 4096.
    /// </summary>
    public enum VssTrackerBlockSize : ulong
    {
        K4 = 4096ul,
        K16 = 16u << 10,
        K32 = 32u << 10,
        K64 = 64u << 10,
        K128 = 128u << 10
    }
}
