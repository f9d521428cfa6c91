/*
 * Exposes REST operations for backup locations and backup schedules by turning request DTOs and
 * query strings into configuration calls on the agent service. Each public method resolves a
 * connection from the session token, runs one or more agent calls inside an OpenConnection
 * delegate, and captures their results in locals that the delegate closes over. The method reads
 * those locals after the delegate returns and maps the outcome onto its response with MapSuccess
 * or MapFail and an error code. Validation helpers throw before the agent is called, and every
 * exception is traced and turned into a failed response instead of reaching the caller.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Rest.Library.Interface;
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Services.Rest.Library.Interface.Responses;
using Lannoto.Services.Rest.Library.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.ServiceModel;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using BackupLocationWithCredentails = Lannoto.Contracts.Dto.Rest.BackupLocationWithCredentails;
using Utilities = Lannoto.Contracts.Mappers.Helpers.Utilities;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using ScheduleType = Lannoto.Vmb.SharedContracts.Data.Config.ScheduleType;

namespace Lannoto.Services.Rest.Library
{
    public partial class RestService : IRestService
    {
        /// <summary>
        /// Unassigns one virtual machine from one schedule, after first confirming through the
        /// agent that the schedule exists. The assigned map holds the schedule id with an empty
        /// list, the unassigned map holds the machine reference under the same id, and the delete
        /// list is empty, so no schedule is removed.
        /// </summary>
        public BaseResponse RemoveVmFromSchedule(string sessionToken, string lannotoVirtualMachineRef, string scheduleId)
        {
            BaseResponse response = new BaseResponse();

            try
            {
                ServiceReturn result = null;
                var asc = GetConnectionFromSessionToken(sessionToken);
                // The only success signal read after the delegate. It becomes true only when the
                // schedule lookup returns Ok with a non-null schedule and the upsert also returns
                // Ok.
                bool configUpdated = false;
                var scheduleVms = new Dictionary<string, List<string>> { [scheduleId] = new List<string>() };


                Dictionary<string, List<string>> unassignedScheduleVms = new Dictionary<string, List<string>>
                {
                    [scheduleId] = new List<string> { lannotoVirtualMachineRef }
                };

                proxy.OpenConnection(asc, delegate (IAgentService serviceProxy)
                {
                    result = serviceProxy.ConfigGetBackupSchedule(sessionToken, scheduleId, out BackupSchedule schedule, out Dictionary<BackupSchedule, List<VirtualMachineBase>> schedulesVms, false);

                    // A null schedule counts as failure even when the lookup returns Ok, so the
                    // unassign call is never made for a schedule the agent cannot find.
                    if (result.ReturnResult == ServiceReturnResult.Ok && schedule != null)
                    {
                        result = serviceProxy.ConfigUpsertVirtualMachinesBackupSchedules(sessionToken, scheduleVms, new List<string>(), unassignedScheduleVms);

                        if (result.ReturnResult == ServiceReturnResult.Ok)
                        {
                            configUpdated = true;
                        }
                    }
                }, null, ServiceTimeoutType.Normal, false);

                // Here result holds whichever agent call ran last: the lookup's return when it
                // failed, or the upsert's return when the upsert ran. The failure code therefore
                // carries the status of the step that stopped the operation.
                if (!configUpdated)
                {
                    response.MapFail("ALTERR_REST_037", result.ReturnResult);
                    return response;
                }

                response.MapSuccess();
                return response;
            }
            catch (AuthenticationException authEx)
            {
                Tracer.Error("Call failed", authEx, this, "RemoveVmFromSchedule");
                response.MapFail("ALTERR_REST_070", authEx);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "RemoveVmFromSchedule");
                response.MapFail("ALTERR_REST_038", ex);
                return response;
            }
        }

        /// <summary>
        /// Lists backup locations from a single pool query and filters them on the client side. The
        /// two query-string flags choose whether locations from primary pools, non-primary pools,
        /// or both are returned. Primary locations are mapped with true and offsite ones with
        /// false, and the primary ones always come first. When both flags are false the agent is
        /// still called, and an Ok result yields success with an empty list.
        /// </summary>
        public BackupLocationsResponse GetBackupLocations(string sessionToken, string includeBackupLocations, string includeOffsiteLocations)
        {
            BackupLocationsResponse response = new BackupLocationsResponse();

            try
            {
                ServiceReturn result = null;
                List<Lannoto.Contracts.Dto.Rest.BackupLocation> dtoBackupLocations = new List<Lannoto.Contracts.Dto.Rest.BackupLocation>();

                bool includeBackupLocationsBoolean = Utilities.ConvertUriStringToBoolean(includeBackupLocations);
                bool includeOffsiteLocationsBoolean = Utilities.ConvertUriStringToBoolean(includeOffsiteLocations);

                var asc = GetConnectionFromSessionToken(sessionToken);
                List<BackupLocationPool> backupLocationPools = new List<BackupLocationPool>();

                proxy.OpenConnection(asc, delegate (IAgentService serviceProxy)
                {
                    result = serviceProxy.ConfigGetBackupLocationPools(sessionToken, out backupLocationPools);
                }, null, ServiceTimeoutType.Normal, false);

                // Filtering happens only after the agent returns Ok, so a failed query never
                // produces a partial list.
                if (result.ReturnResult == ServiceReturnResult.Ok)
                {
                    if (includeBackupLocationsBoolean)
                    {
                        var primaryPools = backupLocationPools.Where(pool => pool.IsPrimary).ToList();
                        foreach (var primaryPool in primaryPools)
                        {
                            foreach (var backupLocation in primaryPool.BackupLocations)
                            {
                                dtoBackupLocations.Add(BackupLocationMapper.Map(backupLocation, true));
                            }
                        }
                    }

                    if (includeOffsiteLocationsBoolean)
                    {
                        var secondaryPools = backupLocationPools.Where(pool => !pool.IsPrimary).ToList();
                        foreach (var primaryPool in secondaryPools)
                        {
                            foreach (var backupLocation in primaryPool.BackupLocations)
                            {
                                dtoBackupLocations.Add(BackupLocationMapper.Map(backupLocation, false));
                            }
                        }
                    }

                    response.BackupLocations = dtoBackupLocations;

                    response.MapSuccess();
                    return response;
                }

                // On a non-Ok agent result, BackupLocations is left unset and the agent's status
                // is attached to the failure.
                response.MapFail("ALTERR_REST_040", result.ReturnResult);
                return response;
            }
            catch (AuthenticationException authEx)
            {
                Tracer.Error("Call failed", authEx, this, "GetBackupLocations");
                response.MapFail("ALTERR_REST_071", authEx);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "GetBackupLocations");
                response.MapFail("ALTERR_REST_041", ex);
                return response;
            }
        }

        /// <summary>
        /// Creates or updates one backup location by wrapping it in a one-location pool and
        /// upserting that pool. The pool is primary exactly when the DTO is not flagged as offsite.
        /// On success, Data carries the first key the agent returns. If the agent reports drive
        /// rotation, the existing pools are searched for the same physical location so the method
        /// can tell which error applies.
        /// </summary>
        public SimpleResponse UpsertBackupLocation(string sessionToken, BackupLocationWithCredentails backupLocation)
        {
            SimpleResponse response = new SimpleResponse();

            try
            {
                // Argument errors thrown by the validator land in the generic catch below and map
                // to its code. Any NotSupportedException raised within the try maps to a separate
                // code.
                ValidateParameters(backupLocation);

                ServiceReturn result = null;
                var asc = GetConnectionFromSessionToken(sessionToken);

                Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation configLocation = BackupLocationMapper.Map(backupLocation);

                // A non-offsite (primary) location may not be AmazonAWSS3, AzureBlobServer or
                // VimAgent. These types pass only when the DTO is flagged as offsite, and a
                // rejected type fails before any agent call.
                if (!backupLocation.IsOffsiteBackupLocation)
                {
                    if (configLocation.LocationType == LocationType.AmazonAWSS3 ||
                        configLocation.LocationType == LocationType.AzureBlobServer ||
                        configLocation.LocationType == LocationType.VimAgent)
                    {
                        response.MapFail("ALTERR_REST_148", null);
                        return response;
                    }
                }

                BackupLocationPool backupLocationPool = new BackupLocationPool()
                {
                    IsPrimary = !backupLocation.IsOffsiteBackupLocation,
                    BackupLocations = new List<Vmb.SharedContracts.Data.Config.BackupLocation>() { configLocation }
                };

                var backupLocationPools = new List<BackupLocationPool>() { backupLocationPool };

                bool driveRotationDetected = false;
                string existingBackupLocationPoolId = null;

                proxy.OpenConnection(asc, delegate (IAgentService serviceProxy)
                {
                    // If the agent returns Ok but gives back a null or empty key array, Data stays
                    // empty. The checks after the delegate then treat that as a failed create or
                    // update.
                    result = serviceProxy.ConfigUpsertBackupLocationPools(sessionToken, backupLocationPools, out string[] keys, true);

                    if (result.ReturnResult == ServiceReturnResult.Ok &&
                        ((keys != null) && (keys.Any())))
                    {
                        response.Data = keys.FirstOrDefault();
                    }

                    if (result.ReturnResult == ServiceReturnResult.BackupLocationDriveRotationDetected)
                    {
                        // Get drive rotation concerned pool ID
                        driveRotationDetected = true;

                        // A second query, made on the same connection, fetches all existing pools.
                        // Those pools are scanned for one that already holds the physical location
                        // being added.
                        var ret = serviceProxy.ConfigGetBackupLocationPools(sessionToken, out List<BackupLocationPool> backupLocationPoolsExisting);

                        if (ret.ReturnResult == ServiceReturnResult.Ok)
                        {
                            List<BackupLocationPool> concernedBackupLocationPools = new List<BackupLocationPool>();

                            foreach (var backupLocationPoolExisting in backupLocationPoolsExisting)
                            {
                                bool containsCurrentlyAddedBackupLocation = false;

                                foreach (var physicalBackupLocation in backupLocationPoolExisting.BackupLocations)
                                {
                                    // Matching depends on the location type. A VimAgent location
                                    // matches an existing one by AgentName plus Path, and every
                                    // other type matches by VolumeGuid alone.
                                    if (configLocation.LocationType != LocationType.VimAgent &&
                                    configLocation.VolumeGuid == physicalBackupLocation.VolumeGuid)
                                    {
                                        containsCurrentlyAddedBackupLocation = true;
                                        break;
                                    }
                                    else if (configLocation.LocationType == LocationType.VimAgent &&
                                             configLocation.AgentName == physicalBackupLocation.AgentName &&
                                             configLocation.Path == physicalBackupLocation.Path)
                                    {
                                        containsCurrentlyAddedBackupLocation = true;
                                        break;
                                    }
                                }

                                if (containsCurrentlyAddedBackupLocation)
                                {
                                    // A matched pool counts only when its role differs from the
                                    // requested one. For example, a request with
                                    // IsOffsiteBackupLocation true compares true against !true,
                                    // which is false, so the condition holds and a pool with
                                    // IsPrimary true is collected.
                                    if (backupLocation.IsOffsiteBackupLocation != !backupLocationPoolExisting.IsPrimary)
                                    {
                                        concernedBackupLocationPools.Add(backupLocationPoolExisting);
                                    }
                                }
                            }

                            if (concernedBackupLocationPools.Any())
                            {
                                // Only the first matching pool's ID is kept. Later checks use only
                                // whether this value is empty.
                                existingBackupLocationPoolId = concernedBackupLocationPools.FirstOrDefault().ID;
                            }
                        }

                    }
                }, null, ServiceTimeoutType.Normal, false);

                #region Error Handling
                // A drive-rotation result is reported first and returns at once, before the other
                // checks below run.
                if (driveRotationDetected)
                {
                    response.MapFail("ALTERR_REST_143", result.ReturnResult);
                    return response;
                }

                // A location with no ID is treated as a new one. In that case a clash with an
                // existing pool gets its own error code.
                if (string.IsNullOrEmpty(configLocation.ID) && !string.IsNullOrEmpty(existingBackupLocationPoolId))
                {
                    response.MapFail("ALTERR_REST_151", result.ReturnResult);
                    return response;
                }

                // An empty Data means no key came back. The code is chosen by whether the location
                // had an ID: without one it was a create (144), with one it was an update (145).
                if (string.IsNullOrEmpty(response.Data))
                {
                    response.MapFail(string.IsNullOrEmpty(configLocation.ID) ? "ALTERR_REST_144" : "ALTERR_REST_145", result.ReturnResult);
                    return response;
                }
                #endregion

                response.MapSuccess();
                return response;
            }
            catch (AuthenticationException authEx)
            {
                Tracer.Error("Call failed", authEx, this, "UpsertBackupLocation");
                response.MapFail("ALTERR_REST_070", authEx);
                return response;
            }
            catch (NotSupportedException ex)
            {
                Tracer.Error("Call failed", ex, this, "UpsertBackupLocation");
                response.MapFail("ALTERR_REST_166", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "UpsertBackupLocation");
                response.MapFail("ALTERR_REST_165", ex);
                return response;
            }
        }

        /// <summary>
        /// Deletes a backup location by deleting the whole pool that contains it. The pool ID is
        /// found by looking up the location and then its pool. Each lookup that fails or returns
        /// null exits the delegate early and leaves deleted false. The failure is mapped with no
        /// agent status, and success is mapped after the try block.
        /// </summary>
        public BaseResponse DeleteBackupLocation(string sessionToken, string backupLocationId)
        {
            BaseResponse response = new BaseResponse();

            try
            {
                ServiceReturn result = null;
                var asc = GetConnectionFromSessionToken(sessionToken);

                bool deleted = false;

                BackupLocation backupLocation = null;
                BackupLocationPool backupLocationPool = null;

                proxy.OpenConnection(asc, delegate (IAgentService serviceProxy)
                {
                    result = serviceProxy.ConfigGetBackupLocation(sessionToken, backupLocationId, out backupLocation);

                    if (result.ReturnResult != ServiceReturnResult.Ok ||
                        backupLocation == null)
                    {
                        return;
                    }

                    result = serviceProxy.ConfigGetBackupLocationPool(sessionToken, backupLocation.BackupLocationPoolId, out backupLocationPool, false);

                    if (result.ReturnResult != ServiceReturnResult.Ok ||
                        backupLocationPool == null)
                    {
                        return;
                    }

                    // The pool is removed by its own ID, so any other locations in that pool are
                    // deleted together with the one requested.
                    result = serviceProxy.ConfigDeleteBackupLocationPools(sessionToken, new List<string> { backupLocationPool.ID });

                    if (result.ReturnResult == ServiceReturnResult.Ok)
                    {
                        deleted = true;
                    }
                }, null, ServiceTimeoutType.Normal, false);

                if (!deleted)
                {
                    response.MapFail("ALTERR_REST_147", null);
                    return response;
                }
            }
            catch (AuthenticationException authEx)
            {
                Tracer.Error("Call failed", authEx, this, "DeleteBackupLocation");
                response.MapFail("ALTERR_REST_060", authEx);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "DeleteBackupLocation");
                response.MapFail("ALTERR_REST_014", ex);
                return response;
            }

            response.MapSuccess();
            return response;
        }

        /// <summary>
        /// Checks a location DTO before it is mapped. LocationType must be present and must parse
        /// case-insensitively as a LocationType name or number. Otherwise Enum.Parse throws
        /// ArgumentException.
        /// </summary>
        private void ValidateParameters(Lannoto.Contracts.Dto.Rest.BackupLocationWithCredentails backupLocation)
        {
            if (string.IsNullOrEmpty(backupLocation.LocationType))
            {
                throw new ArgumentNullException("LocationType");
            }

            var locationTypeEnum = (LocationType)Enum.Parse(typeof(LocationType), backupLocation.LocationType, true);

            // A NetworkPath location needs a username and then a password, and the first one
            // missing is the one reported.
            if (locationTypeEnum == LocationType.NetworkPath)
            {
                if (string.IsNullOrEmpty(backupLocation.CredentialUsername))
                {
                    throw new ArgumentNullException("CredentialUsername");
                }
                else if (string.IsNullOrEmpty(backupLocation.CredentialPassword))
                {
                    throw new ArgumentNullException("CredentialPassword");
                }
            }

            // LocalFolder and NetworkPath locations need a rooted path. For example, C:\Backups or
            // \\server\share passes, while Backups\daily throws ArgumentException.
            if (locationTypeEnum == LocationType.LocalFolder ||
                locationTypeEnum == LocationType.NetworkPath)
            {
                if (string.IsNullOrEmpty(backupLocation.LocationPath))
                {
                    throw new ArgumentNullException("LocationPath");
                }
                else if (!Path.IsPathRooted(backupLocation.LocationPath))
                {
                    throw new ArgumentException("Enter a valid location path.", "LocationPath");
                }
            }
        }

        /// <summary>
        /// Returns backup schedules and sandbox restore schedules as one list of DTOs. When both
        /// flags are false, it returns success with no list and without calling the agent. The
        /// session token is still resolved first, so an authentication failure is reported even
        /// then. Once either flag is set, one agent call returns both kinds of schedule and both
        /// are mapped in full.
        /// </summary>
        public SchedulesResponse GetSchedules(string sessionToken, string includeBackupSchedules, string includeSandboxRestoreSchedules)
        {
            SchedulesResponse response = new SchedulesResponse();

            try
            {
                var includeBackupSchedulesBoolean = Utilities.ConvertUriStringToBoolean(includeBackupSchedules);
                var includeSandboxRestoreSchedulesBoolean = Utilities.ConvertUriStringToBoolean(includeSandboxRestoreSchedules);

                List<Lannoto.Contracts.Dto.Rest.BackupSchedule> dtoBackupSchedules = new List<Lannoto.Contracts.Dto.Rest.BackupSchedule>();

                ServiceReturn result = null;
                var asc = GetConnectionFromSessionToken(sessionToken);

                if (!includeBackupSchedulesBoolean && !includeSandboxRestoreSchedulesBoolean)
                {
                    response.MapSuccess();
                    return response;
                }

                List<BackupSchedule> configBackupSchedules = new List<BackupSchedule>();

                List<SandboxRestoreSetting> configSandboxSchedules = new List<SandboxRestoreSetting>();

                proxy.OpenConnection(asc, delegate (IAgentService serviceProxy)
                {
                    result = serviceProxy.ConfigGetBackupSchedulesAndSandboxRestoreSettings(sessionToken, out configBackupSchedules, out configSandboxSchedules);
                }, null, ServiceTimeoutType.Normal, false);

                if (result.ReturnResult == ServiceReturnResult.Ok)
                {
                    foreach (var schedule in configBackupSchedules)
                    {
                        // A plain backup schedule is mapped with a null sandbox setting. A sandbox
                        // entry is mapped from its embedded BackupSchedule together with the
                        // setting itself, and it is appended after all plain schedules.
                        dtoBackupSchedules.Add(ScheduleMapper.ToDTOBackupSchedule(schedule, null));
                    }

                    foreach (var schedule in configSandboxSchedules)
                    {
                        dtoBackupSchedules.Add(ScheduleMapper.ToDTOBackupSchedule(schedule.BackupSchedule, schedule));
                    }

                    response.BackupSchedules = dtoBackupSchedules;

                    response.MapSuccess();
                    return response;
                }

                // On a non-Ok result, BackupSchedules is left unset.
                response.MapFail("ALTERR_REST_039", result.ReturnResult);
                return response;
            }
            catch (AuthenticationException authEx)
            {
                Tracer.Error("Call failed", authEx, this, "GetSchedules");
                response.MapFail("ALTERR_REST_072", authEx);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "GetSchedules");
                response.MapFail("ALTERR_REST_002", ex);
                return response;
            }
        }

        /// <summary>
        /// Deletes a schedule through the same upsert call that assigns machines to schedules. The
        /// schedule id goes in the delete list and both assignment maps are empty. An empty id
        /// throws before any connection is made and is mapped by the generic catch.
        /// </summary>
        public SimpleResponse DeleteSchedule(string sessionToken, string backupScheduleId)
        {
            SimpleResponse simpleResponse = new SimpleResponse();
            try
            {
                if (string.IsNullOrEmpty(backupScheduleId))
                {
                    throw new ArgumentNullException("backupScheduleId");
                }

                ServiceReturn result = null;
                var asc = GetConnectionFromSessionToken(sessionToken);


                List<string> schedulesToBeDeleted = new List<string>(1) { backupScheduleId };

                Dictionary<string, List<string>> scheduleVms = new Dictionary<string, List<string>>();
                Dictionary<string, List<string>> unassignedScheduleVms = new Dictionary<string, List<string>>();

                proxy.OpenConnection(asc, delegate (IAgentService serviceProxy)
                {
                    result = serviceProxy.ConfigUpsertVirtualMachinesBackupSchedules(sessionToken, scheduleVms, schedulesToBeDeleted, unassignedScheduleVms);
                }, null, ServiceTimeoutType.Normal, false);

                if (result.ReturnResult != ServiceReturnResult.Ok)
                {
                    simpleResponse.MapFail("ALTERR_REST_171", result.ReturnResult);
                    return simpleResponse;
                }

                simpleResponse.MapSuccess();
                return simpleResponse;
            }
            catch (AuthenticationException authEx)
            {
                Tracer.Error("Call failed", authEx, this, "DeleteSchedule");
                simpleResponse.MapFail("ALTERR_REST_069", authEx);
                return simpleResponse;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "DeleteSchedule");
                simpleResponse.MapFail("ALTERR_REST_172", ex);
                return simpleResponse;
            }
        }

        /// <summary>
        /// Creates or updates one schedule. The request is validated, mapped to a BackupSchedule,
        /// and upserted alone. Data carries the first key the agent returns. If the agent returns
        /// Ok with no keys, Data is null and the response still succeeds.
        /// </summary>
        public SimpleResponse SetSchedules(string sessionToken, ScheduleBackupData scheduleBackupData)
        {
            SimpleResponse simpleResponse = new SimpleResponse();

            try
            {
                ValidateParameters(scheduleBackupData);

                ServiceReturn existsResult = null, result = null;
                string existingScheduleId = String.Empty;
                var asc = GetConnectionFromSessionToken(sessionToken);

                List<string> schedulesIds = new List<string>();

                var mappedBackupSchedule = ScheduleMapper.ToBackupSchedule(scheduleBackupData);

                proxy.OpenConnection(asc, delegate (IAgentService serviceProxy)
                {
                    result = null;

                    result = serviceProxy.ConfigUpsertBackupSchedules(sessionToken,
                        new List<BackupSchedule>() { mappedBackupSchedule },
                        out string[] keysInternal, null, true);

                    if (result.ReturnResult == ServiceReturnResult.Ok &&
                        ((keysInternal != null) && (keysInternal.Any())))
                    {
                        schedulesIds.Add(keysInternal.FirstOrDefault());
                    }
                }, null, ServiceTimeoutType.Normal, false);

                // Any non-Ok upsert result fails with that result attached.
                if ((existsResult != null && existsResult.ReturnResult != ServiceReturnResult.Ok) ||
                    (result != null && result.ReturnResult != ServiceReturnResult.Ok))
                {
                    simpleResponse.MapFail("ALTERR_REST_169", result.ReturnResult);
                    return simpleResponse;
                }

                if (!string.IsNullOrEmpty(existingScheduleId))
                {
                    simpleResponse.MapFail("ALTERR_REST_170", existsResult.ReturnResult);
                    return simpleResponse;
                }

                simpleResponse.Data = schedulesIds.FirstOrDefault();
                simpleResponse.MapSuccess();
                return simpleResponse;
            }
            catch (AuthenticationException authEx)
            {
                Tracer.Error("Call failed", authEx, this, "SetSchedules");
                simpleResponse.MapFail("ALTERR_REST_069", authEx);
                return simpleResponse;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "SetSchedules");
                simpleResponse.MapFail("ALTERR_REST_172", ex);
                return simpleResponse;
            }
        }

        /// <summary>
        /// Checks the fields that each schedule type needs. ScheduleType and StartTime must be
        /// present, and the type must parse case-insensitively as a ScheduleType. Basic needs at
        /// least one primary day, plus at least one secondary day when FollowWithOffsite is set.
        /// DayMonth needs DayOfMonth between 1 and 31, and MonthDayWeek needs DayOfMonth between 1
        /// and 5 plus primary days. Any other type passes after the common checks.
        /// </summary>
        private void ValidateParameters(ScheduleBackupData scheduleBackupData)
        {
            if (string.IsNullOrEmpty(scheduleBackupData.ScheduleType))
            {
                throw new ArgumentNullException("ScheduleType");
            }

            if (string.IsNullOrEmpty(scheduleBackupData.StartTime))
            {
                throw new ArgumentNullException("StartTime");
            }

            ScheduleType scheduleType = (ScheduleType)Enum.Parse(typeof(ScheduleType), scheduleBackupData.ScheduleType, true);

            switch (scheduleType)
            {
                case ScheduleType.Basic:

                    if (scheduleBackupData.PrimaryDays == null || scheduleBackupData.PrimaryDays.Count() == 0)
                    {
                        throw new ArgumentNullException("PrimaryDays");
                    }

                    if (scheduleBackupData.FollowWithOffsite)
                    {
                        if (scheduleBackupData.SecondaryDays == null || scheduleBackupData.SecondaryDays.Count() == 0)
                        {
                            throw new ArgumentNullException("SecondaryDays");
                        }
                    }
                    break;

                case ScheduleType.DayMonth:

                    ParseAndValidateBetween("DayOfMonth", scheduleBackupData.DayOfMonth, 1, 31);

                    break;
                case ScheduleType.MonthDayWeek:

                    ParseAndValidateBetween("DayOfMonth", scheduleBackupData.DayOfMonth, 1, 5);

                    if (scheduleBackupData.PrimaryDays == null || scheduleBackupData.PrimaryDays.Count() == 0)
                    {
                        throw new ArgumentNullException("PrimaryDays");
                    }

                    break;
            }
        }

        /// <summary>
        /// Parses an integer field and checks it against an inclusive range, throwing a distinct
        /// exception for each kind of failure. An empty value throws ArgumentNullException and a
        /// non-integer throws InvalidCastException. An out-of-range value throws
        /// ArgumentOutOfRangeException. For example, with 1 to 31, "31" passes, "0" and "32" are
        /// out of range, and "abc" fails the cast.
        /// </summary>
        private void ParseAndValidateBetween(string paramName, string value, int min, int max)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException(paramName);
            }

            if (int.TryParse(value, out int dayOfMonthParsed))
            {
                if (dayOfMonthParsed < min || dayOfMonthParsed > max)
                {
                    throw new ArgumentOutOfRangeException($"paramName: should be in the range of {min} to {max}.");
                }
            }
            else
            {
                throw new InvalidCastException(paramName);
            }
        }
    }
}
