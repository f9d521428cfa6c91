/*
 * Contracts for checking whether an operation may start against the operations already registered
 * by Guid. A factory picks the checker for each operation type's traits.
 */
using System.Collections.Generic;
using Lannoto.Store.Contracts.TraitDefinitions;

namespace Lannoto.Store.Services.Server.Operations
{
    public interface IOperationSupport
    {
        void CheckOperationCanStart(
            OperationData operationData,
            IDictionary<System.Guid, OperationData> operations);
    }

    public interface IOperationSupportFactory
    {
        IOperationSupport GetOperationSupport(OperationTypeTraits operationType);
    }
}
