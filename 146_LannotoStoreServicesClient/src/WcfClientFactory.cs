/*
 * Builds and opens a new WCF client for each CreateWcfClient call from the named endpoint
 * configuration, optionally aimed at a given host. If construction or Open fails, the partly built
 * client is closed and the original error is rethrown.
 */
using System.Net.NetworkInformation;

namespace Lannoto.Store.Services.Client
{
    internal sealed class WcfClientFactory<T> : IWcfClientFactory<T> where T : class
    {
        private readonly string endpointConfiguration;
        private readonly string serverHost;

        public WcfClientFactory(string endpointConfigurationName, string serverAddress)
        {
            this.endpointConfiguration = endpointConfigurationName;
            this.serverHost = serverAddress;
        }

        public WcfSblClient<T> CreateWcfClient()
        {
            return BuildAndOpenWcfClient(serverHost);
        }

        private WcfSblClient<T> BuildAndOpenWcfClient(string host)
        {
            WcfSblClient<T> proxy = null;
            try
            {
                // A null or empty host uses the endpoint exactly as configured; any other value
                // goes to the constructor that takes a host.
                proxy = string.IsNullOrEmpty(host) ?
                    new WcfSblClient<T>(endpointConfiguration) :
                    new WcfSblClient<T>(endpointConfiguration, host);
                proxy.Open();
            }
            catch
            {
                try
                {
                    // Errors from Close are discarded, so the caller sees the failure from
                    // construction or Open.
                    proxy?.Close();
                }
                catch
                { }
                throw;
            }
            return proxy;
        }
    }
}
