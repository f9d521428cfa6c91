/*
 * Exposes REST operations that read a virtual machine's backup locations, change its retention and
 * application-consistent settings, add it to the configuration, and move it into or out of backup
 * locations and schedules. Each method first resolves agent connection details from the session
 * token. It then runs one proxy.OpenConnection callback (two in SetVirtualMachineSettings) that
 * calls the agent's Config operations and copies their outcome into locals the callback captures.
 * After the callback returns, those locals decide between ResponseMapper.MapSuccess and MapFail
 * with a method-specific ALTERR_REST code. Exceptions thrown in a try block are traced and mapped,
 * AuthenticationException to one code and anything else to another, and the response object is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Services;
using Lannoto.Factories;
using Lannoto.Services.Rest.Library.Interface;
using System.Security.Cryptography.X509Certificates;
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Services.Rest.Library.Interface.Responses;
using Lannoto.Services.Rest.Library.Mappers;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Rest.Library.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Services.Agent.Interface;
using System.Security.Authentication;
using System.Security.Cryptography;
using Lannoto.Resources.Strings;
using System.ServiceModel;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using VmBackupSettingsUpdateData = Lannoto.Contracts.Data.Rest.VmBackupSettingsUpdateData;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using Utilities = Lannoto.Contracts.Mappers.Helpers.Utilities;

namespace Lannoto.Services.Rest.Library
{
    public partial class RestService : IRestService
    {
        #region Backup Vms
        /// <summary>
        /// Returns the primary-pool locations when includeBackupLocations converts to true and the
        /// secondary-pool locations when includeOffsiteLocations does, primary first. With both
        /// flags false the VM is still read and the call reports success with an empty list.
        /// </summary>
        public BackupLocationsResponse GetVirtualMachineBackupLocations(string sessionToken, string lannotoVirtualMachineRef, string includeBackupLocations, string includeOffsiteLocations)
        {
            ServiceReturn result = null;
            BackupLocationsResponse response = new BackupLocationsResponse();
            List<VirtualMachine> virtualMachines;

            try
            {
                bool includeBackupLocationsBoolean = Utilities.ConvertUriStringToBoolean(includeBackupLocations);
                bool includeOffsiteLocationsBoolean = Utilities.ConvertUriStringToBoolean(includeOffsiteLocations);
                AgentConnectionDetails agentConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                List<Lannoto.Contracts.Dto.Rest.BackupLocation> backupLocations = new List<Lannoto.Contracts.Dto.Rest.BackupLocation>();
                virtualMachines = new List<VirtualMachine>();

                // result and virtualMachines are written inside the callback, so they only hold
                // the agent's answer once OpenConnection has returned.
                proxy.OpenConnection(agentConnectionDetails, serviceProxy =>
                {
                    result = serviceProxy.ConfigGetVirtualMachine(sessionToken, new List<string> { lannotoVirtualMachineRef }, out virtualMachines);
                });

                // Both checks are needed because a successful call may still hand back a null
                // list. An empty list passes this test, and First then throws
                // InvalidOperationException, which the general catch reports as ALTERR_REST_023.
                if (result.ReturnResult == ServiceReturnResult.Success && virtualMachines != null)
                {
                    VirtualMachine virtualMachine = virtualMachines.First();

                    // Go through the VMs primary pool backup locations
                    if (includeBackupLocationsBoolean)
                    {
                        if (!virtualMachine.PrimaryRepositoryPool.IsNull())
                        {
                            foreach (BackupLocation backupLocation in virtualMachine.PrimaryRepositoryPool.BackupLocations)
                            {
                                // Primary locations are added without any duplicate check and
                                // mapped with the flag set to true, while secondary ones below are
                                // mapped with false.
                                backupLocations.Add(BackupLocationMapper.Map(backupLocation, true));
                            }
                        }
                    }

                    // Go through the VMs secondary pools backup locations
                    if (includeOffsiteLocationsBoolean)
                    {
                        // Secondary pools are skipped when IsNull reports the collection or it has
                        // no entries.
                        if (!virtualMachine.SecondaryRepositoryPools.IsNull() && virtualMachine.SecondaryRepositoryPools.Any())
                        {
                            foreach (BackupLocationPool backupLocationPool in virtualMachine.SecondaryRepositoryPools)
                            {
                                foreach (BackupLocation location in backupLocationPool.BackupLocations)
                                {
                                    // A location whose ID already appears in the list, compared
                                    // ignoring case, is skipped, so one shared with the primary
                                    // pool keeps its true mapping and one shared by two secondary
                                    // pools appears once. Example with both flags on: primary {A},
                                    // secondary pools {a, B} and {B} give A(true), B(false).
                                    if (!backupLocations.Any(responseBackupLocation => { return responseBackupLocation.BackupLocationId.Equals(location.ID, StringComparison.OrdinalIgnoreCase); }))
                                    {
                                        backupLocations.Add(BackupLocationMapper.Map(location, false));
                                    }
                                }
                            }
                        }
                    }

                    response.BackupLocations = backupLocations;
                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                else
                {
                    // Covers both a non-success ReturnResult and a null list; the agent's
                    // ReturnResult is passed along with ALTERR_REST_022.
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_022, result.ReturnResult);
                    return response;
                }
            }
            catch (AuthenticationException ae)
            {
                // Authentication failures anywhere in the try block map to ALTERR_REST_064; every
                // other exception falls to the next catch and ALTERR_REST_023.
                Tracer.Error("Call failed", ae, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_064, ae);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_023, e);
                return response;
            }
        }

        /// <summary>
        /// Allows immediate (not commit based) settings changes to individual VM backup settings 
        /// </summary>
        /// <param name="sessionToken">SessionToken from GetUsernameForSessionToken</param>
        /// <param name="lannotoVirtualMachineRef">The LannotoVirtualMachineRef for the specific VM to update settings for.</param>
        /// <param name="vmBackupSettingsUpdateData">The settings to update</param>
        /// <returns>A BaseResponse : MessageCode including success or failure</returns>
        public BaseResponse SetVirtualMachineSettings(string sessionToken, string lannotoVirtualMachineRef, VmBackupSettingsUpdateData vmBackupSettingsUpdateData)
        {
            // Each result is filled inside its own OpenConnection callback; upsertResult stays
            // null unless the second connection runs.
            ServiceReturn<bool> existsResult = null;
            ServiceReturn upsertResult = null;
            BaseResponse response = new BaseResponse();

            try
            {
                // Negative retention for either location type is rejected before any agent call
                // with ALTERR_REST_135, while zero is accepted. A null vmBackupSettingsUpdateData
                // throws here and is reported as ALTERR_REST_027.
                if (vmBackupSettingsUpdateData.BackupLocationRetentionPolicyInDays < 0 ||
                    vmBackupSettingsUpdateData.OffsiteLocationRetentionPolicyInDays < 0)
                {
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_135, null);
                    return response;
                }

                AgentConnectionDetails agentConnectionDetails = GetConnectionFromSessionToken(sessionToken);

                proxy.OpenConnection(agentConnectionDetails, serviceProxy =>
                {
                    // The first connection only asks whether the VM exists in the configuration;
                    // nothing is changed yet.
                    existsResult = serviceProxy.ConfigVirtualMachineExists(
                        sessionToken: sessionToken,
                        lannotoVirtualMachineRef: lannotoVirtualMachineRef);
                });

                //update settings only if the vm exists in config
                if (existsResult.ReturnResult != ServiceReturnResult.Success || !existsResult.ReturnData)
                {
                    // A failed lookup and a successful lookup that answers false both end with
                    // ALTERR_REST_083, so the upsert never runs for a VM the agent does not know.
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_083, null);
                    return response;
                }

                // Reached only after a successful existence check, so the second connection for
                // the upsert is always opened at this point.
                if (existsResult.ReturnResult == ServiceReturnResult.Success)
                {
                    proxy.OpenConnection(agentConnectionDetails, serviceProxy =>
                    {
                        // Both retention values are sent together for a one-element VM list, with
                        // the caller's security challenge credentials converted to the agent's
                        // type.
                        upsertResult = serviceProxy.ConfigUpsertVirtualMachineBackupRetentionSettings(
                            sessionToken: sessionToken,
                            vmRefs: new List<string> { lannotoVirtualMachineRef },
                            backupLocationRetentionPolicyInDays: vmBackupSettingsUpdateData.BackupLocationRetentionPolicyInDays,
                            offsiteLocationRetentionPolicyInDays: vmBackupSettingsUpdateData.OffsiteLocationRetentionPolicyInDays,
                            securityChallengeCredentials: SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(vmBackupSettingsUpdateData.SecurityChallengeCredentials));
                    });

                    if (upsertResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        ResponseMapper.MapSuccess(response);
                        return response;
                    }
                }

                // A non-success upsert is split: OutdatedData gets its own code ALTERR_REST_167,
                // and any other result falls through to ALTERR_REST_026.
                if (upsertResult.ReturnResult == ServiceReturnResult.OutdatedData)
                {
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_167, null);
                    return response;
                }

                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_026, null);
                return response;
            }
            catch (AuthenticationException ae)
            {
                // Authentication failures map to ALTERR_REST_065, the same code the bulk
                // application-consistent setter uses; other exceptions map to ALTERR_REST_027.
                Tracer.Error("Call failed", ae, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_065, ae);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_027, ex);
                return response;
            }
        }

        /// <summary>
        /// Allows the application consistent setting to be changed for a number of vms
        /// </summary>
        /// <param name="sessionToken">SessionToken from GetUsernameForSessionToken</param>
        /// <param name="lannotoVirtualMachineRefs">A list of LannotoVirtualMachineRef for the specific VMs to update.</param>
        /// <param name="enabled">String boolean flag to say whether or not application consistency is enabled for all VMs apecified.</param>
        /// <returns>  A BaseResponse : MessageCode including success or failure </returns>
        public BaseResponse SetVirtualMachineApplicationConsistentSettingInBulk(string sessionToken, List<string> lannotoVirtualMachineRefs, string enabled)
        {
            ServiceReturn result = null;
            BaseResponse response = new BaseResponse();
            bool enabledBoolean;

            try
            {
                // An empty ref list is refused with ALTERR_REST_156 before connecting; a null list
                // throws from Any and ends in ALTERR_REST_157 through the general catch.
                if (!lannotoVirtualMachineRefs.Any())
                {
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_156, null);
                    return response;
                }

                // Converted only after the list check, so an empty list is refused whatever
                // enabled holds.
                enabledBoolean = Utilities.ConvertUriStringToBoolean(enabled);

                AgentConnectionDetails agentConnectionDetails = GetConnectionFromSessionToken(sessionToken);

                proxy.OpenConnection(agentConnectionDetails, serviceProxy =>
                {
                    // One agent call applies the same flag to every ref, and the response reflects
                    // only that single ReturnResult, not a per-VM outcome.
                    result = serviceProxy.ConfigUpdateApplicationConsistent(sessionToken: sessionToken, lannotoVmRefs: lannotoVirtualMachineRefs, applicationConsistentEnabled: enabledBoolean);
                });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                // A non-success result and a general exception share ALTERR_REST_157, so the code
                // alone does not tell them apart; only the exception path is traced.
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_157, null);
                return response;
            }

            catch (AuthenticationException ae)
            {
                Tracer.Error("Call failed", ae, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_065, ae);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_157, e);
                return response;
            }
        }

        /// <summary>
        /// Allows the application consistent setting to be changed for a specific VM
        /// </summary>
        /// <param name="sessionToken">SessionToken from GetUsernameForSessionToken</param>
        /// <param name="lannotoVirtualMachineRef">LannotoVirtualMachineRef for the specific VMs to update.</param>
        /// <param name="enabled">String boolean flag to say whether or not application consistency is enabled for the specified VM.</param>
        /// <returns>  A BaseResponse : MessageCode including success or failure </returns>
        public BaseResponse SetVirtualMachineApplicationConsistentSetting(string sessionToken, string lannotoVirtualMachineRef, string enabled)
        {
            ServiceReturn result = null;
            BaseResponse response = new BaseResponse();
            bool enabledBoolean;
            // Stays null unless the VM read succeeds and yields a non-null first entry; the checks
            // after the callback use it to tell a failed read from a failed write.
            VirtualMachine resolvedVm = null;

            try
            {
                enabledBoolean = Utilities.ConvertUriStringToBoolean(enabled);

                AgentConnectionDetails agentConnectionDetails = GetConnectionFromSessionToken(sessionToken);

                // Read and write run inside one connection, so the settings written are exactly
                // the ones just read with only SkipVss changed.
                proxy.OpenConnection(agentConnectionDetails, serviceProxy =>
                {
                    List<VirtualMachine> virtualMachines;
                    result = serviceProxy.ConfigGetVirtualMachine(sessionToken: sessionToken, lannotoVirtualMachineRefs: new List<string> { lannotoVirtualMachineRef }, virtualMachines: out virtualMachines);
                    // A failed read or an empty list leaves the callback early with resolvedVm
                    // still null.
                    if (result.ReturnResult != ServiceReturnResult.Success || !virtualMachines.Any())
                    {
                        return;
                    }

                    resolvedVm = virtualMachines.FirstOrDefault();

                    if (resolvedVm is null)
                    {
                        return;
                    }

                    // The whole backup settings object is converted and sent back, so every other
                    // setting keeps the value read above.
                    VirtualMachineBackupSettingsDei settingsToUpdate = VirtualMachineMapper.MapBackupSettingsToDei(resolvedVm.BackupSettings);
                    // The flag is inverted: enabled converting to true sets SkipVss to false, and
                    // false sets SkipVss to true.
                    settingsToUpdate.SkipVss = !(enabledBoolean);

                    // result is overwritten by the upsert, so whenever resolvedVm is set, result
                    // holds the write's outcome after the callback.
                    result = serviceProxy.ConfigUpsertVirtualMachineBackupSettings(sessionToken, new Dictionary<string, VirtualMachineBackupSettingsDei>() { { lannotoVirtualMachineRef, settingsToUpdate } });
                });

                // Checked first so a read failure reports ALTERR_REST_152 rather than the write
                // code ALTERR_REST_153.
                if (resolvedVm is null)
                {
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_152, null);
                    return response;
                }

                if (result is null || result.ReturnResult != ServiceReturnResult.Success)
                {
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_153, null);
                    return response;
                }

                ResponseMapper.MapSuccess(response);
                return response;
            }
            catch (AuthenticationException ae)
            {
                Tracer.Error("Call failed", ae, this);
                // Authentication failures use ALTERR_REST_155 and other exceptions
                // ALTERR_REST_154, codes distinct from the bulk setter.
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_155, ae);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_154, e);
                return response;
            }
        }
        #endregion

        #region Manage VMs

        /// <summary>
        /// Given an HypervisorVirtualMachineUUID and LannotoHypervisorRef, will add a VM to the API configuration
        /// </summary>
        /// <param name="sessionToken">SessionToken from GetUsernameForSessionToken</param>
        /// <param name="hypervisorVirtualMachineUuid">HypervisorVirtualMachineUUID of the VM to add</param>
        /// <param name="lannotoHypervisorRef">The LannotoHypervisorRef for the VM to add. If not set, will use the single hypervisor for the account.</param>
        /// <returns>SimpleResponse : LannotoVirtualMachineRef, MessageCode includes success or failure</returns>
        public SimpleResponse AddVirtualMachineToLannotoConfiguration(string sessionToken, string hypervisorVirtualMachineUuid, string lannotoHypervisorRef)
        {
            // The VM is looked up in the manageable VM details. If it is not there, it is created
            // and then added to every backup location marked PreselectUponPoolCreation. The
            // returned data is the VM system ID when a summary matched, otherwise the new
            // LannotoVirtualMachineRef.
            SimpleResponse response = new SimpleResponse();
            try
            {
                ServiceReturn result = null;
                AgentConnectionDetails agentConnectionDetails = GetConnectionFromSessionToken(sessionToken);

                // These locals carry the callback's outcome out of OpenConnection. The checks
                // after it read them in a fixed order, so a matched system ID wins over a newly
                // created ref, and both win over the multiple-match flags.
                string addedVmSystemId = string.Empty;
                string addedLannotoVirtualMachineRef = string.Empty;
                bool foundInDiscovery = false;
                bool multipleVmSummaryFound = false;
                bool multipleVmsFoundInCluster = false;

                proxy.OpenConnection(agentConnectionDetails, serviceProxy =>
                {
                    bool foundInLannotoConfig = false;

                    Dictionary<string, string> hypervisorVirtualMachineUuidSearchVm = new Dictionary<string, string>();
                    // The hypervisor ref is the dictionary key. A null lannotoHypervisorRef makes
                    // Add throw ArgumentNullException, which the general catch reports as
                    // ALTERR_REST_030.
                    hypervisorVirtualMachineUuidSearchVm.Add(lannotoHypervisorRef, hypervisorVirtualMachineUuid);
                    List<VmSummary> vmSummary = new List<VmSummary>();

                    Dictionary<string, List<VirtualMachine>> addedVirtualMachines = new Dictionary<string, List<VirtualMachine>>();

                    // Splits the hypervisor UUID into the system ID and VM name that the summary
                    // matching below compares against.
                    VirtualMachineMapper.ParseVMSystemId(hypervisorVirtualMachineUuid, out string systemId, out string vmName);

                    // The last argument is a fresh GUID string on each request; the re-query after
                    // a create omits it.
                    result = serviceProxy.ConfigGetManageableVmDetails(
                        sessionToken,
                        hypervisorVirtualMachineUuidSearchVm,
                        out vmSummary,
                        Guid.NewGuid().ToString());

                    // Matching prefers a summary equal in both system ID and name, ignoring case,
                    // and falls back to the first summary with the same name. A name-only match
                    // still supplies its own VmSystemId, which may differ from the parsed one.
                    VmSummary matchedVmSummary = vmSummary.FirstOrDefault(
                        summaryVm => summaryVm.VmSystemId.Equals(systemId, StringComparison.OrdinalIgnoreCase) &&
                                            summaryVm.Name.Equals(vmName, StringComparison.OrdinalIgnoreCase));

                    if (matchedVmSummary is null)
                    {
                        //look for a VM with the same name irrespective of the system id
                        matchedVmSummary = vmSummary.FirstOrDefault(
                            summaryVm => summaryVm.Name.Equals(vmName, StringComparison.OrdinalIgnoreCase));
                    }

                    // A match with a non-empty VmSystemId fixes the method's result. Because
                    // addedVmSystemId is checked first after the callback, the request succeeds
                    // with this ID even if the create below fails or several summaries match.
                    if (matchedVmSummary is object)
                    {
                        addedVmSystemId = matchedVmSummary.VmSystemId;
                    }

                    // An empty summary list ends the callback before any create; with nothing
                    // matched and foundInDiscovery false, the method reports ALTERR_REST_094.
                    if (!vmSummary.Any())
                    {
                        return;
                    }

                    // Selects summaries sharing the parsed system ID, whatever their name.
                    var matchingVms = vmSummary.Where(
                        systemVmId => systemVmId.VmSystemId.Equals(systemId, StringComparison
                            .OrdinalIgnoreCase));

                    // Two or more such summaries set one flag: the cluster flag (ALTERR_REST_086)
                    // when a system ID was parsed, otherwise the summary flag (ALTERR_REST_028).
                    // Neither flag stops the callback.
                    if (matchingVms.Count() > 1)
                    {
                        if (!string.IsNullOrEmpty(systemId))
                        {
                            multipleVmsFoundInCluster = true;
                        }
                        else
                        {
                            multipleVmSummaryFound = true;
                        }
                    }

                    // Any summary with the parsed system ID counts as already configured, so no
                    // create is attempted.
                    foundInLannotoConfig = matchingVms.Any();

                    if (!foundInLannotoConfig)
                    {
                        // Creates the VM from the same hypervisor-ref-to-UUID map. A failed create
                        // returns with foundInDiscovery false, giving ALTERR_REST_094 unless a
                        // summary match already set addedVmSystemId.
                        result = serviceProxy.ConfigCreateVm(sessionToken, hypervisorVirtualMachineUuidSearchVm, out addedVirtualMachines);
                        if (result.ReturnResult == ServiceReturnResult.Success)
                        {
                            result = serviceProxy.ConfigGetManageableVmDetails(sessionToken, hypervisorVirtualMachineUuidSearchVm, out vmSummary);
                        }
                        else
                        {
                            return;
                        }
                    }

                    // Stops when the VM was already configured or the create produced an empty
                    // map. Setting foundInDiscovery here turns the outcome into ALTERR_REST_029 or
                    // a multiple-match code rather than 094, unless a system ID was matched.
                    if (foundInLannotoConfig || !addedVirtualMachines.Any())
                    {
                        foundInDiscovery = true; //Already Configured or found in TRI
                        return;
                    }

                    foundInDiscovery = true;
                    // Only the first agent key and its first VM are used; that VM's ref becomes
                    // the response data when no summary matched.
                    string agentnameserial = addedVirtualMachines.Keys.First();
                    VirtualMachine addedLannotoVirtualMachine = addedVirtualMachines[agentnameserial].First();
                    addedLannotoVirtualMachineRef = addedLannotoVirtualMachine.LannotoVirtualMachineRef;

                    //Modification to add the VM to all backup locations which are pre selected.
                    result = serviceProxy.ConfigGetVirtualMachine(sessionToken, new List<string>() { addedLannotoVirtualMachineRef },
                        out List<VirtualMachine> addedVm);

                    if (result.ReturnResult != ServiceReturnResult.Success)
                    {
                        return;
                    }

                    //Add VMs to primary/secondary pools based locations pre-selected when the pool was created.
                    foreach (BackupLocationPool secondaryBackupLocationPool in addedVm.First().SecondaryRepositoryPools)
                    {
                        List<string> locationsToAdd = secondaryBackupLocationPool.BackupLocations.Where(dest =>
                            dest.PreselectUponPoolCreation).Select(dest => dest.ID).ToList();
                        Dictionary<string, List<string>> secondaryLocationDictionary = new Dictionary<string, List<string>>
                    {
                        {secondaryBackupLocationPool.ID, locationsToAdd }
                    };

                        result = serviceProxy.ConfigAddVirtualMachinesToBackupLocationPool(sessionToken, secondaryLocationDictionary,
                            new List<string>() { addedLannotoVirtualMachineRef }, out _, true);
                    }

                    // Primary locations are handled with one call per flagged location, each
                    // dictionary built from that location's BackupLocationPoolId; unflagged
                    // locations trigger no call.
                    foreach (BackupLocation pbl in addedVm.First().PrimaryRepositoryPool.BackupLocations)
                    {
                        if (pbl.PreselectUponPoolCreation)
                        {
                            Dictionary<string, List<string>> primaryLocationDictionary = new Dictionary<string, List<string>>
                        {
                            {pbl.BackupLocationPoolId, new List<string>() {pbl.BackupLocationPoolId} }
                        };

                            result = serviceProxy.ConfigAddVirtualMachinesToBackupLocationPool(sessionToken,
                                primaryLocationDictionary,
                                new List<string>() { addedLannotoVirtualMachineRef }, out _, true);
                        }
                    }
                });

                // Result priority: a matched system ID, then the newly created ref, then the
                // multiple-summary flag, the cluster flag, the not-discovered case, and finally
                // ALTERR_REST_029.
                if (!string.IsNullOrEmpty(addedVmSystemId))
                {
                    response.Data = addedVmSystemId;
                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                if (!string.IsNullOrEmpty(addedLannotoVirtualMachineRef))
                {
                    response.Data = addedLannotoVirtualMachineRef;
                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                if (multipleVmSummaryFound)
                {
                    Tracer.Error("Multiple VM System IDs found in VM Summary", this);
                    // result holds whichever agent call ran last in the callback, and its
                    // ReturnResult is passed with each failure code below.
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_028, result.ReturnResult);
                    return response;
                }
                else if (multipleVmsFoundInCluster)
                {
                    Tracer.Error("Multiple VM System IDs found Cluster in VM Summary", this);
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_086, result.ReturnResult);
                    return response;
                }
                else if (!foundInDiscovery)
                {
                    Tracer.Error("VM not found in discovery", this);
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_094, result.ReturnResult);
                    return response;
                }

                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_029, result.ReturnResult);
                return response;
            }
            catch (AuthenticationException ae)
            {
                Tracer.Error("Call failed", ae, this);
                // Authentication failures map to ALTERR_REST_066, separate from the general
                // ALTERR_REST_030.
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_066, ae);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_030, e);
                return response;
            }
        }

        /// <summary>
        /// Call to add a manageable VM to the specified backup location
        /// </summary>
        /// <param name="sessionToken">SessionToken from GetUsernameForSessionToken</param>
        /// <param name="lannotoVirtualMachineRef">The LannotoVirtualMachineRef for the VM to add.</param>
        /// <param name="backupLocationId">The backup location to add the VM to.</param>
        /// <returns>BaseResponse : MessageCode tells whether the request succeeded or failed</returns>
        public BaseResponse AddVmToLocation(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId)
        {
            ServiceReturn result = null;
            BaseResponse response = new BaseResponse();

            try
            {
                AgentConnectionDetails agentConnectionDetails = GetConnectionFromSessionToken(sessionToken);

                // Set only from inside the callback. It, not result, decides success, because
                // result may hold either the lookup's or the upsert's outcome.
                bool configUpdated = false;

                proxy.OpenConnection(agentConnectionDetails, serviceProxy =>
                {
                    // The location is read only to find its pool; the upsert below names the pool
                    // ID and never backupLocationId.
                    result = serviceProxy.ConfigGetBackupLocation(sessionToken, backupLocationId, out BackupLocation backupLocation);

                    if (result.ReturnResult == ServiceReturnResult.Success && backupLocation is object)
                    {
                        // The VM ref goes in the first dictionary, keyed by the pool ID; every
                        // other collection argument is passed empty.
                        result = serviceProxy.ConfigUpsertVirtualMachinesBackupLocation(
                            sessionToken,
                            new Dictionary<string, List<string>>() { { backupLocation.BackupLocationPoolId, new List<string>() { lannotoVirtualMachineRef } } },
                            new Dictionary<string, List<string>>(),
                            new List<string>(),
                            new List<string>(),
                            new Dictionary<string, List<string>>());

                        if (result.ReturnResult == ServiceReturnResult.Success)
                        {
                            configUpdated = true;
                        }
                    }
                });

                if (!configUpdated)
                {
                    // ALTERR_REST_031 carries the ReturnResult of whichever call ran last, the
                    // location read or the upsert.
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_031, result.ReturnResult);
                    return response;
                }

                ResponseMapper.MapSuccess(response);
                return response;
            }
            catch (AuthenticationException ae)
            {
                // Authentication failures map to ALTERR_REST_067 and other exceptions to
                // ALTERR_REST_032.
                Tracer.Error("Call failed", ae, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_067, ae);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_032, e);
                return response;
            }
        }

        /// <summary>
        /// Call to remove a manageable VM to the specified backup location.
        /// </summary>
        /// <param name="sessionToken">SessionToken from GetUsernameForSessionToken</param>
        /// <param name="lannotoVirtualMachineRef">The LannotoVirtualMachineRef for the VM to remove.</param>
        /// <param name="backupLocationId">The backup location to remove the VM from.</param>
        /// <returns>BaseResponse : MessageCode tells whether the request succeeded or failed</returns>
        public BaseResponse RemoveVmFromLocation(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId)
        {
            ServiceReturn result = null;
            BaseResponse response = new BaseResponse();

            try
            {
                AgentConnectionDetails agentConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                bool configUpdated = false;

                proxy.OpenConnection(agentConnectionDetails, serviceProxy =>
                {
                    // As in AddVmToLocation, the location is looked up only for its pool ID; the
                    // pool itself is then read to learn whether it is primary.
                    result = serviceProxy.ConfigGetBackupLocation(sessionToken, backupLocationId, out BackupLocation backupLocation);

                    if (result.ReturnResult == ServiceReturnResult.Success && backupLocation is object)
                    {
                        // Maps the pool ID to an empty list; depending on the pool kind, it is
                        // passed as the first or the second argument of the upsert.
                        Dictionary<string, List<string>> backupLocationsToRemove = new Dictionary<string, List<string>>()
                        {
                            {
                                backupLocation.BackupLocationPoolId, new List<string>()
                            }
                        };

                        result = serviceProxy.ConfigGetBackupLocationPool(sessionToken: sessionToken,
                            backupLocationPoolId: backupLocation.BackupLocationPoolId,
                            backupLocationPool: out BackupLocationPool backupLocationPool);

                        if (result.ReturnResult == ServiceReturnResult.Success && backupLocationPool is object)
                        {
                            // Primary pool: the pool-to-empty-list map goes first, and the VM ref
                            // travels in the fourth, list-typed argument.
                            if (backupLocationPool.IsPrimary)
                            {
                                result = serviceProxy.ConfigUpsertVirtualMachinesBackupLocation(
                                    sessionToken,
                                    backupLocationsToRemove,
                                    new Dictionary<string, List<string>>(),
                                    new List<string>(),
                                    new List<string>() { lannotoVirtualMachineRef },
                                    new Dictionary<string, List<string>>());
                            }
                            else
                            {
                                // Secondary pool: the pool-to-empty-list map goes second, and the
                                // VM ref is sent keyed by the pool ID in the last argument.
                                Dictionary<string, List<string>> backupLocationsToAdd = new Dictionary<string, List<string>>()
                                {
                                    {
                                        backupLocation.BackupLocationPoolId,
                                        new List<string>() { lannotoVirtualMachineRef }
                                    }
                                };

                                result = serviceProxy.ConfigUpsertVirtualMachinesBackupLocation(
                                    sessionToken,
                                    new Dictionary<string, List<string>>(),
                                    backupLocationsToRemove,
                                    new List<string>(),
                                    new List<string>(),
                                    backupLocationsToAdd);
                            }

                            // In either branch, configUpdated depends only on the upsert's result;
                            // a failed location or pool read leaves it false.
                            if (result.ReturnResult == ServiceReturnResult.Success)
                            {
                                configUpdated = true;
                            }
                        }
                    }
                });

                if (!configUpdated)
                {
                    // ALTERR_REST_033 carries the last ReturnResult, which may come from the
                    // location read, the pool read or the upsert.
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_033, result.ReturnResult);
                    return response;
                }
                
                ResponseMapper.MapSuccess(response);
                return response;
            }
            catch (AuthenticationException ae)
            {
                // Authentication failures map to ALTERR_REST_068 and other exceptions to
                // ALTERR_REST_034.
                Tracer.Error("Call failed", ae, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_068, ae);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_034, e);
                return response;
            }
        }

        /// <summary>
        /// Call to add a manageable VM to the backup schedule with the given ID.
        /// </summary>
        /// <param name="sessionToken">SessionToken from GetUsernameForSessionToken</param>
        /// <param name="lannotoVirtualMachineRef">VM to add to the schedule</param>
        /// <param name="scheduleId">ID of the schedule to add the VM to.</param>
        /// <returns>BaseResponse : MessageCode tells whether the request succeeded or failed</returns>
        public BaseResponse AddVmToSchedule(string sessionToken, string lannotoVirtualMachineRef, string scheduleId)
        {
            ServiceReturn result = null;
            BaseResponse response = new BaseResponse();

            try
            {
                AgentConnectionDetails agentConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                bool configUpdated = false;

                // Built before connecting, mapping the schedule ID to a one-element list holding
                // the VM ref. A null scheduleId throws ArgumentNullException here and ends in
                // ALTERR_REST_036.
                Dictionary<string, List<string>> scheduleVms = new Dictionary<string, List<string>>()
                {
                    {
                        scheduleId, new List<string>() { lannotoVirtualMachineRef }
                    }
                };

                proxy.OpenConnection(agentConnectionDetails, serviceProxy =>
                {
                    // The schedule is read only to confirm it exists; its second out value is
                    // discarded.
                    result = serviceProxy.ConfigGetBackupSchedule(
                        sessionToken,
                        scheduleId,
                        out BackupSchedule backupSchedule,
                        out _);

                    if (result.ReturnResult == ServiceReturnResult.Success && backupSchedule is object)
                    {
                        // Only the first argument carries data; the list and dictionary after it
                        // are passed empty.
                        result = serviceProxy.ConfigUpsertVirtualMachinesBackupSchedules(
                            sessionToken,
                            scheduleVms,
                            new List<string>(),
                            new Dictionary<string, List<string>>());

                        if (result.ReturnResult == ServiceReturnResult.Success)
                        {
                            configUpdated = true;
                        }
                    }
                });

                if (!configUpdated)
                {
                    // Fails with ALTERR_REST_035 and the last ReturnResult unless both the
                    // schedule read and the upsert succeeded.
                    ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_035, result.ReturnResult);
                    return response;
                }

                ResponseMapper.MapSuccess(response);
                return response;
            }
            catch (AuthenticationException ae)
            {
                // Authentication failures map to ALTERR_REST_069 and other exceptions to
                // ALTERR_REST_036.
                Tracer.Error("Call failed", ae, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_069, ae);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(response, ErrorCodeConstants.ALTERR_REST_036, e);
                return response;
            }
        }

        #endregion
    }
}
