using System;
using Lannoto.Common.Compression;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Store tuning values: parallelism, file lock timeouts, compression and free space holes.
    /// </summary>
    public interface IConfigurationProvider
    {
        int DegreeOfParallelism { get; }

        int BufferDegreeOfParallelism { get; }

        TimeSpan FileLockShortTimeout { get; }

        TimeSpan FileLockLongTimeout { get; }

        CompressionAlgorithm CompressionAlgorithm { get; }

        int MaxNumberOfTimestampedFilesToKeep { get; }

        /// <summary>
        /// Free space holes smaller than this many bytes are not counted as usable.
        /// </summary>
        long FreeSpaceMinHoleSize { get; }
    }
}
