/*
 * Implements the Restore Wizard operations of the user interface service. Each method reaches the
 * agent service through proxy.OpenConnection, using the session's connection details and token. It
 * captures the agent's ServiceReturn and out-values in local variables and turns the outcome into
 * a SimpleResponse, with a JSON payload built through ResponseMapper. The operations cover
 * error-history table pages, configured VMs matched to given backup locations, and VMs found in
 * unconfigured locations merged across locations. They also return the restore versions of
 * selected VMs in one location, through two public overloads that share a private worker with
 * milestone and one-version-per-day flags. Decryption-key validation checks a key against a stored
 * hash in two ways. Any exception is traced and mapped to a failure response with a fixed alert
 * code and an empty or default payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Constants;
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using WelleRix.Contracts.Dto;
using Newtonsoft.Json;
// Do not remove it is used to register newtonsoft serialization assemblies.
using System.ServiceModel.Web; //DO NOT REMOVE   
using Lannoto.Services.Agent.Interface;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Base.Security;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    /// <summary>
    /// This class contains all the methods of user interface service that handle Restore Wizard events and actions 
    /// </summary>
    public partial class UserInterfaceService
        : IUserInterfaceService, IUserInterfaceProduct, IUserInterfaceConnectivity, IUserInterfaceJobHandling, IUserInterfaceDashboard, IUserInterfaceHosts, IUserInterfaceVirtualMachineSummary, IUserInterfaceReporting,
            IUserInterfaceNotifications, IUserInterfaceBackupScheduling, IUserInterfaceSandboxRestore, IUserInterfaceBackupLocationPools, IUserInterfaceBackupLocations, IUserInterfaceBackupRetention, IUserInterfaceDriveExclusion,
            IUserInterfaceFileExplorer, IUserInterfaceMasterEncryptionKey, IUserInterfaceRestore, IUserInterfaceFileLevelRestore, IUserInterfaceInstantBoot, IUserInterfaceExchangeItemLevelRestore,
            IUserInterfaceNotificationSettings, IUserInterfaceOffsiteCopySettings, IUserInterfaceStartFromScratch, IUserInterfaceFreeSpaceWizard, IUserInterfaceRdfShrink, IUserInterfaceLicensing,
            IUserInterfaceCentralMonitoringConsole ,IUserInterfaceLiveChat, IUserInterfaceErrorReporting, IUserInterfaceAdvancedSettings, IUserInterfaceCloudManagementConsole, IUserInterfaceDataVerification, IUserInterfaceMaintenance, IUserInterfaceReplication
            , IUserInterfaceProxySettings, IUserInterfaceProfileMigration
    {
        /// <summary>
        /// Gets the error history.
        /// </summary>
        /// <param name="options">The options defining the details of the data to return</param>
        /// <remarks>
        /// Version 9.15 - 9.xx.0.0
        /// </remarks>
        /// <returns>SimpleResponse indicating the success or failure of the operation</returns>
        public SimpleResponse GetErrorHistory(string options)
        {
            // Created before the try block so the catch branch can still serialize an empty table
            // into the failure payload.
            DataTableResponse dataTablesResponse = new DataTableResponse();

            try
            {
                // The options string is a JSON array of DataTables parameter items; it is
                // deserialized and then folded into one ErrorHistoryQueryParameters object by the
                // mapper, which fills optionsObj through its ref argument.
                List<Contracts.Data.HostManagement.DataTablesParametersItem> optionObj =
                    new Lannoto.Base.Utilities.DataSerializers.JsonSerializer().Deserialize<List<Contracts.Data.HostManagement.DataTablesParametersItem>>(options);
                Contracts.Data.HostManagement.ErrorHistoryQueryParameters optionsObj =
                    new Contracts.Data.HostManagement.ErrorHistoryQueryParameters();
                Mappers.ErrorHistoryQueryParametersMapper.Map(ref optionsObj, optionObj);

                // These locals are initialized because they are written inside the lambda below,
                // and the compiler cannot assume that the lambda runs before they are read
                // afterwards.
                int totalRecords = 0;
                int totalRecordsDisplay = 0;
                List<Contracts.Data.Messages.ErrorMessage> errorMessages = new List<Contracts.Data.Messages.ErrorMessage>();
                ServiceReturn errorHistoryResult = null;

                // The agent call runs inside the connection callback, so all results reach this
                // method only through the captured locals.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        errorHistoryResult = serviceProxy.GetErrorHistory(Session.Instance.SessionToken, out totalRecords,
                            out totalRecordsDisplay,
                            out errorMessages, optionsObj);
                    }, null);

                // The message list is mapped into a table only on success; on failure
                // dataTablesResponse stays the empty instance created at the top.
                if (errorHistoryResult.ReturnResult == ServiceReturnResult.Succeeded)
                {
                    // The echo value from the request is passed through so the client-side table
                    // can match this reply to the request that asked for it, together with the
                    // total and filtered record counts.
                    dataTablesResponse = DataTablesResponseMapper.MapErrorHistoryList(errorMessages.ToList(), 
                        totalRecords, totalRecordsDisplay, optionsObj.SEcho, logProvider);
                }

                // An agent failure is reported as a page-alert warning with code 119 and still
                // carries the serialized (empty) table, while success carries the filled table.
                var response = errorHistoryResult.ReturnResult != ServiceReturnResult.Succeeded
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_119", errorHistoryResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning,
                        JsonConvert.SerializeObject(dataTablesResponse), logProvider,
                        MethodBase.GetCurrentMethod().Name, errorHistoryResult)
                    : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(dataTablesResponse));
                return response;
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged and become an error-severity alert with code
                // 120, again with the empty table as payload so the client always receives
                // table-shaped JSON.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                var response = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_120", ServiceReturnResult.Failed,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                    JsonConvert.SerializeObject(dataTablesResponse));
                return response;
            }
        }


        /// <summary>
        /// Gets all the configured virtual machines for restore based on the configured backup locations
        /// </summary>
        /// <param name="configuredBackupLocations">The configured backup locations</param>
        /// <remarks>
        /// Version 7.7 - 9.52.0.0
        /// </remarks>
        /// <returns>SimpleResponse indicating the success or failure of the operation</returns>
        public SimpleResponse GetConfiguredVirtualMachinesForRestore(
            List<BackupLocationBrief> configuredBackupLocations)
        {
            try
            {
                List<VirtualMachineRestoreDetailsBrief> virtualMachinesForRestore =
                    new List<VirtualMachineRestoreDetailsBrief>();
                // Starts as an empty list and is replaced by the out value of the agent call.
                IEnumerable<Host> hosts = new List<Host>();
                ServiceReturn hostsResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // Fetches every host together with its virtual machines, passing four
                        // fixed boolean options to the agent.
                        hostsResult = serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out hosts, true,
                            false, false, true);
                    }, null);

                // If the agent reports anything but success, the method stops with code 214 and an
                // empty payload, and no VM filtering is done.
                if (hostsResult.ReturnResult != ServiceReturnResult.Succeeded)
                {
                    var errorResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_214",
                        hostsResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                        MethodBase.GetCurrentMethod().Name, hostsResult);
                    return errorResponse;
                }

                foreach (Host host in hosts)
                {
                    foreach (VirtualMachine virtualMachine in host.VirtualMachines)
                    {
                        // Only VMs that have a primary backup location id, or at least one
                        // secondary id, are considered; all others are skipped before the location
                        // match.
                        if (!string.IsNullOrWhiteSpace(virtualMachine.PrimaryBackupLocationId)
                            || (virtualMachine.SecondaryBackupLocationsIds != null
                                && virtualMachine.SecondaryBackupLocationsIds.Any()))
                        {
                            // A VM matches when any given location's BackupLocationPoolId equals
                            // the VM's primary id (null treated as an empty string) or one of its
                            // secondary ids. For example, primary "P1" and secondaries ["S2"]
                            // against locations with pool ids ["S2"] match through the secondary.
                            // Because Any stops at the first hit, each VM is added at most once.
                            if (configuredBackupLocations.Any(x =>
                                x.BackupLocationPoolId
                                    == (virtualMachine.PrimaryBackupLocationId != null
                                        ? virtualMachine.PrimaryBackupLocationId
                                        : string.Empty)
                                || (virtualMachine.SecondaryBackupLocationsIds != null
                                    && virtualMachine.SecondaryBackupLocationsIds.Any(offsitePool =>
                                        offsitePool == x.BackupLocationPoolId))))
                            {
                                virtualMachinesForRestore.Add(
                                    VirtualMachineMapper.MapForRestore(virtualMachine, host));
                            }
                        }
                    }
                }

                // The result is the list of mapped VMs serialized to JSON; an empty list is still
                // a success.
                var response = ResponseMapper.MapSuccess(JsonConvert.SerializeObject(virtualMachinesForRestore));
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                var response = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_215",
                    ServiceReturnResult.Failed,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                    "");
                return response;
            }
        }


        /// <summary>
        /// Gets all the unconfigured virtual machines for restore based on the unconfigured backup locations
        /// </summary>
        /// <param name="unconfiguredBackupLocations">The unconfigured backup locations</param>
        /// <remarks>
        /// Version 9.6 - 9.71.3.0
        /// </remarks>
        /// <returns>SimpleResponse indicating the success or failure of the operation</returns>
        public SimpleResponse GetUnconfiguredVirtualMachinesForRestore(List<BackupLocationBrief> unconfiguredBackupLocations)
        {
            try
            {
                // Locations without an Id get a new GUID, written into the caller's own objects.
                // This is needed because the agent's results are later matched back to these
                // briefs by Id.
                foreach (var bl in unconfiguredBackupLocations)
                {
                    if (string.IsNullOrEmpty(bl.Id))
                    {
                        bl.Id = Guid.NewGuid().ToString();
                    }
                }

                // Mapping BackupLocationBrief object to BackupLocation object before agent call
                var mappedBackupLocations = unconfiguredBackupLocations.ToDictionary(BackupLocationMapper.MapBackupLocation, x => x.IsPrimary ?? false);

                // Making Agent Call
                Dictionary<BackupLocation, List<VirtualMachineRestoreDetails>> virtualMachineRestoreDetails = new Dictionary<BackupLocation, List<VirtualMachineRestoreDetails>>();
                ServiceReturn unconfiguredVirtualMachineResult = null;
                // Uses the long timeout because the agent has to scan the given locations for
                // restorable VMs.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        unconfiguredVirtualMachineResult = serviceProxy.GetUnconfiguredVirtualMachinesForRestore(Session.Instance.SessionToken, mappedBackupLocations, out virtualMachineRestoreDetails);
                    }, null, Lannoto.Contracts.Data.Services.ServiceTimeoutType.Long);

                // Same alert code as for configured VMs (214); the method returns before any
                // merging is done.
                if (unconfiguredVirtualMachineResult.ReturnResult != ServiceReturnResult.Succeeded)
                {
                    // Call unsuccessful
                    var errorResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_214",
                        unconfiguredVirtualMachineResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                        MethodBase.GetCurrentMethod().Name, unconfiguredVirtualMachineResult);
                    return errorResponse;
                }
                // Call was SUCCESSFUL!!!

                var unconfiguredVirtualMachines = new Dictionary<string, VirtualMachineRestoreDetailsBrief>(virtualMachineRestoreDetails.Count);
                // Iterate through each backup location and the VMs associated with it
                foreach (var keyValuePair in virtualMachineRestoreDetails)
                {
                    // Finds the caller's brief with the same Id as the location the agent
                    // returned. SingleOrDefault yields null if none matches and throws if two
                    // briefs share the Id; that exception ends in the catch branch with code 215.
                    var backupLocationBrief =
                        unconfiguredBackupLocations.SingleOrDefault(x => x.Id == keyValuePair.Key.Id);
                    foreach (var virtualMachineRestoreDetail in keyValuePair.Value)
                    {
                        // Example: ClusterId "C1" and VirtualMachineSystemId "VM7" give the key
                        // "C1VM7". There is no separator between the two parts.
                        string virtualMachineUniqueKey = virtualMachineRestoreDetail.ClusterId +
                                                         virtualMachineRestoreDetail.VirtualMachineSystemId;
                        var mappedVirtualMachine = VirtualMachineMapper.MapForRestore(virtualMachineRestoreDetail,
                            backupLocationBrief);
                        // Marks the entry as coming from an unconfigured source; the restore-info
                        // worker below uses this flag to query the agent by SourcePath instead of
                        // by cluster id.
                        mappedVirtualMachine.UnconfiguredSource = true;
                        // For a key already seen, only the versions are appended and then
                        // re-sorted newest first. All other properties, including the backup
                        // location, stay as mapped from the first location where the VM appeared.
                        if (unconfiguredVirtualMachines.ContainsKey(virtualMachineUniqueKey))
                        {
                            //Adding versions found in other backup locations for existing keys
                            unconfiguredVirtualMachines[virtualMachineUniqueKey].Versions.AddRange(mappedVirtualMachine.Versions);
                            //Reordering to latest versions first
                            unconfiguredVirtualMachines[virtualMachineUniqueKey].Versions = unconfiguredVirtualMachines[virtualMachineUniqueKey].Versions.OrderByDescending(x => x.RestorePoint).ToList();
                        }
                        else
                        {
                            //New key
                            unconfiguredVirtualMachines.Add(virtualMachineUniqueKey, mappedVirtualMachine);
                        }
                    }
                }
                // Only the merged values are serialized, so the client receives a plain array
                // without the composite keys.
                var response = ResponseMapper.MapSuccess(JsonConvert.SerializeObject(unconfiguredVirtualMachines.Values));
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                var response = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_215",
                    ServiceReturnResult.Failed,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                    "");
                return response;
            }
        }


        /// <summary>
        /// Gets all the restore information for each virtual machine in the selected backup location
        /// </summary>
        /// <param name="backupLocationBrief">The selected backup location</param>
        /// <param name="selectedVirtualMachines">The required data of the previously retrieved VMs (configured or unconfigured)</param>
        /// <param name="getMilestoneOnly">Private variable that determines whether to get only the Virtual Machines that contain milestones as their latest version</param>
        /// <param name="oneBackupVersionPerDay">Private variable that determines whether to get one version per day or the latest version for each day and milestone in the retention period</param>
        /// <remarks>
        /// Version 7.7 - 9.71.1.0
        /// </remarks>
        /// <returns>SimpleResponse indicating the success or failure of the operation</returns>
        private SimpleResponse GetRestoreInfoFromBackupLocation(BackupLocationBrief backupLocationBrief, List<VirtualMachineRestoreDetailsBrief> selectedVirtualMachines, bool getMilestoneOnly, bool oneBackupVersionPerDay)
        {
            try
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Start");
                // A missing IsPrimary flag is treated as false when the agent is queried.
                bool isPrimary = backupLocationBrief.IsPrimary ?? false;
                BackupLocation backupLocation = BackupLocationMapper.MapBackupLocation(backupLocationBrief);
                List<VirtualMachineRestoreDetailsBrief> virtualMachinesForRestore =
                    new List<VirtualMachineRestoreDetailsBrief>();

                // The selected VMs are split into two groups. VMs with a cluster id that are not
                // from an unconfigured source are queried by cluster and system id, and
                // unconfigured ones are queried by SourcePath. A configured VM with an empty
                // cluster id falls into neither group and is dropped.
                List<ClusterVmIdentifier> virtualMachineTargets = new List<ClusterVmIdentifier>();
                List<string> virtualMachineSourcePaths = new List<string>();
                // A null selection leaves both lists empty, so no agent call is made and the
                // method returns an empty success.
                if (selectedVirtualMachines != null)
                {
                    foreach (var virtualMachineRestoreDetail in selectedVirtualMachines)
                    {
                        //Checking that VM is not from an unconfigured source
                        if (!string.IsNullOrEmpty(virtualMachineRestoreDetail.ClusterId) && !virtualMachineRestoreDetail.UnconfiguredSource)
                        {
                            virtualMachineTargets.Add(
                                new ClusterVmIdentifier()
                                {
                                    ClusterId = virtualMachineRestoreDetail.ClusterId,
                                    VirtualMachineSystemId = virtualMachineRestoreDetail.VirtualMachineSystemId
                                });
                        }
                        //Checking for unconfigured sources and using SourcePath
                        else if (virtualMachineRestoreDetail.UnconfiguredSource)
                        {
                            virtualMachineSourcePaths.Add(virtualMachineRestoreDetail.SourcePath);
                        }
                    }
                }

                ServiceReturn configuredResult = null;
                ServiceReturn unconfiguredResult = null;
                var virtualMachineRestoreDetails = new List<VirtualMachineRestoreDetails>();
                List<VirtualMachineRestoreDetails> unconfiguredVirtualMachineRestoreDetails = new List<VirtualMachineRestoreDetails>();

                // Both agent calls share one connection with the long timeout, and each runs only
                // when its list is non-empty. A result whose call was skipped stays null, which is
                // why the check below tests the list before the result.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        if (virtualMachineTargets.Any())
                        {
                            configuredResult = serviceProxy.GetVirtualMachinesForRestore(Session.Instance.SessionToken,
                                backupLocation,
                                isPrimary, virtualMachineTargets, out virtualMachineRestoreDetails, StoreReadMode.ReadConsistent);
                        }
                        if (virtualMachineSourcePaths.Any())
                        {
                            unconfiguredResult = serviceProxy.GetVirtualMachinesForRestoreFromSources(Session.Instance.SessionToken,
                                virtualMachineSourcePaths, out unconfiguredVirtualMachineRestoreDetails,
                                true, StoreReadMode.ReadConsistent);
                        }

                    }, null, Lannoto.Contracts.Data.Services.ServiceTimeoutType.Long);

                // Fail if any requested call failed; the configured call's result takes priority in the error response.
                if ((virtualMachineTargets.Any() && configuredResult.ReturnResult != ServiceReturnResult.Succeeded) ||
                    (virtualMachineSourcePaths.Any() &&
                     unconfiguredResult.ReturnResult != ServiceReturnResult.Succeeded))
                {
                    // configuredResult is used only if it exists and failed; otherwise the failure
                    // must have come from the unconfigured call.
                    var failedResult = configuredResult != null && configuredResult.ReturnResult != ServiceReturnResult.Succeeded ? configuredResult : unconfiguredResult;
                    var errorResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_216",
                        failedResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                        MethodBase.GetCurrentMethod().Name, failedResult);
                    return errorResponse;
                }

                // Unconfigured details are appended to the configured ones, so the steps below
                // treat both kinds alike.
                virtualMachineRestoreDetails.AddRange(unconfiguredVirtualMachineRestoreDetails);

                // For each VirtualMachineSystemId, collects every restore point from every detail
                // record, configured or unconfigured, so the mapper can see the VM's full history.
                Dictionary<string, List<DateTime>> virtualMachineRestoreVersions =
                    new Dictionary<string, List<DateTime>>();

                // For each VirtualMachineSystemId, maps each restore point to the EcHash of the
                // first detail record that contains it; later records with the same point do not
                // replace it. Both maps are keyed by system id alone, without the cluster id.
                Dictionary<string, Dictionary<DateTime, string>> virtualMachineRestorePointsToHash = new Dictionary<string, Dictionary<DateTime, string>>();
                foreach (var virtualMachineRestoreDetail in virtualMachineRestoreDetails)
                {
                    foreach (var restorePoint in virtualMachineRestoreDetail.Versions)
                    {
                        if (!virtualMachineRestoreVersions.ContainsKey(virtualMachineRestoreDetail.VirtualMachineSystemId))
                        {
                            virtualMachineRestoreVersions.Add(virtualMachineRestoreDetail.VirtualMachineSystemId, new List<DateTime>());
                        }
                        
                        virtualMachineRestoreVersions[virtualMachineRestoreDetail.VirtualMachineSystemId].Add(restorePoint);

                        if (!virtualMachineRestorePointsToHash.ContainsKey(virtualMachineRestoreDetail.VirtualMachineSystemId))
                        {
                            virtualMachineRestorePointsToHash.Add(virtualMachineRestoreDetail.VirtualMachineSystemId, new Dictionary<DateTime, string>());
                        }
                        if (!virtualMachineRestorePointsToHash[virtualMachineRestoreDetail.VirtualMachineSystemId].ContainsKey(restorePoint))
                        {
                            virtualMachineRestorePointsToHash[virtualMachineRestoreDetail.VirtualMachineSystemId].Add(restorePoint, virtualMachineRestoreDetail.EcHash);
                        }

                    }
                }

                // Sorts each VM's restore points in ascending time order before they are handed to
                // the mapper.
                foreach (var uniqueVMId in virtualMachineRestoreVersions.Keys)
                {
                    virtualMachineRestoreVersions[uniqueVMId].Sort();
                }

                // The first detail record for a system id becomes a full entry, and later records
                // for the same id only add their versions. Both mapper calls receive the same
                // flags, the complete version list and the restore-point-to-hash map.
                foreach (var virtualMachineRestoreDetail in virtualMachineRestoreDetails)
                {
                    // A linear search by system id; a negative index means the VM has no entry
                    // yet.
                    int didIndexInList = virtualMachinesForRestore.FindIndex(x => x.VirtualMachineSystemId == virtualMachineRestoreDetail.VirtualMachineSystemId);
                    if (didIndexInList < 0) //does not exist
                    {
                        virtualMachinesForRestore.Add(VirtualMachineMapper.MapForRestore(virtualMachineRestoreDetail,
                            backupLocationBrief, getMilestoneOnly, oneBackupVersionPerDay, true, virtualMachineRestoreVersions, virtualMachineRestorePointsToHash));
                    }
                    else //exists
                    {
                        virtualMachinesForRestore[didIndexInList].Versions.AddRange(VirtualMachineMapper.MapVersionsForRestore(virtualMachineRestoreDetail,
                            backupLocationBrief, getMilestoneOnly, oneBackupVersionPerDay, true, virtualMachineRestoreVersions, virtualMachineRestorePointsToHash));
                    }
                }
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Ready");
                // The payload is the list of VMs with their versions, serialized to JSON.
                var response = ResponseMapper.MapSuccess(JsonConvert.SerializeObject(virtualMachinesForRestore));
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // Any exception during splitting, agent calls or mapping ends here with code 217
                // and an empty payload.
                var response = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_217",
                    ServiceReturnResult.Failed,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
                return response;
            }
        }


        /// <summary>
        /// Gets all the milestone restore information for each virtual machine in the selected backup location
        /// </summary>
        /// <param name="backupLocationBrief">The selected backup location</param>
        /// <param name="selectedVirtualMachines">The required data of the previously retrieved VMs (configured or unconfigured)</param>
        /// <remarks>
        /// Version 9.31 - 9.71.1.0
        /// </remarks>
        /// <returns>SimpleResponse indicating the success or failure of the operation</returns>
        public SimpleResponse GetMilstoneRestoreInfoFromBackupLocation(BackupLocationBrief backupLocationBrief, List<VirtualMachineRestoreDetailsBrief> selectedVirtualMachines)
        {
            // Milestone mode sets both flags: keep only VMs whose latest version is a milestone,
            // and reduce versions to one per day.
            return this.GetRestoreInfoFromBackupLocation(backupLocationBrief, selectedVirtualMachines, true, true);
        }


        /// <summary>
        /// Gets all the restore information for each virtual machine in the selected backup location
        /// </summary>
        /// <param name="backupLocationBrief">The selected backup location</param>
        /// <param name="selectedVirtualMachines">The required data of the previously retrieved VMs (configured or unconfigured)</param>
        /// <remarks>
        /// Version 7.7
        /// </remarks>
        /// <returns>SimpleResponse indicating the success or failure of the operation</returns>
        public SimpleResponse GetRestoreInfoFromBackupLocation(BackupLocationBrief backupLocationBrief, List<VirtualMachineRestoreDetailsBrief> selectedVirtualMachines)
            {
                // The plain overload turns both filters off, so every version within the retention
                // period is returned.
                SimpleResponse response = GetRestoreInfoFromBackupLocation(backupLocationBrief, selectedVirtualMachines, false, false);
                return response;
            }
        public SimpleResponse ValidateDecryptionKey(ValidateDecryptionKeyBrief validateDecryptionKeyBrief)
        {
            try
            {
                // First derivation: the password hasher is given the upper-cased
                // VirtualMachineSystemId and the candidate key, so the letter case of the id does
                // not change the hash.
                string generatedKeyHashV1 = this.providerFactory.PasswordSecurity.HashPassword(validateDecryptionKeyBrief.VirtualMachineSystemId.ToUpper(), validateDecryptionKeyBrief.DecryptionKey);
                // Second derivation: an AES FIPS-compliant key is created from the candidate key
                // and the DedupPwdPepper constant, and its key check value, converted to a string,
                // is used for comparison. It is computed even when the first derivation already
                // matches.
                string generatedKeyCheckValueV2 = EncryptionKey.Create(EncryptionAlgorithm.AesFipsCompliant, validateDecryptionKeyBrief.DecryptionKey, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000).GenerateKeyCheckValue().ToString();

                // The key is accepted if either derived string equals the stored EcHash exactly.
                // The first form is tried first, and the second is compared only when the first
                // does not match.
                bool isValid = generatedKeyHashV1.Equals(validateDecryptionKeyBrief.EcHash);
                if (!isValid)
                {
                    isValid = generatedKeyCheckValueV2.Equals(validateDecryptionKeyBrief.EcHash);
                }

                // A wrong key is not an error: the response is a success whose payload is JSON
                // false, and only a correct key yields true.
                var response = ResponseMapper.MapSuccess(JsonConvert.SerializeObject(isValid));
                return response;
            }
            catch (Exception ex)
            {
                // An exception, for example a missing system id or key, is logged and reported
                // with code 218, and the payload is JSON false so the client still receives a
                // boolean.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                var response = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_218",
                    ServiceReturnResult.Failed,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                    JsonConvert.SerializeObject(false));
                return response;
            }
        }
    }
}
