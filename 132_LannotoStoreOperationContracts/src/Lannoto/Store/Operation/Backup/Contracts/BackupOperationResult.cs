/*
 * Mutable result of a backup run: size counters as longs and whether a backup was taken. Each
 * value defaults to zero or false until set.
 */
#region


#endregion

namespace Lannoto.Store.Operation.Backup.Contracts
{
    public class BackupOperationResult
    {
        public long TotalOriginalSize { get; set; }

        public long TransferredSize { get; set; }

        public long OriginalSizeProcessed { get; set; }

        public bool BackupTaken { get; set; }

        public long TotalTrackedSize { get; set; }
    }
}
