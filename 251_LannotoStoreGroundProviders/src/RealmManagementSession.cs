/*
 * Session that exposes its session context and, when disposed, purges the local temp folder.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;

namespace Lannoto.Store.Ground.Providers
{
    internal class RealmManagementSession : ISession
    {
        private readonly ILocalFolderProvider _localFolderProvider;
        private readonly RealmSessionOperationDescriptor _sessionDescriptor;

        public RealmManagementSession(SessionContext sessionContext,
            RealmSessionOperationDescriptor sessionDescriptor, ILocalFolderProvider localFolderProvider)
        {
            _sessionDescriptor = sessionDescriptor;
            _localFolderProvider = localFolderProvider;
            Tracer.Trace("Creating session", this, ".ctor");
            SessionContext = sessionContext;
        }

        public SessionContext SessionContext { get; }

        /// <summary>
        /// All exceptions from tracing and purging are swallowed, so disposing a session never
        /// throws and a failed purge goes unreported.
        /// </summary>
        public virtual void Dispose()
        {
            try
            {
                Tracer.Trace("Disposing session", this, "Dispose");

                _localFolderProvider.PurgeTempFolder();
            }
            catch
            {
            }
        }
    }
}
