/*
 * Applies retention to a stale entity's backup versions within one operation session. Setup
 * initialises the link solo manager for the session's entity, starting from the minimum UTC time
 * and wired to the operation service heartbeat and the user-abort token. Perform hands version
 * removal to inline retention, and stop records the final status on the shared session context.
 * The session descriptor is read from the context on every access and cast to an entity
 * descriptor.
 */
namespace Lannoto.Store.Ground.Providers
{
    using System;
    using System.Collections.Generic;

    using Lannoto.Common.Tracing;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.Foundation.Contracts;
    using Lannoto.Store.Services.Contracts;
    using Lannoto.Store.Utils;

    internal class StoreStaleEntityInlineRetention : IStoreStaleEntityInlineRetention
    {
        private readonly IStore store;
        private readonly ILinkSoloManager linkSoloManager;

        private readonly IOperationService operationService;
        private readonly IInlineRetention inlineRetention;

        private readonly Guid realmId;

        private readonly OperationSessionContext sessionContext;

        /// <summary>
        /// A descriptor of another type makes this cast throw InvalidCastException, including
        /// during construction.
        /// </summary>
        private EntitySessionOperationDescriptor SessionDescriptor => (EntitySessionOperationDescriptor)this.sessionContext.SessionDescriptor;

        public StoreStaleEntityInlineRetention(
            IOperationService operationService,
            IStore store,
            ILinkSoloManager linkSoloManager,
            IInlineRetention inlineRetention,
            OperationSessionContext sessionContext)
        {
            this.sessionContext = sessionContext ?? throw new ArgumentNullException(nameof(sessionContext));

            if (this.SessionDescriptor == null)
            {
                throw new ArgumentNullException(nameof(sessionContext), $"{nameof(SessionDescriptor)} is null");
            }

            this.store = store;
            this.linkSoloManager = linkSoloManager;

            this.operationService = operationService;
            this.inlineRetention = inlineRetention;

            // Captured once at construction and used here only for tracing.
            this.realmId = this.store.RealmId;

            Tracer.Info("Session descriptor", this.SessionDescriptor, this, ".ctor");
            Tracer.Info($"Realm id: {this.realmId}", this, ".ctor");
        }

        public void SetupStaleEntityInlineRetentionSession()
        {
            // The heartbeat lambda calls the operation service anew on every invocation, rather
            // than capturing a single result.
            this.linkSoloManager.Initialize(
                TimeUtils.MinValueUtc,
                this.SessionDescriptor.Entity,
                () => this.operationService.HeartBeat(),
                this.sessionContext.UserAbortCancellation);

            Tracer.Info("Initialised Link Solo Manager for entity", this, nameof(SetupStaleEntityInlineRetentionSession));
        }

        public void PerformInlineRetentionOnEntity(IList<DateTime> keepVersionList, DateTime lastSuccessfulBackupVersion)
        {
            if (keepVersionList == null)
            {
                throw new ArgumentNullException("versions to keep must be supplied", nameof(keepVersionList));
            }

            // A Local or Unspecified kind throws here before any version is removed.
            if (lastSuccessfulBackupVersion.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Expected UTC", nameof(lastSuccessfulBackupVersion));
            }

            // The last successful version fills both date arguments, and the same user-abort token
            // as setup is passed.
            this.inlineRetention.RemoveBackupVersionsForEntity(
                keepVersionList,
                this.SessionDescriptor.Entity,
                true,
                lastSuccessfulBackupVersion, 
                lastSuccessfulBackupVersion, 
                this.sessionContext.UserAbortCancellation);

            Tracer.Info("Removed backup versions for entity", this, nameof(PerformInlineRetentionOnEntity));
        }

        public void StopStaleEntityInlineRetentionSession(GroundLayerOperationStatus groundOperationStatus)
        {
            Tracer.Info($"Received operation status: {groundOperationStatus}", this, nameof(StopStaleEntityInlineRetentionSession));

            // Only records the status; nothing here releases the link solo manager or ends the
            // session.
            this.sessionContext.OperationStatus = groundOperationStatus;
        }
    }
}
