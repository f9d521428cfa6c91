/*
 * Lazily builds and caches one instance of each backup-server proxy and of the offsite provider,
 * so repeated reads of a property return the same object. The backup, restore and rollback proxies
 * all receive the single SessionPollManager made in the constructor, so they share one poll
 * manager, while the handshake and retention proxies are built without it. Reading OffsiteProvider
 * first also creates and caches the handshake, rollback and retention proxies it is composed from.
 * Caching is a plain null check and assignment with no locking.
 */
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Interfaces.Helpers;
using Lannoto.Contracts.BackupServer.Interfaces.Proxies;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.BackupServer.Proxy;
using Lannoto.Providers.Controllers.Helpers;

namespace Lannoto.SubAgent
{
	public class BackupServerProviderFactory : IBackupServerProviderFactory
	{
		private IWanHandshakeProxy wanHandshakeProxy;
		private IWanBackupOperationsProxy wanBackupOperationsProxy;
		private IWanRestoreOperationsProxy wanRestoreOperationsProxy;
		private IWanRollbackProxy wanRollbackProxy;
		private IWanRetentionProxy wanRetentionProxy;
		private IOffsiteProvider offsiteProvider;

		/// <summary>
		/// Created once per factory with a null log provider and handed to every proxy that polls
		/// sessions.
		/// </summary>
		private readonly SessionPollManager pollManager;

		public BackupServerProviderFactory()
		{
			this.pollManager = new SessionPollManager((ILogProvider)null);
		}

		public IWanHandshakeProxy WanHandshakeProxy
		{
			get
			{
				return this.wanHandshakeProxy ?? (this.wanHandshakeProxy = new WanHandshakeProxy());
			}
		}

		public IWanBackupOperationsProxy WanBackupOperationsProxy
		{
			get { return this.wanBackupOperationsProxy ?? (this.wanBackupOperationsProxy = new WanBackupOperationsProxy(this.pollManager)); }
		}

		public IWanRestoreOperationsProxy WanRestoreOperationsProxy
		{
			get { return this.wanRestoreOperationsProxy ?? (this.wanRestoreOperationsProxy = new WanRestoreOperationsProxy(this.pollManager)); }
		}

		public IWanRollbackProxy WanRollbackProxy
		{
			get { return this.wanRollbackProxy ?? (this.wanRollbackProxy = new WanRollbackProxy(this.pollManager)); }
		}

		public IWanRetentionProxy WanRetentionProxy
		{
			get
			{
				return this.wanRetentionProxy ?? (this.wanRetentionProxy = new WanRetentionProxy());
			}
		}

		public IOffsiteProvider OffsiteProvider
		{
			get
			{
				// Goes through the properties rather than the fields, so any of the three proxies
				// not yet built is created and cached here as well.
				return this.offsiteProvider ?? (this.offsiteProvider = new OffsiteProvider(this.WanHandshakeProxy, this.WanRollbackProxy, this.WanRetentionProxy, (ILogProvider)null));
			}
		}
	}
}
