/*
 * Decides whether a retention cleanup operation may start given the operations already registered:
 * it throws InvalidOperationException when the same ID is present or when any retention cleanup
 * operation runs for the same realm.
 */
using Lannoto.Store.Services.Server.Traces;
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Store.Services.Server.Operations
{
    internal class RetentionCleanupOperationSupport : IOperationSupport
    {
        private readonly ITraceSource Tracer = ServiceTracing.Tracer;

        public void CheckOperationCanStart(OperationData operationData, IDictionary<Guid, OperationData> operations)
        {
            // Requires the new operation to carry RealmOperationParameters; the cast throws
            // InvalidCastException otherwise.
            RealmOperationParameters operationParameters = (RealmOperationParameters)operationData.Parameters;
            
            if (operations.TryGetValue(operationData.OperationId, out var existingOperationData))
            {
                Tracer.Error($"Conflicting operation: ID {operationData.OperationId:N}", existingOperationData.Parameters);
                throw new InvalidOperationException("An operation with the same ID is running");
            }

            // The query is lazy, so it runs once for Any and again while logging; each retention
            // cleanup entry is cast to realm parameters before realms are compared.
            IEnumerable<(Guid Id, RealmOperationParameters Parameters)> overlaps = operations
                .Where(kvp => kvp.Value.OperationType == OperationType.RetentionCleanupApplication)
                .Select(kvp => (Id: kvp.Key, Parameters: (RealmOperationParameters)kvp.Value.Parameters))
                .Where(kvp => operationParameters.RealmId == kvp.Parameters.RealmId);

            if (overlaps.Any())
            {
                foreach (var overlap in overlaps)
                {
                    Tracer.Warn($"Conflicting operation: ID {overlap.Id:N}", overlap.Parameters);
                }
                throw new InvalidOperationException("The operation cannot run at this time as a conflicting operation is running");
            }
        }
    }
}
