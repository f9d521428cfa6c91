/*
 * Declares the metric keys for the secondary restore pipeline. There are 19 static MetricKey
 * fields, one per member of the IDs enum, each built from its own same-named member with a null
 * second argument and -1. TubeDecompressQuickLz uses DecompressQuickLz as the key of its timer
 * metric. The order of the fields has no effect on numbering; the enum alone fixes each key's
 * value.
 */
using Lannoto.Common.Utils.Measurements;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    internal class SecondaryRestoreMetrics
    {
        public static readonly MetricKey BlocksRequested = new MetricKey(IDs.BlocksRequested, null, -1);
        public static readonly MetricKey BlocksReceived = new MetricKey(IDs.BlocksReceived, null, -1);
        public static readonly MetricKey BlocksCorrupted = new MetricKey(IDs.BlocksCorrupted, null, -1);
        public static readonly MetricKey BlocksFetched = new MetricKey(IDs.BlocksFetched, null, -1);

        public static readonly MetricKey TotalTreatedSize = new MetricKey(IDs.TotalTreatedSize, null, -1);
        public static readonly MetricKey TotalDecompressedSize = new MetricKey(IDs.TotalDecompressedSize, null, -1);
        public static readonly MetricKey TotalDedupSize = new MetricKey(IDs.TotalDedupSize, null, -1);


        public static readonly MetricKey BlocksWrittenInOrder = new MetricKey(IDs.BlocksWrittenInOrder, null, -1);
        public static readonly MetricKey BlocksWrittenOutOfOrder = new MetricKey(IDs.BlocksWrittenOutOfOrder, null, -1);

        public static readonly MetricKey Expands = new MetricKey(IDs.Expands, null, -1);

        public static readonly MetricKey StartQueue = new MetricKey(IDs.StartQueue, null, -1);

        public static readonly MetricKey VerifyTreatedChecksum = new MetricKey(IDs.VerifyTreatedChecksum, null, -1);
        public static readonly MetricKey Decrypt = new MetricKey(IDs.Decrypt, null, -1);
        public static readonly MetricKey VerifyCompressedChecksum = new MetricKey(IDs.VerifyCompressedChecksum, null, -1);
        public static readonly MetricKey DecompressQuickLz = new MetricKey(IDs.DecompressQuickLz, null, -1);
        public static readonly MetricKey VerifyPlaintextChecksum = new MetricKey(IDs.VerifyPlaintextChecksum, null, -1);
        public static readonly MetricKey LoadDedupedBlocks = new MetricKey(IDs.LoadDedupedBlocks, null, -1);

        public static readonly MetricKey FireProgress = new MetricKey(IDs.FireProgress, null, -1);

        public static readonly MetricKey EndQueue = new MetricKey(IDs.EndQueue, null, -1);

        /// <summary>
        /// The members take implicit values from their position. For example, EndQueue is 11 even
        /// though its field is declared last, VerifyTreatedChecksum is 12 and FireProgress is 18.
        /// Inserting or reordering members changes the value of every later member and of each key
        /// built from it.
        /// </summary>
        public enum IDs
        {
            BlocksRequested,
            BlocksReceived,
            BlocksCorrupted,
            BlocksFetched,

            TotalTreatedSize,
            TotalDecompressedSize,
            TotalDedupSize,

            BlocksWrittenInOrder,
            BlocksWrittenOutOfOrder,

            Expands,

            StartQueue,

            EndQueue,

            VerifyTreatedChecksum,
            VerifyCompressedChecksum,
            VerifyPlaintextChecksum,
            Decrypt,
            DecompressQuickLz,

            LoadDedupedBlocks,

            FireProgress
        }
    }
}
