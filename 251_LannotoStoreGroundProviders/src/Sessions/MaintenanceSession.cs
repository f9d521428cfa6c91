/*
 * Realm management session that also keeps an operation-service maintenance session open, starting
 * it in the constructor and releasing it on Dispose.
 */
using System;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common;

namespace Lannoto.Store.Ground.Providers.Sessions
{
    internal class MaintenanceSession : RealmManagementSession
    {
        private IDisposable _operationServiceSession;

        public MaintenanceSession(OperationServiceProvider operationServiceProvider, OperationSessionContext sessionContext, ILocalFolderProvider localFolderProvider)
            : base(sessionContext, (RealmSessionOperationDescriptor)sessionContext.SessionDescriptor, localFolderProvider)
        {
            _operationServiceSession = operationServiceProvider.StartMaintenanceSession();
        }

        public override void Dispose()
        {
            try
            {
                // The base session is disposed first. If that throws, the operation-service
                // session is not disposed, the exception is swallowed, and the field is still
                // cleared.
                base.Dispose();
                _operationServiceSession?.Dispose();
            }
            catch
            {
                // Best effort on cleanup
            }
            finally
            {
                // Clearing the field makes a second Dispose skip the operation-service disposal
                // through the null-conditional call.
                _operationServiceSession = null;
            }
        }
    }
}
