using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;

namespace Lannoto.Base.Utilities.Networking
{
    /// <summary>
    /// Tells whether an address names this machine and finds TCP ports on it that nothing listens
    /// on or is connected through.
    /// </summary>
    public static class NetworkingUtilities
    {
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// An empty address, ".", "localhost", this machine's name (short or qualified) or any of
        /// its own IP addresses is local.
        /// </summary>
        public static bool IsLocalIpAddress(this string host)
        {
            if (string.IsNullOrWhiteSpace(host) || host == "." || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(host.Split('.')[0], Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
                return true;

            try
            {
                var localAddresses = NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .ToList();
                return Dns.GetHostAddresses(host).Any(a => IPAddress.IsLoopback(a) || localAddresses.Contains(a));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This machine's IPv4 unicast addresses as text, leaving out loopback; with onlyUp only
        /// those of network interfaces that are up.
        /// </summary>
        public static IEnumerable<string> GetLocalIpV4Addresses(bool onlyUp)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => !onlyUp || n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// The first free port from startRange to endRange, or with randomize a free one picked at
        /// random in the range. Throws when every port in the range is in use.
        /// </summary>
        public static int GetOpenPort(int startRange, int endRange, bool randomize)
        {
            List<int> openPorts = GetOpenPorts(startRange, endRange);
            if (openPorts.Count == 0)
                throw new InvalidOperationException($"No open port between {startRange} and {endRange}");

            if (!randomize)
                return openPorts[0];

            lock (random)
            {
                return openPorts[random.Next(openPorts.Count)];
            }
        }

        /// <summary>
        /// Every port from startRange to endRange, in order, that no TCP listener or connection on
        /// this machine uses.
        /// </summary>
        public static List<int> GetOpenPorts(int startRange, int endRange)
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            var usedPorts = new HashSet<int>(properties.GetActiveTcpListeners().Select(e => e.Port));
            usedPorts.UnionWith(properties.GetActiveTcpConnections().Select(c => c.LocalEndPoint.Port));

            var openPorts = new List<int>();
            for (int port = startRange; port <= endRange; port++)
            {
                if (!usedPorts.Contains(port))
                    openPorts.Add(port);
            }

            return openPorts;
        }

        /// <summary>
        /// SHA-1 thumbprint (lower-case hex, no separators) of the TLS certificate that the server
        /// at "host:port" presents. The certificate is only read, not trusted or checked.
        /// </summary>
        public static string GetSSLCertificateThumbprint(string hostAndPort)
        {
            if (string.IsNullOrEmpty(hostAndPort))
                throw new ArgumentNullException(nameof(hostAndPort));

            int colon = hostAndPort.LastIndexOf(':');
            string host = colon > 0 ? hostAndPort.Substring(0, colon) : hostAndPort;
            int port = colon > 0 ? int.Parse(hostAndPort.Substring(colon + 1), System.Globalization.CultureInfo.InvariantCulture) : 443;

            using (var client = new TcpClient(host, port))
            using (var ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
            {
                ssl.AuthenticateAsClient(host);
                return ssl.RemoteCertificate.GetCertHashString().ToLowerInvariant();
            }
        }
    }
}
