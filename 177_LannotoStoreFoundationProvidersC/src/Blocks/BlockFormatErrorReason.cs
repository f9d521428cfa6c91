/*
 * Packs a block format error into a single value. The low two bits hold a category, logic or
 * corruption, and the next four bits hold a reason code. Each Value member joins one reason with
 * its category, so masking recovers either part.
 */
using System;

namespace Lannoto.Store.Foundation.Providers.Common.Blocks
{
    [Flags]
    public enum BlockFormatErrorReason
    {
        CategoryMask = 0x3,

        LogicCategory = 0x1,
        CorruptionCategory = 0x2,

        /// <summary>
        /// 0xf &lt;&lt; 2 = 0x3C, which covers bits two to five. ANDing a value with this mask
        /// keeps only its reason code.
        /// </summary>
        ReasonMask = 0xf << 0x2,

        UnknownReason = 0x1 << 0x2,
        EndOfStreamReason = 0x2 << 0x2,
        BlockHeaderCorruptedReason = 0x3 << 0x2,
        BlockPayloadCorruptedReason = 0x4 << 0x2,
        BlockPlaintextChecksumMismatchReason = 0x5 << 0x2,
        BlockTreatedChecksumMismatchReason = 0x6 << 0x2,
        BlockCompressedChecksumMismatchReason = 0x7 << 0x2,
        TruncatedPayloadReason = 0x8 << 0x2,
        UnsupportedHeaderVersionReason = 0x9 << 0x2,
        BlockPlaintextLengthMismatchReason = 0xa << 0x2,
        BlockTreatedLengthMismatchReason = 0xb << 0x2,

        /// <summary>
        /// Example: BlockHeaderCorruptedValue is (0x3 &lt;&lt; 2) | 0x2 = 0xE. Then 0xE &amp;
        /// ReasonMask = 0xC, and 0xE &amp; CategoryMask = 0x2, the corruption category.
        /// </summary>
        UnknownValue = UnknownReason | LogicCategory,
        EndOfStreamValue = EndOfStreamReason | CorruptionCategory,
        BlockHeaderCorruptedValue = BlockHeaderCorruptedReason | CorruptionCategory,
        BlockPayloadCorruptedValue = BlockPayloadCorruptedReason | CorruptionCategory,
        BlockPlaintextChecksumMismatchValue = BlockPlaintextChecksumMismatchReason | LogicCategory,
        BlockTreatedChecksumMismatchValue = BlockTreatedChecksumMismatchReason | LogicCategory,
        BlockCompressedChecksumMismatchValue = BlockCompressedChecksumMismatchReason | LogicCategory,
        TruncatedPayloadValue = TruncatedPayloadReason | CorruptionCategory,
        UnsupportedHeaderVersionValue = UnsupportedHeaderVersionReason | LogicCategory,
        BlockPlaintextLengthMismatchValue = BlockPlaintextLengthMismatchReason | LogicCategory,
        BlockTreatedLengthMismatchValue = BlockTreatedLengthMismatchReason | LogicCategory,
    }
}
