/*
 * Exposes the restore page's HTTP endpoints, each behind the JsonWebToken attribute, and turns
 * agent service results into serialized restore briefs or coded failure responses. The listing
 * endpoints ask the agent service for configured hosts or for machines found at unconfigured
 * backup locations, and merge one brief per machine with its versions sorted newest first. The two
 * restore-info endpoints unpack a JSON body and share one private worker that queries configured
 * and unconfigured sources and combines their versions per machine. The remaining endpoints check
 * a decryption key, check a Proxmox destination path and unmount restore drives. Errors are traced
 * and answered through MapFail with a page-alert error code.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using VmConfig = Lannoto.Vmb.SharedContracts.Data.Config;
using VmBrief = Lannoto.Contracts.Dto;
using VmRestore = Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/Restore")]
    public class RestoreController : BaseController
    {
        private readonly IAgentService agentService;
        private readonly IConfig config;
        private readonly IPasswordSecurity passwordSecurity;

        /// <summary>
        /// All three dependencies come in through the constructor and are only stored here; the
        /// endpoints read them without changing them.
        /// </summary>
        public RestoreController(IAgentService agentService, IConfig config, IPasswordSecurity passwordSecurity)
        {
            this.agentService = agentService;
            this.config = config;
            this.passwordSecurity = passwordSecurity;
        }


        #region New Restore Page endpoints

        /// <summary>
        /// Maps the posted briefs to backup locations and asks the service for unconfigured
        /// machines on them, keyed by backup location. Briefs are collapsed in a HashSet, so
        /// whether two briefs count as the same machine is decided by the brief type's own
        /// equality. No try block wraps this method.
        /// </summary>
        [HttpPost]
        [JsonWebToken(true)]
        [Route("GetConfiguredVirtualMachinesForFreeSpace")]
        [ResponseType(typeof(List<VmBrief.VirtualMachineRestoreDetailsBrief>))]
        public IHttpActionResult GetUnconfiguredVirtualMachinesForFreeSpace([FromBody] List<BackupLocationBrief> configuredBackupLocations)
        { 
            var backupLocations = configuredBackupLocations.Select(Mappers.BackupLocationMapper.MapBackupLocation);
            var serviceResult = agentService.GetUnconfiguredVirtualMachinesForFreeSpace(backupLocations, out var vms);
            if (serviceResult.ReturnResult == ServiceReturnResult.Success)
            {
                // The count passed here is only an initial capacity taken from the number of
                // locations, not a limit on the number of briefs.
                var vmBriefs = new HashSet<VmBrief.VirtualMachineRestoreDetailsBrief>(vms.Count);
                foreach (var item in vms)
                {
                    // Finds the posted brief whose Id matches the location the service returned;
                    // SingleOrDefault gives null when none matches and throws when two share that
                    // Id.
                    var location = configuredBackupLocations.SingleOrDefault(x => x.Id.Equals(item.Key.ID));
                    foreach (var vm in item.Value)
                    {
                        var vmBrief = Mappers.VirtualMachineMapper.MapForRestore(vm, location, false, false, false);
                        // Flags the brief so the private restore-info worker later sends it to the
                        // path-based lookup instead of the cluster lookup.
                        vmBrief.UnconfiguredSource = true;

                        bool containsBrief = vmBriefs.TryGetValue(vmBrief, out var existingBrief);

                        if (!containsBrief)
                        {
                            vmBriefs.Add(vmBrief);
                        }
                        else 
                        {
                            // An equal brief already exists, so its versions absorb the new ones
                            // and are re-sorted newest first; the new brief itself is dropped.
                            existingBrief.Versions.AddRange(vmBrief.Versions);
                            existingBrief.Versions = existingBrief.Versions.OrderByDescending(o => o.UtcTimeStamp).ToList();
                        }
                    }
                }
                return MapSuccess(JsonConvert.SerializeObject(vmBriefs));
            }

            return MapFail("ALTERR_USERINTERFACESERVICE_214",
                serviceResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
        }

        /// <summary>
        /// Lists machines from the agent's own host configuration whose primary or secondary backup
        /// location pool appears among the posted locations.
        /// </summary>
        [HttpPost]
        [JsonWebToken(true)]
        [Route("GetConfiguredVirtualMachinesForRestore")]
        [ResponseType(typeof(List<VirtualMachineRestoreDetailsBrief>))]
        public IHttpActionResult GetConfiguredVirtualMachinesForRestore([FromBody] List<BackupLocationBrief> configuredBackupLocations)
        {
            try
            {
                List<VirtualMachineRestoreDetailsBrief> vmBriefs = new List<VirtualMachineRestoreDetailsBrief>();
                IEnumerable<VmConfig.Host> agentHosts = new List<VmConfig.Host>();

                // A failed host query returns error code 214 right away; only exceptions lead to
                // code 215.
                var configServiceResult = agentService.ConfigGetHosts(out agentHosts, false, false, false, true);

                if (configServiceResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_214",
                        configServiceResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
                }

                foreach (var host in agentHosts)
                {
                    foreach (var vm in host.VirtualMachines)
                    {
                        // Machines with neither a primary nor any secondary location id are
                        // skipped before the pool comparison.
                        if (!string.IsNullOrWhiteSpace(vm.PrimaryBackupLocationId) || (vm.SecondaryBackupLocationsIds != null &&
                            vm.SecondaryBackupLocationsIds.Any()))
                        {
                            // A null primary id is compared as an empty string. Example: a VM with
                            // primary "P1" and secondaries ["S2"] matches if any posted location
                            // has pool id "P1" or "S2".
                            if (configuredBackupLocations.Any(x => x.BackupLocationPoolId ==
                                (vm.PrimaryBackupLocationId != null ? vm.PrimaryBackupLocationId : string.Empty) ||
                                (vm.SecondaryBackupLocationsIds != null && vm.SecondaryBackupLocationsIds.Any(offsitePool => offsitePool == x.BackupLocationPoolId))))
                            {
                                vmBriefs.Add(Mappers.VirtualMachineMapper.MapForRestore(vm, host));
                            }
                        }
                    }
                }

                return MapSuccess(JsonConvert.SerializeObject(vmBriefs));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_215",
                    ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }


        /// <summary>
        /// Asks the service for machines at locations the agent has no configuration for, and
        /// merges results by cluster id plus system id rather than by brief equality.
        /// </summary>
        [HttpPost]
        [JsonWebToken(true)]
        [Route("GetUnconfiguredVirtualMachinesForRestore")]
        [ResponseType(typeof(List<VirtualMachineRestoreDetailsBrief>))]
        public IHttpActionResult GetUnconfiguredVirtualMachinesForRestore([FromBody] List<BackupLocationBrief> unconfiguredBackupLocations)
        {
            try
            {
                // Locations posted without an Id get a fresh GUID, so the lookup further down can
                // tie each service result back to its posted brief.
                foreach (var loc in unconfiguredBackupLocations)
                {
                    if (string.IsNullOrEmpty(loc.Id))
                    {
                        loc.Id = Guid.NewGuid().ToString();
                    }
                }
                // Each location maps to whether it is primary, with a missing IsPrimary read as
                // false.
                var backupLocations = unconfiguredBackupLocations.ToDictionary(Mappers.BackupLocationMapper.MapBackupLocation, location => location.IsPrimary.GetValueOrDefault());
                var vms = new Dictionary<VmConfig.BackupLocation, List<VmRestore.VirtualMachineRestoreDetails>>();
                var serviceResult = agentService.GetUnconfiguredVirtualMachinesForRestore(backupLocations, out vms);
                if (serviceResult.ReturnResult == ServiceReturnResult.Success)
                {
                    Dictionary<string, VmBrief.VirtualMachineRestoreDetailsBrief> vmBriefs = new Dictionary<string, VmBrief.VirtualMachineRestoreDetailsBrief>(vms.Count);

                    foreach (var item in vms)
                    {
                        var location = unconfiguredBackupLocations.SingleOrDefault(x => x.Id.Equals(item.Key.ID));
                        foreach (var vm in item.Value)
                        {
                            // The merge key is the plain concatenation of the two ids; for example
                            // cluster "c1" and system id "vm7" give "c1vm7".
                            var key = vm.ClusterId + vm.VirtualMachineSystemId;
                            var vmBrief = Mappers.VirtualMachineMapper.MapForRestore(vm, location, false, false, false);
                            vmBrief.UnconfiguredSource = true;
                            if (vmBriefs.ContainsKey(key))
                            {
                                // A second sighting of the same key adds its versions to the first
                                // brief and re-sorts them newest first by UtcTimeStamp.
                                vmBriefs[key].Versions.AddRange(vmBrief.Versions);
                                vmBriefs[key].Versions = vmBriefs[key].Versions.OrderByDescending(o => o.UtcTimeStamp).ToList();
                            }
                            else
                            {
                                vmBriefs.Add(key, vmBrief);
                            }
                        }
                    }
                    // Only the merged briefs are serialized; the keys are dropped.
                    return MapSuccess(JsonConvert.SerializeObject(vmBriefs.Values));
                }
                return MapFail("ALTERR_USERINTERFACESERVICE_214",
                    serviceResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_215",
                    ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }


        #endregion


        /// <summary>
        /// Shared worker for both restore-info endpoints; the two flags decide whether only
        /// milestone versions and only one version per day are mapped, and both are passed straight
        /// to the mapper.
        /// </summary>
        private IHttpActionResult GetRestoreInfoFromBackupLocation(VmBrief.BackupLocationBrief backupLocationBrief, List<VirtualMachineRestoreDetailsBrief> selectedVirtualMachines, bool getMilestoneOnly, bool oneBackupVersionPerDay)
        {
            try
            {
                VmConfig.BackupLocation backupLocation;

                Tracer.Info("Start", this);


                backupLocation = Mappers.BackupLocationMapper.MapBackupLocation(backupLocationBrief);

                var allVms = new List<VmBrief.VirtualMachineRestoreDetailsBrief>();

                var clusterVmIdentifiers = new List<VmConfig.ClusterVmIdentifier>();
                var filePaths = new List<string>();

                // Selected machines are split: those with a cluster id that are not unconfigured
                // become cluster identifiers, unconfigured ones add their source path, and any
                // other entry is left out of both lists.
                if (selectedVirtualMachines != null)
                {
                    foreach (var item in selectedVirtualMachines)
                    {
                        if (!string.IsNullOrEmpty(item.ClusterId) && !item.UnconfiguredSource)
                        {
                            clusterVmIdentifiers.Add(new VmConfig.ClusterVmIdentifier
                            {
                                ClusterId = item.ClusterId,
                                VirtualMachineSystemId = item.VirtualMachineSystemId
                            });
                        }
                        else if (item.UnconfiguredSource)
                        {
                            filePaths.Add(item.SourcePath);
                        }
                    }
                }

                ServiceReturn serviceResultBackup = null;
                ServiceReturn serviceResultFilePath = null;

                var vmRestoreBackupDetails = new List<VmRestore.VirtualMachineRestoreDetails>();
                var vmRestoreFilePathDetails = new List<VmRestore.VirtualMachineRestoreDetails>();


                // Each service call is made only when its list is non-empty, so its ServiceReturn
                // stays null otherwise.
                if (clusterVmIdentifiers.Any())
                {
                    serviceResultBackup = agentService.GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(backupLocation, clusterVmIdentifiers, out vmRestoreBackupDetails);
                }

                if (filePaths.Any())
                {
                    // The collected paths themselves are not passed; only whether any exist
                    // decides whether this lookup by backup location runs.
                    serviceResultFilePath = agentService.GetRestorableVirtualMachinesFromPaths(backupLocation, out vmRestoreFilePathDetails);
                }

                // Each result is read only when its list is non-empty, which is exactly when its
                // call ran and the result cannot be null.
                if (((clusterVmIdentifiers.Any() && serviceResultBackup.ReturnResult != ServiceReturnResult.Success) ||
                    (filePaths.Any() && serviceResultFilePath.ReturnResult != ServiceReturnResult.Success)))
                {
                    // When both calls failed, the configured-location failure is the one reported.
                    var serviceResult = serviceResultBackup != null && serviceResultBackup.ReturnResult != ServiceReturnResult.Success ? serviceResultBackup : serviceResultFilePath;
                    return MapFail(
                    "ALTERR_USERINTERFACESERVICE_216", serviceResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
                }
                // From here the unconfigured-source results are handled in the same list as the
                // configured ones.
                vmRestoreBackupDetails.AddRange(vmRestoreFilePathDetails);

                // Gathers, per system id, every version timestamp across all returned details,
                // plus the EcHash of the first detail seen for each timestamp; both tables go to
                // the mapper so each machine is mapped knowing all of its versions.
                Dictionary<string, List<DateTime>> vmAllVersions = new Dictionary<string, List<DateTime>>();
                Dictionary<string, Dictionary<DateTime, string>> vmAllVersionsEcHash = new Dictionary<string, Dictionary<DateTime, string>>();
                foreach (var vm in vmRestoreBackupDetails)
                {
                    foreach (var version in vm.Versions)
                    {
                        if (!vmAllVersions.ContainsKey(vm.VirtualMachineSystemId))
                        {
                            vmAllVersions.Add(vm.VirtualMachineSystemId, new List<DateTime>());
                        }
                        vmAllVersions[vm.VirtualMachineSystemId].Add(version);

                        if (!vmAllVersionsEcHash.ContainsKey(vm.VirtualMachineSystemId))
                        {
                            vmAllVersionsEcHash.Add(vm.VirtualMachineSystemId, new Dictionary<DateTime, string>());
                        }
                        if (!vmAllVersionsEcHash[vm.VirtualMachineSystemId].ContainsKey(version))
                        {
                            vmAllVersionsEcHash[vm.VirtualMachineSystemId].Add(version, vm.EcHash);
                        }
                    }
                }

                foreach (var vm in vmAllVersions.Keys)
                {
                    // Each timestamp list is sorted ascending here, the reverse of the
                    // newest-first order used by the listing endpoints.
                    vmAllVersions[vm].Sort();
                }

                foreach (var virtualMachineRestoreDetail in vmRestoreBackupDetails)
                {
                    // Matches an existing brief by system id ignoring case and by cluster id
                    // exactly; entries with an empty id on either field never match, so they
                    // always become new briefs.
                    var index = allVms.FindIndex(x =>
                        !string.IsNullOrEmpty(x.VirtualMachineSystemId) &&
                        x.VirtualMachineSystemId.Equals(virtualMachineRestoreDetail.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrEmpty(x.ClusterId) &&
                        x.ClusterId.Equals(virtualMachineRestoreDetail.ClusterId));
                    if (index < 0)
                    {
                        allVms.Add(
                            Mappers.VirtualMachineMapper.MapForRestore(
                                virtualMachineRestoreDetail,
                                backupLocationBrief,
                                getMilestoneOnly,
                                oneBackupVersionPerDay,
                                true,
                                vmAllVersions,
                                vmAllVersionsEcHash));
                    }
                    else
                    {
                        // A later detail for an already-mapped machine adds only its mapped
                        // versions to that brief, without creating a second brief.
                        allVms[index].Versions.AddRange(
                            Mappers.VirtualMachineMapper.MapVersionsForRestore(
                                virtualMachineRestoreDetail,
                                backupLocationBrief,
                                getMilestoneOnly,
                                oneBackupVersionPerDay,
                                true,
                                vmAllVersions,
                                vmAllVersionsEcHash));
                    }
                }

                Tracer.Info("Ready", this);

                return MapSuccess(JsonConvert.SerializeObject(allVms));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail(
                    "ALTERR_USERINTERFACESERVICE_217", 
                    ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Milestone variant: reads the location and selected machines from the JSON body and
        /// requests milestone-only versions with one per day. The reads run outside any try block.
        /// </summary>
        [HttpPost]
        [JsonWebToken(true)]
        [Route("GetMilstoneRestoreInfoFromBackupLocation")]
        [ResponseType(typeof(List<VmBrief.VirtualMachineRestoreDetailsBrief>))]
        public IHttpActionResult GetMilstoneRestoreInfoFromBackupLocation([FromBody] JObject merged)
        {
            VmBrief.BackupLocationBrief backupLocationBrief = merged["backupLocationBrief"].ToObject<VmBrief.BackupLocationBrief>();
            List<VirtualMachineRestoreDetailsBrief> selectedVirtualMachines = merged["selectedVirtualMachines"].ToObject< List<VirtualMachineRestoreDetailsBrief>>();
            return GetRestoreInfoFromBackupLocation(backupLocationBrief, selectedVirtualMachines, true, true);
        }

        /// <summary>
        /// Same body shape as the milestone endpoint, but requests every version without per-day
        /// thinning.
        /// </summary>
        [HttpPost]
        [JsonWebToken(true)]
        [Route("GetRestoreInfoFromBackupLocation")]
        [ResponseType(typeof(List<VmBrief.VirtualMachineRestoreDetailsBrief>))]
        public IHttpActionResult GetRestoreInfoFromBackupLocation([FromBody] JObject merged)
        {
            VmBrief.BackupLocationBrief backupLocationBrief = merged["backupLocationBrief"].ToObject<VmBrief.BackupLocationBrief>();
            List<VirtualMachineRestoreDetailsBrief> selectedVirtualMachines = merged["selectedVirtualMachines"].ToObject<List<VirtualMachineRestoreDetailsBrief>>();
            return GetRestoreInfoFromBackupLocation(backupLocationBrief, selectedVirtualMachines, false, false);
        }

        /// <summary>
        /// Answers true if the supplied key matches the backup's EcHash in either of two forms, and
        /// false otherwise.
        /// </summary>
        [HttpPost]
        [JsonWebToken(true)]
        [Route("ValidateDecryptionKey")]
        public IHttpActionResult ValidateDecryptionKey([FromBody] VmBrief.ValidateDecryptionKeyBrief validateDecryptionKeyBrief)
        {
            try
            {
                // The system id is upper-cased before hashing, so the outcome does not depend on
                // the case in which the client sends it.
                var phraseFormattedVMId = validateDecryptionKeyBrief.VirtualMachineSystemId.ToUpper();
                var phraseCorrect = passwordSecurity.HashPassword(phraseFormattedVMId, validateDecryptionKeyBrief.DecryptionKey);

                // Second form: an AES128-CBC key built from the supplied key with the fixed pepper
                // and count passed here, whose key check value is compared as a string.
                var key = Lannoto.Common.Encryption.EncryptionKey.Create(Lannoto.Common.Encryption.EncryptionAlgorithm.AES128_CBC, validateDecryptionKeyBrief.DecryptionKey, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
                var newKeyCheckValue = key.GenerateKeyCheckValue().ToString();

                // The password-hash form is tried first; the key check value is consulted only
                // when it does not match.
                var valid = phraseCorrect.Equals(validateDecryptionKeyBrief.EcHash);
                if (!valid)
                {
                    valid = newKeyCheckValue.Equals(validateDecryptionKeyBrief.EcHash);
                }

                return MapSuccess(JsonConvert.SerializeObject(valid));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                // On an exception the response still carries a serialized false, so the client
                // sees the key as not valid.
                return MapFail(
                    "ALTERR_USERINTERFACESERVICE_218", 
                    ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                    JsonConvert.SerializeObject(false));
            }
        }

        /// <summary>
        /// Returns whether the service reports that a subdirectory exists under the given host's
        /// destination root.
        /// </summary>
        [HttpPost]
        [JsonWebToken(true)]
        [Route("ValidateProxmoxRestorePath")]
        public IHttpActionResult ValidateProxmoxRestorePath([FromBody] VmBrief.HostBrief hostBrief)
        {
            try
            {
                var subDirExistInRoot = false;
                var result = agentService.ValidateProxmoxDestinationPath(hostBrief, out subDirExistInRoot);

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return MapSuccess(JsonConvert.SerializeObject(subDirExistInRoot));
                }

                // A failed service call and a thrown exception give the same code 550, and both
                // report a generic error rather than the service's own result.
                return MapFail("ALTERR_USERINTERFACESERVICE_550", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");

            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_550", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Converts the drive status briefs and asks the service to unmount them, passing an empty
        /// string as the first argument.
        /// </summary>
        [HttpPost]
        [JsonWebToken(true)]
        [Route("unmountDrives")]
        public IHttpActionResult UnmountDrives([FromBody] List<VmBrief.MountedDriveStatusBrief> mountedDriveStatusesBrief)
        {
            try
            {
                var mountedDriveStatuses = Mappers.VirtualDiskRestoreMapper.FromBrief(mountedDriveStatusesBrief);
                ServiceReturn result = agentService.UnmountDrives(String.Empty, mountedDriveStatuses);
                if (result.ReturnResult != ServiceReturnResult.Success)
                {
                    // A service failure is reported as a warning and carries the whole serialized
                    // ServiceReturn, while an exception gives an error with a serialized false.
                    return MapFail("ALTERR_USERINTERFACESERVICE_469", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(result));
                }
                return MapSuccess(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Tracer.Info(String.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_467", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(false));
            }
        }
    }
}
