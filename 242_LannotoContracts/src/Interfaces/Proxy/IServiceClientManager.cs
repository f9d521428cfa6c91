/*
 * Declares creating WCF channel factories per timeout type and disposing a factory together with
 * its proxy.
 */
using System.ServiceModel;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Contracts.Interfaces.Proxy
{
    public interface IServiceClientManager
    {
        /// <summary>
        /// Defaults to the Short timeout, unlike OpenConnection, which defaults to Medium.
        /// </summary>
        ChannelFactory<T> GetChannelFactory<T>(IServiceConnectionDetails connectionManager, ServiceTimeoutType timeoutType = ServiceTimeoutType.Short);
        /// <summary>
        /// The outcome comes back through the out flag disposedCorrectly.
        /// </summary>
        void SafelyDisposeChannelFactory<T>(ChannelFactory<T> tcpFactory, IClientChannel tcpProxy, out bool disposedCorrectly);
    }
}
