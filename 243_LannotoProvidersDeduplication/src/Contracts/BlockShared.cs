/*
 * Extends BlockDedup with the treated-data checksum and length, a dedup tracking state packed into
 * three bits of the inherited BitField, and a list of piggybacked source blocks. It also maps a
 * "secondary must request the payload from the source" flag onto the inherited State and IsBlank.
 * BlockSourceComparer orders BlockSource values through their own CompareTo and also accepts
 * nulls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Contracts.Data;
using Lannoto.Base.Collections;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Base.Errors;

namespace Lannoto.Providers.Deduplication.Contracts
{
    public class BlockShared : BlockDedup
    {
        /// <summary>
        /// The numeric values 0 to 4 are what gets stored in the three BitField bits, so reordering
        /// or inserting members changes how stored BitField values read back.
        /// </summary>
        public enum DedupTrackingStatus
        {
            Initial,
            AwaitingTreatment,
            AwaitingSanityCheck,
            AwaitingTracking,
            Tracked
        }

        // Checksum is calculated only for the TreatedData - should result in less heavy checksum calculation
        public Byte[] TreatedChecksum;

        public Int32 TreatedLength;

        /// <summary>
        /// Bits 4 to 6 of BitField hold the tracking state, which leaves room for values 0 to 7.
        /// The other bits stay with whatever else uses BitField.
        /// </summary>
        private const Byte DedupTrackingStateBitMask = 0b01110000;
        private const Int32 DedupTrackingStateBitShift = 4;

        public DedupTrackingStatus DedupTrackingState
        {
            get
            {
                // Example: BitField 0b00100101 masked gives 0b00100000, and shifting right by 4
                // gives 2, which is AwaitingSanityCheck.
                return (DedupTrackingStatus)((BitField & DedupTrackingStateBitMask) >> DedupTrackingStateBitShift);
            }
            set
            {
                // Clears the three state bits and then ORs in the shifted value, so the other bits
                // of BitField are kept. Example: Tracked (4) sets 0b01000000.
                this.BitField = (Byte)((this.BitField & ~DedupTrackingStateBitMask) | ((Int32)value) << DedupTrackingStateBitShift);
            }
        }

        /// <summary>
        /// Blocks stored with the family identifier
        /// </summary>
        public IList<BlockSource> PiggyBackedBlocks;

        /// <summary>
        /// If the block is not blank (ie/ need not to ask from source) and is not yet in Secondary state, should ask from the source
        /// </summary>
        public Boolean SecondaryNeedsToRequestPayloadFromSource
        {
            get
            {
                // It is in secondary state removed state, no need for back end client to ask the source
                if (this.State == Status.Completed ||
                // also, ignore the blank block
                    this.IsBlank)
                {
                    return false;
                }

                return true;
            }

            // On a blank block, only false is accepted and State stays as it is. On any other
            // block, true maps to Pending and false to Completed, which the getter then reads
            // back.
            set
            {
                if (this.IsBlank)
                {
                    if (value)
                    {
                        throw new InvalidOperationException("Blank block cannot be requested from source");
                    }
                }
                else
                {
                    this.State = value ? Status.Pending : Status.Completed;
                }
            }
        }

        /// <summary>
        /// Declared with new, so it hides the base method: a call made through a BlockDedup
        /// reference runs the base version instead. It only moves on to AwaitingTracking when the
        /// block is awaiting a sanity check and has not been checked yet; in any other case it does
        /// nothing.
        /// </summary>
        public new void SetSanityCheckPerformed()
        {
            if (this.DedupTrackingState == DedupTrackingStatus.AwaitingSanityCheck &&
                this.SanityCheckCount == SanityCheckStatus.NotChecked)
            {
                this.SanityCheckCount = SanityCheckStatus.Ok;
                this.DedupTrackingState = DedupTrackingStatus.AwaitingTracking;
            }
        }

        /// <summary>
        /// Writes this class's fields first, then the base class appends its own lines.
        /// </summary>
        public override void LogTo(StringBuilder builder)
        {
            builder.AppendLine("\tTreated Checksum:        {0}", this.TreatedChecksum == null ? "null" : BitConverter.ToString(this.TreatedChecksum));
            builder.AppendLine("\tTreated Length:          {0}", this.TreatedLength);
            builder.AppendLine("\tDedupTrackingState:      {0}", this.DedupTrackingState);

            base.LogTo(builder);
        }
    }

    class BlockSourceComparer : IComparer<BlockSource>
    {
        /// <summary>
        /// A single shared instance; the private constructor keeps it the only one.
        /// </summary>
        public static readonly BlockSourceComparer Instance = new BlockSourceComparer();

        private BlockSourceComparer()
        { }

        /// <summary>
        /// When x is null but y is not, the result is y compared against null with its sign
        /// flipped, so Compare(null, y) is the opposite of Compare(y, null). Two nulls compare
        /// equal.
        /// </summary>
        public int Compare(BlockSource x, BlockSource y)
        {
            if (x != null)
            {
                return x.CompareTo(y);
            }
            else if (y != null)
            {
                return 0 - y.CompareTo(null);
            }
            else
            {
                return 0;
            }
        }
    }
}
