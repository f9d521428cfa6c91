using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Lannoto.WindowsAgent.Contracts.Interfaces;

namespace Lannoto.WindowsAgent.Common
{
    /// <summary>
    /// Tells whether a host address names this machine, and connects to network shares with the
    /// credentials a job was given.
    /// </summary>
    public static class NetworkHelpers
    {
        private const int ResourceTypeDisk = 1;
        private const int ErrorSessionCredentialConflict = 1219;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NetResource
        {
            public int Scope;
            public int Type = ResourceTypeDisk;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        /// <summary>
        /// An empty address, ".", "localhost", this machine's name (short or qualified) or any
        /// of its own IP addresses is local.
        /// </summary>
        public static bool IsLocalMachine(string address)
        {
            if (string.IsNullOrWhiteSpace(address) || address == "." || string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase))
                return true;

            string hostName = Dns.GetHostName();
            string shortName = address.Split('.')[0];
            if (string.Equals(shortName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(address, hostName, StringComparison.OrdinalIgnoreCase))
                return true;

            try
            {
                var localAddresses = NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .ToList();
                return Dns.GetHostAddresses(address).Any(a => IPAddress.IsLoopback(a) || localAddresses.Contains(a));
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void OpenNetworkShare(ILocationDetails locationDetails)
        {
            OpenNetworkShare(locationDetails.Path, locationDetails.NetworkDomain, locationDetails.NetworkUsername, locationDetails.NetworkPassword);
        }

        /// <summary>
        /// Connects to the share holding path as DOMAIN\user. A connection already open to the
        /// same server under other credentials is kept.
        /// </summary>
        public static void OpenNetworkShare(string path, string domain, string username, string password)
        {
            string share = GetShareRoot(path);
            string user = string.IsNullOrEmpty(domain) ? username : domain + "\\" + username;
            int result = WNetAddConnection2(new NetResource { RemoteName = share }, password, user, 0);
            if (result != 0 && result != ErrorSessionCredentialConflict)
                throw new Win32Exception(result, "Cannot connect to network share " + share);
        }

        /// <summary>
        /// "\\server\share\folder\" gives "\\server\share".
        /// </summary>
        private static string GetShareRoot(string path)
        {
            var parts = path.TrimStart('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length < 2 ? path.TrimEnd('\\') : @"\\" + parts[0] + @"\" + parts[1];
        }
    }
}
