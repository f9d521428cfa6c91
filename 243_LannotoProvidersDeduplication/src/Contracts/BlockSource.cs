/*
 * Represents one block of a source file during deduplication. It holds the block's offset in the
 * source and a SharedBlock record with checksums, lengths and tracking state, plus extras kept
 * only on this object: payload, IV, compressed checksum and the lifetime lookup result. The
 * checksum and length properties read and write straight through to SharedBlock. Blank blocks come
 * in two kinds, told apart by Payload: null means inactive, and the static ZeroBlockPayload
 * instance means zero. WriteToSecondary and the ReadFromSecondary overloads share a compact record
 * format in which a blank block is flagged by storing its offset bit-complemented.
 */
namespace Lannoto.Providers.Deduplication.Contracts {
    using System;
    using System.IO;
    using System.Text;

    using Lannoto.Base.Utilities;
    using Lannoto.Base.Utilities.String;

    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
    using Lannoto.Contracts.Interfaces.Logging;

    using Lannoto.Providers.Deduplication.Stores.RecordBased;

    public class BlockSource : IComparable<BlockSource>, ILoggable {
        /// <summary>
        /// Stored in OffsetInSource itself, so marking a block corrupt overwrites its real offset;
        /// IsCorrupt tests for this value.
        /// </summary>
        private const long CorruptOffsetInSourceValue = -1;
        /// <summary>
        /// Equals long.MinValue, the value with only the sign bit set. Besides marking
        /// FoundInLifetimeDb as never looked up, BlankOffsetInsource uses it as the mask that
        /// detects complemented blank offsets.
        /// </summary>
        public const long NotLookedUpInLifetime = -0x7FFFFFFFFFFFFFFF - 1;
        /// <summary>
        /// One above long.MinValue; it marks a lookup that found nothing, which LogTo prints by
        /// name rather than as a number.
        /// </summary>
        public const long NotFoundInLifetime = -0x7FFFFFFFFFFFFFFF;
        /// <summary>
        /// Every new block gets this one shared array as its default IV, so writing into it would
        /// change the IV of every block still holding the default.
        /// </summary>
        public static readonly byte[] EmptyIV = new byte[4];
        /// <summary>
        /// A sentinel compared by reference in IsZero: only this instance marks a zero block, and
        /// any other empty array does not.
        /// </summary>
        public static readonly byte[] ZeroBlockPayload = new byte[0];

        public delegate void Operation(BlockSource block);

        public int SourceFileId;
        public long OffsetInSource;
        public BlockShared SharedBlock;
        public bool NeedsTreatment;
        public long FirstUsedLifetime;//forsecondaryonly
        public bool AlreadyEncountered;
        public byte[] Payload;
        public Deadline ProcessingDeadline;
        public byte[] EncryptionIV;    //isnotpartofblockshared,onlyfullpathstores
        public bool SameAsPreviousVersion; //isnotpartofblockshared,onlyuploadprovider;

        public bool IsCorrupt => this.OffsetInSource == CorruptOffsetInSourceValue;

        /// <summary>
        /// The offset just past this block; for example, offset 4096 with a plaintext length of
        /// 1024 gives 5120.
        /// </summary>
        public long NextOffsetInSource => this.OffsetInSource + this.PlaintextLength;

        /// <summary>
        /// Starts at the "not looked up" marker, so a new block is never mistaken for a lookup
        /// result.
        /// </summary>
        public long FoundInLifetimeDb = NotLookedUpInLifetime;

        public bool IsBlankFragment;

        /// <summary>
        /// Each block gets its own new BlockShared, an infinite deadline and the shared default IV.
        /// </summary>
        public BlockSource() {
            this.SharedBlock = new BlockShared();
            this.ProcessingDeadline = Deadline.Infinite;
            this.EncryptionIV = EmptyIV;
        }

        public void MarkCorrupted() {
            this.OffsetInSource = CorruptOffsetInSourceValue;
        }

        public byte[] PlaintextChecksum {
            get {
                return SharedBlock.PlaintextChecksum;
            }
            set {
                SharedBlock.PlaintextChecksum = value;
            }
        }

        public int PlaintextLength {
            get {
                return SharedBlock.PlaintextLength;
            }
            set {
                SharedBlock.PlaintextLength = value;
            }
        }

