/*
 * Checks a security challenge by verifying a user's credentials and, when asked, an encryption
 * key. ValidateChallenge calls ValidateUserCredentials, which calls AuthenticateUser; that uses a
 * Windows network logon plus an administrator-role check, or PAM under Mono. When the key check is
 * requested, ValidateEncryptionKey then compares the supplied key with the master encryption key
 * stored in configuration. Separately, HashAndProtectCurrentUser writes a salted hash of the
 * normalized user name to the profile folder's logged-in-user file.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Reflection;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Data.Security;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Common.Error;
using Lannoto.Contracts.Data.Config;
using System.IO;

namespace Lannoto.Providers.Security
{
    public class SecurityChallengeProvider : ISecurityChallengeProvider
    {
        private readonly IConfig configProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IPasswordSecurity passwordSecurity;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Values for the dwLogonProvider argument of the native LogonUser; only Default is used
        /// here.
        /// </summary>
        private enum LogonProvider
        {
            Default = 0,
            WinNT35 = 1,
            WinNT40 = 2,
            WinNT50 = 3
        }

        /// <summary>
        /// Values for the dwLogonType argument of the native LogonUser; only Network is used here.
        /// </summary>
        private enum LogonType
        {
            Interactive = 2,
            Network = 3,
            Batch = 4,
            Service = 5,
            Unlock = 7,
            NetworkClearText = 8,
            NewCredentials = 9
        }

        /// <summary>
        /// On success phToken receives a token handle that has to be released with CloseHandle; on
        /// failure it returns false.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(System.IntPtr token);

        /// <summary>
        /// Any null collaborator throws ArgumentNullException before anything is stored;
        /// CreateDirectory does nothing if the console data folder already exists.
        /// </summary>
        public SecurityChallengeProvider(IConfig configProvider, IProfileFolderProvider profileFolderProvider, IPasswordSecurity passwordSecurity, ILogProvider logProvider)
        {
            if (configProvider == null)
            {
                throw new ArgumentNullException("configProvider");
            }

            if (profileFolderProvider == null)
            {
                throw new ArgumentNullException("profileFolderProvider");
            }

            if (passwordSecurity == null)
            {
                throw new ArgumentNullException("passwordSecurity");
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            this.configProvider = configProvider;
            this.profileFolderProvider = profileFolderProvider;
            this.passwordSecurity = passwordSecurity;
            this.logProvider = logProvider;

            // make sure the console data folder is created
            Directory.CreateDirectory(profileFolderProvider.ConsoleDataFolder);
        }

        private bool ValidateUserCredentials(SecurityChallengeCredentials credentials)
        {
            // A null or empty user name or password is rejected without any logon attempt; a null
            // credentials object throws here, which ValidateChallenge turns into false.
            if (string.IsNullOrEmpty(credentials.Username) || string.IsNullOrEmpty(credentials.Password))
                return false;

            return AuthenticateUser(credentials.Domain, credentials.Username, credentials.Password);
        }

        private bool ValidateEncryptionKey(string encryptionKey)
        {
            try
            {
                // The unit of work is disposed by the using block on every return path, including
                // the early false.
                using (IConfigUow configUow = this.configProvider.GetConfigUow(true))
                {
                    MasterEncryptionKey key = configUow.MasterEncryptionKeys.Get();
                    // With no stored key, or an empty one, nothing can match, so an empty supplied
                    // key is not accepted.
                    if (key == null || string.IsNullOrEmpty(key.Key))
                    {
                        return false;
                    }

                    // only the key is compared
                    return encryptionKey == key.Key;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// For domain "CORP" and user "Alice" the result is "alice@corp"; with no domain it is just
        /// "alice", so the hash does not depend on letter case.
        /// </summary>
        private string ConstructUsername(string domain, string username)
        {
            // compose username on the format: username@domain
            return string.IsNullOrEmpty(domain)
                ? username.ToLower()
                : username.ToLower() + "@" + domain.ToLower();
        }

        /// <summary>
        /// Credentials are always checked first, so the key is only compared after a successful
        /// administrator logon; with validateEncryptionKey set, true means both checks passed.
        /// </summary>
        public bool ValidateChallenge(SecurityChallengeCredentials credentials, bool validateEncryptionKey)
        {
            try
            {
                bool credentialsAreOk = this.ValidateUserCredentials(credentials);
                if (!credentialsAreOk)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Provided credentials while verifying the security challenge were invalid.");
                    return false;
                }

                if (validateEncryptionKey)
                {
                    bool encryptionKeyIsOk = this.ValidateEncryptionKey(credentials.EncryptionKey);
                    if (!encryptionKeyIsOk)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Provided encryption key while verifying the security challenge was invalid.");
                    }

                    // Credentials already passed at this point, so the key result alone decides
                    // the outcome.
                    return encryptionKeyIsOk;
                }

                return credentialsAreOk;
            }
            catch (Exception ex)
            {
                // Exceptions from configuration access, the native logon or PAM are logged and
                // reported as a failed challenge rather than thrown to the caller.
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        public void HashAndProtectCurrentUser(string domain, string username, string salt)
        {
            // The hash covers the lowercase composed name from ConstructUsername, not the raw
            // domain and user name.
            string username_hash = passwordSecurity.HashPassword(salt, ConstructUsername(domain, username));

            // we store the hash for the current user in
            // the logged-in user file of the profile folder;
            // the content of the file is simply overwritten
            File.WriteAllText(profileFolderProvider.ProfileFolderLoggedInUserPath, username_hash);
        }

        private bool IsUserAdmin(WindowsIdentity windowsIdentity)
        {
            WindowsPrincipal principal = new WindowsPrincipal(windowsIdentity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private bool AuthenticateUser(string domain, string username, string password)
        {
            if (username == null)
            {
                return false;
            }

            // Type.GetType("Mono.Runtime") returns non-null only when running on Mono, where
            // advapi32 logon is not used.
            if (Type.GetType("Mono.Runtime") != null)
            {
                // No Windows logon under Mono: the machine's administrators are checked through PAM.
                return Lannoto.EndPointBackup.Providers.Authentication.PamLogon.IsAdministrator(username, password);
            }

            IntPtr userHandle = LogonUser(domain, username, password);
            // A zero handle is the wrapper's sign of a failed logon.
            if (userHandle == IntPtr.Zero)
            {
                return false;
            }

            WindowsIdentity wi = new WindowsIdentity(userHandle);

            // The native handle is closed as soon as the identity has been built; the role check
            // uses only the WindowsIdentity.
            CloseHandle(userHandle);

            // Only administrators are accepted.
            if (!this.IsUserAdmin(wi))
            {
                return false;
            }

            return true;
        }

        private IntPtr LogonUser(string domain, string username, string password)
        {
            IntPtr userHandle = IntPtr.Zero;
            // The native call takes the user name before the domain, while this wrapper takes the
            // domain first, so the order is swapped here.
            bool loggedOn = LogonUser(username, domain, password, (int)LogonType.Network,
                (int)LogonProvider.Default, ref userHandle);

            if (!loggedOn)
            {
                // On failure the handle is reset to zero, so callers only need to compare against
                // IntPtr.Zero.
                userHandle = IntPtr.Zero;
            }

            return userHandle;
        }
    }
}
