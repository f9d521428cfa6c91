#pragma warning disable 618

using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class BlockInfoEx : BlockInfo
    {
        public bool LastBlock;
        public long SequenceId;

        public long RequestedOffset;

        /// <summary>
        /// Copies the base fields one by one into a new instance. LastBlock, SequenceId and
        /// RequestedOffset keep their defaults, and any BlockInfo field not assigned here is not
        /// carried over.
        /// </summary>
        public BlockInfoEx(BlockInfo blockInfo)
        {
            AlreadyEncountered = blockInfo.AlreadyEncountered;
            CompressedChecksum = blockInfo.CompressedChecksum;
            ProcessingDeadline = blockInfo.ProcessingDeadline;
            NeedsTreatment = blockInfo.NeedsTreatment;
            LastUsed = blockInfo.LastUsed;
            SameAsPreviousVersion = blockInfo.SameAsPreviousVersion;
            IsBlankFragment = blockInfo.IsBlankFragment;
            AlreadyEncountered = blockInfo.AlreadyEncountered;
            EncryptionIV = blockInfo.EncryptionIV;
            Payload = blockInfo.Payload;
            CompressedChecksum = blockInfo.CompressedChecksum;
            OffsetInSource = blockInfo.OffsetInSource;
            SharedBlock = blockInfo.SharedBlock;
        }

        public BlockInfoEx()
        {
        }
    }
}
