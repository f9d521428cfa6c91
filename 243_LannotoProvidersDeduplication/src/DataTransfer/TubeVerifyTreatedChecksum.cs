/*
 * Checks each non-blank block during a restore. A block with no payload fails at once. A block
 * whose payload hash, computed with the base Algorithm, differs from its TreatedChecksum is first
 * recorded as bad in the restore session and then fails. Both cases raise the same dedup error
 * code, and null or blank blocks pass untouched.
 */
using Lannoto.Common.Core.Collections;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Deduplication;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Base.Collections;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    class TubeVerifyTreatedChecksum : TubeChecksum
    {
        private readonly IStoreRestoreSession storeRestoreSession;

        public TubeVerifyTreatedChecksum(Tube innerTube, IStoreRestoreSession restoreSession) : base(innerTube)
        {
            storeRestoreSession = restoreSession;
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            if (block != null && !block.IsBlank)
            {
                if (block.Payload == null)
                {
                    Tracer.Error("Unhealed bad block detected in primary backup.", this);
                    throw new DedupException(DedupException.Codes.PayloadMissingOnReceiver);
                }

                byte[] checksum = Algorithm.ComputeHash(block.Payload);

                if (!ByteArrayEqualityComparer.Instance.Equals(block.TreatedChecksum, checksum))
                {
                    Tracer.Error("Treated payload checksum mismatch. Computed checksum: " + ByteArray.ToHexString(checksum), this);
                    // Recorded before the throw so the session keeps the bad block even though
                    // this restore stops here.
                    storeRestoreSession.AddBadBlock(block);
                    throw new DedupException(DedupException.Codes.PayloadMissingOnReceiver);
                }
            }
        }
    }
}
