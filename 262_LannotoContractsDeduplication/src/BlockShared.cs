using System;
using System.Text;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;

namespace Lannoto.Contracts.Deduplication
{
    /// <summary>
    /// The part of a block that every BlockSource over the same data shares: lengths, checksums
    /// and how far the block has come through treatment and tracking.
    /// </summary>
    public class BlockShared : BlockDedup
    {
        public enum DedupTrackingStatus
        {
            Initial,
            AwaitingTreatment,
            AwaitingSanityCheck,
            AwaitingTracking,
            Tracked
        }

        public int PlaintextLength;

        public byte[] TreatedChecksum;

        public int TreatedLength;

        public DedupTrackingStatus DedupTrackingState;

        /// <summary>
        /// A blank block has no plain data and so no checksum.
        /// </summary>
        public bool IsBlank => PlaintextChecksum == null;

        public void LogTo(StringBuilder builder)
        {
            builder.AppendLine("\tPlaintext Checksum:      {0}", PlaintextChecksum == null ? "null" : BitConverter.ToString(PlaintextChecksum));
            builder.AppendLine("\tPlaintext Length:        {0}", PlaintextLength);
            builder.AppendLine("\tTreated Checksum:        {0}", TreatedChecksum == null ? "null" : BitConverter.ToString(TreatedChecksum));
            builder.AppendLine("\tTreated Length:          {0}", TreatedLength);
            builder.AppendLine("\tRawDataFileId:           {0}", RawDataFileId);
            builder.AppendLine("\tRawDataFileOffset:       {0}", RawDataFileOffset);
            builder.AppendLine("\tState:                   {0}", State);
            builder.AppendLine("\tSanityCheckCount:        {0}", SanityCheckCount);
            builder.AppendLine("\tDedupTrackingState:      {0}", DedupTrackingState);
        }
    }
}
