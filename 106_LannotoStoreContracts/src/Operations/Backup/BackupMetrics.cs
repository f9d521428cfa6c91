/*
 * Tracks blocks that passed a sanity check during a backup. Each block's plaintext length goes
 * into a concurrent count-and-sum metric, and its treated length is added to a long with
 * Interlocked.Add, so several threads can add blocks without losing updates.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Utils.Measurements;
using System.Threading;

namespace Lannoto.Store.Contracts.Operations.Backup
{
    public class BackupOperationSummary
    {
        public ConcurrentLongCountSumMetric SanityCheckedBlocks = new ConcurrentLongCountSumMetric(BackupMetricKeys.SanityCheckedBlocks);

        public long SanityCheckedBlocksTreatedLength;

        public void AddSanityCheckedBlock(BlockShared block)
        {
            SanityCheckedBlocks.Add(block.PlaintextLength);
            Interlocked.Add(ref SanityCheckedBlocksTreatedLength, block.TreatedLength);
        }
    }

    public static class BackupMetricKeys
    {
        public static readonly MetricKey SanityCheckedBlocks = new MetricKey(BackupMetricType.SanityCheckedBlocks, null, -1);
    }
}
