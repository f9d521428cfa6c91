/*
 * Logs the user on with LogonUser, builds a WindowsIdentity from the token and impersonates it on
 * the calling thread; Dispose reverts that thread.
 */
namespace Lannoto.Base.Utilities.Authentication {
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Security.Principal;

    /// <summary>
    /// Runs the calling thread as the given Windows user until disposed. A failed logon throws a
    /// Win32Exception carrying the native error (1326 for a wrong user name or password).
    /// </summary>
    public sealed class Impersonation : IDisposable {
        /// <summary>
        /// Interactive logon through the default provider.
        /// </summary>
        private const int LogonInteractive = 2;
        private const int LogonProviderDefault = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private readonly WindowsIdentity identity;
        private readonly WindowsImpersonationContext context;

        public Impersonation(string username, string password, string domain) {
            IntPtr token;
            if (!LogonUser(username, domain, password, LogonInteractive, LogonProviderDefault, out token)) {
                // SetLastError on the import keeps the native code readable here for the
                // exception.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try {
                identity = new WindowsIdentity(token);
                context = identity.Impersonate();
            } finally {
                // The raw token is closed whether or not impersonation succeeds, so no handle
                // stays open on failure.
                CloseHandle(token);
            }
        }

        public void Dispose() {
            // Undo comes first to give the thread back its earlier identity before the objects are
            // released.
            context.Undo();
            context.Dispose();
            identity.Dispose();
        }
    }
}
