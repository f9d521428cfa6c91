/*
 * Declares the metric keys for the secondary source backup pipeline, one static MetricKey per IDs
 * member. ChannelSecondarySourceBackup uses Queue1 through Queue4 to label its four queues.
 * TubeChecksumTreated reports its timer under ChecksumTreated.
 */
using Lannoto.Common.Utils.Measurements;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    internal class SecondarySourceBackupMetrics
    {
        public static readonly MetricKey BlocksReadFromMapping = new MetricKey(IDs.BlocksReadFromMapping, null, -1);
        public static readonly MetricKey BlocksPlainTotalSize = new MetricKey(IDs.BlocksPlainTotalSize, null, -1);
        public static readonly MetricKey BlocksTreatedTotalSize = new MetricKey(IDs.BlocksTreatedTotalSize, null, -1);

        public static readonly MetricKey LoadBlockPayload = new MetricKey(IDs.LoadBlockPayload, null, -1);

        public static readonly MetricKey ReadBlockFromMapping = new MetricKey(IDs.ReadBlockFromMapping, null, -1);

        public static readonly MetricKey Queue1 = new MetricKey(IDs.Queue1, null, -1);
        public static readonly MetricKey Queue2 = new MetricKey(IDs.Queue2, null, -1);
        public static readonly MetricKey Queue3 = new MetricKey(IDs.Queue3, null, -1);
        public static readonly MetricKey Queue4 = new MetricKey(IDs.Queue4, null, -1);

        public static readonly MetricKey VerifyTreatedChecksum = new MetricKey(IDs.VerifyTreatedChecksum, null, -1);
        public static readonly MetricKey Encrypt = new MetricKey(IDs.Encrypt, null, -1);
        public static readonly MetricKey ChecksumTreated = new MetricKey(IDs.ChecksumTreated, null, -1);

        /// <summary>
        /// Values come from position, running from BlocksReadFromMapping at 0 to ChecksumTreated at
        /// 11. Inserting a member shifts every later value.
        /// </summary>
        public enum IDs
        {
            BlocksReadFromMapping,
            BlocksPlainTotalSize,
            BlocksTreatedTotalSize,
            LoadBlockPayload,
            ReadBlockFromMapping,
            Queue1,
            Queue2,
            Queue3,
            Queue4,
            VerifyTreatedChecksum,
            Encrypt,
            ChecksumTreated
        }
    }
}
