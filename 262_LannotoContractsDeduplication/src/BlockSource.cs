using System;
using System.IO;
using System.Text;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Deduplication
{
    /// <summary>
    /// Describes a block of a data stream we're dealing with; this can be either a source (file/device being backed up) or a
    /// diff (as output by a deduplication engine).
    /// </summary>
    public class BlockSource : IComparable<BlockSource>, ILoggable
    {
        /// <summary>
        /// Four zero bytes, shared by every block that gets no IV of its own; a shared array, so it
        /// must never be written into.
        /// </summary>
        public static readonly byte[] EmptyIV = new byte[4];

        public int SourceFileId;

        public long OffsetInSource;

        public delegate void Operation(BlockSource block);

        public BlockShared SharedBlock;

        /// <summary>
        /// Block needs to be tracked in store before being transmitted. Could be because block is new or because verification
        /// of tracking needs to be verified
        /// </summary>
        public bool NeedsTreatment;

        /// <summary>
        /// If the block was encountered before, this will be the lifetime where the block was first encountered.
        /// </summary>
        public long FirstUsedLifetime;

        /// <summary>
        /// Is set to true if block was already encountered earlier in the generation
        /// </summary>
        public bool AlreadyEncountered;

        /// <summary>
        /// The payload for the block. Can be nulled to save memory.
        /// </summary>
        public byte[] Payload;

        public Deadline ProcessingDeadline;

        /// <summary>
        /// IV used for encryption- we can safely share IVs since the data is already unique (since encrypted using a different
        /// key). But defaulting to a zeroed array is a bit more secure than defaulting to null...
        /// </summary>
        public byte[] EncryptionIV;

        /// <summary>
        /// Set to true if the block for the same range in the previous generation has the same checksum as this block (i.e. if
        /// nothing changed in a specific area/range/location since last backup)
        /// </summary>
        public bool SameAsPreviousVersion;

        /// <summary>
        /// Used during Getlist flag determination to track the suspected state of blocks (it is difficult to know whether a
        /// block is truly blank until the flags have been determined, but GL flag determination depends on whether a block is
        /// blank or not in the first place)
        /// </summary>
        public bool IsBlankFragment;

        /// <summary>
        /// Exclusive end of the block. For example, offset 4096 with length 1024 gives 5120.
        /// </summary>
        public long NextOffsetInSource => OffsetInSource + PlaintextLength;

        /// <summary>
        /// Sentinel NotLookedUpInLifetime until a lookup runs; NotFoundInLifetime marks a lookup
        /// with no hit.
        /// </summary>
        public long FoundInLifetimeDb = long.MinValue;

        /// <summary>
        /// Compared by reference in IsZero, so a blank block counts as zero only when it holds this
        /// exact instance, not just any empty array.
        /// </summary>
        public static readonly byte[] ZeroBlockPayload = new byte[0];

        /// <summary>
        /// A negative offset never occurs for a real block, so -1 can mark corruption;
        /// MarkCorrupted overwrites the real offset.
        /// </summary>
        private const long CorruptOffsetInSourceValue = -1;

        /// <summary>
        /// Its value is only the sign bit, so BlankOffsetInsource also uses it as a mask to test
        /// the blank flag.
        /// </summary>
        public const long NotLookedUpInLifetime = long.MinValue;

        public const long NotFoundInLifetime = long.MinValue + 1;

        public BlockSource()
        {
            // Every checksum and length property forwards to SharedBlock, so it must never be
            // null.
            SharedBlock = new BlockShared();
            ProcessingDeadline = Deadline.Infinite;
            EncryptionIV = EmptyIV;
        }

        public bool IsCorrupt => OffsetInSource == CorruptOffsetInSourceValue;

        public void MarkCorrupted() => OffsetInSource = CorruptOffsetInSourceValue;

        public byte[] PlaintextChecksum
        {
            get => SharedBlock.PlaintextChecksum;
            set => SharedBlock.PlaintextChecksum = value;
        }

        public int PlaintextLength
        {
            get => SharedBlock.PlaintextLength;
            set => SharedBlock.PlaintextLength = value;
        }

        public byte[] TreatedChecksum
        {
            get => SharedBlock.TreatedChecksum;
            set => SharedBlock.TreatedChecksum = value;
        }

        public int TreatedLength
        {
            get => SharedBlock.TreatedLength;
            set => SharedBlock.TreatedLength = value;
        }

        public byte[] CompressedChecksum { get; set; }

        public bool IsBlank => SharedBlock.IsBlank;

        /// <summary>
        /// I.e. a blank block, but un-loaded (not yet read from disk)
        /// </summary>
        public bool IsInactive => SharedBlock.IsBlank && Payload == null;

        public bool IsZero => SharedBlock.IsBlank && Payload == ZeroBlockPayload;


        public void LogTo(StringBuilder builder)
        {
            builder.AppendLine("\tSourceFileId:            {0}", SourceFileId);
            builder.AppendLine("\tOffsetInSource:          {0}", OffsetInSource);
            builder.AppendLine("\tPayload:                 {0}", Payload == null ? "null" : Payload.Length.ToString()  + " B");
            builder.AppendLine("\tNeedsTreatment:          {0}", NeedsTreatment);
            builder.AppendLine("\tFoundInLifetimeDb:       {0}", FoundInLifetimeDb == NotLookedUpInLifetime ? "NotLookedUpInLifetime" : FoundInLifetimeDb == NotFoundInLifetime ? "NotFoundInLifetime" : (object)FoundInLifetimeDb);
            builder.AppendLine("\tAlreadyEncountered:      {0}", AlreadyEncountered);
            builder.AppendLine("\tProcessingDeadline:      {0}", ProcessingDeadline);
            builder.AppendLine("\tEncryptionIV:            {0}", EncryptionIV == null ? "null" : System.BitConverter.ToString(EncryptionIV));
            builder.AppendLine("\tSameAsPreviousVersion:   {0}", SameAsPreviousVersion);
            builder.AppendLine("\tIsInactive:              {0}", IsInactive);
            builder.AppendLine("\tIsZero:                  {0}", IsZero);
            builder.AppendLine("\tCompressed Checksum:     {0}", CompressedChecksum == null ? "null" : System.BitConverter.ToString(CompressedChecksum));

            SharedBlock.LogTo(builder);
        }

        /// <summary>
        /// A block that has only been looked up always needs treatment. Otherwise it needs
        /// treatment only for a sanity check that is not Ok, and one that is merely failed counts
        /// only in paranoid mode.
        /// </summary>
        public void BookTreatment(bool paranoid)
        {
            if (SharedBlock.State == BlockDedup.Status.LookedUp)
            {
                NeedsTreatment = true;
                SharedBlock.DedupTrackingState = BlockShared.DedupTrackingStatus.AwaitingTreatment;
            }
            else if (SharedBlock.SanityCheckCount != BlockDedup.SanityCheckStatus.Ok &&
                     (paranoid || SharedBlock.SanityCheckCount == BlockDedup.SanityCheckStatus.NotChecked))
            {
                NeedsTreatment = true;
                SharedBlock.DedupTrackingState = BlockShared.DedupTrackingStatus.AwaitingSanityCheck;
            }
            else
            {
                SharedBlock.DedupTrackingState = BlockShared.DedupTrackingStatus.Tracked;
            }
        }

        /// <summary>
        /// A null other sorts after this block, and equal offsets compare as 0, so ordering ignores
        /// length and every other field.
        /// </summary>
        public int CompareTo(BlockSource other)
        {
            if (other == null || OffsetInSource < other.OffsetInSource)
                return -1;
            if (OffsetInSource <= other.OffsetInSource)
                return 0;
            return 1;
        }

        public override string ToString()
        {
            return string.Format("OffsetInSource: {0:N0}, PlaintextLength: {1:N0}, TreatedLength: {2:N0}",
                OffsetInSource, PlaintextLength, TreatedLength);
        }

        /// <summary>
        /// A special variant of a block somewhat different from regular ones- instead of being a block of bytes read from
        /// disk that may contain diffs, zeroes that represent a skipped VHDX block, etc., this block is a virtual one, and its
        /// only property is its size
        /// </summary>
        /// <param name="inactive">
        /// Is this block inactive, i.e. is it created without a zero payload
        /// </param>
        public static BlockSource CreateBlankBlock(long offsetInSource, int length, bool inactive)
        {
            // PlaintextLength goes into the new SharedBlock, which the constructor has already
            // created.
            var result = new BlockSource {OffsetInSource = offsetInSource, PlaintextLength = length};
            result.SharedBlock.RawDataFileId = 0;
            if (!inactive)
            {
                result.Payload = ZeroBlockPayload;
            }

            return result;
        }

        /// <summary>
        /// Get read from and written to the secondary storage area understood by
        /// <see cref="Lannoto.Common.DataTransferUtils.SecondaryReader"/> and
        /// <see cref="Lannoto.Common.DataTransferUtils.SecondaryWriter"/> (for lazy-loading the block when needed, thereby
        /// saving memory)
        /// </summary>
        public void WriteToSecondary(BinaryWriter writer)
        {
            // A blank block is written with its offset complemented, which sets the sign bit. Any
            // non-negative offset therefore reads back as blank, while corrupt offset -1 would
            // read back as non-blank.
            if (IsBlank)
            {
                writer.Write(~OffsetInSource);
                if (IsZero)
                {
                    // Flag 0 marks a zero block and is followed by its length. Flag 0xFF marks an
                    // inactive block, which stores no length.
                    writer.Write((byte) 0);
                    writer.Write(PlaintextLength);
                }
                else
                {
                    writer.Write((byte) 0xFF);
                }
            }
            else
            {
                writer.Write(OffsetInSource);
                // The reader always takes exactly 16 bytes back, so this checksum must be 16 bytes
                // long or the records that follow will be misread.
                writer.Write(PlaintextChecksum);
            }
        }

        /// <summary>
        /// Blank block flag indicated by sourceOffset MSB!
        /// </summary>
        /// <signature>The underlying stream is positioned at position [sourceOffset, [byte flag [int length]]]</signature>
        public void ReadFromSecondary(BinaryReader reader, long sourceOffset)
        {
            // The caller has already read the raw offset, and its sign bit tells the two record
            // layouts apart.
            var offsetInSource = BlankOffsetInsource(sourceOffset, out var isBlockBlank);
            ReadFromSecondary(reader, offsetInSource, isBlockBlank);
        }

        public void ReadFromSecondary(BinaryReader reader, long sourceOffset, bool isBlockBlank)
        {
            OffsetInSource = sourceOffset;
            if (isBlockBlank)
            {
                var isBlockZero = reader.ReadByte();
                // Only flag 0 restores the shared zero payload; any other flag leaves the block
                // inactive with a null payload.
                Payload = isBlockZero == 0 ? ZeroBlockPayload : null;
                PlaintextChecksum = null;
                SharedBlock.RawDataFileId = 0;
                
                if (isBlockZero == 0)
                {
                    // An inactive record stores no length, so PlaintextLength keeps whatever value
                    // it held before.
                    PlaintextLength = reader.ReadInt32();
                }
            }
            else
            {
                PlaintextChecksum = new byte[16];
                // A short read is not checked here, so a truncated record leaves the tail of the
                // checksum zeroed.
                reader.Read(PlaintextChecksum, 0, 16);
            }
        }

        /// <param name="isBlank">is the block sparse (blank) or not</param>
        /// <returns>
        /// Offset in source after toggling MSB in case of blank/sparse blocks; this telegraphs the fact that the block data is
        /// laid out differently on disk vs. non-blank.
        /// </returns>
        public static long BlankOffsetInsource(long sourceOffset, out bool isBlank)
        {
            // Undoes WriteToSecondary. For example, offset 8 is written as ~8 = -9; -9 has the
            // sign bit set, so it is blank, and ~(-9) gives back 8.
            isBlank = (sourceOffset & NotLookedUpInLifetime) != 0;

            return isBlank ? ~sourceOffset : sourceOffset;
        }
    }
}
