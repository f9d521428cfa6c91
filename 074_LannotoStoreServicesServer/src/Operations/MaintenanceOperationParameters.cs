/*
 * Carries a maintenance operation's parameters: the realm ID held by the base class plus a
 * non-empty operation ID. It can be built from raw IDs or from a TermMaintenanceOperationParams,
 * and it adds the operation ID to trace properties.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Props;
using Lannoto.Store.Contracts.TraitDefinitions;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Services.Server.Operations
{
    public sealed class MaintenanceOperationParameters : RealmOperationParameters
    {
        public readonly Guid OperationId;

        public MaintenanceOperationParameters(Guid operationId, Guid realmId) : base(realmId)
        {
            // Guid.Empty is rejected, so every instance carries a real operation ID.
            if (operationId == Guid.Empty)
            {
                throw new ArgumentNullException("operationId");
            }
            OperationId = operationId;
        }

        public MaintenanceOperationParameters(TermMaintenanceOperationParams termParams) : this(termParams.OperationId, termParams.RealmId)
        {
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // The indexer overwrites any OperationId key already in props instead of throwing.
            props[nameof(OperationId)] = OperationId;
        }
    }
}
