using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Lannoto.Base.Utilities.Network
{
    /// <summary>
    /// This machine's own addresses.
    /// </summary>
    public static class IpHelper
    {
        /// <summary>
        /// The unicast addresses of the network interfaces that are up, leaving out loopback:
        /// IPv4 ones first, then with includeIpv6 the IPv6 ones.
        /// </summary>
        public static List<IPAddress> GetLocalIpAddresses(bool includeIpv6)
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => !IPAddress.IsLoopback(a))
                .ToList();

            var result = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
            if (includeIpv6)
                result.AddRange(addresses.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6));
            return result;
        }

        public static bool IsInSameSubnet(IPAddress address, IPAddress other, IPAddress subnetMask)
        {
            return address.IsInSameSubnet(other, subnetMask);
        }
    }
}
