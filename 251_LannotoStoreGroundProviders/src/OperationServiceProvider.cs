/*
 * A store operation session is started for the current session context: a backup, an entity
 * retention or a maintenance session. The returned handle's Dispose calls StopSession. The status
 * is read when the handle is disposed, not when the session starts, so the operation status set
 * during the work is what gets reported.
 */
using System;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Providers.Common.Extensions;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Ground.Providers
{
    /// <summary>
    /// Opens the store service's operation session for the current ground session; disposing the
    /// returned session stops it with the ground session's final status.
    /// </summary>
    public class OperationServiceProvider
    {
        private readonly IOperationService _operationService;
        private readonly OperationSessionContext _sessionContext;

        public OperationServiceProvider(IOperationService operationService, OperationSessionContext sessionContext)
        {
            _operationService = operationService ?? throw new ArgumentNullException(nameof(operationService));
            _sessionContext = sessionContext ?? throw new ArgumentNullException(nameof(sessionContext));
        }

        public IDisposable StartBackupSession()
        {
            // The cast throws InvalidCastException, before any service call, unless the context
            // holds an EntitySessionOperationDescriptor. The retention start below needs the same
            // type, and maintenance needs a RealmSessionOperationDescriptor.
            var descriptor = (EntitySessionOperationDescriptor)_sessionContext.SessionDescriptor;
            _operationService.StartTargetBackupSession(descriptor.GetServiceAuthDetails(), descriptor.Entity, descriptor.RealmId);
            return new OperationSession(this);
        }

        public IDisposable StartEntityRetentionSession()
        {
            var descriptor = (EntitySessionOperationDescriptor)_sessionContext.SessionDescriptor;
            _operationService.StartEntityRetentionSession(descriptor.GetServiceAuthDetails(), descriptor.Entity, descriptor.RealmId);
            return new OperationSession(this);
        }

        public IDisposable StartMaintenanceSession()
        {
            var descriptor = (RealmSessionOperationDescriptor)_sessionContext.SessionDescriptor;
            _operationService.StartMaintenanceSession(descriptor.GetServiceAuthDetails(), descriptor.OperationId, descriptor.RealmId);
            return new OperationSession(this);
        }

        private sealed class OperationSession : IDisposable
        {
            private OperationServiceProvider _provider;

            public OperationSession(OperationServiceProvider provider) => _provider = provider;

            public void Dispose()
            {
                // The provider reference is cleared before StopSession is called. A second Dispose
                // then finds null and stops nothing.
                var provider = _provider;
                _provider = null;
                provider?._operationService.StopSession(
                    MapOperationStatusToGround.GetOperationStatus(provider._sessionContext.OperationStatus));
            }
        }
    }
}
