/*
 * Lazily creates and caches one instance of each WAN proxy and an offsite helper, returning the
 * same instance on every later read. The constructor builds a single SessionPollManager with a
 * null log provider. The backup, restore and rollback proxies all share that poll manager, while
 * the handshake and retention proxies take no constructor arguments. OffsiteProvider is built from
 * the handshake, rollback and retention properties, so reading it first also creates and caches
 * those three proxies.
 */
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Interfaces.Helpers;
using Lannoto.Contracts.BackupServer.Interfaces.Proxies;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.BackupServer.Proxy;
using Lannoto.Providers.Controllers.Helpers;

namespace Lannoto.Agent
{
    /// <summary>
    /// Provides instances of offsite classes
    /// </summary>
    public class BackupServerProviderFactory : IBackupServerProviderFactory
    {
        //proxies
        private IWanHandshakeProxy wanHandshakeProxy;
        private IWanBackupOperationsProxy wanBackupOperationsProxy;
        private IWanRestoreOperationsProxy wanRestoreOperationsProxy;
        private IWanRollbackProxy wanRollbackProxy;
        private IWanRetentionProxy wanRetentionProxy;

        //Helper class
        private IOffsiteProvider offsiteProvider;

        /// <summary>
        /// Created once per factory and passed to every proxy that polls a session, so they all
        /// share one polling manager.
        /// </summary>
        private readonly SessionPollManager pollManager;

        public BackupServerProviderFactory()
        {
            // local poll session
            pollManager = new SessionPollManager((ILogProvider)null);
        }
        
        /// <summary>
        /// Gets a cached handshake proxy instance
        /// </summary>
        public IWanHandshakeProxy WanHandshakeProxy
        {
            // The null-coalescing assignment creates the proxy on the first read and stores it in
            // the field, so later reads return that same object.
            get { return wanHandshakeProxy ?? (wanHandshakeProxy = new Lannoto.Providers.BackupServer.Proxy.WanHandshakeProxy()); }
        }

        public IWanBackupOperationsProxy WanBackupOperationsProxy
        {
            // Reuses the factory's shared poll manager rather than creating one per proxy.
            get { return wanBackupOperationsProxy ?? (wanBackupOperationsProxy = new Lannoto.Providers.BackupServer.Proxy.WanBackupOperationsProxy(pollManager)); }
        }

        public IWanRestoreOperationsProxy WanRestoreOperationsProxy
        {
            get { return wanRestoreOperationsProxy ?? (wanRestoreOperationsProxy = new Lannoto.Providers.BackupServer.Proxy.WanRestoreOperationsProxy(pollManager)); }
        }

        public IWanRollbackProxy WanRollbackProxy
        {
            get { return wanRollbackProxy ?? (wanRollbackProxy = new Lannoto.Providers.BackupServer.Proxy.WanRollbackProxy(pollManager)); }
        }

        public IWanRetentionProxy WanRetentionProxy
        {
            get { return wanRetentionProxy ?? (wanRetentionProxy = new Lannoto.Providers.BackupServer.Proxy.WanRetentionProxy()); }
        }

        public IOffsiteProvider OffsiteProvider
        {
            get
            {
                // Goes through the caching properties rather than the fields, so the offsite
                // helper and direct property callers get the same proxy instances.
                return offsiteProvider ?? (offsiteProvider = new Lannoto.Providers.Controllers.Helpers.OffsiteProvider(WanHandshakeProxy, WanRollbackProxy, WanRetentionProxy, (ILogProvider)null));
            }
        }
    }
}
