/*
 * Single entry point that builds one of each offsite server client proxy. All of them share the
 * same log provider and the same client configuration, which ProxyClientHelper caches after its
 * first load.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;

namespace Lannoto.Providers.OffsiteServer.Client.ClientProxies
{
    public class Proxy : IProxy
    {
        public ISessionsProxy Sessions { get; }

        public IJobsProxy JobsProxy { get; }

        public IRestoreableOperationsProxy RestoreableOperationsProxy { get; }

        public IConfigurationProxy ConfigurationProxy { get; }

        public IBusTransferProxy BusTransferProxy { get; }

        public IReplicationControlProxy ReplicationControlProxy { get; }

        public Proxy(IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
        {
            // The config loader traces through this provider without a null check, so the null
            // case is handled before the config is loaded.
            logProvider = logProvider ?? new BlankLogProvider();
            var proxyClientConfig = ProxyClientHelper.GetProxyClientConfig(profileFolderProvider, logProvider);
            // Each proxy builds its own connection helper in BaseProxy, so the six helpers share
            // the config and log provider but are otherwise separate.
            Sessions = new SessionsProxy(proxyClientConfig, logProvider);
            JobsProxy = new JobsProxy(proxyClientConfig, logProvider);
            BusTransferProxy = new BusTransferProxy(proxyClientConfig, logProvider);
            RestoreableOperationsProxy = new RestoreableOperationsProxy(proxyClientConfig, logProvider);
            ConfigurationProxy = new ConfigurationProxy(proxyClientConfig, logProvider);
            ReplicationControlProxy = new ReplicationControlProxy(proxyClientConfig, logProvider);
        }
    }
}
