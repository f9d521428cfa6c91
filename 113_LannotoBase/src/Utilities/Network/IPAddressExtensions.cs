using System;
using System.Net;

namespace Lannoto.Base.Utilities.Network
{
    /// <summary>
    /// Address arithmetic on IPAddress.
    /// </summary>
    public static class IPAddressExtensions
    {
        /// <summary>
        /// Whether address and other lie in the same subnet under subnetMask (all three of one
        /// address family), e.g. 192.168.1.10 and 192.168.1.20 under 255.255.255.0.
        /// </summary>
        public static bool IsInSameSubnet(this IPAddress address, IPAddress other, IPAddress subnetMask)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));
            if (other == null)
                throw new ArgumentNullException(nameof(other));
            if (subnetMask == null)
                throw new ArgumentNullException(nameof(subnetMask));

            var a = address.GetAddressBytes();
            var b = other.GetAddressBytes();
            var mask = subnetMask.GetAddressBytes();
            if (a.Length != b.Length || a.Length != mask.Length)
                return false;

            for (int i = 0; i < a.Length; i++)
            {
                if ((a[i] & mask[i]) != (b[i] & mask[i]))
                    return false;
            }
            return true;
        }
    }
}
