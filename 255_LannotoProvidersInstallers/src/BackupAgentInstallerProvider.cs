/*
 * Installs and uninstalls a backup agent on remote Windows hosts, and keeps a machine-protected
 * file of host credentials. The two credential methods read and rewrite one protected file at
 * UpdateDataPath, merging upserts and deletions by host Id. The public install and uninstall calls
 * pick a local installer file, then run InstallAgent or UninstallAgent on a thread-pool thread
 * through a delegate's BeginInvoke. Those workers open net use connections to the node's drive
 * shares, copy the installer into a Launcher folder under the remote profile path and start it
 * through WMI Win32_Process.Create; install then polls the agent service until it authenticates
 * and reports a matching protocol version. Progress is posted through a captured AsyncOperation to
 * InstallProgressChangedHandler, and the delegate callbacks raise the completion events with the
 * worker's result.
 */
using Lannoto.Base;
using Lannoto.Base.Drives.Internal;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.Comparers;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.FileSystem;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Lannoto.Providers.Installers
{
    /// <summary>
    /// Each install or uninstall call keeps its working state in locals of InstallAgent or
    /// UninstallAgent, so the only things shared between concurrent calls are the readonly fields
    /// below and the three events.
    /// </summary>
    public class BackupAgentInstallerProvider : IBackupAgentInstallerProvider
    {
        #region Class Variables

        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IWindowsConnectionProvider windowsConnectionProvider;
        private readonly string protocolVersion;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Entropy bytes handed to the protector together with the LocalMachine scope; a file
        /// written with one value is expected to be read back with the same value, so changing it
        /// affects every credential file already on disk.
        /// </summary>
        private readonly byte[] entropyKey = Encoding.UTF8.GetBytes("ENTROPY_KEY_PLACEHOLDER");
        /// <summary>
        /// Used by the protector to turn the credential list into text before protecting it and
        /// back again after unprotecting it.
        /// </summary>
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();
        /// <summary>
        /// Built once in the constructor from the serializer and entropy above; both credential
        /// methods go through it for every read and write of UpdateDataPath.
        /// </summary>
        private readonly ProtectedDataFileProtector protectedDataFileProtector;

        /// <summary>
        /// Opens service connections to the freshly installed agent while InstallAgent polls for it
        /// to come up.
        /// </summary>
        private readonly BackupAgentProxyHelper<IBackupAgentService> backupAgentProxyHelper;

        #endregion Class Variables

        #region Ctor and Setup Methods

        /// <summary>
        /// logProvider is optional and a blank logger stands in when it is null; the two providers
        /// are required and throw ArgumentNullException when missing. A null or empty
        /// protocolVersion turns off the version comparison in InstallAgent, which then accepts any
        /// agent that authenticates.
        /// </summary>
        public BackupAgentInstallerProvider(IProfileFolderProvider profileFolderProvider, IWindowsConnectionProvider windowsConnectionProvider, string protocolVersion, ILogProvider logProvider = null)
        {
            //Assign BlankLogProvider if logProvider is null or argument.
            this.logProvider = logProvider ?? new BlankLogProvider();

            if (profileFolderProvider == null)
            {
                throw new ArgumentNullException("profileFolderProvider");
            }

            if (windowsConnectionProvider == null)
            {
                throw new ArgumentNullException("windowsConnectionProvider");
            }

            this.profileFolderProvider = profileFolderProvider;
            this.windowsConnectionProvider = windowsConnectionProvider;
            this.protocolVersion = protocolVersion;
            protectedDataFileProtector = new ProtectedDataFileProtector(jsonSerializer, entropyKey, DataProtectionScope.LocalMachine);

            backupAgentProxyHelper = new BackupAgentProxyHelper<IBackupAgentService>(logProvider);
        }

        #endregion Ctor and Setup Methods

        #region Interface Methods

        /// <summary>
        /// Returns the stored credential list, or an empty list when the file does not exist or
        /// when reading, unprotecting or deserializing throws; such errors are only traced and
        /// never reach the caller.
        /// </summary>
        public List<HostCredentials> UnprotectAndDeserializeHostCredentials()
        {
            var hostCredentialsList = new List<HostCredentials>();

            try
            {
                if (FileOp.Exists(profileFolderProvider.UpdateDataPath))
                {
                    hostCredentialsList = protectedDataFileProtector.UnprotectAndDeserialize<List<HostCredentials>>(profileFolderProvider.UpdateDataPath);
                }
            }
            catch (Exception ex)
            {
                // Swallowing the exception here means a caller cannot tell an unreadable file from
                // a missing one; both give an empty list.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
            return hostCredentialsList;
        }

        /// <summary>
        /// Rewrites the credential file as a merge. Upserts are first filtered to VMM hosts with a
        /// password, deletions are applied to the stored list by Id ignoring case, stored entries
        /// whose Id matches an upsert are dropped, and the result is the upserts followed by the
        /// remaining stored entries. Example: stored A, B, C; delete "b"; upsert A2 (VMM, Id "a")
        /// and D (not VMM) gives D filtered out, B removed, A replaced, so the file holds A2 then
        /// C. Any exception, including SingleOrDefault finding two stored entries with the same Id,
        /// is traced and leaves the file unwritten.
        /// </summary>
        public void SerializeAndProtectHostCredentials(List<HostDei> hostsToUpsert = null, List<string> hostsToDelete = null)
        {
            try
            {
                //Prepare HostCredentials to serialize and protect
                if (hostsToUpsert != null)
                {
                    //Get VMM Hosts Only and Ignore HostDei with Empty Passwords
                    hostsToUpsert = hostsToUpsert.Where(x => x.HostType == HostType.VMM && !string.IsNullOrEmpty(x.Password)).ToList();
                }

                // Starts empty so that, with no usable upserts, the file is rewritten with only
                // the surviving stored entries; with no file and no upserts an empty list is
                // written.
                var hostCredentialsToSerializeAndProtect = new List<HostCredentials>();
                // Stays empty when the file does not exist, so deletions have nothing to act on
                // and the merge keeps only the upserts.
                var hostCredentialsUnprotectedAndDeserialized = new List<HostCredentials>();

                // check if the file already exists
                if (FileOp.Exists(profileFolderProvider.UpdateDataPath))
                {
                    //Get HostCredentialsUnprotectedAndDeserialized
                    hostCredentialsUnprotectedAndDeserialized = protectedDataFileProtector.UnprotectAndDeserialize<List<HostCredentials>>(profileFolderProvider.UpdateDataPath);

                    // Deletions only run when there is a stored list to delete from; Ids not
                    // present are ignored.
                    if (hostsToDelete != null && hostsToDelete.Any())
                    {
                        foreach (var hostId in hostsToDelete)
                        {
                            //1. Check if Found in Database
                            var foundHost = hostCredentialsUnprotectedAndDeserialized.SingleOrDefault(x => x.Id.Equals(hostId, StringComparison.OrdinalIgnoreCase));
                            //2. If Found, Delete From Database
                            if (foundHost != null)
                            {
                                // Removing by reference takes out the single entry SingleOrDefault
                                // matched; a second entry with the same Id would already have made
                                // SingleOrDefault throw.
                                hostCredentialsUnprotectedAndDeserialized.Remove(foundHost);
                            }
                        }
                    }
                }

                // An upsert list that was null, or became empty after filtering, leaves the stored
                // entries untouched apart from the deletions above.
                if (hostsToUpsert != null && hostsToUpsert.Any())
                {
                    //3. If Found, Copy to HostCredentials
                    hostCredentialsToSerializeAndProtect = hostsToUpsert.Select(x => new HostCredentials
                    {
                        Id = x.Id,
                        Domain = x.Domain,
                        HostAddress = x.HostAddress,
                        Username = x.Username,
                        Password = x.Password
                    }).ToList();

                    //Upsert from Database
                    if (hostCredentialsUnprotectedAndDeserialized.Any())
                    {
                        // Dropping the stored entry with the same Id is what turns the later
                        // AddRange into a replace rather than a duplicate; the compare ignores
                        // case, so an upsert with Id "HOST1" replaces a stored "host1".
                        foreach (var host in hostCredentialsToSerializeAndProtect)
                        {
                            //1. Check if Found in Database
                            var foundHost = hostCredentialsUnprotectedAndDeserialized.SingleOrDefault(x => x.Id.Equals(host.Id, StringComparison.OrdinalIgnoreCase));
                            //2. If Found, Delete From Database
                            if (foundHost != null)
                            {
                                // Duplicate Ids inside the upsert list itself are not merged here;
                                // both copies end up in the file.
                                hostCredentialsUnprotectedAndDeserialized.Remove(foundHost);
                            }
                        }
                    }
                }

                //Add Hosts That was not in hostsToUpsert - aka not changed
                hostCredentialsToSerializeAndProtect.AddRange(hostCredentialsUnprotectedAndDeserialized);

                // if the directory doesn't exist, create it
                if (!FolderOp.Exists(profileFolderProvider.TokensFolderParent))
                {
                    // The folder is created before the protected write so that a first save does
                    // not fail on a missing directory, provided UpdateDataPath lies under
                    // TokensFolderParent.
                    FolderOp.Create(profileFolderProvider.TokensFolderParent);
                }

                //Serialize and Protect New Data
                protectedDataFileProtector.SerializeAndProtect(hostCredentialsToSerializeAndProtect, profileFolderProvider.UpdateDataPath);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Returns as soon as the work is queued; cancelled and cancelledReason only report the
        /// local pre-checks, and the real outcome arrives later through InstallCompletedHandler.
        /// The installer is looked for first under the local Program Files subfolder and then
        /// beside the entry assembly.
        /// </summary>
        public void InstallBackupAgentAsync(string node, string domain, string userName, string password,
            string callbackToken, string hostId, out bool cancelled, out OperationCancelledReason cancelledReason)
        {
            // The out values are set before any early return so every path leaves them defined.
            cancelled = false;
            cancelledReason = OperationCancelledReason.None;

            // The entry assembly's folder is the fallback location for the installer file.
            var tokensDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            Log(MethodBase.GetCurrentMethod().Name, $"Calculated App Directory: {tokensDir}");
            // An empty folder name cancels with LocalTokensDirectoryNotSet before any remote work
            // starts.
            if (string.IsNullOrEmpty(tokensDir))
            {
                cancelled = true;
                cancelledReason = OperationCancelledReason.LocalTokensDirectoryNotSet;

                //Return here
                return;
            }
            // Built from this machine's Program Files folder, so the same subfolder path on the
            // local machine is the first place searched.
            var installerDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Vellarel", "VMBackup");
            Log(MethodBase.GetCurrentMethod().Name, $"Calculated Installers Directory: {installerDir}");

            string tokensFilePathPart = null;
            // The log messages call this Program Files location the profile folder; it is the
            // first candidate path for the installer.
            var testFileInProfileFolder = Paths.Combine(installerDir, FileAndFolderNames.InstallerName);
            if (FileOp.Exists(testFileInProfileFolder))
            {
                Log(MethodBase.GetCurrentMethod().Name, FileAndFolderNames.InstallerName + " found in profile folder " + testFileInProfileFolder);
                // A hit here wins over the copy beside the entry assembly.
                tokensFilePathPart = testFileInProfileFolder;
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, FileAndFolderNames.InstallerName + " not found in profile folder. Falling back to installation directory. Path: " + tokensDir);
                // This fallback path is not checked for existence until the File.Exists test
                // below.
                tokensFilePathPart = Path.Combine(tokensDir, FileAndFolderNames.InstallerName);
            }
            // Only a missing fallback can fail this check, since the first branch already
            // confirmed its path; a missing file cancels with RemoteInstallerNotFound.
            if (!File.Exists(tokensFilePathPart))
            {
                cancelled = true;
                cancelledReason = OperationCancelledReason.RemoteInstallerNotFound;

                //Return here
                return;
            }            

            // CreateOperation captures the caller's current SynchronizationContext, so progress
            // posted later from the worker thread is delivered on that context.
            var installMsiAsyncOperation = AsyncOperationManager.CreateOperation(0);
            // The delegate type matches both InstallAgent and UninstallAgent, letting either be
            // queued the same way.
            var installUsingTokensCaller = new InstallAgentDelegate(InstallAgent);
            // BeginInvoke runs InstallAgent on a thread-pool thread with netUse true so the worker
            // opens its own share connections; the delegate itself is passed as state so
            // InstallAgentCallback can call EndInvoke on it.
            installUsingTokensCaller.BeginInvoke(tokensFilePathPart, node, domain, userName, password, true, callbackToken, hostId, installMsiAsyncOperation, InstallAgentCallback, installUsingTokensCaller);
        }

        //Uninstall Agent
        public void UninstallBackupAgentAsync(string node, string domain, string userName, string password,
            string callbackToken, string hostId, out bool cancelled, out OperationCancelledReason cancelledReason)
        {
            // Same pre-check contract as the install call: the outs only describe local failures
            // found before queueing.
            cancelled = false;
            cancelledReason = OperationCancelledReason.None;

            // Unlike the install call, the folder comes from this assembly's own CodeBase, turned
            // from a file URI into a local path by LocalPath.
            var tokensDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            if (string.IsNullOrEmpty(tokensDir))
            {
                cancelled = true;
                cancelledReason = OperationCancelledReason.LocalTokensDirectoryNotSet;

                //Return here
                return;
            }
            // Uninstall only looks beside this assembly; it has no Program Files lookup of its
            // own, although UninstallAgent later prefers an installer already present on the
            // remote host.
            var tokensFilePathPart = Path.Combine(tokensDir, FileAndFolderNames.InstallerName);

            var osType = windowsConnectionProvider.GetOperatingSystem(node, userName, password, domain);
            if (osType == HostOperatingSystemType.Server_2008_R2_or_Newer ||
                osType == HostOperatingSystemType.Server_FailoverCluster_2008_or_Newer ||
                osType == HostOperatingSystemType.Server_2019_or_Newer)
            {
                tokensFilePathPart = Path.Combine(tokensDir, FileAndFolderNames.InstallerName);
            }

            // A missing installer cancels with RemoteInstallerNotFound and nothing is queued.
            if (!File.Exists(tokensFilePathPart))
            {
                cancelled = true;
                cancelledReason = OperationCancelledReason.RemoteInstallerNotFound;

                //Return here
                return;
            }

            // As with install, the captured operation lets UpdateProgress deliver progress on the
            // caller's context.
            var uninstallMsiAsyncOperation = AsyncOperationManager.CreateOperation(0);
            var uninstallUsingTokensCaller = new InstallAgentDelegate(UninstallAgent);
            // The outcome of the uninstall is reported through UninstallAgentCallback and
            // UninstallCompletedHandler, not through the out parameters.
            uninstallUsingTokensCaller.BeginInvoke(tokensFilePathPart, node, domain, userName, password, true,
                callbackToken, hostId, uninstallMsiAsyncOperation, UninstallAgentCallback, uninstallUsingTokensCaller);
        }

        #endregion Interface Methods

        #region Properties and Events

        /// <summary>
        /// Raised through AsyncOperation.Post, so handlers run on the context captured when the
        /// install or uninstall call was made; both install and uninstall report progress here.
        /// </summary>
        public event EventHandler<InstallProgressChangedEventArgs> InstallProgressChangedHandler;

        /// <summary>
        /// Raised from the thread-pool thread that ran InstallAgent, not on the caller's context,
        /// so handlers that touch UI must marshal themselves.
        /// </summary>
        public event EventHandler<InstallCompletedEventArgs> InstallCompletedHandler;

        /// <summary>
        /// Raised from the worker thread like the install completion, and without the credentials
        /// that the install completion carries.
        /// </summary>
        public event EventHandler<InstallCompletedEventArgs> UninstallCompletedHandler;

        #endregion Properties and Events

        #region Private methods

        //Authenticate via NetUse
        private bool AuthenticateUsingNetUse(string uncPath, string domain, string userName, string password, out UncConnection uncAccess)
        {
            // The out connection is created before trying, so on failure the caller can still read
            // LastError from it and dispose it in a finally block.
            uncAccess = new UncConnection();
            if (!uncAccess.NetUseWithCredentials(uncPath, userName, domain, password))
            {
                // Unable to authenticate
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves an existing remote profile folder aside when it belongs to a different agent
        /// installation. If the folder exists and the session data file in it holds text different
        /// from GetAgentId(), the folder is renamed with a local timestamp suffix in the form
        /// _yyyyMMdd_HHmmss; with no session file the folder is left alone. All errors are logged
        /// and swallowed so the install continues regardless.
        /// </summary>
        private void CheckAndRenameBackupAgentProfileFolder(string node, string remoteMasterPath)
        {
            try
            {
                // remoteMasterPath is already in share form such as C$\Some\Path, so this yields
                // \\node\C$\Some\Path\ on the remote host.
                var mergedRemoteMasterPath = @"\\" + node + @"\" + remoteMasterPath + @"\";
                if (Directory.Exists(mergedRemoteMasterPath))
                {
                    var mergedRemoteSessionDataPath = @"\\" + node + @"\" +
                                                      FileUtilities.RemoveFinalSlashFromPath(profileFolderProvider.AgentSessionData.Replace(":", "$"));
                    if (File.Exists(mergedRemoteSessionDataPath))
                    {
                        // The whole file text is compared with ordinal Equals, so any trailing
                        // newline or whitespace in the file counts as a different id and triggers
                        // the rename.
                        var installationId = File.ReadAllText(mergedRemoteSessionDataPath);
                        if (!installationId.Equals(windowsConnectionProvider.GetAgentId()))
                        {
                            Directory.Move(mergedRemoteMasterPath, FileUtilities.RemoveFinalSlashFromPath(mergedRemoteMasterPath) + "_" + DateTime.Now.ToString(@"yyyyMMdd_HHmmss"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Move Profile Folder", ex);
            }
        }

        #endregion Private methods

        #region Async Install Methods

        /// <summary>
        /// Worker for the asynchronous install; it runs on a thread-pool thread and reports through
        /// a result object rather than by throwing. Steps in order: open share connections,
        /// uninstall any earlier agent found under remote Program Files, retire a foreign profile
        /// folder, copy the installer into the remote Launcher folder, start it through WMI, then
        /// poll the agent service. Each failure path returns Outcome false with an error code;
        /// success returns the credentials so the completion event can hand them on.
        /// </summary>
        internal InstallCompletedSerializable InstallAgent(string localMsiPath, string node, string domain, string userName,
            string password, bool netUse, string callbackToken, string hostId, AsyncOperation async)
        {
            // Declared outside the try so the finally block can dispose whichever connections were
            // opened.
            UncConnection primaryUncAccess = null, secondaryUncAccess = null;
            try
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name,"Install Agent on " + node);
                // Every progress report in this class passes 0 percent; the activity text carries
                // the stage.
                UpdateProgress(async, 0, StringResources.PreparingForRemoteInstallOfAgent, node, callbackToken, null);

                // Turns the local profile parent into share-relative form, e.g.
                // C:\ProgramData\App\ becomes C$\ProgramData\App, on the assumption that the node
                // uses the same layout.
                var remoteMasterPath = FileUtilities.RemoveFinalSlashFromPath(profileFolderProvider.ProfileFolderParent.Replace(":", "$"));
                var remoteProgamFiles = FileUtilities.RemoveFinalSlashFromPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(":", "$"));

                if (netUse)
                {
                    // Authenticate via NetUse
                    var primaryUncPath = $@"\\{node}\{remoteMasterPath.Substring(0,2)}";
                    // Substring(0,2) keeps the share name, e.g. C$, giving \\node\C$; a profile
                    // path shorter than two characters would throw here and end in the outer catch
                    // with code 004.
                    if (!AuthenticateUsingNetUse(primaryUncPath, domain, userName, password, out primaryUncAccess))
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - Net Use Error: " + primaryUncAccess.LastError);
                        return new InstallCompletedSerializable(node, false, callbackToken, hostId,
                        ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SUBAGENTINSTALLER_001" + "|^|" + primaryUncPath + "|^|" + primaryUncAccess.LastError), "", Contracts.Data.Messages.ErrorMessageOperationType.InstallAgent, Contracts.Data.Messages.ErrorMessageSeverity.Error));
                    }

                    // A second connection is needed only when Program Files sits on a different
                    // drive from the profile folder; on the same drive the paths compare equal
                    // ignoring case and no second connection is made.
                    var secondaryUncPath = $@"\\{node}\{remoteProgamFiles.Substring(0,2)}";
                    //Do not authenticate twice
                    if (!primaryUncPath.Equals(secondaryUncPath, StringComparison.OrdinalIgnoreCase) && !AuthenticateUsingNetUse(secondaryUncPath, domain, userName, password, out secondaryUncAccess))
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - Net Use Error: " + secondaryUncAccess.LastError);
                        return new InstallCompletedSerializable(node, false, callbackToken, hostId,
                        ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SUBAGENTINSTALLER_002" + "|^|" + primaryUncPath + "|^|" + primaryUncAccess.LastError), "", Contracts.Data.Messages.ErrorMessageOperationType.InstallAgent, Contracts.Data.Messages.ErrorMessageSeverity.Error));
                    }
                }

                // Get our destination Address and paths
                var remoteMsiPath = @"\\" + node + @"\" + remoteProgamFiles + @"\Vellarel\VMBackup\VMBackup.SubAgent.exe";
                // remoteMsiPath is the installed agent executable and this is the installer kept
                // beside it; finding the installer there is taken as the sign of an earlier
                // install that must be removed first.
                var remoteMsiPathInProfileFolder = @"\\" + node + @"\" + remoteProgamFiles + @"\Vellarel\VMBackup\" + FileAndFolderNames.InstallerName;

                if (File.Exists(remoteMsiPathInProfileFolder))
                {
                    //Start of additional debug info
                    if (File.Exists(remoteMsiPath))
                    {
                        try
                        {
                            Tracer.Info("Checking what version is the remove backup agent", this, "InstallAgent");
                            // The remote executable's file version is only traced for diagnosis
                            // and does not affect the flow.
                            var vmbAgentVersion = FileVersionInfo.GetVersionInfo(remoteMsiPath).FileVersion;
                            Tracer.Info("Agent Vesion :" + protocolVersion + " vs Remote: " + vmbAgentVersion, this, "InstallAgent");
                        }
                        catch (Exception ex)
                        {
                            Tracer.Info("Failed to Check remote VM agent", ex, this, "InstallAgent");
                        }
                    }
                    //End of additional debug info
                    UpdateProgress(async, 0, StringResources.RemovingOldVersion, node, callbackToken, null);
                    // netUse is false because the shares are already connected; the returned
                    // result is ignored, so a failed uninstall does not stop the new install.
                    UninstallAgent(remoteMsiPathInProfileFolder, node, domain, userName, password, false, callbackToken, hostId, async); // nodes never need NetUse here, as already authenticated
                    // Waits for the old agent executable to disappear: up to 12 checks 5 seconds
                    // apart, plus 5 more seconds once it is gone, then the fixed 10 seconds below.
                    // So the pause runs from 15 seconds (gone at the first check) to 70 seconds
                    // (never gone).
                    for (var waitloops = 0; waitloops < 12; waitloops++)
                    {
                        if (!File.Exists(remoteMsiPath))
                        {
                            Thread.Sleep(5000);
                            break;
                        }

                        Thread.Sleep(5000);
                    }

                    Thread.Sleep(10000);
                }

                // Local-drive form of the profile path, used inside the command line that executes
                // on the node, where the node sees its own drive letters.
                var remoteInstallStringMasterFolderLocal = FileUtilities.RemoveFinalSlashFromPath(profileFolderProvider.ProfileFolderParent);
                CheckAndRenameBackupAgentProfileFolder(node, remoteMasterPath);
                // UNC form of the same Launcher folder, used for creating the folder and copying
                // the file from this machine.
                var remoteInstallStringLauncherDirectoryUnc = @"\\" + node + @"\" + remoteMasterPath + @"\Launcher";
                var msiFileName = Path.GetFileName(localMsiPath);
                // Runs the copied installer from the node's Launcher folder in quiet install mode
                // without restart, writing a log beside it and passing three tag properties set to
                // 0.
                var installCommand = remoteInstallStringMasterFolderLocal + @"\Launcher\" + @msiFileName + " /i /quiet /norestart /log \"" + remoteInstallStringMasterFolderLocal + "\\Launcher\\VellarelInstall.log\" MANAGEMENTTOOLSTAG=0 BACKUPSERVERTAG=0 BACKUPENGINETAG=0";
                // WMI Create takes its arguments as an object array whose first entry is the
                // CommandLine parameter.
                var processStartInfo = new object[] { installCommand };

                // The command line holds no credentials, so it can be logged as is.
                Log("InstallAgent", "Running to " + node + " with command: [" + installCommand + "]");

                if (!Directory.Exists(remoteInstallStringLauncherDirectoryUnc))
                {
                    Directory.CreateDirectory(remoteInstallStringLauncherDirectoryUnc); // uses impersonation
                }

                try
                {
                    // An old copy is removed first because the File.Copy below does not overwrite;
                    // if this delete fails and the file remains, the copy throws and the method
                    // returns code 004.
                    File.Delete($@"{remoteInstallStringLauncherDirectoryUnc}\{msiFileName}");
                }
                catch (Exception deleteException)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - Cannot delete MSI File for node " + node + " - Warning: " + deleteException.Message);
                }

                UpdateProgress(async, 0, StringResources.CopyingInstallerFilesToNode, node, callbackToken, null);
                // File.Copy without overwrite throws when the target exists, which ends in the
                // outer catch.
                File.Copy(localMsiPath, $@"{remoteInstallStringLauncherDirectoryUnc}\{msiFileName}"); // uses impersonation
                Log(MethodBase.GetCurrentMethod().Name,
                    $"File for node: {node} copied from {localMsiPath} to {remoteInstallStringLauncherDirectoryUnc + "\\" + msiFileName}");

                UpdateProgress(async, 0, StringResources.InstallingAgent, node, callbackToken, null);

                //Call MSI remotely and install the agent
                var installerMgtClass = new ManagementClass(
                    new ManagementScope(@"\\" + node + @"\root\cimv2")
                    {
                        Options =
                        {
                            Username = !string.IsNullOrEmpty(domain) ? domain + @"\" + userName : userName,
                            Password = password
                        }
                    },
                    new ManagementPath("Win32_Process"), new ObjectGetOptions());

                // Win32_Process.Create only starts the process on the node and its return value is
                // discarded; whether the install worked is decided solely by the polling loop that
                // follows.
                installerMgtClass.InvokeMethod("Create", processStartInfo);
                UpdateProgress(async, 0, StringResources.ConfiguringAgent, node, callbackToken, null);

                Log(MethodBase.GetCurrentMethod().Name, $"MSI for node: {node} has been remotely executed");

                #region Check installation was successful

                //Wait 10 seconds to give time for the subagent to boot up
                Thread.Sleep(10000);

                Log(MethodBase.GetCurrentMethod().Name, "Start checking whether Backup Agent " + node + " has started");

                // Both flags are written inside the connection callback; processCompleted marks
                // that a decision was reached, and versionMismatch starts true so a decision is
                // only a success when the callback clears it.
                var versionMismatch = true;
                var processCompleted = false;

                //Sub Agent start waiting loop
                for (int i = 0; i < 48; i++)
                {
                    // Up to 48 attempts: a connection exception sleeps 5 seconds, while a failed
                    // authentication or version call sleeps 10 seconds inside the callback, so the
                    // loop waits roughly 4 to 8 minutes plus connection time before giving up.
                    Log(MethodBase.GetCurrentMethod().Name, $"Start checking whether number {i} of 47 attempts for backup agent to boot");
                    try
                    {
                        var remoteUser = !string.IsNullOrEmpty(domain) ? domain + @"\" + userName : userName;
                        var connectionDetails = new BackupAgentConnectionDetails { ServerAddress = node, Username = remoteUser, Password = password };
                        // Exceptions from opening the connection or from inside the callback land
                        // in the catch below and count as the agent not yet running; a return
                        // inside the callback only leaves the callback, and the loop goes on.
                        backupAgentProxyHelper.OpenConnection(connectionDetails, (BackupAgentProxy) =>
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - SubAgent has been installed and is currently running");

                            string errorMessage;
                            // The agent is checked with the same credentials used for the install,
                            // passing the domain separately from the user name.
                            var authResult = BackupAgentProxy.Authenticate(userName, password, domain, out errorMessage);
                            if (authResult.ReturnResult != ServiceReturnResult.Ok)
                            {
                                Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - Failed to authenticate Sub Agent. Return Result: " + authResult.ReturnResult.ToString());
                                Thread.Sleep(10000);
                                return;
                            }
                            Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - SubAgent has been successfully authenticated");

                            #region Version Mismatch

                            // Without a protocol version to compare, any authenticated agent
                            // counts as a success.
                            if (!string.IsNullOrEmpty(protocolVersion))
                            {
                                string subAgentVersion;
                                authResult = BackupAgentProxy.GetProtocolVersion(out subAgentVersion);
                                if (authResult.ReturnResult == ServiceReturnResult.Ok)
                                {
                                    // Any nonzero comparison counts as a mismatch, and the loop
                                    // ends at once with a failure rather than retrying, since a
                                    // reinstall will not change the version.
                                    if (VersionComparing.CompareTwoClientVersions(protocolVersion, subAgentVersion) != 0)
                                    {
                                        versionMismatch = true;
                                        processCompleted = true;
                                        Log(MethodBase.GetCurrentMethod().Name, $"A version mismatch was detected. AgentVersion is: {protocolVersion} while SubAgentVersion is: {subAgentVersion}");
                                    }
                                    else
                                    {
                                        versionMismatch = false;
                                        processCompleted = true;
                                        Log(MethodBase.GetCurrentMethod().Name, "Correct version detected. Process is successful");
                                    }
                                }
                                else
                                {
                                    // A failed version query is treated like a not-yet-ready
                                    // agent: wait 10 seconds and try again on the next attempt.
                                    Log(MethodBase.GetCurrentMethod().Name, $"RemoteInstall - Version Mismatch call has failed with result: {authResult.ReturnResult} and message: {authResult.ReturnMessage}");
                                    Thread.Sleep(10000);
                                    return;
                                }
                            }
                            else
                            {
                                versionMismatch = false;
                                processCompleted = true;
                                Log(MethodBase.GetCurrentMethod().Name, "ProductVersion was not passed so version mismatch will not be checked");
                            }

                            #endregion
                        });

                        // processCompleted stays false when the callback returned early or was
                        // never reached, and the loop moves on to its next attempt.
                        if (processCompleted)
                        {
                            if (!versionMismatch)
                            {
                                Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - SubAgent is connected, authenticated and versions match. Process is completed");
                                // The password is handed back as a SecureString so the completion
                                // event can carry the credentials that worked.
                                return new InstallCompletedSerializable(node, true, callbackToken, hostId)
                                {
                                    Username = userName,
                                    Password = password.ToSecureString(),
                                    Domain = domain
                                };
                            }
                            else
                            {
                                Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - SubAgent is installed but there is a version mismatch. Process failed");
                                // Error code 008 marks an agent that installed and authenticated
                                // but reported a different protocol version.
                                return new InstallCompletedSerializable(node, false, callbackToken, hostId,
                                ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SUBAGENTINSTALLER_008"), "", Contracts.Data.Messages.ErrorMessageOperationType.InstallAgent, Contracts.Data.Messages.ErrorMessageSeverity.Error));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, $"RemoteInstall - SubAgent not yet running: " + ex.Message);
                        Thread.Sleep(5000);
                    }
                }

                // Reached only after all 48 attempts failed to reach a decision; the failure
                // carries code 003.
                Log(MethodBase.GetCurrentMethod().Name, "All attempts to connect to the SubAgent failed. Returning failure");
                return new InstallCompletedSerializable(node, false, callbackToken, hostId,
                        ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SUBAGENTINSTALLER_003"), "", Contracts.Data.Messages.ErrorMessageOperationType.InstallAgent, Contracts.Data.Messages.ErrorMessageSeverity.Error));

                #endregion
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including WMI or file copy failures, becomes
                // a failed result with code 004 and the original exception as inner exception.
                Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - Error: " + ex.Message);
                return new InstallCompletedSerializable(node, false, callbackToken, hostId,
                        ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SUBAGENTINSTALLER_004", ex), "", Contracts.Data.Messages.ErrorMessageOperationType.InstallAgent, Contracts.Data.Messages.ErrorMessageSeverity.Error));
            }
            finally
            {
                // Dispose NetUse
                try
                {
                    // Either connection may be null: the second is skipped when both shares are
                    // the same drive, and neither exists when netUse is false.
                    primaryUncAccess?.Dispose();
                    secondaryUncAccess?.Dispose();
                }
                catch (Exception netUserException)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - Cannot Dispose NetUse Error: " + netUserException.Message);
                }
            }
        }

        /// <summary>
        /// Worker for uninstall, used two ways: queued by UninstallBackupAgentAsync with netUse
        /// true and a local installer path, or called directly by InstallAgent with netUse false
        /// and the remote installer path. An installer already present under the node's Program
        /// Files subfolder is preferred over copying the given file. The uninstall process is
        /// started through WMI and given a fixed 10 seconds; its own exit result is not checked, so
        /// the method reports success whenever no exception was thrown.
        /// </summary>
        internal InstallCompletedSerializable UninstallAgent(string localMsiPath, string node, string domain,
            string userName, string password, bool netUse, string callbackToken, string hostId, AsyncOperation async)
        {
            // Declared outside the try so the finally block can dispose them on every path.
            UncConnection uncAccess = null, secondaryUncAccess = null;
            try
            {
                // Get our destination Address and paths
                var remoteProgamFiles = FileUtilities.RemoveFinalSlashFromPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(":", "$"));
                // Same share-relative form as in InstallAgent, e.g. C:\ProgramData\App\ becomes
                // C$\ProgramData\App.
                var remoteMasterPath = FileUtilities.RemoveFinalSlashFromPath(profileFolderProvider.ProfileFolderParent.Replace(":", "$"));

                // Authenticate via NetUse
                if (netUse)
                {
                    // As in InstallAgent, the first two characters give the drive share for the
                    // profile folder.
                    var primaryUncPath = $@"\\{node}\{remoteMasterPath.Substring(0, 2)}";
                    if (!AuthenticateUsingNetUse(primaryUncPath, domain, userName, password, out uncAccess))
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - Net Use Error: " + uncAccess.LastError);
                        return new InstallCompletedSerializable(node, false, callbackToken, hostId,
                        ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SUBAGENTINSTALLER_005" + "|^|" + primaryUncPath + "|^|" + uncAccess.LastError), "", Contracts.Data.Messages.ErrorMessageOperationType.InstallAgent, Contracts.Data.Messages.ErrorMessageSeverity.Error));
                    }

                    // A second share connection is opened only when Program Files is on another
                    // drive.
                    var secondaryUncPath = $@"\\{node}\{remoteProgamFiles.Substring(0, 2)}";
                    //Do not authenticate twice
                    if (!primaryUncPath.Equals(secondaryUncPath, StringComparison.OrdinalIgnoreCase) && !AuthenticateUsingNetUse(secondaryUncPath, domain, userName, password, out secondaryUncAccess))
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - Net Use Error: " + secondaryUncAccess.LastError);
                        return new InstallCompletedSerializable(node, false, callbackToken, hostId,
                        ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SUBAGENTINSTALLER_006" + "|^|" + primaryUncPath +"|^|"+ uncAccess.LastError), "", Contracts.Data.Messages.ErrorMessageOperationType.InstallAgent, Contracts.Data.Messages.ErrorMessageSeverity.Error));
                    }
                }

                // Starts as the caller's file and is replaced below when the node already holds an
                // installer.
                var remoteMsiPath = localMsiPath;
                var remoteInstallStringMasterFolderLocal = FileUtilities.RemoveFinalSlashFromPath(profileFolderProvider.ProfileFolderParent);
                var remoteMsiPathInProfileFolder = @"\\" + node + @"\" + remoteProgamFiles + @"\Vellarel\VMBackup\" + FileAndFolderNames.InstallerName;
                var isUsingLocalUninstaller = false;

                // When the installer already sits on the node, it is used in place of a copy and
                // is deleted after the uninstall.
                if (File.Exists(remoteMsiPathInProfileFolder))
                {
                    remoteMsiPath = remoteMsiPathInProfileFolder;
                    isUsingLocalUninstaller = true;
                }

                // Do not NetUse as already logged into remote host
                UpdateProgress(async, 0, StringResources.PreparingForRemoteUninstallOfAgent, node, callbackToken, null);
                var remoteInstallStringLauncherDirectoryUnc = $@"\\{node}\{remoteMasterPath}\Launcher";
                var msiFileName = Path.GetFileName(remoteMsiPath);
                // Runs the installer from the node's Launcher folder in quiet uninstall mode
                // without restart, logging beside it.
                var processStartInfo = new object[] { remoteInstallStringMasterFolderLocal + @"\Launcher\" + @msiFileName + " /uninstall /q /norestart /log \"" + remoteInstallStringMasterFolderLocal + "\\Launcher\\VellarelUninstall.log\"" };

                if (!Directory.Exists(remoteInstallStringLauncherDirectoryUnc))
                {
                    Directory.CreateDirectory(remoteInstallStringLauncherDirectoryUnc); // uses impersonation
                }

                // The copy only happens when no installer was found on the node.
                if (!isUsingLocalUninstaller)
                {
                    Tracer.Info("Copying from " + remoteMsiPath + " to " + remoteInstallStringLauncherDirectoryUnc + "\\" + msiFileName, this, "UninstallAgent");
                    UpdateProgress(async, 0, StringResources.CopyingInstallerFilesToNode, node, callbackToken, null);
                    // Unlike InstallAgent, no earlier copy is deleted first, so an existing file
                    // of that name in Launcher makes this copy throw and the method returns code
                    // 007.
                    File.Copy(remoteMsiPath, $@"{remoteInstallStringLauncherDirectoryUnc}\{msiFileName}"); // uses impersonation
                }

                UpdateProgress(async, 0, StringResources.UninstallingAgent, node, callbackToken, null);

                var managementScope = new ManagementScope(@"\\" + node + @"\root\cimv2")
                {
                    Options =
                    {
                        Username = !string.IsNullOrEmpty(domain) ? domain + @"\" + userName : userName,
                        Password = password
                    }
                };

                Tracer.Info("Running Uninstall on " + node, this, "UninstallAgent");

                var installerMgtClass = new ManagementClass(managementScope, new ManagementPath("Win32_Process"), new ObjectGetOptions());
                // As in install, Create only starts the remote process and its return value is
                // discarded.
                installerMgtClass.InvokeMethod("Create", processStartInfo);

                UpdateProgress(async, 0, StringResources.FinalizingUninstall, node, callbackToken, null);
                // A fixed 10 second pause stands in for waiting on the uninstall process, which is
                // not tracked.
                Thread.Sleep(10000);

                try
                {
                    if (isUsingLocalUninstaller)
                    {
                        // Only the installer found on the node is deleted; a copied installer
                        // stays in the Launcher folder.
                        File.Delete(remoteMsiPath);
                    }
                }
                catch (Exception deleteException)
                {
                    // A failed delete is only traced; the uninstall still counts as successful.
                    Tracer.Info("RemoteUninstall - Cannot delete MSI File - Warning: " + deleteException.Message, this, "UninstallAgent");
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "RemoteUninstall - Error: " + ex.Message);
                // Every exception in the steps above becomes a failed result with code 007 and the
                // original exception as inner exception.
                return new InstallCompletedSerializable(node, false, callbackToken, hostId,
                        ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SUBAGENTINSTALLER_007", ex), "", Contracts.Data.Messages.ErrorMessageOperationType.InstallAgent, Contracts.Data.Messages.ErrorMessageSeverity.Error));
            }
            finally
            {
                // Runs on every path, including the early returns after a failed net use.
                Tracer.Info("Exit uninstall for " + node, this, "UninstallAgent");
                // Dispose NetUse
                try
                {
                    uncAccess?.Dispose();
                    secondaryUncAccess?.Dispose();
                }
                catch (Exception netUserException)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "RemoteInstall - Cannot Dispose NetUse Error: " + netUserException.Message);
                }
            }

            // Reached only when the try block finished without returning early, and reports
            // success regardless of what the remote uninstall process did.
            return new InstallCompletedSerializable(node, true, callbackToken, hostId)
            {
                Domain = domain,
                Username = userName,
                Password = password.ToSecureString()
            };
        }

        /// <summary>
        /// One signature shared by InstallAgent and UninstallAgent so both can be queued through
        /// BeginInvoke and finished with EndInvoke in the callbacks.
        /// </summary>
        private delegate InstallCompletedSerializable InstallAgentDelegate(string localMsiPath, string node, string domain,
            string userName, string password, bool netUse, string callbackToken, string hostId, AsyncOperation async);

        protected void OnInstallCompleted(InstallCompletedEventArgs e)
        {
            // With no subscribers the null-conditional call simply does nothing.
            InstallCompletedHandler?.Invoke(this, e);
        }

        protected void OnUninstallCompleted(InstallCompletedEventArgs e)
        {
            UninstallCompletedHandler?.Invoke(this, e);
        }

        protected void OnInstallProgressChanged(InstallProgressChangedEventArgs e)
        {
            InstallProgressChangedHandler?.Invoke(this, e);
        }

        private void InstallAgentCallback(IAsyncResult ar)
        {
            // The delegate was passed as the async state, so casting it back allows EndInvoke;
            // InstallAgent turns its failures into a result object, so this normally hands back
            // that result.
            var result = ((InstallAgentDelegate) ar.AsyncState).EndInvoke(ar);
            // The install completion carries the domain, user name and SecureString password of a
            // successful install so a subscriber can keep them.
            OnInstallCompleted(new InstallCompletedEventArgs(result.HostAddress, result.Outcome, result.Error, result.CallbackToken, result.HostId)
            {
                Domain = result.Domain,
                Username = result.Username,
                Password = result.Password
            });
        }

        private void UninstallAgentCallback(IAsyncResult ar)
        {
            // Same EndInvoke pattern as the install callback.
            var result = ((InstallAgentDelegate) ar.AsyncState).EndInvoke(ar);
            // The uninstall completion carries only the host, outcome, error, callback token and
            // host Id, not the credentials.
            OnUninstallCompleted(new InstallCompletedEventArgs(result.HostAddress, result.Outcome, result.Error, result.CallbackToken, result.HostId));
        }

        /// <summary>
        /// The percentage is always 0 and userState always null in this class's calls; the activity
        /// string carries the stage.
        /// </summary>
        private void UpdateProgress(AsyncOperation async, int progressPercentage, string activity, string node, string callbackToken, object userState)
        {
            var eventArgs = new InstallProgressChangedEventArgs(progressPercentage, activity, node, callbackToken, userState);

            // Post delivers the event on the SynchronizationContext captured by CreateOperation,
            // so subscribers see progress on the caller's context instead of the worker thread.
            async.Post(e => OnInstallProgressChanged((InstallProgressChangedEventArgs)e), eventArgs);
        }

        #endregion Async Install Methods

        #region Logger

        /// <summary>
        /// Labels each message with the runtime type name and method name before tracing, choosing
        /// the overload that also records the exception when one is given.
        /// </summary>
        protected void Log(string methodName, string message, Exception ex = null)
        {
            if (ex == null)
            {
                // GetType() gives the runtime type, so a derived class's name appears in the
                // label.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
            }
        }

        #endregion Logger
    }
}
