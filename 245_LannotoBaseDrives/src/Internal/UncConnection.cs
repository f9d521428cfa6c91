using System;

namespace Lannoto.Base.Drives.Internal
{
    /// <summary>
    /// One "net use" connection to a UNC share, held until disposed: NetUseWithCredentials opens
    /// it (LastError keeps the Win32 code of the last attempt, 0 for success) and Dispose drops
    /// a connection that was opened.
    /// </summary>
    public sealed class UncConnection : IDisposable
    {
        private string connectedPath;

        public int LastError { get; private set; }

        public bool NetUseWithCredentials(string uncPath, string username, string domain, string password)
        {
            LastError = StatelessUncConnection.NetUseWithCredentials(uncPath, username, domain, password);
            if (LastError == 0)
            {
                connectedPath = uncPath;
            }

            return LastError == 0;
        }

        public void Dispose()
        {
            if (connectedPath != null)
            {
                StatelessUncConnection.NetUseDelete(connectedPath);
                connectedPath = null;
            }
        }
    }
}
