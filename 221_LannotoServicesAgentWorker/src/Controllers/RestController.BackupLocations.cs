/*
 * Web API endpoints on the agent worker's REST controller attach and detach virtual machines to
 * backup locations and backup schedules, list backup locations, and create, edit or delete them.
 * Each action first looks up or checks its target through agentService. It then builds the
 * dictionaries of pool or schedule IDs to VM references that the agentService upsert calls take,
 * and reports the outcome by filling a fresh response through ResponseMapper. VM-to-location
 * assignments and location deletes work through the location's pool, while a new or edited
 * location is written as a pool holding just that location, with IsPrimary deciding between onsite
 * and offsite handling. Every action catches authentication failures apart from other exceptions,
 * traces them under the action's name and maps them to their own error codes, so an exception
 * raised inside an action comes back as a failed response.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing;
using System.Linq;
using Lannoto.Contracts.Mappers.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Utilities = Lannoto.Contracts.Mappers.Helpers.Utilities;
using Lannoto.Services.Agent.Worker.Attributes;
using System.IO;
using System.Web.Http;
using System.Web.Http.Description;
using Lannoto.Contracts.Data.Rest.Responses;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Mappers.Rest;
using Lannoto.Services.Agent.Interface;
using Lannoto.Contracts.Data.Services;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupLocationMapper = Lannoto.Contracts.Mappers.Rest.BackupLocationMapper;
using BackupLocationDto = Lannoto.Contracts.Dto.Rest.BackupLocation;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    public partial class RestController : BaseController
    {
        /// <summary>
        /// Assigns one VM to the pool that holds the given backup location, not to the location
        /// itself: the location is looked up first only to learn its BackupLocationPoolId. The
        /// pool's IsPrimary flag then picks which argument of the upsert call receives the
        /// pool-to-VM map, so the same route serves onsite and offsite locations. A failed lookup
        /// or upsert yields ALTERR_REST_031 carrying the latest service result.
        /// </summary>
        [Route("vms/backuplocations/{sessionToken}/{lannotoVirtualMachineRef}/{backupLocationId}")]
        [HttpPost]
        [JsonWebToken(true)]
        [ResponseType(typeof(BaseResponse))] // To expose method in the UI Client
        public BaseResponse AddVmToLocation(
            string sessionToken,
            string lannotoVirtualMachineRef,
            string backupLocationId)
        {
            BaseResponse response = new BaseResponse();

            try
            {
                // Stays false unless every step, the final upsert included, returns Success; a
                // location or pool that comes back null counts as failure even when its lookup
                // call itself succeeded.
                bool isOperationSuccess = false;
                ServiceReturn serviceReturn = agentService.ConfigGetBackupLocation(sessionToken, backupLocationId, out BackupLocation backupLocation);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success && backupLocation != null)
                {
                    // Keyed by pool ID. Example: location L in pool P and VM V give { P: [V] }.
                    // The same dictionary is used in both branches below; only its argument
                    // position changes.
                    Dictionary<string/*backupLocationPoolId*/,
                        List<string>/*virtualMachineRef*/> backupLocationVmRefs = new Dictionary<string, List<string>>
                    {
                        { backupLocation.BackupLocationPoolId, new List<string>{ lannotoVirtualMachineRef } }
                    };

                    serviceReturn =
                        agentService.ConfigGetBackupLocationPool(backupLocation.BackupLocationPoolId, out BackupLocationPool backupLocationPool, false);

                    // The pool must exist as well, because its IsPrimary flag decides which branch
                    // runs.
                    if (serviceReturn.ReturnResult == ServiceReturnResult.Success && backupLocationPool != null)
                    {
                        if (backupLocationPool.IsPrimary)
                        {
                            // Primary pool: the pool-to-VM map goes first and every other
                            // collection passed is empty.
                            serviceReturn =
                                agentService.ConfigUpsertVirtualMachinesBackupLocation(backupLocationVmRefs,
                                    new Dictionary<string, List<string>>(), new List<string>(), new List<string>(), new Dictionary<string, List<string>>(), true);
                        }
                        else
                        {
                            List<string> offsitePoolIds = new List<string>();
                            // The VM's current offsite pool assignments are read so they can be
                            // passed to the upsert; the target pool itself travels in the second
                            // argument, not in this list.
                            serviceReturn = agentService.ConfigGetAssignedOffsitePoolsForVm(lannotoVirtualMachineRef, out offsitePoolIds);

                            Dictionary<string /*offsitePoolRef*/, List<string> /*virtualMachineRef*/> offsiteBackupLocationVMRefs = new Dictionary<string, List<string>>();
                            // A null or empty result leaves the dictionary empty. Example:
                            // assigned pools O1 and O2 give { O1: [V], O2: [V] }. A duplicate pool
                            // ID would make Add throw ArgumentException, which the general catch
                            // turns into ALTERR_REST_032.
                            if (offsitePoolIds != null && offsitePoolIds.Any())
                            {
                                foreach (var offsitePoolId in offsitePoolIds)
                                {
                                    offsiteBackupLocationVMRefs.Add(offsitePoolId,
                                        new List<string> { lannotoVirtualMachineRef });
                                }
                            }

                            // Offsite pool: the first dictionary is empty, the target pool map
                            // goes second and the existing offsite assignments go fifth.
                            serviceReturn =
                                agentService.ConfigUpsertVirtualMachinesBackupLocation(new Dictionary<string, List<string>>(),
                                    backupLocationVmRefs,
                                    new List<string>(),
                                    new List<string>(),
                                    offsiteBackupLocationVMRefs, true);
                        }

                        if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                        {
                            isOperationSuccess = true;
                        }
                    }
                }

                if (!isOperationSuccess)
                {
                    // ALTERR_REST_031 covers a missing location, a missing pool and a failed
                    // upsert alike; only the attached service result may tell them apart.
                    ResponseMapper.MapFail(response, "ALTERR_REST_031", serviceReturn.ReturnResult);
                    return response;
                }

                ResponseMapper.MapSuccess(response);
                return response;
            }
            catch (System.Security.Authentication.AuthenticationException ae)
            {
                // AuthenticationException is caught before the general handler so an
                // authentication problem reports ALTERR_REST_067 rather than ALTERR_REST_032.
                Tracer.Error("Call failed", ae, this, "AddVmToLocation");
                ResponseMapper.MapFail(response, "ALTERR_REST_067", ae);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "AddVmToLocation");
                ResponseMapper.MapFail(response, "ALTERR_REST_032", ex);
                return response;
            }
        }

        /// <summary>
        /// Counterpart of AddVmToLocation for the DELETE verb on the same route. The pool key now
        /// maps to an empty list, and the VM reference travels in a separate argument chosen by the
        /// pool's IsPrimary flag. Any failed step yields ALTERR_REST_033.
        /// </summary>
        [Route("vms/backuplocations/{sessionToken}/{lannotoVirtualMachineRef}/{backupLocationId}")]
        [HttpDelete]
        [JsonWebToken(true)]
        [ResponseType(typeof(BaseResponse))] // To expose method in the UI Client
        public BaseResponse RemoveVmFromLocation(
            string sessionToken,
            string lannotoVirtualMachineRef,
            string backupLocationId)
        {
            BaseResponse result = new BaseResponse();

            try
            {
                bool isOperationSucceed = false;
                ServiceReturn serviceReturn = agentService.ConfigGetBackupLocation(sessionToken, backupLocationId, out BackupLocation backupLocation);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success && backupLocation != null)
                {
                    // Example: location L in pool P gives { P: [] } here; the VM is not in this
                    // map in either branch.
                    Dictionary<string/*backupLocationPoolId*/,
                        List<string>/*virtualMachineRef*/> backupLocationVmRefs = new Dictionary<string, List<string>>
                        {
                            { backupLocation.BackupLocationPoolId, new List<string>() }
                        };

                    serviceReturn =
                        agentService.ConfigGetBackupLocationPool(backupLocation.BackupLocationPoolId, out BackupLocationPool backupLocationPool, false);

                    if (serviceReturn.ReturnResult == ServiceReturnResult.Success && backupLocationPool != null)
                    {
                        if (backupLocationPool.IsPrimary)
                        {
                            // Primary pool: { P: [] } goes first and the VM goes in the fourth
                            // argument, a plain list of VM references.
                            serviceReturn =
                                agentService.ConfigUpsertVirtualMachinesBackupLocation(backupLocationVmRefs, new Dictionary<string, List<string>>(), new List<string>(),
                                    new List<string> { lannotoVirtualMachineRef }, new Dictionary<string, List<string>>(), true);
                        }
                        else
                        {
                            // Offsite pool: { P: [] } goes in the second argument and { P: [V] }
                            // in the fifth, the slot AddVmToLocation fills with the VM's existing
                            // offsite assignments.
                            var offsitedBackupLocationVMRef =
                                new Dictionary<string, List<string>>
                                {
                                    { backupLocation.BackupLocationPoolId, new List<string> { lannotoVirtualMachineRef } }
                                };

                            serviceReturn = agentService.ConfigUpsertVirtualMachinesBackupLocation(new Dictionary<string, List<string>>(), backupLocationVmRefs,
                                new List<string>(), new List<string>(), offsitedBackupLocationVMRef, true);
                        }

                        if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                        {
                            isOperationSucceed = true;
                        }
                    }
                }

                if (!isOperationSucceed)
                {
                    // Reached for a missing location, a missing pool or a failed upsert;
                    // serviceReturn holds whichever call ran last.
                    ResponseMapper.MapFail(result, "ALTERR_REST_033", serviceReturn.ReturnResult);
                    return result;
                }

                ResponseMapper.MapSuccess(result);
                return result;
            }
            catch (System.Security.Authentication.AuthenticationException ae)
            {
                Tracer.Error("Call failed", ae, this, "RemoveVmFromLocation");
                ResponseMapper.MapFail(result, "ALTERR_REST_068", ae);
                return result;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "RemoveVmFromLocation");
                ResponseMapper.MapFail(result, "ALTERR_REST_034", ex);
                return result;
            }
        }

        /// <summary>
        /// Puts one VM on a backup schedule. The schedule is fetched only to confirm it exists, and
        /// the VM list it also returns is discarded. Success needs both a non-null schedule and a
        /// successful upsert; otherwise ALTERR_REST_035 is returned.
        /// </summary>
        [Route("vms/schedules/{sessionToken}/{lannotoVirtualMachineRef}/{scheduleId}")]
        [HttpPost]
        [JsonWebToken(true)]
        [ResponseType(typeof(BaseResponse))] // To expose method in the UI Client
        public BaseResponse AddVmToSchedule(
            string sessionToken,
            string lannotoVirtualMachineRef,
            string scheduleId)
        {
            BaseResponse result = new BaseResponse();

            try
            {
                bool isOperationSuccess = false;
                // Built before the lookup but used only if the schedule is found. Example:
                // schedule S and VM V give { S: [V] }.
                Dictionary<string/*backupScheduleId*/,
                    List<string>/*virtualMachineRefs*/> scheduleVms = new Dictionary<string, List<string>>
                    {
                        { scheduleId, new List<string>{ lannotoVirtualMachineRef } }
                    };
                ServiceReturn serviceReturn =
                    agentService.ConfigGetBackupSchedule(sessionToken, scheduleId, out BackupSchedule backupSchedule,
                        out Dictionary<BackupSchedule, List<VirtualMachineBase>> _, false);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success && backupSchedule != null)
                {
                    // The schedule map goes second, after the session token; the list and
                    // dictionary arguments that RemoveVmFromSchedule fills are empty here.
                    serviceReturn =
                        agentService.ConfigUpsertVirtualMachinesBackupSchedules(sessionToken, scheduleVms, new List<string>(), new Dictionary<string, List<string>>(), false);

                    if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                    {
                        isOperationSuccess = true;
                    }
                }

                if (!isOperationSuccess)
                {
                    // A missing schedule or a failed upsert both end here; when the lookup
                    // succeeded but returned null, the attached result is still Success.
                    ResponseMapper.MapFail(result, "ALTERR_REST_035", serviceReturn.ReturnResult);
                    return result;
                }

                ResponseMapper.MapSuccess(result);
                return result;
            }
            catch (System.Security.Authentication.AuthenticationException ae)
            {
                Tracer.Error("Call failed", ae, this, "AddVmToSchedule");
                ResponseMapper.MapFail(result, "ALTERR_REST_069", ae);
                return result;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "AddVmToSchedule");
                ResponseMapper.MapFail(result, "ALTERR_REST_036", ex);
                return result;
            }
        }

        /// <summary>
        /// Counterpart of AddVmToSchedule for DELETE on the same route, with the same existence
        /// check. The upsert gets { S: [] } as the schedule map and { S: [V] } as its fourth
        /// argument. Any failed step yields ALTERR_REST_037.
        /// </summary>
        [Route("vms/schedules/{sessionToken}/{lannotoVirtualMachineRef}/{scheduleId}")]
        [HttpDelete]
        [JsonWebToken(true)]
        [ResponseType(typeof(BaseResponse))] // To expose method in the UI Client
        public BaseResponse RemoveVmFromSchedule(
            string sessionToken,
            string lannotoVirtualMachineRef,
            string scheduleId)
        {
            BaseResponse result = new BaseResponse();

            try
            {
                bool isOperationSuccess = false;
                // The schedule key with an empty list, in the position AddVmToSchedule uses for {
                // S: [V] }.
                Dictionary<string/*backupScheduleId*/,
                    List<string>/*virtualMachineRefs*/> scheduleVms = new Dictionary<string, List<string>>
                    {
                        { scheduleId, new List<string>() }
                    };
                // Example: schedule S and VM V give { S: [V] }, passed as the fourth upsert
                // argument.
                Dictionary<string/*backupScheduleId*/,
                    List<string>/*virtualMachineRefs*/> scheduleVmsToBeRemoved = new Dictionary<string, List<string>>
                    {
                        { scheduleId, new List<string>{ lannotoVirtualMachineRef } }
                    };
                ServiceReturn serviceReturn =
                    agentService.ConfigGetBackupSchedule(sessionToken, scheduleId, out BackupSchedule backupSchedule,
                        out Dictionary<BackupSchedule, List<VirtualMachineBase>> _, false);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success && backupSchedule != null)
                {
                    serviceReturn =
                        agentService.ConfigUpsertVirtualMachinesBackupSchedules(sessionToken, scheduleVms,
                            new List<string>(), scheduleVmsToBeRemoved, false);

                    if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                    {
                        isOperationSuccess = true;
                    }
                }

                if (!isOperationSuccess)
                {
                    ResponseMapper.MapFail(result, "ALTERR_REST_037", serviceReturn.ReturnResult);
                    return result;
                }

                ResponseMapper.MapSuccess(result);
                return result;
            }
            catch (System.Security.Authentication.AuthenticationException ae)
            {
                Tracer.Error("Call failed", ae, this, "RemoveVmFromSchedule");
                ResponseMapper.MapFail(result, "ALTERR_REST_070", ae);
                return result;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "RemoveVmFromSchedule");
                ResponseMapper.MapFail(result, "ALTERR_REST_038", ex);
                return result;
            }
        }

        /// <summary>
        /// Lists backup locations flattened out of all pools. Both optional route segments default
        /// to the string "true" and are read through Utilities.ConvertUriStringToBoolean. Onsite
        /// locations come from primary pools and are mapped with true; offsite ones come from
        /// non-primary pools and are mapped with false. Example: primary pool A with two locations
        /// and offsite pool B with one give three entries, A's two first; with
        /// includeOffsiteLocations set to false only A's two remain.
        /// </summary>
        [Route("backuplocations/{sessionToken}/{includeBackupLocations?}/{includeOffsiteLocations?}")]
        [HttpGet]
        [JsonWebToken(true)]
        [ResponseType(typeof(BackupLocationsResponse))] // To expose method in the UI Client
        public BackupLocationsResponse GetBackupLocations(string sessionToken, string includeBackupLocations = "true",
            string includeOffsiteLocations = "true")
        {
            BackupLocationsResponse result = new BackupLocationsResponse();
            try
            {
                List<BackupLocationDto> backupLocations = new List<BackupLocationDto>();
                bool includeOnsiteBackuplocations = Utilities.ConvertUriStringToBoolean(includeBackupLocations);
                bool includeOffsiteBackupLocations = Utilities.ConvertUriStringToBoolean(includeOffsiteLocations);

                // The empty list is replaced by the out argument of the next call.
                IEnumerable<BackupLocationPool> getBackupLocationPoolsRequest = new List<BackupLocationPool>();
                ServiceReturn serviceReturn = agentService.ConfigGetBackupLocationPools(out getBackupLocationPoolsRequest, null, false);
                // When the pool read fails nothing is listed: BackupLocations stays unset and
                // ALTERR_REST_040 is returned with the service result.
                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {

                    if (includeOnsiteBackuplocations)
                    {
                        // Primary pools are copied first, so onsite entries always precede offsite
                        // ones in the result.
                        foreach (BackupLocationPool onsiteBackupLocationPool in getBackupLocationPoolsRequest.Where(x => x.IsPrimary).ToList())
                        {
                            foreach (BackupLocation onsiteBackupLocation in onsiteBackupLocationPool.BackupLocations)
                            {
                                backupLocations.Add(BackupLocationMapper.Map(onsiteBackupLocation, true));
                            }
                        }
                    }

                    if (includeOffsiteBackupLocations)
                    {
                        // Pools with IsPrimary false are the offsite ones; the mapper's second
                        // argument is false for these.
                        foreach (BackupLocationPool offsiteBackupLocationPool in getBackupLocationPoolsRequest.Where(x => !x.IsPrimary).ToList())
                        {
                            foreach (BackupLocation onsiteBackupLocation in offsiteBackupLocationPool.BackupLocations)
                            {
                                backupLocations.Add(BackupLocationMapper.Map(onsiteBackupLocation, false));
                            }
                        }
                    }

                    // With both flags false this is an empty list and the response still succeeds.
                    result.BackupLocations = backupLocations;
                    ResponseMapper.MapSuccess(result);
                    return result;
                }

                ResponseMapper.MapFail(result, "ALTERR_REST_040", serviceReturn.ReturnResult);
                return result;
            }
            catch (System.Security.Authentication.AuthenticationException ae)
            {
                Tracer.Error("Call failed", ae, this, "GetBackupLocations");
                ResponseMapper.MapFail(result, "ALTERR_REST_071", ae);
                return result;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "GetBackupLocations");
                ResponseMapper.MapFail(result, "ALTERR_REST_041", ex);
                return result;
            }
        }

        /// <summary>
        /// Creates a backup location when the mapped ID is empty and edits one otherwise, in both
        /// cases writing a pool that contains just that location. On success Data carries the saved
        /// location's ID; on failure the code chosen below depends on which step stopped the flow.
        /// </summary>
        [Route("backuplocations/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(true)]
        [ResponseType(typeof(SimpleResponse))] // To expose method in the UI Client
        public SimpleResponse UpsertBackupLocation(string sessionToken,
            [FromBody] BackupLocationWithCredentails backupLocation)
        {
            SimpleResponse result = new SimpleResponse();
            try
            {
                // Throws ArgumentNullException or ArgumentException on bad input; neither is
                // caught by the NotSupportedException handler, so both become ALTERR_REST_165.
                ValidateParameters(backupLocation);

                // Every path that reaches the checks after the branches has assigned it through a
                // service call.
                ServiceReturn serviceReturn = null;

                // Mapping comes before the onsite check because that check reads the mapped
                // LocationType.
                BackupLocation backupLocationToAdd = BackupLocationMapper.Map(backupLocation);

                // Offsite locations skip this restriction and may use any location type.
                if (!backupLocation.IsOffsiteBackupLocation)
                {
                    // Onsite backup locations are not supporting the below types
                    if (backupLocationToAdd.LocationType == LocationType.DropboxAccount
                        || backupLocationToAdd.LocationType == LocationType.HybridStore
                        || backupLocationToAdd.LocationType == LocationType.Server)
                    {
                        ResponseMapper.MapFail(result, "ALTERR_REST_148");
                        return result;
                    }
                }

                // IsPrimary is the inverse of IsOffsiteBackupLocation; GetBackupLocations later
                // sorts the location into onsite or offsite by this flag.
                BackupLocationPool backupLocationPool = new BackupLocationPool()
                {
                    IsPrimary = !backupLocation.IsOffsiteBackupLocation,
                    BackupLocations = new List<BackupLocation>
                    {
                        backupLocationToAdd
                    }
                };

                List<BackupLocationPool> backupLocationPoolsToAdd = new List<BackupLocationPool>
                {
                    backupLocationPool
                };

                IEnumerable<BackupLocationPool> savedBackupLocationPools;

                // Set when the edited location shares its pool with other locations; it is checked
                // first among the failure codes after the branches.
                bool isUpdatingOldLocationMultipleBackupLocations = false;
                // Filled only on the create path; a non-empty value blocks creation and yields
                // ALTERR_REST_151.
                string existingBackupLocationId = null;

                // In case the location is created, just add. In case updating, make sure the location is the only one in
                // its respected pool.
                if (!string.IsNullOrEmpty(backupLocationToAdd.ID))
                {
                    // The branch is chosen by the mapped ID, while the lookup uses the request's
                    // BackupLocationId.
                    serviceReturn =
                        agentService.ConfigGetBackupLocation(sessionToken, backupLocation.BackupLocationId, out BackupLocation backupLocationToCheck);
                    if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                    {
                        var foundBackupLocationPoolId = backupLocationToCheck.BackupLocationPoolId;

                        agentService.ConfigGetBackupLocationPool(foundBackupLocationPoolId, out BackupLocationPool backupLocationPoolToCheck, false);
                        if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                        {
                            // The pool holds multiple locations. We don't support editing in this case.
                            if (backupLocationPoolToCheck.BackupLocations.Count != 1)
                            {
                                isUpdatingOldLocationMultipleBackupLocations = true;
                            }
                            else if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                            {
                                // Giving the new pool object the found pool's ID points the upsert
                                // at that existing pool.
                                backupLocationPool.ID = foundBackupLocationPoolId;

                                serviceReturn =
                                    agentService.ConfigUpsertBackupLocationPools(backupLocationPoolsToAdd, out savedBackupLocationPools);

                                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                                {
                                    // Single throws InvalidOperationException unless the save
                                    // returns exactly one pool with exactly one location; the
                                    // general catch reports that as ALTERR_REST_165.
                                    result.Data = savedBackupLocationPools.Single().BackupLocations.Single().ID;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Create path: the pool is written only if the existence check succeeds and
                    // returns no existing ID.
                    serviceReturn = agentService.ConfigBackupLocationPoolExists(backupLocationPoolsToAdd.First(), out existingBackupLocationId);
                    if (serviceReturn.ReturnResult == ServiceReturnResult.Success && string.IsNullOrEmpty(existingBackupLocationId))
                    {
                        serviceReturn =
                            agentService.ConfigUpsertBackupLocationPools(backupLocationPoolsToAdd, out savedBackupLocationPools);

                        if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                        {
                            result.Data = savedBackupLocationPools.Single().BackupLocations.Single().ID;
                        }
                    }
                }

                // The checks run in this order, so a multi-location pool reports ALTERR_REST_143
                // even though Data is empty, and a duplicate reports ALTERR_REST_151 before the
                // general empty-Data check.
                if (isUpdatingOldLocationMultipleBackupLocations)
                {
                    ResponseMapper.MapFail(result, "ALTERR_REST_143", serviceReturn.ReturnResult);
                    return result;
                }
                if (string.IsNullOrEmpty(backupLocationToAdd.ID) && !string.IsNullOrEmpty(existingBackupLocationId))
                {
                    ResponseMapper.MapFail(result, "ALTERR_REST_151", serviceReturn.ReturnResult);
                    return result;
                }

                // Data is empty when any lookup or upsert failed: ALTERR_REST_144 for a create,
                // ALTERR_REST_145 for an edit. Example: editing a location whose lookup fails
                // never reaches the upsert and ends here with ALTERR_REST_145.
                if (string.IsNullOrEmpty(result.Data))
                {
                    ResponseMapper.MapFail(result, string.IsNullOrEmpty(backupLocationToAdd.ID) ? "ALTERR_REST_144" : "ALTERR_REST_145",
                        serviceReturn.ReturnResult);
                    return result;
                }

                ResponseMapper.MapSuccess(result);
                return result;
            }
            catch (System.Security.Authentication.AuthenticationException ae)
            {
                Tracer.Error("Call failed", ae, this, "UpsertBackupLocation");
                ResponseMapper.MapFail(result, "ALTERR_REST_070", ae);
                return result;
            }
            catch (NotSupportedException ns)
            {
                // A NotSupportedException thrown anywhere in the try gets its own code,
                // ALTERR_REST_166, ahead of the general handler.
                Tracer.Error("Call failed", ns, this, "UpsertBackupLocation");
                ResponseMapper.MapFail(result, "ALTERR_REST_166", ns);
                return result;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "UpsertBackupLocation");
                ResponseMapper.MapFail(result, "ALTERR_REST_165", ex);
                return result;
            }
        }

        /// <summary>
        /// Deletes a backup location through its pool: the location is looked up for its
        /// BackupLocationPoolId, the pool is fetched, and that pool's ID is passed to
        /// ConfigDeleteBackupLocationPools, so the delete request names the pool rather than the
        /// location. Every failure path ends in ALTERR_REST_147 with no service result attached.
        /// </summary>
        [Route("backuplocations/{sessionToken}/{backupLocationId}")]
        [HttpDelete]
        [JsonWebToken(true)]
        [ResponseType(typeof(BaseResponse))] // To expose method in the UI Client
        public BaseResponse DeleteBackupLocation(string sessionToken, string backupLocationId)
        {
            BaseResponse result = new BaseResponse();

            try
            {
                bool isOperationSucceed = false;
                ServiceReturn serviceReturn = agentService.ConfigGetBackupLocation(sessionToken, backupLocationId, out BackupLocation backupLocation);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success && backupLocation != null)
                {
                    // Kept in its own variable, so serviceReturn still holds the location lookup's
                    // result.
                    ServiceReturn poolResult = agentService.ConfigGetBackupLocationPool(backupLocation.BackupLocationPoolId, out BackupLocationPool backupLocationPool, false);

                    if (poolResult.ReturnResult == ServiceReturnResult.Success && backupLocationPool != null)
                    {
                        // Only the pool's ID is sent, as a one-element list.
                        if (agentService.ConfigDeleteBackupLocationPools(new List<string> { backupLocationPool.ID }).ReturnResult == ServiceReturnResult.Success)
                        {
                            isOperationSucceed = true;
                        }
                    }
                }

                if (!isOperationSucceed)
                {
                    ResponseMapper.MapFail(result, "ALTERR_REST_147");
                    return result;
                }

                ResponseMapper.MapSuccess(result);
                return result;
            }
            catch (System.Security.Authentication.AuthenticationException ae)
            {
                Tracer.Error("Call failed", ae, this, "DeleteBackupLocation");
                ResponseMapper.MapFail(result, "ALTERR_REST_060", ae);
                return result;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "DeleteBackupLocation");
                ResponseMapper.MapFail(result, "ALTERR_REST_014", ex);
                return result;
            }
        }

        /// <summary>
        /// Checks the request before mapping and throws on the first problem found. LocationType
        /// must be non-empty and name a LocationType member, matched without regard to case;
        /// Network also needs both credentials, and Local and Network need a rooted path. Other
        /// types pass with only the type check. Examples: C:\Backups and \\server\share are rooted,
        /// Backups\Daily is not.
        /// </summary>
        private void ValidateParameters(BackupLocationWithCredentails backupLocation)
        {
            if (string.IsNullOrEmpty(backupLocation.LocationType))
            {
                throw new ArgumentNullException(nameof(backupLocation.LocationType));
            }

            // Enum.Parse throws ArgumentException for a name that is not a LocationType member; a
            // numeric string is accepted and parsed as that value.
            var parsedLocationType = (LocationType)Enum.Parse(typeof(LocationType), backupLocation.LocationType, true);

            // Network locations need a username and a password; an empty string fails just like
            // null.
            if (parsedLocationType == LocationType.Network)
            {
                if (string.IsNullOrEmpty(backupLocation.CredentialUsername))
                {
                    throw new ArgumentNullException(nameof(backupLocation.CredentialUsername));
                }
                if (string.IsNullOrEmpty(backupLocation.CredentialPassword))
                {
                    throw new ArgumentNullException(nameof(backupLocation.CredentialPassword));
                }
            }

            // A Network location has already passed the credential checks above before reaching
            // the path checks.
            if (parsedLocationType == LocationType.Local || parsedLocationType == LocationType.Network)
            {
                if (string.IsNullOrEmpty(backupLocation.LocationPath))
                {
                    throw new ArgumentNullException(nameof(backupLocation.LocationPath));
                }
                if (!Path.IsPathRooted(backupLocation.LocationPath))
                {
                    throw new ArgumentException("Enter a valid location path.", nameof(backupLocation.LocationPath));
                }
            }
        }
    }
}