        public byte[] TreatedChecksum {
            get {
                return SharedBlock.TreatedChecksum; 
            }
            set {
                SharedBlock.TreatedChecksum = value;
            }
        }

        public int TreatedLength {
            get {
                return SharedBlock.TreatedLength;
            }
            set {
                SharedBlock.TreatedLength = value;
            }
        }

        /// <summary>
        /// Kept on this object, unlike the checksums and lengths above, which forward to
        /// SharedBlock.
        /// </summary>
        public byte[] CompressedChecksum {
            get; set;
        }

        public bool IsBlank {
            get {
                return SharedBlock.IsBlank;
            }
        }

        /// <summary>
        /// A blank block with no payload; CreateBlankBlock with inactive set to true, and
        /// ReadFromSecondary with a non-zero type byte, both leave Payload null.
        /// </summary>
        public bool IsInactive {
            get {
                return SharedBlock.IsBlank && this.Payload == null;
            }
        }

        /// <summary>
        /// Be careful: Even if this returns true, doesn't mean we have an offset for it.
        /// It may be blank because it is not used: In that case, we take the default lifetime offset ZeroBlockOffset.
        /// </summary>
        public bool IsZero {
            get {
                return SharedBlock.IsBlank && this.Payload == ZeroBlockPayload;
            }
        }

        #region ILoggable Members

        public void LogTo(StringBuilder builder) {
            builder.AppendLine("\tSourceFileId:            {0}", SourceFileId);
            builder.AppendLine("\tOffsetInSource:          {0}", OffsetInSource);
            builder.AppendLine("\tPayload:                 {0}", Payload == null ? "null" : Payload.Length.ToString() + " B");
            builder.AppendLine("\tNeedsTreatment:          {0}", NeedsTreatment);
            // Prints the two sentinel values by name and any other value as a number.
            builder.AppendLine("\tFoundInLifetimeDb:       {0}", this.FoundInLifetimeDb == BlockSource.NotLookedUpInLifetime ? "NotLookedUpInLifetime" : this.FoundInLifetimeDb == BlockSource.NotFoundInLifetime ? "NotFoundInLifetime" : (object)this.FoundInLifetimeDb);
            builder.AppendLine("\tAlreadyEncountered:      {0}", AlreadyEncountered);
            builder.AppendLine("\tProcessingDeadline:      {0}", ProcessingDeadline);
            builder.AppendLine("\tEncryptionIV:            {0}", EncryptionIV == null ? "null" : BitConverter.ToString(EncryptionIV));
            builder.AppendLine("\tSameAsPreviousVersion:   {0}", SameAsPreviousVersion);
            builder.AppendLine("\tIsInactive:              {0}", IsInactive);
            builder.AppendLine("\tIsZero:                  {0}", IsZero);
            builder.AppendLine("\tCompressed Checksum:     {0}", CompressedChecksum == null ? "null" : BitConverter.ToString(CompressedChecksum));
            // Appends the shared block's own fields after this object's fields.
            SharedBlock.LogTo(builder);
        }


        #endregion ILoggable Members

        /// <summary>
        /// Sets how the shared block will be tracked. Untracked blocks always need treatment. Other
        /// blocks whose sanity check is not Completed get a check when paranoid is true, or when
        /// the check is NotStarted even without paranoid. For example, a check in any other
        /// unfinished state with paranoid false falls through to Tracked. NeedsTreatment is only
        /// ever set to true here and is never cleared.
        /// </summary>
        public void BookTreatment(bool paranoid) {
            if (SharedBlock.State == BlockDedup.Status.Untracked) {
                NeedsTreatment = true;
                SharedBlock.DedupTrackingState = BlockShared.DedupTrackingStatus.AwaitingTreatment;
            }
            else if (SharedBlock.SanityCheckCount != BlockDedup.SanityCheckStatus.Completed
                && (paranoid || SharedBlock.SanityCheckCount == BlockDedup.SanityCheckStatus.NotStarted)) {
                NeedsTreatment = true;
                SharedBlock.DedupTrackingState = BlockShared.DedupTrackingStatus.AwaitingSanityCheck;
            }
            else {
                SharedBlock.DedupTrackingState = BlockShared.DedupTrackingStatus.Tracked;
            }
        }

        /// <summary>
        /// Orders blocks by OffsetInSource, ascending; a null other sorts after this block.
        /// </summary>
        public int CompareTo(BlockSource other) {
            if (other == null || this.OffsetInSource < other.OffsetInSource) {
                return -1;
            }
            else if (this.OffsetInSource > other.OffsetInSource) {
                return 1;
            }
            return 0;
        }

