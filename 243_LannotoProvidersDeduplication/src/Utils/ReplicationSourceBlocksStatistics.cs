/*
 * Per-thread replication statistics: time spent compressing, time waiting to send to a queue, and
 * counts of blocks compressed by backup, compressed by replication and zero blocks. Each timer is
 * a Start/Stop pair measured in UTC; Stop adds the interval to the running total and clears the
 * start mark. LogTo writes all six values as tab-indented lines.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.Utilities.String;
using System;
using System.Text;

namespace Lannoto.Providers.Deduplication.Utils
{
    public class ReplicationSourceBlocksStatistics : ILoggable
    {
        public long ThreadId;

        public TimeSpan TotalCompressTime = TimeSpan.Zero;
        public TimeSpan TimeWaitingSendQueue = TimeSpan.Zero;
        private DateTime startCompress;
        private DateTime startSendQueue;
        public long CompressedByBackup;
        public long CompressedByReplication;
        public long ZeroBlocks;

        /// <summary>
        /// Must precede the matching StopCompress; a second Start before Stop restarts the interval
        /// and loses the earlier time.
        /// </summary>
        public void StartCompress()
        {
            startCompress = DateTime.UtcNow;
        }

        public void StopCompress()
        {
            TotalCompressTime = TotalCompressTime.Add(DateTime.UtcNow - startCompress);
            // Resetting the mark to DateTime's default means the next Stop needs a fresh Start.
            startCompress = new DateTime();
        }

        public void StartSendToQueue()
        {
            startSendQueue = DateTime.UtcNow;
        }

        public void StopSendToQueue()
        {
            TimeWaitingSendQueue = TimeWaitingSendQueue.Add(DateTime.UtcNow - startSendQueue);
            startSendQueue = new DateTime();
        }

        public void IncrementCompressedByBackup()
        {
            CompressedByBackup++;
        }

        public void IncrementCompressedByReplication()
        {
            CompressedByReplication++;
        }

        public void IncrementZeroBlocks()
        {
            ZeroBlocks++;
        }

        public ReplicationSourceBlocksStatistics(long threadId)
        {
            this.ThreadId = threadId;
        }

        #region ILoggable Members

        public void LogTo(StringBuilder builder)
        {
            // Each value is right-aligned in a 12-character column; the counters use N0, so they
            // get group separators and no decimals.
            builder.AppendLine("\t\tReplication Statistics for thread:    {0,12}", ThreadId);
            builder.AppendLine("\t\tCompress time:                        {0,12}", this.TotalCompressTime.FormatTimeSpanAsHumanReadable());
            builder.AppendLine("\t\tTime waiting to send queue:           {0,12}", this.TimeWaitingSendQueue.FormatTimeSpanAsHumanReadable());
            builder.AppendLine("\t\tCompressed by backup:                 {0,12:N0}", this.CompressedByBackup);
            builder.AppendLine("\t\tCompressed by replication:            {0,12:N0}", this.CompressedByReplication);
            builder.AppendLine("\t\tZeroBlocks:                           {0,12:N0}", this.ZeroBlocks);

        }
        #endregion
    }
}
