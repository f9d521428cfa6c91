/*
 * Describes one mapped block of source data: its offset, its plaintext length, flags for blank,
 * zero and inactive, and a plaintext checksum.
 */
using System;
using System.Runtime;

using Lannoto.Contracts.Data.DataStructures;


namespace Lannoto.Providers.Snapshot.VssTracker.Data
{
    public struct VssTrackerMappingBlock
    {
        public readonly long OffsetInSource;
        public readonly long PlaintextLength;
        public readonly bool IsBlank;
        public readonly bool IsZero;
        public readonly bool IsInactive;
        public readonly byte[] PlaintextChecksum;

        public VssTrackerMappingBlock(long offsetInSource, long plaintextLength, bool isBlank, bool isZero, bool isInactive, byte[] plaintextChecksum)
        {
            // The length must be at least 1 and the offset non-negative; the checksum and flags
            // are stored as given, with no checks.
            if (plaintextLength <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(plaintextLength));
            }

            if (offsetInSource < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offsetInSource));
            }

            OffsetInSource = offsetInSource;
            PlaintextLength = plaintextLength;
            IsBlank = isBlank;
            IsZero = isZero;
            IsInactive = isInactive;
            PlaintextChecksum = plaintextChecksum;
        }
    }
}
