/*
 * Disposable; Reclaim takes a block's raw id, offset and checksum, and ShutDown outputs totals.
 */
using System;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Retention
{
    public interface IRetentionRdfLocker : IDisposable
    {
        void ShutDown(out long spaceReclaimed, out long corruptedBlocks);

        void Reclaim(int rawId, long offset, byte[] plainTextChecksum);
    }
}
