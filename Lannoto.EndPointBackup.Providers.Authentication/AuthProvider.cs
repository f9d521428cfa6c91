using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup.Providers.Authentication
{
    /// <summary>
    /// Signs console users in with their Windows account: only members of the local
    /// Administrators group are let in. Where Windows logon is not available, the machine's
    /// administrators are, through PAM (PamLogon).
    /// </summary>
    public class AuthProvider
    {
        const int LogonNetwork = 3;
        const int LogonProviderDefault = 0;
        static readonly AuthProvider instance = new AuthProvider();

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LogonUser(string username, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        public static AuthProvider GetInstance() => instance;

        /// <summary>
        /// The user's details, or null when the credentials are refused.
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
                string domain = string.IsNullOrEmpty(loginCredentials.Domain) ? "." : loginCredentials.Domain;
                if (!LogonUser(loginCredentials.Username, domain, (string)loginCredentials.Password, LogonNetwork, LogonProviderDefault, out token))
                {
                    return null;
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return PamLogon.IsAdministrator(loginCredentials.Username, (string)loginCredentials.Password) ? new UserDetails { DisplayName = loginCredentials.Upn } : null;
            }
            try
            {
                using (var identity = new WindowsIdentity(token))
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator) ? new UserDetails { DisplayName = loginCredentials.Upn } : null;
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
