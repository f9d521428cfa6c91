/*
 * Carries the source file id and byte offset of a backup block transfer as event data that cannot
 * change after construction.
 */
using System;

namespace Lannoto.Contracts.OffsiteServer.Data
{
    public class BlockTransferBackupEventArgs : EventArgs
    {
        public readonly int SourceFileId;
        public readonly long SourceFileOffset;

        public BlockTransferBackupEventArgs(int sourceFileId, long sourceFileOffset)
        {
            SourceFileId = sourceFileId;
            SourceFileOffset = sourceFileOffset;
        }
    }
}
