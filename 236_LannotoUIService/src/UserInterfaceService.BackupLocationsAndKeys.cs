/*
 * Serves backup-location, directory-browsing, drive, master-key and restore requests from the user
 * interface by forwarding them to the agent service and wrapping the outcome in a SimpleResponse.
 * Most methods open one agent connection through proxy.OpenConnection and make their calls inside
 * the delegate. They pass results out through captured locals and error flags, which are read only
 * after the connection call returns. Structured payloads are serialized to JSON text before they
 * go into the response. Any exception is traced through logProvider and becomes a failure with
 * UnknownError and a method-specific resource key, except in ListDirectory, which returns an empty
 * list instead.
 */
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Base.Extensions;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Security;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using JsonSerializer = Lannoto.Base.Utilities.DataSerializers.JsonSerializer;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Asks the agent for the availability status of a backup location, optionally on a named
        /// host, and for available file locations also checks whether the location is shared. The
        /// host lookup runs only when hostId is non-empty. Otherwise host stays null, and the
        /// status call goes ahead only if hostResult, still its freshly constructed value, reports
        /// Success. Failures inside the delegate are recorded in hostError or statusError and
        /// reported after the connection call returns.
        /// </summary>
        public SimpleResponse GetBackupLocationStatus(BackupLocationBrief backupLocationBrief, String hostId = "")
        {
            try
            {
                bool hostError = false;
                bool statusError = false;
                var hostResult = new AgentServiceReturn();
                var statusResult = new AgentServiceReturn();

                var backupLocationStatus = new BackupLocationStatusBrief();

                // The Long timeout type is used for a delegate that can make up to three agent
                // calls in sequence.
                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        Host host = null;
                        if (!String.IsNullOrEmpty(hostId))
                        {
                            hostResult = serviceProxy.ConfigGetHost(Session.Instance.SessionToken, hostId, true, out host);
                        }

                        if (hostResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            BackupLocationStatus status;
                            statusResult = serviceProxy.GetBackupLocationStatus(Session.Instance.SessionToken, host, BackupLocationMapper.MapBackupLocation(backupLocationBrief),  out status);

                            if (statusResult.ReturnResult != AgentServiceReturnResult.Success)
                            {
                                statusError = true;
                                // Returning here leaves only the delegate, not the method;
                                // statusError makes the code after OpenConnection return the
                                // failure.
                                return;
                            }

                            // The brief is mapped before the share check, so the check overwrites
                            // only the validity fields of an already populated brief.
                            backupLocationStatus = BackupLocationMapper.MapStatus(status);

                            // Only file locations whose availability is Ok get the share check;
                            // any other type or availability keeps whatever validity MapStatus
                            // produced.
                            if (status.BackupLocationAvailablity == BackupLocationAvailablityStatus.Ok && backupLocationBrief.LocationType == LocationType.File)
                            {
                                bool isShared;
                                var shareResult = serviceProxy.IsLocalBackupLocationShared(Session.Instance.SessionToken, host, (LocalBackupLocation)BackupLocationMapper.MapBackupLocation(backupLocationBrief), out isShared);


                                // A failed share query does not fail the method. The delegate
                                // exits with the brief marked invalid under resource key
                                // ALTERR_USERINTERFACESERVICE_198, and the method still returns
                                // success carrying that brief.
                                if (shareResult.ReturnResult != AgentServiceReturnResult.Success)
                                {
                                    backupLocationStatus.ValiditySuccess = false;
                                    backupLocationStatus.ValidityFailedReason =
                                        Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_198");
                                    return;
                                }
                                // An unshared location is marked invalid with a reason; a shared
                                // one gets an empty reason, replacing anything MapStatus set.
                                backupLocationStatus.ValiditySuccess = isShared;
                                backupLocationStatus.ValidityFailedReason = !isShared
                                    ? Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_199")
                                    : string.Empty;
                            }
                        }
                        else
                        {
                            hostError = true;
                        }
                    },
                    timeoutType: AgentServiceClientManager.AgentServiceTimeoutType.Long);

                // The two flags never both end up set, because the status call only happens after
                // a successful host lookup.
                if (hostError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_200", hostResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                        MethodBase.GetCurrentMethod().Name, hostResult);
                }
                if (statusError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_201", statusResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                        MethodBase.GetCurrentMethod().Name, statusResult);
                }

                // Validity failures travel inside the serialized brief, so a success response
                // built here can still describe an unusable location.
                return ResponseMapper.MapSuccess((new JsonSerializer()).Serialize(backupLocationStatus));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_202", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Builds a display description locally from the mapped backup location without opening an
        /// agent connection, so only mapping or formatting exceptions lead to the failure branch.
        /// </summary>
        public SimpleResponse GetBackupLocationDescription(BackupLocationBrief backupLocationBrief)
        {
            try
            {
                var description = Utilities.FormatBackupLocationDescription(BackupLocationMapper.MapBackupLocation(backupLocationBrief));
                
                return ResponseMapper.MapSuccess(description);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_203", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Returns the local and offsite root folder names as JSON under the keys localbackup and
        /// offsitebackup, each with a trailing backslash appended. For example, a root name of
        /// Backups becomes Backups followed by one backslash, which the JSON text escapes as two.
        /// </summary>
        public SimpleResponse GetLannotoBackupLocationFolderPath()
        {
            try
            {
                var paths = new
                {
                    localbackup = providerFactory.BackupPathProvider.RootFolderName + "\\",
                    offsitebackup = providerFactory.BackupPathProvider.RootOffsiteFolderName + "\\"
                };

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(paths));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_204", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Asks the agent to create NewFolderName under DirectoryPath and returns the new folder's
        /// path exactly as the agent reports it.
        /// </summary>
        public SimpleResponse CreateNewDirectory(CreateNewDirectoryParameters directoryParameters)
        {
            try
            {
                var newFolderPath = "";
                var directoryError = "";
                var directoryFailed = false;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        // Create the folder on the agent
                        var result = serviceProxy.CreateDirectory(Session.Instance.SessionToken, directoryParameters.DirectoryPath, directoryParameters.NewFolderName, out newFolderPath);

                        // Create was not successfull
                        if (result.ReturnResult != AgentServiceReturnResult.Success)
                        {
                            // Failure is recorded by a flag, so a failed result with an empty
                            // message is still reported as a failure.
                            directoryFailed = true;
                            directoryError = result.CustomExceptionErrorMessage;
                        }
                    },
                    timeoutType: AgentServiceClientManager.AgentServiceTimeoutType.Drive);

                // Hit the end of the agent connection without creating the directory for some reason
                if (directoryFailed)
                {
                    // The agent's message is JSON-serialized into the detail argument, so the UI
                    // receives it as a quoted string.
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_205", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, new JsonSerializer().Serialize(directoryError));
                }

                return ResponseMapper.MapSuccess(newFolderPath);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_206", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Lists the entries under directoryPath on the given host and projects each one into a
        /// TreeviewNode. Agent failures and exceptions both produce an empty list rather than a
        /// failure response; only the exception case is traced.
        /// </summary>
        public IEnumerable<TreeviewNode> ListDirectory(string directoryPath, string hostId, bool ignoreHiddenOrSystem = true)
        {
            try
            {
                var directories = new List<LannotoDirectoryInfo>();
                AgentServiceReturn agentResult = null;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                    // The second out value is discarded, and the hidden-or-system filtering is
                    // left to the agent through ignoreHiddenOrSystem.
                    agentResult = serviceProxy.ListDirectory(Session.Instance.SessionToken, directoryPath, hostId, out directories, out bool _, ignoreHiddenOrSystem);
                    },
                    timeoutType: AgentServiceClientManager.AgentServiceTimeoutType.Drive);
                
                if (agentResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // Matches any character other than ASCII letters, digits, space and hyphen;
                    // the hyphen just before the closing bracket is literal.
                    var nameRegex = new Regex(@"[^a-zA-Z0-9 -]");

                    // Select is deferred, so each node is built when the caller enumerates the
                    // returned sequence, not inside this method.
                    var nodes = directories.Select(dir =>
                    {
                        // An entry with an extension gets a file type built from that extension,
                        // and one without gets the directory type. For example, report.txt yields
                        // file txt and Documents yields dirs.
                        var ext = Path.GetExtension(dir.FullPath).AsSafe();
                        var icon = string.IsNullOrEmpty(ext) ? "dirs" : "file " + ext.TrimStart('.');
                        var dirName = dir.Name;          
                        var dirState = "closed";

                        // A null or empty name counts as safe. Otherwise a single disallowed
                        // character, such as the underscore in My_Backup, makes the name unsafe.
                        bool isSafeName = true;
                        if (!string.IsNullOrEmpty(dir.Name))
                        {
                            isSafeName = !nameRegex.IsMatch(dir.Name);
                        }
                        
                        // Writability needs both a safe name and write access reported by the
                        // agent, so My_Backup is shown as not writable even when the agent allows
                        // writes.
                        var canWrite = isSafeName && dir.CanWrite;
                        
                        // Every node starts in the closed state and is flagged isLocal; altIcon is
                        // derived from the raw name by the drive mapper.
                        return new TreeviewNode
                        {
                            id = dir.RelativeId,
                            type = icon,
                            text = dir.Name,
                            state = dirState,
                            a_attr = new
                            {
                                fullPath = dir.FullPath,
                                isSafe = isSafeName,
                                canWrite = canWrite,
                                altIcon = DriveManagmentMapper.RetrieveCorrespondingHexAscii(dirName),
                                hasSubDir = dir.HasSubDirectories,
                                isLocal = true
                            }
                        };
                    });

                    return nodes;
                }
                return new List<TreeviewNode>();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return new List<TreeviewNode>();
            }
        }

        /// <summary>
        /// Lists logical drives on the host described by hostBrief, after first checking that the
        /// agent can return its computer information. That information is discarded; only the
        /// result of the call decides whether the drive query runs. refreshCache and refreshTimeout
        /// are passed straight to the agent.
        /// </summary>
        public SimpleResponse ListLogicalDrives(bool refreshCache, int refreshTimeout, HostBrief hostBrief)
        {
            try
            {
                var hostError = false;
                var drivesError = false;
                var hostResult = new AgentServiceReturn();
                var drivesResult = new AgentServiceReturn();

                List<BackupLocation> drives = null;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        var host = HostMapper.MapHostBrief(hostBrief);
                        hostResult = serviceProxy.ConfigGetComputerInfo(Session.Instance.SessionToken, out Computer _);

                        if (hostResult.ReturnResult != AgentServiceReturnResult.Success)
                        {
                            hostError = true;
                        }
                        else
                        {
                            drivesResult = serviceProxy.ListLogicalDrives(Session.Instance.SessionToken, host, out drives, refreshCache, refreshTimeout);
                            drivesError = drivesResult.ReturnResult != AgentServiceReturnResult.Success;
                        }
                    },
                    timeoutType: AgentServiceClientManager.AgentServiceTimeoutType.Drive);

                if (hostError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_207", hostResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                        MethodBase.GetCurrentMethod().Name, hostResult);
                }

                if (drivesError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_208", drivesResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                        MethodBase.GetCurrentMethod().Name, drivesResult);
                }

                // When the agent succeeds but returns no list, the payload is the text True rather
                // than a JSON array, so callers have to handle both shapes.
                return ResponseMapper.MapSuccess(drives != null ? JsonConvert.SerializeObject(BackupLocationMapper.MapBackupLocationBriefs(drives.ToArray(), true)) : true.ToString());
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_209", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Reads the master encryption key from the agent and returns it as plain text; on success,
        /// a missing or empty key yields an empty string.
        /// </summary>
        public SimpleResponse GetMasterEncryptionKey()
        {
            try
            {
                AgentServiceReturn result = null;
                MasterEncryptionKey masterEncryptionKey = null;
                string returndata = String.Empty;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        result = serviceProxy.ConfigGetMasterEncryptionKey(Session.Instance.SessionToken, out masterEncryptionKey);
                    },
                    timeoutType: AgentServiceClientManager.AgentServiceTimeoutType.Drive);

                // The key is copied before the result is checked; on failure the failure response
                // is returned and returndata is not used.
                if (masterEncryptionKey != null && !string.IsNullOrEmpty(masterEncryptionKey.Key))
                {
                    returndata = masterEncryptionKey.Key;
                }

                return result.ReturnResult != AgentServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_210", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result)
                    : ResponseMapper.MapSuccess(returndata);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_211", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Sends the new master key to the agent with an empty string as the third argument and
        /// returns the agent's success flag as the text True or False. If the agent call itself
        /// fails, a failure response is returned whatever that flag holds.
        /// </summary>
        public SimpleResponse SetMasterEncryptionKey(string key)
        {
            try
            {
                AgentServiceReturn result = null;
                bool success = false;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        result = serviceProxy.ConfigSetMasterEncryptionKey(Session.Instance.SessionToken, key, "", out success);
                    },
                    timeoutType: AgentServiceClientManager.AgentServiceTimeoutType.Drive);

                return result.ReturnResult != AgentServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_212", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result)
                    : ResponseMapper.MapSuccess(success.ToString());
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_213", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Collects restore details for each virtual machine, across all hosts the agent returns,
        /// whose primary or secondary pool matches one of the configured backup locations.
        /// </summary>
        public SimpleResponse GetConfiguredVirtualMachinesForRestore(List<BackupLocationBrief> configuredBackupLocations)
        {
            try
            {
                var virtualMachineRestoreDetails = new List<VirtualMachineRestoreDetailsBrief>();
                IEnumerable<Host> hosts = new List<Host>();
                AgentServiceReturn hostsResult = null;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        hostsResult = serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out hosts, true, false);
                    },
                    timeoutType: AgentServiceClientManager.AgentServiceTimeoutType.Drive);

                if (hostsResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    foreach (var host in hosts)
                    {
                        foreach (var vm in host.VirtualMachines)
                        {
                            // Machines with neither pool are skipped before any comparison.
                            if (vm.PrimaryRepositoryPool != null || vm.SecondaryRepositoryPool != null)
                            {
                                // A missing pool compares as string.Empty, so it can match only a
                                // location whose pool ID is empty. Any stops at the first match,
                                // so a machine is added at most once per visit.
                                if (configuredBackupLocations.Any(x => x.BackupLocationPoolId == (vm.PrimaryRepositoryPool != null ? vm.PrimaryRepositoryPool.ID : string.Empty) || x.BackupLocationPoolId == (vm.SecondaryRepositoryPool != null ? vm.SecondaryRepositoryPool.ID : string.Empty)))
                                {
                                    virtualMachineRestoreDetails.Add(VirtualMachineMapper.MapForRestore(vm, host));
                                }
                            }
                        }
                    }
                    
                    // An empty list still serializes into a success response, so finding no
                    // matching machines is not an error.
                    return ResponseMapper.MapSuccess((new JsonSerializer()).Serialize(virtualMachineRestoreDetails));
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_214", hostsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                    MethodBase.GetCurrentMethod().Name, hostsResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_215", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Asks the agent for restore details of the selected virtual machines stored on a backup
        /// location. Each result is mapped to a brief tagged with the location's primary flag and
        /// the host brief from the agent's answer.
        /// </summary>
        public SimpleResponse GetRestoreInfoFromBackupLocation(BackupLocationBrief backupLocationBrief, List<VirtualMachineRestoreDetailsBrief> selectedVirtualMachines)
        {
            try
            {
                // IsRotationDummy is forwarded as the agent's unconfigured flag, and a null
                // IsPrimary counts as not primary.
                var isUnconfigured = backupLocationBrief.IsRotationDummy;
                var isPrimary = backupLocationBrief.IsPrimary??false;
                var backupLocation = BackupLocationMapper.MapBackupLocation(backupLocationBrief);
                var virtualMachineTargets = new List<ClusterVmIdentifier>();

                var restoreDetailsBriefs = new List<VirtualMachineRestoreDetailsBrief>();
                var virtualMachineRestoreDetails = new List<VirtualMachineRestoreDetails>();
                BackupLocationRestoreInfo restoreInfo = null;
                AgentServiceReturn restoreInfoResult = null;

                // A null selection sends an empty target list, and machines without a ClusterId
                // are left out of the targets.
                if (selectedVirtualMachines != null)
                {
                    foreach (var vm in selectedVirtualMachines)
                    {
                        if (!String.IsNullOrEmpty(vm.ClusterId))
                        {
                            virtualMachineTargets.Add(new ClusterVmIdentifier()
                            {
                                ClusterId = vm.ClusterId,
                                VirtualMachineSystemId = vm.VirtualMachineSystemId
                            });
                        }
                    }
                }

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        restoreInfoResult = serviceProxy.GetBackupLocationRestoreDetails(Session.Instance.SessionToken, backupLocation, virtualMachineTargets, out restoreInfo, isUnconfigured);

                        if (restoreInfoResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            // Details are copied inside the delegate and only on success, the one
                            // case in which restoreInfo is read.
                            virtualMachineRestoreDetails.AddRange(restoreInfo.virtualMachineRestoreDetails);
                        }
                    },
                    timeoutType: AgentServiceClientManager.AgentServiceTimeoutType.Long);

                if (restoreInfoResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // Every brief shares the single HostBrief of restoreInfo and the same
                    // isPrimary value.
                    restoreDetailsBriefs.AddRange(virtualMachineRestoreDetails.Select(y => VirtualMachineMapper.MapRestoreInfoDetailsToBrief(y, restoreInfo.HostBrief, isPrimary)));

                    return ResponseMapper.MapSuccess((new JsonSerializer()).Serialize(restoreDetailsBriefs));
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_216", restoreInfoResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                    MethodBase.GetCurrentMethod().Name, restoreInfoResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_217", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Checks a user-entered decryption key against a stored hash by hashing the key with the
        /// upper-cased virtual machine system ID and comparing the result with ecHash. The response
        /// is the JSON text true or false. On an exception, such as a null system ID, the failure
        /// carries a serialized false as its detail.
        /// </summary>
        public SimpleResponse ValidateDecryptionKey(string virtualMachineSystemId, string decryptionKey, string ecHash)
        {
            try
            {
                // Upper-casing the ID makes it case-insensitive, so vm-01 and VM-01 give the same
                // hash; the key itself is hashed exactly as entered.
                var hashKey = providerFactory.PasswordSecurity.HashPassword(virtualMachineSystemId.ToUpper(), decryptionKey);

                // String Equals is ordinal and case-sensitive, so the stored hash has to match in
                // letter case as well.
                bool validationsuccess = hashKey.Equals(ecHash);
                
                return ResponseMapper.MapSuccess((new JsonSerializer()).Serialize(validationsuccess));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_218", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,  (new JsonSerializer()).Serialize(false));
            }
        }
    }
}
