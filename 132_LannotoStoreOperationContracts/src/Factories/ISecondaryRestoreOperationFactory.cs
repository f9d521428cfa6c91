/*
 * Contract for building a secondary restore operation from its descriptor and an IAosConnection.
 */
using Lannoto.Common.Castle;
using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.Operation.Contracts.Restore;

namespace Lannoto.Store.Operation.Contracts.Factories
{
    /// <summary>
    /// Release of operations comes from IReleaseComponent, not from a member declared here.
    /// </summary>
    public interface ISecondaryRestoreOperationFactory : IReleaseComponent<ISecondaryRestoreOperation>
    {
        ISecondaryRestoreOperation GetSecondaryRestoreOperation(SecondaryRestoreOpDescriptor secondaryRestoreOpDescriptor,
            IAosConnection aosConnection);
    }
}
