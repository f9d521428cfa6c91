/*
 * Builds the V6 backup-server proxies and offsite provider lazily and caches them: each property
 * creates its object on first read and returns that same instance afterwards. The constructor
 * creates one SessionPollManager, which the backup, restore and rollback proxies share. The
 * handshake and retention proxies are built without it. The offsite provider is built from the
 * handshake, rollback and retention properties, so reading it first also creates those three.
 */
using System;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Interfaces.Helpers;
using Lannoto.Contracts.BackupServer.Interfaces.Proxies;
using Lannoto.Providers.BackupServer.Proxy;
using Lannoto.Providers.Controllers.V6Helpers;

namespace Lannoto.Factories.V6Factories
{
    [Obsolete("It is part of old V6 which is still supported. Should not be used in future code")]
    public class BackupServerProviderFactory : IBackupServerProviderFactory
    {
        private IWanHandshakeProxy wanHandshakeProxy;
        private IWanBackupOperationsProxy wanBackupOperationsProxy;
        private IWanRestoreOperationsProxy wanRestoreOperationsProxy;
        private IWanRollbackProxy wanRollbackProxy;
        private IWanRetentionProxy wanRetentionProxy;
        private IOffsiteProvider offsiteProvider;
        /// <summary>
        /// Created once for each factory and passed to every proxy that takes one, so all of them
        /// use the same poll manager instance.
        /// </summary>
        private readonly SessionPollManager pollManager;

        public BackupServerProviderFactory()
        {
            pollManager = new SessionPollManager();
        }

        public IWanHandshakeProxy WanHandshakeProxy => wanHandshakeProxy ?? (wanHandshakeProxy = new WanHandshakeProxy());

        public IWanBackupOperationsProxy WanBackupOperationsProxy => wanBackupOperationsProxy ??
                                                                     (wanBackupOperationsProxy =
                                                                         new WanBackupOperationsProxy(pollManager));

        public IWanRestoreOperationsProxy WanRestoreOperationsProxy => wanRestoreOperationsProxy ??
                                                                       (wanRestoreOperationsProxy =
                                                                           new WanRestoreOperationsProxy(pollManager));

        public IWanRollbackProxy WanRollbackProxy => wanRollbackProxy ??
                                                     (wanRollbackProxy = new WanRollbackProxy(pollManager));

        public IWanRetentionProxy WanRetentionProxy =>
            wanRetentionProxy ?? (wanRetentionProxy = new WanRetentionProxy());

        /// <summary>
        /// Reads the properties rather than the fields, so any missing dependency is created first
        /// and the provider gets the same cached instances the factory exposes.
        /// </summary>
        public IOffsiteProvider OffsiteProvider => offsiteProvider ??
                                                   (offsiteProvider = new OffsiteProviderV6(WanHandshakeProxy,
                                                       WanRollbackProxy, WanRetentionProxy));
    }
}
