/*
 * Adds the file id and byte offset of the restore target to a block that carries a payload.
 */
namespace Lannoto.Contracts.OffsiteServer.Data
{
    public class BlockTransferRestore : BlockWithPayload
    {
        public int FileId;
        public long FileOffset;
    }
}
