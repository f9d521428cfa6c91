using Lannoto.Contracts.Interfaces.Proxy;

namespace Lannoto.Providers.Vmware.Vddk.Proxy
{
    /// <summary>
    /// Where the VDDK managed process of one job and disk listens: a named pipe on this machine,
    /// told apart by the endpoint identifier. No user name or session is sent.
    /// </summary>
    public class VddkManagedClientConnectionDetails : IServiceConnectionDetails
    {
        public string SessionToken { get; set; }
        public string ServerAddress { get; set; }
        public string ServerPort { get; set; }
        public string ServerWcfChannelName { get; set; }
        public bool UseIntegratedWindowsSecurity { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public IServiceConnectionTimeouts ShortTimeouts { get; set; }
        public IServiceConnectionTimeouts MediumTimeouts { get; set; }
        public IServiceConnectionTimeouts LongTimeouts { get; set; }
        public IServiceConnectionTimeouts InfiniteTimeouts { get; set; }
        public IServiceConnectionTimeouts CustomTimeouts { get; set; }
        public IServiceConnectionTimeouts SblTimeouts { get; set; }
    }
}
