using System;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores
{
    /// <summary>
    /// A block as the dedup service sees it: where its stored copy lies and the checksum of its
    /// plain data.
    /// </summary>
    public class BlockDedup : Lannoto.Contracts.Interfaces.Logging.ILoggable
    {
        /// <summary>
        /// What the dedup service's lookup found for the block.
        /// </summary>
        public enum Status
        {
            Null,
            LookedUp,
            Untracked,
            Populated,
            New,
            Present,
            NotPresent,
            FoundInLifetimeDb,
            MustUpload,
            Pending,
            Completed
        }

        /// <summary>
        /// How far the stored copy of the block has been checked.
        /// </summary>
        public enum SanityCheckStatus
        {
            NotChecked,
            Ok,
            Null,
            New,
            NotStarted,
            Completed,
            Sane,
            Insane,
            SanityCheckNotAttempted,
            SanityCheckResultNotAvailable,
            BackupSanityCheckSucceeded,
            AllSanityCheckFailed
        }

        public int RawDataFileId { get; set; }

        public long RawDataFileOffset { get; set; }

        public byte[] PlaintextChecksum { get; set; }

        public int PlaintextLength { get; set; }

        public Status State { get; set; }

        public SanityCheckStatus SanityCheckCount { get; set; }

        /// <summary>
        /// Flags that the dedup stages keep with the block, each in its own bits.
        /// </summary>
        public byte BitField { get; set; }

        /// <summary>
        /// Set once the block's payload has been written to its raw data file.
        /// </summary>
        public bool IsPayloadSaved { get; set; }

        /// <summary>
        /// A blank block has no plain data checksum and no payload to fetch.
        /// </summary>
        public bool IsBlank => PlaintextChecksum == null;

        /// <summary>
        /// Marks a block whose stored copy has not been checked yet as checked.
        /// </summary>
        public void SetSanityCheckPerformed()
        {
            if (SanityCheckCount == SanityCheckStatus.NotChecked)
            {
                SanityCheckCount = SanityCheckStatus.Ok;
            }
        }

        public virtual void LogTo(StringBuilder builder)
        {
            builder.AppendLine("\tPlaintext Checksum:      " + (PlaintextChecksum == null ? "null" : BitConverter.ToString(PlaintextChecksum)));
            builder.AppendLine("\tPlaintext Length:        " + PlaintextLength);
            builder.AppendLine("\tRaw Data File:           " + RawDataFileId + " @ " + RawDataFileOffset);
            builder.AppendLine("\tState:                   " + State);
            builder.AppendLine("\tSanity Check:            " + SanityCheckCount);
        }
    }
}
