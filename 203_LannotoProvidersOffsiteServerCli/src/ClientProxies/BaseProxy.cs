/*
 * Shared base for the offsite server client proxies. Each subclass gets its own connection helper,
 * built from the given config. A null log provider is first replaced with a blank one.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;

namespace Lannoto.Providers.OffsiteServer.Client.ClientProxies
{
    public class BaseProxy
    {
        protected readonly OffsiteServerProxyHelper<IOffsiteServerService> offsiteServerProxy;
        protected ILogProvider logProvider;

        protected BaseProxy(ProxyClientConfig proxyClientConfig, ILogProvider logProvider)
        {
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.offsiteServerProxy = new OffsiteServerProxyHelper<IOffsiteServerService>(proxyClientConfig, this.logProvider);
        }
    }
}
