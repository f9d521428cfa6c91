/*
 * Contract for building a secondary backup operation from its descriptor and an IAosConnection.
 */
using Lannoto.Common.Castle;
using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.Operation.Contracts.Backup;

namespace Lannoto.Store.Operation.Contracts.Factories
{
    /// <summary>
    /// Release of operations comes from IReleaseComponent, not from a member declared here.
    /// </summary>
    public interface ISecondaryBackupOperationFactory : IReleaseComponent<ISecondaryBackupOperation>
    {
        ISecondaryBackupOperation GetSecondaryBackupOperation(SecondaryBackupOpDescriptor secondaryBackupOpDescriptor,
            IAosConnection aosConnection);
    }
}
