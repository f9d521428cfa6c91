/*
 * These partial-class members serve the user interface's backup location pool operations. Each
 * public handler opens an agent-service connection through proxy.OpenConnection with the session's
 * connection details and token. Results are captured from inside the callback into locals and
 * inspected only after the connection call returns. ResponseMapper then turns them into a
 * SimpleResponse: a JSON or text payload on success, or an error code with the ServiceReturn
 * logged on failure. Create and update share one handler that saves the pool, then checks whether
 * its first location's path is already used by another pool before reporting success. Two private
 * helpers reorder pools and trim a trailing VMB9 folder from location paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;


namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        #region BackupLocationPool

        /// <summary>
        /// Orders pools into three bands: primary pools, then non-primary pools with a
        /// BackupPriority in ascending priority, then non-primary pools without one. For example,
        /// A(primary), B(priority 2), C(no priority), D(priority 1) becomes A, D, B, C.
        /// </summary>
        private IEnumerable<BackupLocationPool> SortBackupLocationPools(IEnumerable<BackupLocationPool> backupLocationPools)
        {
            // Null or empty input is handed back as the same reference rather than as a new empty
            // list.
            if (backupLocationPools == null || !backupLocationPools.Any())
                return backupLocationPools;

            // Where keeps input order, so several primary pools stay in the order they arrived.
            var primaryPool = backupLocationPools.Where(pool => pool.IsPrimary);
            // OrderBy is stable and lazy, so pools with equal priority keep their relative order,
            // and this query is re-evaluated by each of the two filters below.
            var remainingPools = backupLocationPools.Where(pool => !pool.IsPrimary)
                .OrderBy(pool => pool.BackupPriority);

            var sortedPools = new List<BackupLocationPool>();
            sortedPools.AddRange(primaryPool);
            // Null priorities would sort ahead of real ones in OrderBy, so they are split out here
            // and appended last instead.
            sortedPools.AddRange(remainingPools.Where(pool => pool.BackupPriority.HasValue));
            sortedPools.AddRange(remainingPools.Where(pool => !pool.BackupPriority.HasValue));

            return sortedPools;
        }

        /// <summary>
        /// Handler method for getting a Backup location pool information
        /// </summary>
        public SimpleResponse GetBackupLocationPool(string backupLocationPoolId)
        {
            try
            {
                BackupLocationPool backupLocationPool = null;
                ServiceReturn backupLocationPoolResult = null;

                // The callback only assigns the two locals; the pool arrives through the out
                // parameter and is read after OpenConnection returns.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    backupLocationPoolResult = serviceProxy.ConfigGetBackupLocationPool(Session.Instance.SessionToken, backupLocationPoolId, out backupLocationPool);
                    return;
                });

                // If the callback never assigned backupLocationPoolResult, this dereference throws
                // and the catch below produces the generic failure.
                return backupLocationPoolResult.ReturnResult != ServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_186", backupLocationPoolResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                        logProvider, $"{MethodBase.GetCurrentMethod().Name}", backupLocationPoolResult)
                    : ResponseMapper.MapSuccess(
                        JsonConvert.SerializeObject(BackupLocationMapper.MapBackupLocationPoolBrief(backupLocationPool)));
            }
            catch (Exception e)
            {
                // Every exception is traced and reported as FailureUnknown under its own error
                // code, so the caller still gets a response.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_187", ServiceReturnResult.FailureUnknown,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Handler method for deleting a Backup location pool information
        /// </summary>
        public SimpleResponse DeleteBackupLocationPool(string backupLocationPoolId)
        {
            try
            {
                ServiceReturn backupLocationPoolResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // The delete call takes a list of ids, so the single id is wrapped in a
                    // one-element list.
                    backupLocationPoolResult = serviceProxy.ConfigDeleteBackupLocationPools(Session.Instance.SessionToken, new List<string> { backupLocationPoolId });
                    return;
                });

                SimpleResponse result = null;
                if (backupLocationPoolResult.ReturnResult == ServiceReturnResult.Success)
                {
                    bool success = true;
                    // On success the payload is the text of true, "True", not a serialized object.
                    result = ResponseMapper.MapSuccess(success.ToString());
                }
                else
                    result = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_190", backupLocationPoolResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                        logProvider, $"{MethodBase.GetCurrentMethod().Name}", backupLocationPoolResult);

                return result;
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_191", ServiceReturnResult.FailureUnknown, ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        private IEnumerable<BackupLocationBrief> FixBackupLocationsPath(IEnumerable<BackupLocationBrief> backupLocationBriefs)
        {
            // The input is materialized once so the edits below are made to, and returned as, the
            // same item objects instead of a fresh enumeration.
            var locations = backupLocationBriefs as IList<BackupLocationBrief> ?? backupLocationBriefs.ToList();
            foreach (var backupLocation in locations)
            {
                // LocationType is stored as an int on the brief and cast to the enum here; values
                // that match no case are left unchanged.
                switch ((LocationType)backupLocation.LocationType)
                {
                    case LocationType.Local:
                        // Only a directory ending in "VMB9\" is trimmed, cutting at the last
                        // "VMB9": "D:\Backups\VMB9\" becomes "D:\Backups\".
                        if (!string.IsNullOrEmpty(backupLocation.Directory) && backupLocation.Directory.EndsWith(@"VMB9\"))
                        {
                            backupLocation.Directory =
                                backupLocation.Directory.Substring(0,
                                    backupLocation.Directory.LastIndexOf("VMB9", StringComparison.Ordinal));
                        }

                        break;
                    case LocationType.NetworkShare:
                        // Both "VMB9" and "VMB9\" endings are handled for shares.
                        if (backupLocation.UncPath.EndsWith(@"VMB9\") || backupLocation.UncPath.EndsWith(@"VMB9"))
                        {
                            // Trimming only happens with more than two path segments, so the share
                            // itself is kept: "\\srv\share\VMB9" (3 segments) becomes
                            // "\\srv\share\", while "\\srv\VMB9" (2 segments) is left alone.
                            if (backupLocation.UncPath.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries).Length > 2)
                                backupLocation.UncPath = backupLocation.UncPath.Substring(0, backupLocation.UncPath.LastIndexOf("VMB9", StringComparison.Ordinal));
                        }

                        break;
                    // FTP locations keep their stored path.
                    case LocationType.OffSiteFtp:
                        break;
                }
            }
            return locations;
        }

        /// <summary>
        /// Common handler for Create/Update backup location pool
        /// </summary>
        private SimpleResponse HandleBackupLocationPool(BackupLocationPoolBrief backupLocationPool)
        {
            try
            {
                // Set when the saved pool's first location is a cloud location, which makes the
                // handler stop and report error 437.
                var driveRotationSameVolumeSerialNumberDetected = false;
                ServiceReturn existsResult = null;
                ServiceReturn poolUpdateResult = null;

                var existingBackupLocationpoolId = string.Empty;

                var updatedPoolList = new List<BackupLocationPool>();

                // The outer callback saves the pool first, then opens a nested connection to check
                // whether the first location's path is already in use.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // ReverseMap converts the UI brief into the service's pool type; the same
                    // converted object is sent again in the nested update below.
                    var updatedBackupLocationPool = backupLocationPool.ReverseMap();
                    poolUpdateResult = serviceProxy.ConfigUpdateBackupLocationPools(Session.Instance.SessionToken,
                        new List<BackupLocationPool> { updatedBackupLocationPool }, out updatedPoolList);

                    // Only the pool whose LocalId matches the one sent is examined, and only its
                    // first backup location decides the cloud case.
                    if (poolUpdateResult.ReturnResult == ServiceReturnResult.Success && updatedPoolList.Any())
                    {
                        var backupLocationPoolList = updatedPoolList.Where(p => p.LocalId == updatedBackupLocationPool.LocalId);
                        if (backupLocationPoolList.Any() && backupLocationPoolList.FirstOrDefault().BackupLocations.Any() &&
                            backupLocationPoolList.FirstOrDefault().BackupLocations.FirstOrDefault().LocationType == (int)LocationType.Cloud)
                        {
                            driveRotationSameVolumeSerialNumberDetected = true;
                            // Returning here skips the path check entirely, so existsResult stays
                            // null and the flag check after the connection decides the response.
                            return;
                        }
                    }

                    // The previously stored pool brief may be absent, in which case it reads as
                    // null.
                    var backupLocationPoolBrief = CurrentSessionStore.Instance.Read("BackupLocationPool") as BackupLocationPoolBrief;
                    // First throws if the pool has no backup locations; that exception ends in the
                    // generic 194 failure.
                    if (backupLocationPool.BackupLocations.First().LocationType != (int)LocationType.Local)
                    {
                        // Non-local pools overwrite the session's DeviceId-to-VolumeSerial map; a
                        // duplicate DeviceId makes ToDictionary throw, which also lands in the
                        // catch.
                        CurrentSessionStore.Instance.Write(Constants.BackupLocationPoolSourceVolumesKey, backupLocationPool.SourceVolumes.ToDictionary(c => c.DeviceId, c => c.VolumeSerial));
                    }

                    var requiredVolumeSerial = CurrentSessionStore.Instance.Read(Constants.BackupLocationPoolSourceVolumesKey) as Dictionary<string, string>;
                    var haveDriveInSameGroupWithSimilarVolumeSerial = false;

                    if (backupLocationPoolBrief != null)
                    {
                        haveDriveInSameGroupWithSimilarVolumeSerial = backupLocationPoolBrief.SourceVolumes.Any(h =>
                            h.DiskGroup == backupLocationPool.SourceVolumes.FirstOrDefault()?.DiskGroup &&
                            requiredVolumeSerial.ContainsValue(h.VolumeSerial));
                    }

                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, agentProxy =>
                    {
                        // The lookup takes the first location's type and UNC path plus the pool's
                        // own LocalId, and reports through existingBackupLocationpoolId the id of
                        // a pool already using that path, if any.
                        existsResult = agentProxy.ResourcesCheckIfDriveLetterOrFolderExists(Session.Instance.SessionToken,
                            (LocationType)backupLocationPool.BackupLocations.FirstOrDefault().LocationType,
                            backupLocationPool.BackupLocations.FirstOrDefault()?.UncPath,
                            out existingBackupLocationpoolId, out _,backupLocationPool.LocalId);

                        // A successful check with no owning pool means the path is free, so
                        // nothing further is done in this connection.
                        if (existsResult.ReturnResult == ServiceReturnResult.Success &&
                        string.IsNullOrEmpty(existingBackupLocationpoolId))
                        {
                            return;
                        }

                        // A cloud path that another pool already uses is not saved again; its
                        // result is rewritten to an in-use code chosen by server type.
                        if (!string.IsNullOrEmpty(existingBackupLocationpoolId) && backupLocationPool.BackupLocations.Any() &&
                            backupLocationPool.BackupLocations.FirstOrDefault().LocationType == (int)LocationType.Cloud)
                        {
                            existsResult.ReturnResult =
                                backupLocationPool.BackupLocations.FirstOrDefault().ServerType == (int)ServerType.OffSite
                                    ? ServiceReturnResult.RESWizardErrStorageInUse
                                    : ServiceReturnResult.ResWizErrStorageItemNewPathNetworkInUse;
                        }
                        else
                        {
                            // In every other case the pool is saved a second time; its
                            // ServiceReturn is not kept, but updatedPoolList is overwritten with
                            // this call's output.
                            agentProxy.ConfigUpdateBackupLocationPools(Session.Instance.SessionToken, new List<BackupLocationPool> { updatedBackupLocationPool }, out updatedPoolList);
                        }
                    });
                });

                // Error 437 carries the save result, which was Success for this branch to be
                // reached.
                if (driveRotationSameVolumeSerialNumberDetected)
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_437", poolUpdateResult.ReturnResult, ErrorDisplayType.PageAlert,
                       ErrorMessageSeverity.Error, "", logProvider, $"{MethodBase.GetCurrentMethod().Name}", poolUpdateResult);


                // A null existsResult means the nested check never assigned a result; together
                // with a free path, the outcome rests on the first save's result.
                if (existsResult == null || (existsResult.ReturnResult == ServiceReturnResult.Success && string.IsNullOrEmpty(existingBackupLocationpoolId)))
                {
                    //Create/Update success
                    return poolUpdateResult.ReturnResult != ServiceReturnResult.Success
                        ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_192", poolUpdateResult.ReturnResult,
                            ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                            logProvider, $"{MethodBase.GetCurrentMethod().Name}", poolUpdateResult)
                        : ResponseMapper.MapSuccess(
                            JsonConvert.SerializeObject(updatedPoolList.Select(pool => pool.Map<BackupLocationPoolBrief>())));
                }

                if (!string.IsNullOrEmpty(existingBackupLocationpoolId) && backupLocationPool.BackupLocations.Any() &&
                    backupLocationPool.BackupLocations.FirstOrDefault().LocationType == (int)LocationType.Cloud)
                {
                    // Offsite cloud storage reports 497 and other cloud storage 499, matching the
                    // in-use ReturnResult chosen inside the nested callback.
                    return ResponseMapper.MapFail(
                        backupLocationPool.BackupLocations.FirstOrDefault().ServerType == (int)ServerType.OffSite
                            ? "ALTERR_USERINTERFACESERVICE_497"
                            : "ALTERR_USERINTERFACESERVICE_499", existsResult.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, "",
                        logProvider, $"{MethodBase.GetCurrentMethod().Name}", existsResult);
                }

                // A non-cloud path owned by another pool gets this separate error code, although
                // the pool was saved again in the nested callback.
                if (!string.IsNullOrEmpty(existingBackupLocationpoolId))
                {
                    return ResponseMapper.MapFail("ERR_USERINTERFACESERVICE_001", existsResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                        logProvider, $"{MethodBase.GetCurrentMethod().Name}", existsResult);
                }


                // Reached only when the path check itself failed without naming an owning pool.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_193", existsResult.ReturnResult,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                    logProvider, $"{MethodBase.GetCurrentMethod().Name}", existsResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                // Unlike the failures above, this one is mapped without passing the log provider
                // or a ServiceReturn; the trace call is the only record of the exception.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_194", ServiceReturnResult.FailureUnknown,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Create and update both go through the same save-then-check path; the service call used
        /// does not distinguish them.
        /// </summary>
        public SimpleResponse CreateBackupLocationPool(BackupLocationPoolBrief backupLocationPool)
        {
            return HandleBackupLocationPool(backupLocationPool);
        }

        public SimpleResponse UpdateBackupLocationPool(BackupLocationPoolBrief backupLocationPool)
        {
            return HandleBackupLocationPool(backupLocationPool);
        }

        #endregion
    }
}
