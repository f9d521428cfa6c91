/*
 * Contract for asking for a file's blocks by file id, and for sending termination.
 */
#region


#endregion

namespace Lannoto.Store.Operation.Contracts.Restore
{
    public interface IBlockRequester
    {
        long RequestBlocks(long fileId);
        void SendTermination();
    }
}
