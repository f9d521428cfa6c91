/*
 * Decides whether a new realm operation may start, given the running operations keyed by ID. A
 * duplicate ID is rejected first, then any running maintenance operation on the same realm.
 * Clashing entries are traced before ConflictingOperationException is thrown, and a normal return
 * means the operation may start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Contracts.TraitDefinitions;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Services.Server.Operations
{
    public class MaintenanceOperationSupport : IOperationSupport
    {
        public MaintenanceOperationSupport() { }

        public void CheckOperationCanStart(OperationData operationData, IDictionary<Guid, OperationData> operations)
        {
            // The new operation's parameters must be RealmOperationParameters, or this cast throws
            // InvalidCastException.
            var operationParameters = (RealmOperationParameters)operationData.Parameters;

            if (operations.TryGetValue(operationData.OperationId, out OperationData existingOperation))
            {
                Tracer.Error($"Conflicting operation: ID {operationData.OperationId:N}", existingOperation.Parameters);
                throw new ConflictingOperationException("An operation with the same ID is running");
            }

            // Only running Maintenance entries are kept, and their parameters must also be
            // RealmOperationParameters. The new operation's own type is not checked, so any new
            // realm operation conflicts with a maintenance run on its realm.
            var realmOperationsOfOtherType = operations
                .Where(kvp => kvp.Value.OperationType == OperationTypeTraits.Maintenance)
                .Select(kvp => new { Id = kvp.Key, Parameters = (RealmOperationParameters)kvp.Value.Parameters });

            var conflictingRealmMaintenanceOperations = realmOperationsOfOtherType.Where(kvp => operationParameters.RealmId == kvp.Parameters.RealmId);

            // The query is lazy, so Any and the foreach below each re-filter the dictionary.
            if (conflictingRealmMaintenanceOperations.Any())
            {
                foreach (var maintOp in conflictingRealmMaintenanceOperations)
                {
                    Tracer.Warn($"Conflicting operation: ID {maintOp.Id:N}", maintOp.Parameters);
                }
                throw new ConflictingOperationException("The operation cannot run at this time as a conflicting operation is running");
            }
        }
    }
}
