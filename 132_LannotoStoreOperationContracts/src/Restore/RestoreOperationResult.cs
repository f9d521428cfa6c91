/*
 * Sizes reported by a restore run: bytes restored and bytes transmitted.
 */
#region


#endregion

namespace Lannoto.Store.Operation.Contracts.Restore
{
    public class RestoreOperationResult
    {
        public long RestoredSize { get; set; }
        public long TransmittedSize { get; set; }
    }
}
