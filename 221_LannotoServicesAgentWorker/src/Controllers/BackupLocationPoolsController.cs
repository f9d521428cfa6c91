/*
 * Web API controller for backup location pools: list, fetch, delete, create or update, bulk-assign
 * virtual machines, toggle default status and reorder backup priorities. Each action calls the
 * injected agent service, maps the result to brief DTOs, serializes it with Json.NET and wraps it
 * through MapSuccess or MapFail with an error code. An unexpected exception in any action is
 * traced and answered with a separate error code. Create and update share one handler that trims
 * paths, checks for an existing or over-quota pool and then upserts. The bulk upsert first builds
 * assignment maps from the edited pool briefs, creates new virtual machines, and only then writes
 * the assignments, reset flags and retention.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Lannoto.Contracts.Interfaces.Config;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using ClusterHostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterHostVmIdentifier;
using HostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmIdentifier;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    /// <summary>
    /// All routes below are relative to this prefix, and every action carries JsonWebToken(true).
    /// </summary>
    [RoutePrefix("api/backuplocationpools")]
    public class BackupLocationPoolsController : BaseController
    {
        /// <summary>
        /// Every action delegates storage, validation and lookups to this service; the controller
        /// keeps no other state between calls.
        /// </summary>
        private readonly IAgentService agentService;
        private readonly IConfig config;

        public BackupLocationPoolsController(IAgentService agentService, IConfig config)
        {
            this.agentService = agentService;
            this.config = config;
        }

        [JsonWebToken(true)]
        [Route("allbackuplocationpools/{mapSubscribers}/{mapVirtualMachineSummaries}")]
        [HttpGet]
        public IHttpActionResult GetAllBackupLocationPools(bool mapSubscribers, bool mapVirtualMachineSummaries = false)
        {
            // A null isPrimary asks the service for pools of both kinds, so primary and backup
            // pools come back in one sorted list.
            return HandleGettingBackupLocationPools(mapSubscribers, null, mapVirtualMachineSummaries);
        }

        [JsonWebToken(true)]
        [Route("GetBackupLocationPools/{isPrimary}/{mapSubscribers}")]
        [HttpGet]
        public IHttpActionResult GetBackupLocationPools(bool isPrimary, bool mapSubscribers)
        {
            // This route never requests virtual machine summaries, so the briefs are mapped
            // against an empty summary list.
            return HandleGettingBackupLocationPools(mapSubscribers, isPrimary);
        }

        /// <summary>
        /// Shared by both list routes: fetch pools, optionally fetch VM summaries, sort, map to
        /// briefs, then answer with either the briefs or error 184.
        /// </summary>
        private IHttpActionResult HandleGettingBackupLocationPools(bool mapSubscribers, bool? isPrimary = null, bool mapVirtualMachineSummaries = false)
        {
            try
            {
                IEnumerable<BackupLocationPool> backupLocationPools = new List<BackupLocationPool>();
                IEnumerable<VirtualMachineSummary> virtualMachineSummaries = new List<VirtualMachineSummary>();
                ServiceReturn ret = null;
                // The out parameter replaces the empty list set above; isPrimary and
                // mapSubscribers are passed through unchanged.
                ret = agentService.ConfigGetBackupLocationPools(out backupLocationPools, isPrimary, mapSubscribers);
                if (mapVirtualMachineSummaries)
                {
                    virtualMachineSummaries = agentService.GetVirtualMachineSummary();
                }
               // The briefs are built before the service result is checked, so on a failed result
               // they are discarded and only error 184 is returned.
               var backupLocationPoolBriefs = Mappers.BackupLocationMapper.MapBackupLocationPoolBriefs(SortBackupLocationPools(backupLocationPools), virtualMachineSummaries);
                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_184", ret.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                return MapSuccess(JsonConvert.SerializeObject(backupLocationPoolBriefs));
            }
            catch (Exception ex)
            {
                // Failures are traced at Info level and reported with a different code, 185, so a
                // caller can tell an exception from a service error.
                Tracer.Info(string.Empty, ex, this, "HandleGettingBackupLocationPools");
                return MapFail("ALTERR_USERINTERFACESERVICE_185", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Orders pools as: primary pools in their input order, then backup pools by ascending
        /// BackupPriority, then backup pools with no priority. Example: A(primary), B(2), C(none),
        /// D(1) becomes A, D, B, C.
        /// </summary>
        private IEnumerable<BackupLocationPool> SortBackupLocationPools(
            IEnumerable<BackupLocationPool> backupLocationPools)
        {
            // A null or empty input is returned as is, so the caller may receive null here.
            if (backupLocationPools == null || !backupLocationPools.Any())
            {
                return backupLocationPools;
            }

            var primaryPools = backupLocationPools.Where(pool => pool.IsPrimary);

            // OrderBy places null priorities first, which is why the two AddRange calls below
            // split this sequence by HasValue to push unprioritised pools to the end.
            var backupOrderedPools = backupLocationPools.Where(pool => !pool.IsPrimary).OrderBy(pool => pool.BackupPriority);

            var sorted = new List<BackupLocationPool>();

            sorted.AddRange(primaryPools);
            sorted.AddRange(backupOrderedPools.Where(pool => pool.BackupPriority.HasValue));
            // OrderBy is stable, so pools without a priority keep their input order among
            // themselves.
            sorted.AddRange(backupOrderedPools.Where(pool => !pool.BackupPriority.HasValue));

            return sorted;
        }

        [JsonWebToken(true)]
        [Route("ById/{backupLocationPoolId}")]
        [HttpGet]
        public IHttpActionResult GetBackupLocationPool(string backupLocationPoolId)
        {
            try
            {
                BackupLocationPool backupLocationPool = null;
                ServiceReturn ret = agentService.ConfigGetBackupLocationPool(backupLocationPoolId, out backupLocationPool, false);
                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_186", ret.ReturnResult, ErrorDisplayType.PageAlert);
                }

                // The false passed above is forwarded as is, and the one pool found is mapped to a
                // single brief.
                return MapSuccess(JsonConvert.SerializeObject(Mappers.BackupLocationMapper.MapBackupLocationPoolBrief(backupLocationPool)));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetBackupLocationPool");
                return MapFail("ALTERR_USERINTERFACESERVICE_187", ServiceReturnResult.Error, ErrorDisplayType.PageAlert);
            }
        }

        [JsonWebToken(true)]
        [Route("DeletePoolById/{backupLocationPoolId}")]
        [HttpGet]
        public IHttpActionResult DeleteBackupLocationPool(string backupLocationPoolId)
        {
            try
            {
                // The single id is wrapped in a list for the batch delete call; success returns
                // the string True.
                var ret = agentService.ConfigDeleteBackupLocationPools(new List<string> { backupLocationPoolId });

                return ret.ReturnResult == ServiceReturnResult.Success ?
                    MapSuccess(true.ToString()) :
                    MapFail("ALTERR_USERINTERFACESERVICE_190", ret.ReturnResult, ErrorDisplayType.PageAlert);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "DeleteBackupLocationPool");
                return MapFail("ALTERR_USERINTERFACESERVICE_191", ServiceReturnResult.Error, ErrorDisplayType.PageAlert);
            }
        }

        /// <summary>
        /// Paths coming from the frontend point to a folder specific to VMB 9. When saving this for backup locations, we store the
        /// 'parent' directory, which is one step up from the ones on the frontend
        /// </summary>
        private IEnumerable<BackupLocationBrief> FixBackupLocationsPath(IEnumerable<BackupLocationBrief> backupLocationBriefs)
        {
            // Using the list itself when the input is already an IList makes the edits below land
            // in objects the caller sees; a lazy sequence is materialized once so the edited
            // objects are the ones returned.
            var locations = backupLocationBriefs as IList<BackupLocationBrief> ?? backupLocationBriefs.ToList();
            foreach (var backupLocationBrief in locations)
            {
                switch (backupLocationBrief.LocationType)
                {
                    case LocationType.LocalDrive:
                        // A local path must end with the folder and a trailing backslash:
                        // D:\Backups\VMB9\ becomes D:\Backups\ by cutting at the last occurrence
                        // of VMB9.
                        if (!string.IsNullOrEmpty(backupLocationBrief.Directory) && backupLocationBrief.Directory.EndsWith(@"VMB9\"))
                        {
                            backupLocationBrief.Directory = backupLocationBrief.Directory.Substring(0, backupLocationBrief.Directory.LastIndexOf(@"VMB9", StringComparison.Ordinal));
                        }

                        break;
                    case LocationType.Network:
                        // Network paths are accepted with or without the trailing backslash,
                        // unlike local drive paths.
                        if (backupLocationBrief.UncPath.EndsWith(@"VMB9\")
                            || backupLocationBrief.UncPath.EndsWith("VMB9"))
                        {
                            // The cut happens only when more than two non-empty segments exist.
                            // \\server\share\VMB9 splits to three and becomes \\server\share\,
                            // while \\server\VMB9 splits to two and is left unchanged.
                            if (backupLocationBrief.UncPath.Split(new[] {@"\"}, StringSplitOptions.RemoveEmptyEntries).Length > 2)
                            {
                                backupLocationBrief.UncPath = backupLocationBrief.UncPath.Substring(0, backupLocationBrief.UncPath.LastIndexOf(@"VMB9", StringComparison.Ordinal));
                            }
                        }

                        break;
                }
            }

            return locations;
        }

        /// <summary>
        /// Backs both create and update: the service upsert decides whether the pool is new. The
        /// result depends on the existence check, then on the upsert outcome.
        /// </summary>
        private IHttpActionResult HandleBackupLocationPool(BackupLocationPoolBrief backupLocationPool)
        {
            try
            {
                var alertErrors = false;
                ServiceReturn validSubscriberResm = null;
                ServiceReturn ret = null;
                var subscriberQuotaError = string.Empty;
                IEnumerable<BackupLocationPool> detailedErrors = new List<BackupLocationPool>();

                // The trimmed paths are written back onto the incoming brief before it is mapped,
                // so the stored pool and the later cloud check both use the trimmed locations.
                backupLocationPool.BackupLocations = FixBackupLocationsPath(backupLocationPool.BackupLocations).ToList();
                var backupLocationPoolsForValidation = new List<BackupLocationPool>
                {
                    Mappers.BackupLocationMapper.MapBackupLocationPool(backupLocationPool)
                };

                //Don't allow createion of a pool location already reserved
                validSubscriberResm = agentService.ConfigBackupLocationPoolExists(backupLocationPoolsForValidation.First(), out subscriberQuotaError);

                // The upsert runs only when the check returned nothing, or succeeded with no quota
                // message; any other outcome skips it and falls through to the error choices
                // below.
                if (validSubscriberResm == null || (validSubscriberResm.ReturnResult == ServiceReturnResult.Success && String.IsNullOrEmpty(subscriberQuotaError)))
                {
                    ret = agentService.ConfigUpsertBackupLocationPools(backupLocationPoolsForValidation, out detailedErrors);
                    if (ret.ReturnResult != ServiceReturnResult.Success)
                    {
                        if (ret.ReturnMessage?.Items != null)
                        {
                            // Only this specific agent error switches the response to code 437;
                            // other upsert failures are reported later as 192.
                            if (ret.ReturnMessage.Items.Any(x => x.ErrorCode == "ALTERR_AGENTSERVICE_469"))
                            {
                                alertErrors = true;
                            }
                        }
                    }
                }

                if (alertErrors)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_437", ret.ReturnResult, ErrorDisplayType.PageAlert);
                }

                // Same condition as the upsert gate, so ret is assigned whenever this branch runs.
                // On success the detailed pool list from the upsert is mapped back to briefs and
                // returned.
                if (validSubscriberResm == null || (validSubscriberResm.ReturnResult == ServiceReturnResult.Success && String.IsNullOrEmpty(subscriberQuotaError)))
                {
                    return ret.ReturnResult != ServiceReturnResult.Success ?
                        MapFail("ALTERR_USERINTERFACESERVICE_192", ret.ReturnResult, ErrorDisplayType.PageAlert) :
                        MapSuccess(JsonConvert.SerializeObject(detailedErrors.Select(pool => Mappers.BackupLocationMapper.MapBackupLocationPoolBrief(pool))));
                }

                //If cloud location report subscriber quota error
                if (!String.IsNullOrEmpty(subscriberQuotaError)
                    && backupLocationPool.BackupLocations.Any()
                    && backupLocationPool.BackupLocations.FirstOrDefault().LocationType == LocationType.CloudIntegration)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_497", validSubscriberResm.ReturnResult,
                        ErrorDisplayType.PageAlert);
                }

                if (!String.IsNullOrEmpty(subscriberQuotaError))
                {
                    // A quota message on any other location type maps to the generic code here.
                    return MapFail("ERR_USERINTERFACESERVICE_001", validSubscriberResm.ReturnResult,
                        ErrorDisplayType.PageAlert);
                }

                // Reached when the check failed without a quota message.
                return MapFail("ALTERR_USERINTERFACESERVICE_193", validSubscriberResm.ReturnResult, ErrorDisplayType.PageAlert);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "HandleBackupLocationPool");
                return MapFail("ALTERR_USERINTERFACESERVICE_194", ServiceReturnResult.Error, ErrorDisplayType.PageAlert);
            }
        }

        [JsonWebToken(true)]
        [Route("CreateBackupLocationPool")]
        [HttpPost]
        public IHttpActionResult CreateBackupLocationPool([FromBody] BackupLocationPoolBrief backupLocationPool)
        {
            // Create and update are identical at this layer; both go through the shared handler.
            return HandleBackupLocationPool(backupLocationPool);
        }

        [JsonWebToken(true)]
        [Route("UpdateBackupLocationPool")]
        [HttpPost]
        public IHttpActionResult UpdateBackupLocationPool([FromBody] BackupLocationPoolBrief backupLocationPool)
        {
            return HandleBackupLocationPool(backupLocationPool);
        }

        [JsonWebToken(true)]
        [Route("UpsertBackupLocationPool")]
        [HttpPost]
        public IHttpActionResult UpsertBackupLocationPool([FromBody] UpsertBackupLocationPoolBrief merged)
        {
            try
            {
                var virtualMachines = new List<SummaryVirtualMachineBrief>();
                var addedVMs = new List<VirtualMachineDei>();
                var primaryAssignment = new Dictionary<string, List<string>>();
                var backupAssignment = new Dictionary<string, List<string>>();
                var deletedPoolIds = new List<string>();
                var vmsRelationIds = new List<string>();
                var offsiteAssignments = new Dictionary<string, List<string>>();

                foreach (var backupLocationPoolBrief in merged.backupLocationPoolBriefs)
                {
                    // A pool marked for deletion contributes only its id; its virtual machines are
                    // skipped entirely by the continue.
                    if (backupLocationPoolBrief.MarkedForDeletion && !deletedPoolIds.Contains(backupLocationPoolBrief.Id))
                    {
                        deletedPoolIds.Add(backupLocationPoolBrief.Id);
                        continue;
                    }

                    // Each surviving pool gets exactly one list, keyed by id, in either the
                    // primary or the backup map, depending on IsPrimary.
                    if (backupLocationPoolBrief.IsPrimary && !primaryAssignment.ContainsKey(backupLocationPoolBrief.Id))
                    {
                        primaryAssignment.Add(backupLocationPoolBrief.Id, new List<string>());
                    }

                    if (!backupLocationPoolBrief.IsPrimary && !backupAssignment.ContainsKey(backupLocationPoolBrief.Id))
                    {
                        backupAssignment.Add(backupLocationPoolBrief.Id, new List<string>());
                    }

                    foreach (var virtualMachine in backupLocationPoolBrief.VirtualMachines)
                    {
                        // A VM without an id is new unless it is being removed by any marker. Two
                        // entries with the same system id and host id count as one VM.
                        if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId) && !virtualMachine.MarkedForPrimaryUnassignment)
                        {
                            if (!(virtualMachine.OffsiteLocationPoolSummaries?.Any(offsiteSummary => offsiteSummary.OffsiteLocationPoolId.Equals(backupLocationPoolBrief.Id, StringComparison.OrdinalIgnoreCase) && offsiteSummary.MarkedForOffsiteUnassignment) ?? false)
                                && !virtualMachine.MarkedForUnassignment
                                && !virtualMachine.MarkedForDeletion
                                && !addedVMs.Any(x => x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && x.HostId == virtualMachine.HostId))
                            {
                                // Example: a new VM appears in two pools. The first occurrence
                                // gets a fresh GUID and a stub in addedVMs; the second fails the
                                // duplicate test above and picks up the same GUID in the next
                                // block.
                                virtualMachine.VirtualMachineId = Guid.NewGuid().ToString();
                                addedVMs.Add(VirtualMachineMapper.GetStub(virtualMachine));
                            }
                        }

                        if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId))
                        {
                            //Reuse the id of a VM already added from another pool
                            var foundVmInAddedVmsList = addedVMs.FirstOrDefault(x => x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && x.HostId == virtualMachine.HostId);
                            if (foundVmInAddedVmsList != null)
                            {
                                virtualMachine.VirtualMachineId = foundVmInAddedVmsList.VirtualMachineId;
                            }
                        }

                        // If we are disassociating a vm from the primary backup pool but there is another instance of the vm in
                        // the backupLocationPoolBriefs list where it is not marked for disassocitaion we can continue without updating
                        // the database.
                        if (addedVMs.All(x => x.VirtualMachineId != virtualMachine.VirtualMachineId)
                            && virtualMachine.MarkedForPrimaryUnassignment
                            && !merged.backupLocationPoolBriefs.Any(x => x.VirtualMachines.Any(v => v.VirtualMachineId == virtualMachine.VirtualMachineId && !v.MarkedForPrimaryUnassignment) && x.IsPrimary)

                            && vmsRelationIds.All(x => x != virtualMachine.VirtualMachineId))
                        {
                            vmsRelationIds.Add(virtualMachine.VirtualMachineId);
                        }

                        if (virtualMachine.OffsiteLocationPoolSummaries != null && virtualMachine.OffsiteLocationPoolSummaries.Any())
                        {
                            foreach (var offsitePoolSummary in virtualMachine.OffsiteLocationPoolSummaries)
                            {
                                // Every offsite summary marked for unassignment records the VM id
                                // under that summary's pool id; the dictionary check keeps an id
                                // from being listed twice for the same pool.
                                if (offsitePoolSummary.MarkedForOffsiteUnassignment &&
                                    !offsiteAssignments.Any(poolVms => poolVms.Key == offsitePoolSummary.OffsiteLocationPoolId &&
                                        poolVms.Value.Contains(virtualMachine.VirtualMachineId)))
                                {
                                    if (!offsiteAssignments.Any(poolVms => poolVms.Key == offsitePoolSummary.OffsiteLocationPoolId))
                                    {
                                        offsiteAssignments.Add(offsitePoolSummary.OffsiteLocationPoolId, new List<string>());
                                    }
                                    offsiteAssignments[offsitePoolSummary.OffsiteLocationPoolId].Add(virtualMachine.VirtualMachineId);
                                }
                            }
                        }

                        // These checks read the lists filled just above for the same VM. A VM
                        // recorded for primary unassignment is kept out of the primary map, and a
                        // VM being unassigned offsite from this backup pool is kept out of the
                        // backup map.
                        if (backupLocationPoolBrief.IsPrimary && vmsRelationIds.All(x => x != virtualMachine.VirtualMachineId))
                        {
                            primaryAssignment[backupLocationPoolBrief.Id].Add(virtualMachine.VirtualMachineId);
                        }
                        else if (!backupLocationPoolBrief.IsPrimary && !offsiteAssignments.Any(poolVms => poolVms.Key.Equals(backupLocationPoolBrief.Id, StringComparison.OrdinalIgnoreCase) && poolVms.Value.Contains(virtualMachine.VirtualMachineId)))
                        {
                            backupAssignment[backupLocationPoolBrief.Id].Add(virtualMachine.VirtualMachineId);
                        }

                        // Every processed VM is kept, whatever its assignment, so its host and id
                        // feed retention handling after the loop.
                        virtualMachines.Add(virtualMachine);
                    }
                }

                // Deferred query; it is evaluated when passed to SetFreewareRetention below.
                var hostIdsForRetention = virtualMachines.Select(s => s.HostId).Distinct();
                // Both flags mark failure, not success: createResult means VM creation failed,
                // updateResult means the assignment upsert failed.
                var createResult = false;
                var updateResult = false;
                ServiceReturn createVms = null;
                ServiceReturn upsertResult = null;
                ServiceReturn validSubscriberResult = null;
                var granted = false;

                //Verify Security
                if (merged.securityBrief != null)
                {
                    // When a security brief is sent, the challenge must be granted before anything
                    // is written; without a brief this check is skipped.
                    validSubscriberResult =
                        agentService.ConfigPreVerifySecurityChallengeCredentials(String.Empty,
                            SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(merged.securityBrief),
                            out granted);

                    if (validSubscriberResult.ReturnResult != ServiceReturnResult.Success || !granted)
                    {
                        Tracer.Info("Upsert Failed because the Security check failed", this, "UpsertBackupLocationPool");
                        return MapFail("ALTERR_USERINTERFACESERVICE_532", ServiceReturnResult.SecurityChallengeFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
                    }
                }

                if (addedVMs.Any())
                {
                    IEnumerable<KeyValuePair<string, HostVmIdentifier>> sad = null;
                    createVms = agentService.ConfigCreateVirtualMachines(addedVMs, false, out sad);
                    if (createVms.ReturnResult != ServiceReturnResult.Success)
                    {
                        //Check for the specific migration error
                        if (createVms.ReturnMessage.Items.Any(a => a.ErrorCode.Equals("ALTERR_MIGRATION_001")))
                        {
                            return MapFail("ALTERR_MIGRATION_001", createVms.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, createVms.ReturnMessage.Items.First(a => a.ErrorCode.Equals("ALTERR_MIGRATION_001")).ErrorParameters[0]);
                        }
                    }
                }

                // Assignments are written only after every new VM exists, because the maps refer
                // to the GUIDs given to those VMs above.
                if (!addedVMs.Any() || (createVms != null && createVms.ReturnResult == ServiceReturnResult.Success))
                {
                    // Freeware retention is set for the distinct hosts of all processed VMs before
                    // the assignment upsert runs.
                    agentService.SetFreewareRetention(hostIdsForRetention);
                    upsertResult = agentService.ConfigUpsertVirtualMachinesBackupLocation(primaryAssignment, backupAssignment, deletedPoolIds, vmsRelationIds, offsiteAssignments, false);
                    if (upsertResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        updateResult = true;
                    }
                }
                else
                {
                    createResult = true;
                }

                // Reset flags are written only when both creation and upsert succeeded.
                if (!updateResult && !createResult)
                {
                    var hostVmIdentifiers = new List<ClusterHostVmIdentifier>();

                    hostVmIdentifiers.AddRange(merged.resetFlagBriefs.Select(x => new ClusterHostVmIdentifier
                    {
                        ClusterId = x.ClusterId,
                        HostId = x.HostId,
                        VirtualMachineSystemId = x.VirtualMachineSystemId
                    }));

                    //Upsert reset flag
                    var resetFlagResult = agentService.ConfigUpsertResetFlagPermissionGranted(hostVmIdentifiers, false, true, true, true, true);
                    // A failed reset-flag write is traced only; it does not change the response.
                    if (resetFlagResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        Tracer.Info(string.Empty, resetFlagResult.ReturnMessage, this, "UpsertBackupLocationPool");
                    }
                }

                // Retention sync runs for every processed VM id, even when creation or upsert
                // failed; only the early returns above skip it.
                agentService.SyncRetentionPolicies(virtualMachines.Select(vm => vm.VirtualMachineId).ToList());

                if (validSubscriberResult != null)
                {
                    if (validSubscriberResult.ReturnResult != ServiceReturnResult.Success || !granted)
                    {
                        Tracer.Info("Upsert Failed because the Security check failed", this, "UpsertBackupLocationPool");
                        return MapFail("ALTERR_USERINTERFACESERVICE_532", ServiceReturnResult.SecurityChallengeFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
                    }
                }
                
                // Creation failure is reported before upsert failure. When creation fails, the
                // upsert never runs, so at most one of these flags is set.
                if (createResult)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_195", createVms.ReturnResult, ErrorDisplayType.PageAlert);
                }

                if (updateResult)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_196", upsertResult.ReturnResult, ErrorDisplayType.PageAlert);
                }

                // The body is the string True.
                return MapSuccess(true.ToString());
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "UpsertBackupLocationPool");
                return MapFail("ALTERR_USERINTERFACESERVICE_197", ServiceReturnResult.Error, ErrorDisplayType.PageAlert);
            }
        }

        [JsonWebToken(true)]
        [Route("ToggleBackupLocationPoolDefaultStatus/{backupLocationPoolId}/{isPrimary}/{isDefault}")]
        [HttpGet]
        public IHttpActionResult ToggleBackupLocationPoolDefaultStatus(string backupLocationPoolId, bool isPrimary, bool isDefault)
        {
            try
            {
                // The service result alone decides the response; the id and both flags are passed
                // through unchanged.
                var ret = agentService.ConfigToggleDefaultBackupLocationPool(backupLocationPoolId, isPrimary, isDefault);
                return ret.ReturnResult == ServiceReturnResult.Success ?
                    MapSuccess(true.ToString()) :
                    MapFail("ALTERR_USERINTERFACESERVICE_436", ret.ReturnResult, ErrorDisplayType.PageAlert);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "ToggleBackupLocationPoolDefaultStatus");
                // The same code, 436, is used for both a service failure and an exception, so the
                // caller cannot tell them apart.
                return MapFail("ALTERR_USERINTERFACESERVICE_436", ServiceReturnResult.Error, ErrorDisplayType.PageAlert);
            }
        }

        [JsonWebToken(true)]
        [Route("UpdateBackupPriorities")]
        [HttpPost]
        public IHttpActionResult UpdateBackupPriorities([FromBody] List<BackupPriorityBrief> backupPriorityBriefs)
        {
            try
            {
                // Select is lazy, so the briefs are converted while the service enumerates them; a
                // failure during that conversion is caught by the handler below.
                var configs = backupPriorityBriefs.Select(x => new BackupLocationPoolBackupPriority
                {
                    BackupLocationPoolId = x.BackupLocationPoolId,
                    BackupPriority = x.BackupPriority
                });
                var ret = agentService.ConfigBackupLocationPoolsBackupPriorities(configs);
                // On success the response body is an empty string, not True as in the other write
                // actions.
                return ret.ReturnResult == ServiceReturnResult.Success ?
                    MapSuccess(string.Empty) :
                    MapFail("ALTERR_USERINTERFACESERVICE_513", ret.ReturnResult, ErrorDisplayType.PageAlert);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "UpdateBackupPriorities");
                return MapFail("ALTERR_USERINTERFACESERVICE_513", ServiceReturnResult.Error, ErrorDisplayType.PageAlert);
            }
        }
    }
}
