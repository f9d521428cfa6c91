using System.Runtime.InteropServices;

namespace Lannoto.Base.Drives.Internal
{
    /// <summary>
    /// "net use" without a drive letter: opens or drops a connection to a UNC share through the
    /// Windows networking API (mpr.dll). Results are Win32 error codes, 0 for success.
    /// </summary>
    public static class StatelessUncConnection
    {
        private const int ResourceTypeDisk = 1;
        private const int ConnectUpdateProfile = 0x1;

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

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// The user is given as DOMAIN\user when a domain is set.
        /// </summary>
        public static int NetUseWithCredentials(string uncPath, string username, string domain, string password)
        {
            string user = string.IsNullOrEmpty(domain) ? username : domain + "\\" + username;
            return WNetAddConnection2(new NetResource { RemoteName = uncPath }, password, user, 0);
        }

        /// <summary>
        /// Drops the connection even when files are open on it.
        /// </summary>
        public static int NetUseDelete(string uncPath)
        {
            return WNetCancelConnection2(uncPath, ConnectUpdateProfile, true);
        }
    }
}
