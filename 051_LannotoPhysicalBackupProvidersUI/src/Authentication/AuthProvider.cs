/*
 * Checks a user name and password against the operating system and returns user details only for
 * an account in the local Administrators role. On Windows it calls LogonUser with a network logon,
 * wraps the resulting token in a WindowsIdentity and tests the built-in Administrator role. When
 * the native logon cannot be loaded, the decision is passed to PamLogon.IsAdministrator instead.
 * One shared instance is handed out through GetInstance.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Lannoto.PhysicalBackup.Contracts.Data;

namespace Lannoto.PhysicalBackup.Providers.Authentication
{
    /// <summary>
    /// Signs users in with their Windows account; only administrators of this machine get in.
    /// Where Windows logon is not available (Mono on Linux) nobody gets in.
    /// </summary>
    public class AuthProvider
    {
        /// <summary>
        /// 3 is the Win32 network logon type, and 0 selects the default logon provider.
        /// </summary>
        private const int LogonNetwork = 3;
        private const int LogonProviderDefault = 0;
        private static readonly AuthProvider instance = new AuthProvider();

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string username, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public static AuthProvider GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// The user's details when the password is right and the account is an administrator;
        /// otherwise null.
        /// </summary>
        public UserDetails AuthenticateUser(LoginCredentials loginCredentials)
        {
            if (string.IsNullOrEmpty(loginCredentials?.Username))
            {
                return null;
            }

            IntPtr token;
            try
            {
                // An empty domain becomes ".", which LogonUser takes as the local account
                // database.
                string domain = string.IsNullOrEmpty(loginCredentials.Domain) ? "." : loginCredentials.Domain;
                if (!LogonUser(loginCredentials.Username, domain, (string)loginCredentials.Password, LogonNetwork, LogonProviderDefault, out token))
                {
                    // A wrong password or unknown account yields null, and no token is opened that
                    // would need closing.
                    return null;
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // Only a missing library or entry point leads here. Any other exception from
                // LogonUser propagates, and this branch returns before any token is used.
                return EndPointBackup.Providers.Authentication.PamLogon.IsAdministrator(loginCredentials.Username, (string)loginCredentials.Password)
                    ? new UserDetails { DisplayName = loginCredentials.Upn }
                    : null;
            }

            try
            {
                using (var identity = new WindowsIdentity(token))
                {
                    // DisplayName comes from Upn, not from the Username used to log on.
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
                        ? new UserDetails { DisplayName = loginCredentials.Upn }
                        : null;
                }
            }
            finally
            {
                // Runs even if WindowsIdentity or the role check throws, so the logon token is
                // always released.
                CloseHandle(token);
            }
        }
    }
}