        public override string ToString()
        {
            return string.Format(
                "OffsetInSource: {0:N0}, PlaintextLength: {1:N0}, TreatedLength: {2:N0}",
                this.OffsetInSource,
                this.PlaintextLength,
                this.TreatedLength);
        }

        /// <summary>
        /// Builds a blank block at the given offset and length, with RawDataFileId set to 0. With
        /// inactive false, Payload becomes ZeroBlockPayload, the zero form. With inactive true,
        /// Payload stays null, the inactive form.
        /// </summary>
        public static BlockSource CreateBlankBlock(long offsetInSource, int length, bool inactive) {
            var result = new BlockSource() {
                OffsetInSource = offsetInSource,
                PlaintextLength = length
            };
            //we set no rawdatafileid, but rather an id which doesn't need retrieval,
            //because we store offsets with special functions
            result.SharedBlock.RawDataFileId = 0;

            if (!inactive) {
                result.Payload = ZeroBlockPayload;
            }

            return result;
        }



        /// <summary>
        /// Record layout. A non-blank block writes its offset as a long, followed by the raw
        /// checksum bytes. A blank block writes the complemented offset, then a type byte: 0 for a
        /// zero block, followed by the Int32 plaintext length, or 0xFF for an inactive block, which
        /// carries no length. For example, a zero block at offset 4096 with length 65536 writes
        /// -4097, 0, 65536.
        /// </summary>
        public void WriteToSecondary(BinaryWriter writer) {
            if (this.IsBlank) {
                // Complementing a non-negative offset sets its sign bit, which BlankOffsetInsource
                // reads back as the blank flag.
                writer.Write(~this.OffsetInSource);//bitonlyidentifyblanks
                if (IsZero) {
                    writer.Write((byte)0);
                    writer.Write(this.PlaintextLength);
                }
                else {
                    //inactive
                    writer.Write((byte)0xFF);
                }
            }
            else {
                writer.Write(this.OffsetInSource);
                writer.Write(this.PlaintextChecksum);
            }
        }
        /// <summary>
        /// Takes the long the caller has already read from the record, splits it into the blank
        /// flag and the real offset, then reads the rest of the record.
        /// </summary>
        public void ReadFromSecondary(BinaryReader reader, long sourceOffset) {
            bool isBlank;
            long phOffset = BlankOffsetInsource(sourceOffset, out isBlank);
            this.ReadFromSecondary(reader, phOffset, isBlank);
        }
        /// <summary>
        /// Reads only what follows the offset, so the reader must be positioned just after it. An
        /// inactive record leaves PlaintextLength unchanged, since no length was written for it.
        /// </summary>
        public void ReadFromSecondary(BinaryReader reader, long sourceOffset, bool isBlockBlank) {
            this.OffsetInSource = sourceOffset;
            if (isBlockBlank) {
                byte type = reader.ReadByte();
                this.Payload = type == 0 ? BlockSource.ZeroBlockPayload : null;
                this.PlaintextChecksum = null;
                // Matches CreateBlankBlock, which also gives blank blocks a RawDataFileId of 0.
                this.SharedBlock.RawDataFileId = 0;
                if (type == 0) {
                    this.PlaintextLength = reader.ReadInt32();
                }
            }
            else {
                // Reads exactly MD5ChecksumSize bytes, so records line up only when the checksum
                // written was that long.
                this.PlaintextChecksum = new byte[Hashing.MD5ChecksumSize];
                reader.Read(this.PlaintextChecksum, 0, Hashing.MD5ChecksumSize);
            }
        }

        /// <summary>
        /// Splits a stored offset into the blank flag and the real offset. For example, -4097 has
        /// the sign bit set, so isBlank is true and ~(-4097) returns 4096; 4096 has the bit clear
        /// and comes back unchanged. This depends on real offsets being non-negative.
        /// </summary>
        public static long BlankOffsetInsource(long sourceOffset, out bool isBlank) {
            //blank offsets are written complemented, so their highest bit is set
            const long blankOffsetMask = NotLookedUpInLifetime;
            isBlank = ((sourceOffset & blankOffsetMask) != 0);
            return isBlank ? ~sourceOffset : sourceOffset;
        }
    }
}
