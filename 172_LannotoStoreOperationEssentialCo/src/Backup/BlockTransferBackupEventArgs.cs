/*
 * Event data carrying a source file id and an offset within that file, both set once in the
 * constructor and read-only afterwards.
 */
using System;

namespace Lannoto.Store.Operation.Essential.Contracts.Backup
{
    public class BlockTransferBackupEventArgs : EventArgs
    {
        public readonly int SourceFileId;
        public readonly long SourceFileOffset;

        public BlockTransferBackupEventArgs(int sourceFileId, long sourceFileOffset)
        {
            this.SourceFileId = sourceFileId;
            this.SourceFileOffset = sourceFileOffset;
        }
    }
}
