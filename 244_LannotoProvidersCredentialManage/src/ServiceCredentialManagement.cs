using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.Authentication;
using Lannoto.Contracts.Data.CredentialManagement;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using FailedHostConnectionReason = Lannoto.Contracts.Data.HostManagement.FailedHostConnectionReason;
using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Security.Principal;

namespace Lannoto.Providers.CredentialManagement
{
    public class ServiceCredentialManagement : IServiceCredentialManagement
    {
        private readonly ILogProvider logProvider;
        private readonly IProfileFolderProvider profileFolderProvider;

        /// <summary>
        /// DataProtector uses this entropy both to protect and to unprotect. Changing any byte
        /// makes token files written earlier unreadable.
        /// </summary>
        private readonly byte[] entropyKey = new byte[] { 0x50, 0x4C, 0x41, 0x43, 0x45, 0x48, 0x4F, 0x4C, 0x44, 0x45, 0x52 };

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceCredentialManagement"/> class.
        /// </summary>
        /// <param name="logProvider">The log provider.</param>
        /// <param name="profileFolderProvider">The profile folder provider.</param>
        public ServiceCredentialManagement(ILogProvider logProvider, IProfileFolderProvider profileFolderProvider)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            if (profileFolderProvider == null)
            {
                throw new ArgumentNullException(nameof(profileFolderProvider));
            }

            this.logProvider = logProvider;
            this.profileFolderProvider = profileFolderProvider;
        }

        /// <summary>
        /// Authenticates the local admin using windows credentials.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="domain">The domain.</param>
        public HostConnectionResponse AuthenticateLocalAdminUsingWindowsCredentials(string username, string password, string domain)
        {
            var result = new HostConnectionResponse();

            try
            {
                // The role check must stay inside this using block. WindowsIdentity.GetCurrent()
                // then returns the impersonated user rather than the process account.
                using (new Impersonation(username, password, domain))
                {
                    WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

                    if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        // MachineName is set only on these two paths. Every catch path returns the
                        // response with it unset.
                        result.MachineName = Environment.MachineName;
                        result.FailedHostConnectionReason = FailedHostConnectionReason.None;
                        return result;
                    }
                    else
                    {
                        result.MachineName = Environment.MachineName;
                        // Valid credentials that lack the built-in Administrators role are
                        // reported the same way as wrong credentials.
                        result.FailedHostConnectionReason = FailedHostConnectionReason.FailedAuthentication;
                        return result;
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Win32Exception: " + ex.Message, ex);
                // Only native error 1326 maps to FailedAuthentication. Every other Win32 failure is
                // reported as Error.
                if (ex.NativeErrorCode == 1326)
                {
                    result.FailedHostConnectionReason = FailedHostConnectionReason.FailedAuthentication;
                }
                else
                {
                    result.FailedHostConnectionReason = FailedHostConnectionReason.Error;
                }
                return result;
            }
            catch (IdentityNotMappedException)
            {
                // Failure to map the impersonated identity is reported as NoResponse, not as
                // a credential problem.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Identity for impersonated user is null");
                result.FailedHostConnectionReason = FailedHostConnectionReason.NoResponse;
                return result;
            }
            catch (Exception ex)
            {
                // This catch-all means the method never throws. Callers always get a response and
                // must check FailedHostConnectionReason.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Catch all exception. Message: " + ex.Message, ex);
                result.FailedHostConnectionReason = FailedHostConnectionReason.Error;
                return result;
            }
        }

        /// <summary>
        /// Gets the authentication token from disk.
        /// </summary>
        /// <returns></returns>
        public string GetAuthenticationTokenFromDisk(string sessionTokenPath)
        {
            // A missing file yields an empty string instead of an exception. When that empty
            // string reaches JsonConvert.DeserializeObject, it comes back as null.
            if (!FileOp.Exists(sessionTokenPath))
            {
                return string.Empty;
            }

            string encryptedToken = TextWriter.ReadAllText(sessionTokenPath);

            var dataProtector = new DataProtector();
            // The entropy and the flag must match the ProtectData call in
            // SaveAuthenticationTokenToDisk, or decryption fails.
            return dataProtector.UnprotectData(encryptedToken, this.entropyKey, true);
        }

        /// <summary>
        /// Saves the authentication token to disk.
        /// </summary>
        /// <param name="tokensFolderParent">The tokens folder parent.</param>
        /// <param name="sessionTokenPath">The session token path.</param>
        /// <param name="authenticationToken">The authentication token.</param>
        public void SaveAuthenticationTokenToDisk(string tokensFolderParent, string sessionTokenPath, string authenticationToken)
        {
            // Any existing file is removed before the new encrypted text is written to the same
            // path.
            if (FileOp.Exists(sessionTokenPath))
            {
                FileOp.SafeDelete(sessionTokenPath);
            }

            // The parent folder is created if needed so that WriteAllText has a directory to write
            // into.
            if (!FolderOp.Exists(tokensFolderParent))
            {
                FolderOp.Create(tokensFolderParent);
            }

            var dataProtector = new DataProtector();

            // The stored text is the protected form of the token, never the plain token.
            var encryptedToken = dataProtector.ProtectData(authenticationToken, this.entropyKey, true);

            TextWriter.WriteAllText(sessionTokenPath, encryptedToken);
        }



        /// <summary>
        /// saves backup agent's two-way session data to disk
        /// </summary>
        /// <param name="tokenFolderParent">The token folder parent.</param>
        /// <param name="sessionDataPath">The session data path.</param>
        /// <param name="backupAgentTwoWaySessionData">The session data.</param>
        public void SaveBackupAgentTwoWaySessionData(string tokenFolderParent, string sessionDataPath, BackupAgentTwoWaySessionData backupAgentTwoWaySessionData)
        {
            // Session data goes through the token storage path, so it shares the same encryption
            // and entropy. It also replaces any file already at sessionDataPath.
            string sessionDataToBeSaved = JsonConvert.SerializeObject(backupAgentTwoWaySessionData);
            this.SaveAuthenticationTokenToDisk(
                tokenFolderParent,
                sessionDataPath,
                sessionDataToBeSaved
                );
        }

        /// <summary>
        /// Gets the backup agent two way session data from disk.
        /// </summary>
        /// <returns></returns>
        public BackupAgentTwoWaySessionData GetBackupAgentTwoWaySessionData()
        {
            // The read path comes from the profile folder provider, while the save path is passed
            // in by the caller. Both must point to the same file for a round trip to work. If the
            // file is missing, this returns null.
            string sessionDataFromDisk = this.GetAuthenticationTokenFromDisk(this.profileFolderProvider.BackupAgentTwoWaySessionData);
            return JsonConvert.DeserializeObject<BackupAgentTwoWaySessionData>(sessionDataFromDisk);
        }

        /// <summary>
        /// deletes the backup agent two way session data from disk
        /// </summary>
        public void DeleteBackupAgentTwoWaySessionData()
        {
            if (FileOp.Exists(this.profileFolderProvider.BackupAgentTwoWaySessionData))
            {
                // The delete runs only when the file exists, so calling this with nothing on disk
                // does nothing.
                FileOp.SafeDelete(this.profileFolderProvider.BackupAgentTwoWaySessionData);
            }
        }
    }
}
