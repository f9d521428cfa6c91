/*
 * Turns a backup location attached to this machine into an SMB share that another host can reach,
 * and checks whether a recorded share still answers.
 * PerformSharingIfNecessaryAndGetAccessibleLocation first asks RequiresSharing whether the
 * requester sits on a different machine from the drive. It then tests any recorded share through
 * IsLocalBackupLocationShared and, if that fails, calls ShareLocation on an
 * IAgentCustomAuthService proxy. The local ShareLocation picks a share name, creates the folder,
 * share and folder permissions for an account, writes the UNC path and credentials back into the
 * location, and then connects to the share to prove it. Account and share creation are serialized
 * on one lock object, and network connections are cleared with net use around share tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Text;
using System.Web.Security;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.Authentication;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DriveSharing;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Management.DriveSharing
{
    /// <summary>
    /// Apart from its injected dependencies and shareLock the class holds no state. The location
    /// objects passed in are changed in place, mostly SharedAsPath and SharedAsCredentials, so
    /// callers see the new share values after a call.
    /// </summary>
    public class DriveSharing : IDriveSharing
	{
        /// <summary>
        /// These are the length and the minimum count of non-alphanumeric characters for
        /// Membership.GeneratePassword. The count must not exceed the length, or generation throws.
        /// </summary>
        private const int PasswordLength = 25;
        private const int PasswordSpecialCharacterCount = 10;

        /// <summary>
        /// CheckAndCreateUser and ShareLocation both lock on this object. Within one instance,
        /// account creation and share creation never overlap, and neither does the
        /// delete-then-recreate of a share with the same name.
        /// </summary>
        private readonly object shareLock = new object();
        private readonly ILogProvider logProvider;
        private readonly IDriveProvider driveProvider;
        private readonly IBackupPathProviderV7 backupPathProvider;
        private readonly IBackupLocationPoolManager backupLocationPoolManager;
        private readonly ISmbProvider smbProvider;
        private readonly IActiveDirectory activeDirectoryProvider;
        private readonly IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper;
        private readonly IConnectionManager connectionManager;

        /// <summary>
        /// Every dependency is required. Arguments are checked in parameter order, the first null
        /// one raises ArgumentNullException with its name, and no field is assigned until all
        /// checks pass.
        /// </summary>
        public DriveSharing(ILogProvider logProvider, IDriveProvider driveProvider, IBackupPathProviderV7 backupPathProvider,
            IBackupLocationPoolManager backupLocationPoolManager, ISmbProvider smbProvider, IActiveDirectory activeDirectoryProvider,
            IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper, IConnectionManager connectionManager)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            if (driveProvider == null)
            {
                throw new ArgumentNullException("driveProvider");
            }

            if (backupPathProvider == null)
            {
                throw new ArgumentNullException("backupPathProvider");
            }

            if (backupLocationPoolManager == null)
            {
                throw new ArgumentNullException("backupLocationPoolManager");
            }

            if (smbProvider == null)
            {
                throw new ArgumentNullException("smbProvider");
            }

            if (activeDirectoryProvider == null)
            {
                throw new ArgumentNullException("activeDirectoryProvider");
            }

            if (agentCustomAuthProxyHelper == null)
            {
                throw new ArgumentNullException("agentCustomAuthProxyHelper");
            }

            if (connectionManager == null)
            {
                throw new ArgumentNullException("connectionManager");
            }

            this.logProvider = logProvider;
            this.driveProvider = driveProvider;
            this.backupPathProvider = backupPathProvider;
            this.backupLocationPoolManager = backupLocationPoolManager;
            this.smbProvider = smbProvider;
            this.activeDirectoryProvider = activeDirectoryProvider;
            this.agentCustomAuthProxyHelper = agentCustomAuthProxyHelper;
            this.connectionManager = connectionManager;
        }

        /// <summary>
        /// Returns localLocation unchanged when the requester can reach the drive itself. Otherwise
        /// it returns the pool manager's shared view, built from the share path and the agent
        /// server address. When a share has to be created, localLocation also gains a new
        /// SharedAsPath and SharedAsCredentials.
        /// </summary>
        public BackupLocation PerformSharingIfNecessaryAndGetAccessibleLocation(LocalBackupLocation localLocation, HostType hostType, HostOperatingSystemType hostOperatingSystemType,
            string hostId, string hostAddress, bool isPrimary, bool isRestore)
        {
            // Connection details are always taken for Windows, whatever hostOperatingSystemType
            // says. That parameter only changes how the share test rewrites the UNC path.
            IServiceConnectionDetails connectionDetails = connectionManager.GetDefaultConnectionDetails(HostOperatingSystemType.Windows);
            // Sharing happens only when the requester cannot reach the drive directly. An already
            // set SharedAsPath is reused only while the share still answers.
            if (this.RequiresSharing(hostType, hostId, hostAddress, localLocation))
            {
                if (!IsLocalBackupLocationShared(hostOperatingSystemType, localLocation, connectionDetails.ServerAddress))
                {
                    // Every mapped network connection is dropped before the agent builds the
                    // share, so no old session to the server stays attached with other
                    // credentials.
                    NetUserClear();
                    ServiceReturn<ShareDetails> shareReturn = null;
                    // The remote ShareLocation runs inside the proxy connection. Its last argument
                    // is the negation of isRestore: a restore share is requested with false and a
                    // backup share with true. If the callback never runs, shareReturn stays null.
                    agentCustomAuthProxyHelper.OpenConnection(connectionDetails, proxy =>
                    {
                        shareReturn = proxy.ShareLocation(localLocation, isPrimary, isRestore, !isRestore);
                    });

                    // A null reply or any result other than Success aborts with a generic
                    // exception, and localLocation's share fields stay as they were.
                    if (shareReturn == null ||
                        shareReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception("Share location was not successful");
                    }

                    // The returned path and credentials are copied onto the caller's location, so
                    // the pool manager call below works from them, and so do later
                    // IsLocalBackupLocationShared calls.
                    localLocation.SharedAsPath = shareReturn.ReturnData.SharedAsPath;
                    localLocation.SharedAsCredentials = shareReturn.ReturnData.SharedAsCredentials;
                }

                return backupLocationPoolManager.GetSharedLocalBackupLocation(localLocation, connectionDetails.ServerAddress);
            }
            return localLocation;
        }

        /// <summary>
        /// Removes a share only when it has the temporary name pattern and still answers. Every
        /// exception, including the one from splitting a null SharedAsPath, is traced and
        /// swallowed, so the caller gets no sign of whether deletion happened.
        /// </summary>
        public void DeleteTemporaryRestoreShare(LocalBackupLocation localLocation, HostOperatingSystemType hostOperatingSystemType)
        {
            try
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting temporary restore share");
                if (localLocation != null)
                {
                    // Empty entries are dropped, so \\host\share splits into [host, share], and
                    // index 1 is the share name. Only names made for restores are deleted;
                    // persistent Vellarel- shares are kept.
                    string[] pathParts = localLocation.SharedAsPath.Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
                    if (pathParts.Length >= 2)
                    {
                        string secondPart = pathParts[1];
                        if (secondPart.StartsWith("VellarelTemp-", StringComparison.OrdinalIgnoreCase) && secondPart.EndsWith("$", StringComparison.OrdinalIgnoreCase))
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Local location has a VellarelTemp share which must be deleted");
                            IServiceConnectionDetails connectionDetails = connectionManager.GetDefaultConnectionDetails(HostOperatingSystemType.Windows);
                            if (IsLocalBackupLocationShared(hostOperatingSystemType, localLocation, connectionDetails.ServerAddress))
                            {
                                agentCustomAuthProxyHelper.OpenConnection(connectionDetails, proxy =>
                                {
                                    proxy.DeleteShare(localLocation);
                                });
                            }
                        }
                    }
                }
                else
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Location is not a local location so there is no sharing");
                }
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Exception occured while deleting temporary restore share", ex);
            }
        }

        public bool RequiresSharing(HostType hostType, string requesterHostId, string requesterHostAddress, LocalBackupLocation localBackupLocation)
        {
            if (hostType != HostType.DedicatedHost)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"No need to share since host is {hostType}");
                return false;
            }

            // These branches only trace and do not affect the result.
            if (localBackupLocation.ConnectedToHost == null)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "localBackupLocation.ConnectedToHost is NULL");
            }
            else
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "localBackupLocation.ConnectedToHost.HostAddress: " + localBackupLocation.ConnectedToHost.HostAddress);
            }

            if (requesterHostAddress.ToUpper().Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) &&
               localBackupLocation.ConnectedToHost != null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Must share since operation is running on agent but location is connected somewhere else");
                return true;
            }

            if (!requesterHostAddress.ToUpper().Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) &&
               localBackupLocation.ConnectedToHost == null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Must share since operation is not running on agent but location is connected to agent");
                return true;
            }

            // The address comparison is exact and case-sensitive. If one side names the host and
            // the other gives its IP, or the letter case differs, they count as different machines
            // and sharing is required.
            if (!requesterHostAddress.ToUpper().Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) &&
               localBackupLocation.ConnectedToHost != null &&
               !requesterHostAddress.Equals(localBackupLocation.ConnectedToHost.HostAddress))
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Must share since operation is not running on agent and location is connected to a different machine than the one running the operation");
                return true;
            }

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "No need to share location since it is on the same host as the machine running the operation");
            return false;
        }

        /// <summary>
        /// Returns true only when the location has both a share path and credentials and the pool
        /// manager can prepare a connection to that path. Any other outcome gives false, whether a
        /// status other than Connected or an exception.
        /// </summary>
        public bool IsLocalBackupLocationShared(HostOperatingSystemType hostOperatingSystemType, LocalBackupLocation location, string agentIp)
        {
            if (string.IsNullOrEmpty(location.SharedAsPath))
            {
                return false;
            }

            if (location.SharedAsCredentials == null)
            {
                return false;
            }

            // Agent might be installed on machine using localhost which needs replacing since it will be rebroadcast over the tcp endpoint
            if (location.ConnectedToHost == null)
            {
                if (location.SharedAsPath.ToUpper().Contains("LOCALHOST") || location.SharedAsPath.Contains("127.0.0.1"))
                {
                    location.SharedAsPath =
                        location.SharedAsPath.Replace("LOCALHOST", agentIp);

                    location.SharedAsPath =
                        location.SharedAsPath.Replace("127.0.0.1", agentIp);
                }
            }

            // A throwaway network location wraps the share path and credentials, so the connection
            // test used for network locations can run against the share.
            NetworkBackupLocation networkLocationUnderTest = new NetworkBackupLocation { UncPath = location.SharedAsPath, Credential = location.SharedAsCredentials };

            // Only this test copy is adjusted for Linux hosts; location.SharedAsPath keeps its
            // form.
            this.UpdateUncPathIfRequired(hostOperatingSystemType, networkLocationUnderTest);

            try
            {
                NetworkLocationStatus status = GetNetworkLocationStatus(networkLocationUnderTest);
                if (status.BackupLocationAvailablity != BackupLocationAvailablityStatus.Connected)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "GetNetworkLocationStatus Failed: " + status.BackupLocationAvailablity);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "GetNetworkLocationStatus Failed EXCEPTION: ", ex);
                return false;
            }
        }

        private void UpdateUncPathIfRequired(HostOperatingSystemType hostOperatingSystemType, NetworkBackupLocation networkLocation)
        {
            if (hostOperatingSystemType == HostOperatingSystemType.Linux || hostOperatingSystemType == HostOperatingSystemType.LinuxElastic)
            {
                networkLocation.UncPath = networkLocation.UncPath?.ToUpper().Replace("LOCALHOST", System.Environment.MachineName).Replace("127.0.0.1", System.Environment.MachineName);
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Test UncPath set to: {networkLocation.UncPath}");
            }
        }

        /// <summary>
        /// Availability depends on whether PrepareBackupLocation succeeds: Connected on success,
        /// NotConnected on any exception, which is traced. Free and total space are read afterwards
        /// in either case and outside the try, so an exception from GetFreeSpace reaches the
        /// caller. The timestamp is local time.
        /// </summary>
        private NetworkLocationStatus GetNetworkLocationStatus(NetworkBackupLocation networkLocation)
        {
            NetworkLocationStatus status = new NetworkLocationStatus
            {
                BackupLocationAvailablity = BackupLocationAvailablityStatus.Unknown,
                StatusCheckedTimestamp = DateTime.Now
            };

            try
            {
                this.backupLocationPoolManager.PrepareBackupLocation(networkLocation);
                status.BackupLocationAvailablity = BackupLocationAvailablityStatus.Connected;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                status.BackupLocationAvailablity = BackupLocationAvailablityStatus.NotConnected;
            }

            long totalSpace;
            status.FreeSpace = this.driveProvider.GetFreeSpace(networkLocation, out totalSpace);
            status.TotalSpace = totalSpace;
            return status;
        }

        /// <summary>
        /// Only picks an unused ShareUser_N name, a password and a fresh GUID as credential ID. The
        /// Windows account itself is created later by CheckAndCreateUser.
        /// </summary>
        private UserAccountCredential CreateLannotoUser()
        {
            // Create the new account
            Random rnd = new Random();
            int counter = 0;

            string newUserName;
            // Generate a random number from 1 to 9998
            do
            {
                newUserName = "ShareUser_" + rnd.Next(1, 9999);

                // The counter is compared before it is incremented, so the error is thrown on the
                // ten-thousandth draw. Draws can repeat, so reaching it does not mean every one of
                // the 9,998 names exists.
                if (counter++ == 9999)
                {
                    throw new Exception("ALTERR_ALTAROUSERSPROVIDER_001");
                }
            } while (WindowsUser.AccountExists(newUserName));

            Guid newGuid = Guid.NewGuid();
            // Membership.GeneratePassword gives a 25-character password with at least 10
            // non-alphanumeric characters. HashType.NoHash marks the password as held in plain form,
            // because it is later handed to CreateLocalAccount and to the share credentials.
            return new UserAccountCredential(newGuid.ToString(), newUserName, Membership.GeneratePassword(PasswordLength, PasswordSpecialCharacterCount), HashType.NoHash, 0, true);
        }

        /// <summary>
        /// Settles on a username and password, generating them when none are usable, and then
        /// creates that local account if it is missing. The result is non-null only when an account
        /// was just created; an existing account and a failed creation both give null.
        /// </summary>
        public NetworkCredential CheckAndCreateUser(Contracts.Data.Config.LannotoUser lannotoUser)
        {
            lock (shareLock)
            {
                string machineName = Environment.MachineName;
                string username, password;

                // A new account is generated when there is no user, no credentials, or a
                // UserAccount credential with a blank username or password. Credentials of any
                // other type are used as they are.
                if (lannotoUser == null || lannotoUser.Credentials == null ||
                    ((lannotoUser.Credentials.CredentialType == CredentialTypes.UserAccount) &&
                        (string.IsNullOrWhiteSpace(((NetworkCredential)lannotoUser.Credentials).Username) || string.IsNullOrWhiteSpace(((NetworkCredential)lannotoUser.Credentials).Password))))
                {
                    this.logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Generating a new user account");

                    // The new user account is assigned a random username and random password
                    UserAccountCredential newUser = CreateLannotoUser();
                    username = newUser.Username;
                    password = newUser.Password;
                }
                else
                {
                    if (lannotoUser.Credentials.CredentialType == CredentialTypes.UserAccount)
                    {
                        NetworkCredential workingCredential = (NetworkCredential)lannotoUser.Credentials;

                        username = workingCredential.Username;
                        password = workingCredential.Password;
                    }
                    else
                    {
                        // Use the standard user account provided by Vellarel with password stored on the AM
                        UserAccountCredential config = (UserAccountCredential)lannotoUser.Credentials;

                        username = config.Username;
                        password = config.Password;
                    }
                }

                // When the account already exists, this method creates nothing and leaves its
                // password alone.
                if (!WindowsUser.AccountExists(username))
                {
                    if (!WindowsUser.CreateLocalAccount(username,
                        password, username, "Auto-generated user required by Vellarel", true, true, false))
                    {
                        // On failure the code and username are traced and null is returned instead
                        // of throwing.
                        this.logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "ALTERR_DriveSharing_002|^|" + username);
                        return null;
                    }

                    // A new GUID becomes the credential ID, and the machine name is recorded as
                    // the domain of the local account just created.
                    Guid newGuid = Guid.NewGuid();

                    // Ensure we return the newly created user account if one was created. Otherwise AM has no access to system
                    return new NetworkCredential(newGuid.ToString(), username, password, machineName);
                }

                return null;
            }
        }

        /// <summary>
        /// Runs on the machine that owns the drive. It picks the share name, makes sure the folder
        /// exists, replaces any share of the same name, grants the account full control, records
        /// \\owner\share and the credentials on localBackupLocation, and then connects to prove the
        /// share. Any failure throws. If security or the test fails, localBackupLocation already
        /// holds the new path and credentials.
        /// </summary>
        public ShareDetails ShareLocation(HostOperatingSystemType hostOperatingSystemType, LocalBackupLocation localBackupLocation, Contracts.Data.Config.LannotoUser lannotoUser,
            string ownerHbaIpAddress, bool isPrimary, bool isRestore, bool includeRootFolderName)
        {
            lock (shareLock)
            {
                string machineName = Environment.MachineName;

                string username, password;
                string credentialID = string.Empty;

                // Credentials are not null-checked; an LannotoUser without credentials fails on
                // the next line.
                if (lannotoUser == null)
                {
                    throw new Exception("ALTERR_DriveSharing_001");
                }

                // A UserAccount credential's ID is carried into the share credentials; for the
                // other type the ID stays empty.
                if (lannotoUser.Credentials.CredentialType == CredentialTypes.UserAccount)
                {
                    NetworkCredential workingCredential = (NetworkCredential)lannotoUser.Credentials;

                    credentialID = workingCredential.ID;
                    username = workingCredential.Username;
                    password = workingCredential.Password;
                }
                else
                {
                    UserAccountCredential workingCredential = (UserAccountCredential)lannotoUser.Credentials;

                    username = workingCredential.Username;
                    password = workingCredential.Password;
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "domain\\username: " + machineName + "\\" + username);

                string shareName;
                if (!string.IsNullOrEmpty(localBackupLocation.SharedAsPath) && localBackupLocation.SharedAsPath.LastIndexOf(@"\", StringComparison.Ordinal) > 0)
                {
                    shareName = localBackupLocation.SharedAsPath.Substring(localBackupLocation.SharedAsPath.LastIndexOf(@"\", StringComparison.Ordinal) + 1, localBackupLocation.SharedAsPath.Length - localBackupLocation.SharedAsPath.LastIndexOf(@"\", StringComparison.Ordinal) - 1);
                }
                else
                {
                    if (isRestore)
                    {
                        // Restore shares get a unique name with the VellarelTemp- prefix and $
                        // suffix. DeleteTemporaryRestoreShare matches exactly this pattern, so
                        // both must change together.
                        shareName = "VellarelTemp-" + Guid.NewGuid() + "$";
                    }
                    else
                    {
                        // The root folder name, or the offsite one for a non-primary location,
                        // goes into the hash, so the two roles on one volume get different share
                        // names.
                        string hashThePath = backupPathProvider.RootFolderName;

                        if (!isPrimary)
                        {
                            hashThePath = backupPathProvider.RootOffsiteFolderName;
                        }

                        // Example: serial 1234ABCD with directory Backups hashes Paths.Combine of
                        // 1234ABCD\Backups and the root folder name; without a directory only the
                        // serial is combined. The same location and role always give the same
                        // name, and the trailing $ makes it a hidden Windows share.
                        shareName = "Vellarel-" +
                            StringUtilities.CalculateMd5Hash(Paths.Combine(localBackupLocation.VolumeSerialNumber + (!String.IsNullOrEmpty(localBackupLocation.Directory) ? @"\" + localBackupLocation.Directory : string.Empty), hashThePath)) + @"$";
                    }
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "shareName: " + shareName);

                // If preparation throws, nothing has been shared yet. The prepared location's
                // ToString then supplies the folder path.
                this.backupLocationPoolManager.PrepareBackupLocation(localBackupLocation);

                // With includeRootFolderName, the root or offsite root folder is appended, chosen
                // by isPrimary. Without it, the location's own path is shared.
                string folderToSharePath =
                    Paths.BasicPathOps.RemoveSlash(Paths.Combine(localBackupLocation.ToString(), includeRootFolderName ? (isPrimary ? this.backupPathProvider.RootFolderName : this.backupPathProvider.RootOffsiteFolderName) : string.Empty));

                // A result of two characters or fewer, such as D:, gets a backslash so it names
                // the drive root rather than a drive-relative path.
                if (folderToSharePath.Length <= 2)
                {
                    folderToSharePath += @"\";
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "folderToSharePath: " + folderToSharePath);

                if (!FolderOp.Exists(folderToSharePath))
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "creating: " + folderToSharePath);
                    FolderOp.Create(folderToSharePath);
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "created: " + folderToSharePath);
                }

                Dictionary<string, string> shareNameAndDescriptionPairs = smbProvider.GetShareNames();

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Checking whether to delete existing share: " + shareName);
                // An existing share with the same name is deleted, so the new share points at this
                // folder with this account. Because backup names are derived, sharing a location
                // again takes this branch.
                if (shareNameAndDescriptionPairs.ContainsKey(shareName))
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting existing share: " + shareName);
                    smbProvider.DeleteShare(shareName);
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleted existing share: " + shareName);
                }

                try
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Creating share: " + shareName);
                    // First create the network share, otherwise setting the account as owner will fail: No mapping between account names and security IDs was done
                    smbProvider.ShareFolder(folderToSharePath, shareName, "Auto-generated share required by Vellarel", username, machineName);
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Created share: " + shareName);
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "smbProvider.ShareFolder", ex);
                    throw;
                }

                // Return this information for use by the central server only
                localBackupLocation.SharedAsPath = @"\\" + (string.IsNullOrEmpty(ownerHbaIpAddress) ? "LOCALHOST" : ownerHbaIpAddress) + @"\" + shareName;
                // The credentials written here match the account the share was created for, with
                // the machine name as domain. The test below uses an equal but separate credential
                // object, and that object is the one returned.
                localBackupLocation.SharedAsCredentials = new NetworkCredential(credentialID, username, password, machineName);

                string accountName;
                if (String.IsNullOrWhiteSpace(machineName))
                {
                    accountName = username;
                }
                else
                {
                    accountName = machineName + @"\" + username;
                }

                try
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Setting security");
                    // Only an Allow entry for FullControl on the folder is added. On error the
                    // message is traced and the exception rethrown unchanged.
                    this.activeDirectoryProvider.SetSecurity(accountName, folderToSharePath, FileSystemRights.FullControl, AccessControlType.Allow);
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Setting security ready");
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "activeDirectoryProvider.SetSecurity Failed", new object[] { ex.Message });
                    // Failed to set the required security/file permissions
                    throw;
                }

                NetworkBackupLocation networkLocationUnderTest = new NetworkBackupLocation { UncPath = localBackupLocation.SharedAsPath, Credential = new NetworkCredential(credentialID, username, password, machineName) };

                this.UpdateUncPathIfRequired(hostOperatingSystemType, networkLocationUnderTest);

                //Impossible to get status until net use is cleared
                Tracer.Info("Clearing net use before testing share", this, nameof(ShareLocation));
                this.NetUserClear();
                // The same status check as IsLocalBackupLocationShared is used. The second clear
                // removes the connection the test opened.
                NetworkLocationStatus status = GetNetworkLocationStatus(networkLocationUnderTest);
                Tracer.Info("Clearing net use after testing share", this, nameof(ShareLocation));
                this.NetUserClear();


                // Only Connected counts as success. NotConnected throws, and the share and
                // permissions created above stay in place.
                if (status.BackupLocationAvailablity != BackupLocationAvailablityStatus.Connected)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "GetNetworkLocationStatus Failed: " + status.BackupLocationAvailablity);
                    throw new Exception("ALTERR_AGENTENVIRONMENTPROVIDER_005");
                }

                return new ShareDetails { Id = localBackupLocation.ID, SharedAsPath = localBackupLocation.SharedAsPath, SharedAsCredentials = networkLocationUnderTest.Credential };
            }
        }

        /// <summary>
        /// Runs net use * /delete /yes through cmd.exe, which removes every network connection of
        /// the current user session without prompting. The command's output is traced, and any
        /// error is traced and ignored.
        /// </summary>
        public void NetUserClear()
        {
            try
            {
                StringBuilder cmdOutput = new StringBuilder();

                using (Process myProcess = new Process())
                {
                    myProcess.StartInfo = new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Normal,
                        FileName = "cmd.exe",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        Arguments = "/c Net Use * /delete /yes"
                    };

                    myProcess.Start();
                    // Reading until the output stream ends waits for cmd.exe to close it, so the
                    // trace holds the whole command output before the process handle is closed.
                    while (!myProcess.StandardOutput.EndOfStream)
                    {
                        cmdOutput.AppendLine(myProcess.StandardOutput.ReadLine());
                    }
                    myProcess.Close();
                }

                Tracer.Info(cmdOutput.ToString(), this, nameof(NetUserClear));
            }
            catch (Exception exception)
            {
                // Continue even if this did not work
                Tracer.Info("Error clearing net use", exception, this, nameof(NetUserClear));
            }
        }
    }
}
