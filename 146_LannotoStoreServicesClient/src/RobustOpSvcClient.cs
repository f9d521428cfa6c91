/*
 * Implements IOperationService on top of the IOperationServiceWcf channel, sending each call
 * through the base class's StartTerm, StopTerm or RobustExecute. The session starters pack their
 * arguments into term parameter objects tagged with an operation type, and StopSession reports the
 * caller's final status. Each RobustExecute call passes its own member name, and PollyRegistry
 * registers a fallback-to-false policy under IOperationServiceWcf and TryToRestrictPPF.
 */
namespace Lannoto.Store.Services.Client
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    using Lannoto.Common.Core;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.Contracts.OptionSupport;
    using Lannoto.Store.Contracts.TraitDefinitions;
    using Lannoto.Store.Kernel;
    using Lannoto.Store.Services.Client;
    using Lannoto.Store.Services.Contracts;
    using Lannoto.Store.Services.Contracts.OptionSupport;


    using static Lannoto.Common.Tracing.Tracer;

    /// <inheritdoc cref="IOperationService"/>
    /// <summary>
    /// Robust SBL service client - IOperationService implementation.
    /// Implements exception handling for super class Olympian operation WCF client.
    /// </summary>
    internal class RobustOpSvcClient : RobustSvcClient<IOperationServiceWcf>, IOperationService, IHeartBeat
    {
        public RobustOpSvcClient(
            WcfRobustClientCache<IOperationServiceWcf> wcfClientCache,
            PollyRegistry pollyRegistry,
            IOperationClientOptions operationClientOptions) : base(
            wcfClientCache, pollyRegistry, operationClientOptions)
        {
        }

        /// <summary>
        /// StopSession passes on the caller's state, but this override always reports Abort.
        /// </summary>
        protected override TermParams? GetReleaseStopTermParams()
        {
            return new TermOperationStatusParams
            {
                OperationStatus = OperationStatusTraits.Abort
            };
        }

        public void StartTargetBackupSession(ServiceAuthDetails authDetails, EntityIdentifier entityIdentifier, System.Guid realmId)
        {
            // Target backup and entity retention build the same parameter type and differ only in
            // OpType.
            this.StartTerm(authDetails, new TermEntityOperationParams
            {
                OpType = OperationTypeTraits.TargetBackup, Entity = entityIdentifier, RealmId = realmId
            });
        }

        public void StartEntityRetentionSession(ServiceAuthDetails authDetails, EntityIdentifier entityIdentifier, System.Guid realmId)
        {
            this.StartTerm(authDetails, new TermEntityOperationParams
            {
                OpType = OperationTypeTraits.EntityRetention, Entity = entityIdentifier, RealmId = realmId
            });
        }

        public void StartMaintenanceSession(ServiceAuthDetails authDetails, System.Guid operationId, System.Guid realmId)
        {
            // Maintenance identifies its session by an operation id rather than by an entity.
            this.StartTerm(authDetails, new TermMaintenanceOperationParams
            {
                OpType = OperationTypeTraits.Maintenance, OperationId = operationId, RealmId = realmId
            });
        }

        public void StopSession(OperationStatusTraits finalState)
        {
            this.StopTerm(new TermOperationStatusParams { OperationStatus = finalState });
        }

        public int GetRestrictedPPFId()
        {
            // The channel call runs inside the lambda so that RobustExecute controls every
            // attempt; the context and cancellation arguments are not used here.
            return this.RobustExecute(
                (context, cancellation) => { return this.Channel.GetRestrictedPPFId(); }, default,
                nameof(GetRestrictedPPFId));
        }

        public bool TryToRestrictPPF(int ppfId)
        {
            // This nameof string matches the member key PollyRegistry uses when it registers
            // fallbackToFalse for IOperationServiceWcf.
            return this.RobustExecute(
                (context, cancellation) => { return this.Channel.TryToRestrictPPF(ppfId); }, default,
                nameof(TryToRestrictPPF));
        }

        public void UnrestrictPPF()
        {
            // Uses the void-action form of RobustExecute because UnrestrictPPF returns nothing.
            this.RobustExecute((context, cancellation) => { this.Channel.UnrestrictPPF(); }, default,
                nameof(UnrestrictPPF));
        }
    }
}
