/*
 * Exposes the UI service's backup location pool operations by forwarding each one to the agent
 * service and turning the agent's replies into SimpleResponse values. Every public operation opens
 * one agent connection through proxy, using the session's connection details and token. It
 * collects the agent's return inside the callback and, once the connection closes, maps a non-OK
 * return to a page-alert failure with its own error code, or to a success carrying JSON or "True".
 * Any exception is traced and answered with a separate generic failure code. Create and update
 * share one handler that first checks location ownership, while the bulk upsert builds VM
 * assignment collections locally before a create-then-upsert sequence of agent calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Interface.Models;
using Lannoto.Agent.Proxy;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.ObjectMapper;
using Lannoto.Contracts.Data.Backup;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Monitoring;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Activity;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Mappers;
using Newtonsoft.Json;
using ApplicationInfo = Lannoto.UI.Service.Interface.Dto.ApplicationInfo;
using ConfigurationExportOptions = Lannoto.Agent.Interface.Models.ConfigurationExportOptions;
using HostDetails = Lannoto.UI.Service.Interface.Dto.HostDetails;
using JsonSerializer = Lannoto.Base.Utilities.DataSerializers.JsonSerializer;
using RestoreSummaryData = Lannoto.Agent.Interface.Data.RestoreSummaryData;
using Tuple = System.Tuple;
using VirtualMachineData = Lannoto.Agent.Interface.Data.VirtualMachineData;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Backup location pools

        /// <summary>
        /// Fetches every pool from the agent and returns them as serialized brief objects.
        /// mapSubscribers is passed to the agent unchanged.
        /// </summary>
        private SimpleResponse HandleGettingBackupLocationPools(bool mapSubscribers, bool? isPrimary = null)
        {
            try
            {
                // The list is handed to the agent call and is the same instance mapped afterwards,
                // so it must exist before the connection opens.
                var backupLocationPools = new List<Lannoto.Contracts.Data.Config.BackupLocationPool>();
                // Stays null if the callback never runs. The ReturnResult read below would then
                // throw, and the catch answers with code 185.
                AgentServiceReturn backupLocationPoolsResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    backupLocationPoolsResult = serviceProxy.ConfigGetBackupLocationPools(Session.Instance.SessionToken,
                                                                backupLocationPools, true, mapSubscribers);
                });

                // Mapping happens before the result check, so on a failed call the mapped briefs
                // are built and then discarded.
                var backupLocationPoolsBrief = BackupLocationMapper.MapBackupLocationPoolBriefs(backupLocationPools);

                return backupLocationPoolsResult.ReturnResult != AgentServiceReturnResult.OK
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_184", backupLocationPoolsResult.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name,
                        result: backupLocationPoolsResult)
                    : ResponseMapper.MapSuccess(new JsonSerializer().Serialize(backupLocationPoolsBrief));
            }
            catch (Exception ex)
            {
                // Exceptions raised anywhere above, including from the mapper or serializer, end
                // up here with the generic code rather than the agent's result.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_185");
            }
        }

        /// <summary>
        /// Looks up one pool by id. The agent reports its outcome through the out parameter, and
        /// the pool is mapped to its brief only on an OK return.
        /// </summary>
        public SimpleResponse GetBackupLocationPool(string backupLocationPoolId)
        {
            try
            {
                Lannoto.Contracts.Data.Config.BackupLocationPool backupLocationPool = null;
                AgentServiceReturn backupLocationPoolResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    backupLocationPool = serviceProxy.ConfigGetBackupLocationPool(
                        Session.Instance.SessionToken, backupLocationPoolId, out backupLocationPoolResult);
                });

                return backupLocationPoolResult.ReturnResult != AgentServiceReturnResult.OK
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_186", backupLocationPoolResult.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, logProvider: logProvider, methodName: MethodBase.GetCurrentMethod().Name,
                        result: backupLocationPoolResult)
                    : ResponseMapper.MapSuccess(new JsonSerializer().Serialize(
                        BackupLocationMapper.MapBackupLocationPoolBrief(backupLocationPool)));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_187");
            }
        }

        /// <summary>
        /// Deletes a single pool by wrapping its id in a one-element list for the agent's bulk
        /// delete call. On success the payload is the string "True".
        /// </summary>
        public SimpleResponse DeleteBackupLocationPool(string backupLocationPoolId)
        {
            try
            {
                AgentServiceReturn backupLocationPoolResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        backupLocationPoolResult =
                            serviceProxy.ConfigDeleteBackupLocationPools(Session.Instance.SessionToken,
                                new List<string> {backupLocationPoolId});
                    });

                return backupLocationPoolResult.ReturnResult != AgentServiceReturnResult.OK
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_190", backupLocationPoolResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name, result: backupLocationPoolResult)
                    : ResponseMapper.MapSuccess(true.ToString());
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_191");
            }
        }

        /// <summary>
        /// Trims the backup root folder name off the path of each given brief, changing the brief
        /// objects in place and returning those same objects.
        /// </summary>
        private IEnumerable<BackupLocationBrief> FixBackupLocationsPath(
            IEnumerable<BackupLocationBrief> backupLocationBriefs)
        {
            // Materializes the sequence once, so the loop and the returned value share the same
            // objects. An IList is used as it is, and anything else is copied into a List.
            var enumerable =
                backupLocationBriefs as IList<BackupLocationBrief> ?? backupLocationBriefs.ToList();
            foreach (var backupLocationBrief in enumerable)
            {
                switch (backupLocationBrief.LocationType)
                {
                    // Local paths change only when Directory ends with the root folder name plus a
                    // backslash, and the cut is made at the last ordinal occurrence of that name.
                    // For example, with a root name "Root", "D:\Data\Root\" becomes "D:\Data\",
                    // which keeps the trailing backslash. A null or empty Directory is left alone.
                    case (int) BackupLocationType.Local:
                        if (!string.IsNullOrEmpty(backupLocationBrief.Directory) &&
                            backupLocationBrief.Directory.EndsWith(providerFactory.BackupPathProvider.RootFolderName +
                                                                   "\\"))
                        {
                            backupLocationBrief.Directory = backupLocationBrief.Directory.Substring(0,
                                backupLocationBrief.Directory.LastIndexOf(
                                    providerFactory.BackupPathProvider.RootFolderName, StringComparison.Ordinal));
                        }
                        break;

                    // Network paths match whether or not the root folder name is followed by a
                    // trailing backslash.
                    case (int) BackupLocationType.Network:
                        if (backupLocationBrief.UncPath.EndsWith(providerFactory.BackupPathProvider.RootFolderName +
                                                                 "\\") ||
                            backupLocationBrief.UncPath.EndsWith(providerFactory.BackupPathProvider.RootFolderName))
                        {
                            // The segment count guards share-level paths. "\\srv\Root" splits into
                            // srv and Root, which is two segments, so it is left unchanged.
                            // "\\srv\share\Root" has three segments and becomes "\\srv\share\".
                            var uncPathSplit = backupLocationBrief.UncPath.Split(new[] {"\\"},
                                StringSplitOptions.RemoveEmptyEntries);
                            if (uncPathSplit.Length > 2)
                            {
                                backupLocationBrief.UncPath = backupLocationBrief.UncPath.Substring(0,
                                    backupLocationBrief.UncPath.LastIndexOf(
                                        providerFactory.BackupPathProvider.RootFolderName, StringComparison.Ordinal));
                            }
                        }
                        break;

                    // Vault locations are not touched. Types not listed in the switch also pass
                    // through unchanged.
                    case (int) BackupLocationType.Vault:
                        break;
                }
            }
            return enumerable;
        }
        /// <summary>
        /// Shared by create and update. The save is keyed by the pool's own id. In one connection
        /// it asks whether any of the pool's locations already belongs to another pool, and saves
        /// the pool only when none does.
        /// </summary>
        private SimpleResponse HandleBackupLocationPool(BackupLocationPoolBrief backupLocationPool)
        {
            try
            {
                AgentServiceReturn existsResult = null;
                AgentServiceReturn poolUpdateResult = null;
                // Starts empty so that a lookup which finds no owning pool passes the ownership
                // test below as "no other pool".
                var existingBackupLocationpoolId = string.Empty;
                var updatedPoolList = new List<Lannoto.Contracts.Data.Config.BackupLocationPool>();
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                                        {
                                            existsResult = serviceProxy.ConfigGetBackupLocationPoolIdFromBackupLocations(
                                                                                Session.Instance.SessionToken,
                                                                                backupLocationPool.BackupLocations.Select(
                                                                                        BackupLocationMapper.MapBackupLocationBrief),
                                                                                out existingBackupLocationpoolId);
                                            // This is the same test as the one after the
                                            // connection. Returning here skips the save and leaves
                                            // poolUpdateResult null, so the outer check must run
                                            // before poolUpdateResult is read. For example, pool
                                            // "A" whose location belongs to "B" stops here, while
                                            // a found id of "A" itself or an empty id lets the
                                            // save go ahead.
                                            if (existsResult != null && ((existsResult.ReturnResult != AgentServiceReturnResult.OK) ||
                                                                         (!string.IsNullOrEmpty(existingBackupLocationpoolId) &&
                                                                          existingBackupLocationpoolId != backupLocationPool.Id)))
                                            {
                                                return;
                                            }
                                            var newBackupLocationPool = BackupLocationMapper.MapBackupLocationPoolBrief(backupLocationPool);
                                            // updatedPoolList is passed by ref, and whatever it
                                            // holds after this call becomes the success payload.
                                            poolUpdateResult = serviceProxy.ConfigSaveBackupLocationPool(
                                                Session.Instance.SessionToken,
                                                newBackupLocationPool, ref updatedPoolList);
                                        });
                // An existing pool id other than the pool's own fails the request. This also happens when the
                // lookup itself fails, and this check takes precedence over the save result. A
                // null existsResult skips the check.
                if (existsResult != null && ((existsResult.ReturnResult != AgentServiceReturnResult.OK) ||
                                             (!string.IsNullOrEmpty(existingBackupLocationpoolId) &&
                                              existingBackupLocationpoolId != backupLocationPool.Id)))
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_193", existsResult.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name, result: existsResult);
                }
                // Reaching this line means the ownership test passed, so the save ran and
                // poolUpdateResult is set. The payload is serialized with Newtonsoft's JsonConvert
                // rather than the serializer the other methods use.
                return poolUpdateResult.ReturnResult != AgentServiceReturnResult.OK
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_192", poolUpdateResult.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name, result: poolUpdateResult)
                    : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(
                        updatedPoolList.Select(BackupLocationMapper.MapBackupLocationPoolBrief)));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_194");
            }
        }


        /// <summary>
        /// This is the same call as UpdateBackupLocationPool. Both pass the brief unchanged to
        /// HandleBackupLocationPool.
        /// </summary>
        public SimpleResponse CreateBackupLocationPool(BackupLocationPoolBrief backupLocationPool)
        {
            return HandleBackupLocationPool(backupLocationPool);
        }

        public SimpleResponse UpdateBackupLocationPool(BackupLocationPoolBrief backupLocationPool)
        {
            return HandleBackupLocationPool(backupLocationPool);
        }

        /// <summary>
        /// Applies a batch of pool edits with one agent connection. It covers pool deletions,
        /// per-pool VM assignments split into primary and offsite, primary and offsite
        /// unassignments, and creation of stub VMs for entries that have no id yet.
        /// </summary>
        public SimpleResponse UpsertBackupLocationPool(List<BackupLocationPoolBrief> backupLocationPoolBriefs)
        {
            try
            {

                // Holds the stubs to create, each identified by its system id plus host id so that
                // a VM listed in several pools is created only once.
                var createVms = new List<VirtualMachineDei>();
                // These two maps go from pool id to the ids of the VMs to assign, and IsPrimary
                // decides which map a pool goes into.
                var primaryPools = new Dictionary<string, List<string>>();
                var offsitePools = new Dictionary<string, List<string>>();

                var deletedPools = new List<string>();

                var unassignPrimaryIds = new List<string>();
                var unassignOffsiteIds = new List<string>();

                foreach (var backupLocationPool in backupLocationPoolBriefs)
                {
                    // A pool marked for deletion has its id recorded, and the rest of the loop,
                    // including its VMs, is skipped.
                    if (backupLocationPool.MarkedForDeletion && !deletedPools.Contains(backupLocationPool.Id))
                    {
                        deletedPools.Add(backupLocationPool.Id);
                        continue;
                    }

                    // The two conditions are complementary, so each non-deleted pool gets a key in
                    // exactly one of the two maps.
                    if (backupLocationPool.IsPrimary && !primaryPools.ContainsKey(backupLocationPool.Id))
                    {
                        primaryPools.Add(backupLocationPool.Id, new List<string>());
                    }
                    if (!backupLocationPool.IsPrimary && !offsitePools.ContainsKey(backupLocationPool.Id))
                    {
                        offsitePools.Add(backupLocationPool.Id, new List<string>());
                    }

                    foreach (var virtualMachine in backupLocationPool.VirtualMachines)
                    {
                        // A VM without an id gets a new Guid and a stub, unless a stub for the
                        // same system id and host already exists in this batch. The id is written
                        // back into the caller's brief object.
                        if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId) && !createVms.Any(x =>
                            x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && x.HostId == virtualMachine.HostId))
                        {
                            virtualMachine.VirtualMachineId = Guid.NewGuid().ToString();
                            createVms.Add(VirtualMachineMapper.GetStub(virtualMachine));
                        }
                        // Reaching this with an empty id means a matching stub already exists, so
                        // its id is reused. For example, VM S on host H listed in pools P1 and P2
                        // gets Guid G while P1 is processed, and G is copied when P2 is processed.
                        if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId))
                        {
                            var vmData = createVms.FirstOrDefault(x =>
                                x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && x.HostId == virtualMachine.HostId);
                            if (vmData != null) virtualMachine.VirtualMachineId = vmData.VirtualMachineId;
                        }

                        // Unassignment is considered only for VMs that existed before this
                        // request. Newly created stubs always go straight into their pool's list.
                        if (createVms.All(x => x.VirtualMachineId != virtualMachine.VirtualMachineId))
                        {
                            // A primary unassignment is recorded once, and only when no primary
                            // pool in the whole request still lists the VM without the mark. For
                            // example, VM V marked in primary pool P1 but listed unmarked in
                            // primary pool P2 is not unassigned, and it still lands in P2's list.
                            if (virtualMachine.MarkedForPrimaryUnassignment && !backupLocationPoolBriefs.Any(x =>
                                x.VirtualMachines.Any(v =>
                                                      v.VirtualMachineId == virtualMachine.VirtualMachineId &&
                                                      !v.MarkedForPrimaryUnassignment) &&
                                                     x.IsPrimary) && unassignPrimaryIds.All(x => x != virtualMachine.VirtualMachineId))
                            {
                                unassignPrimaryIds.Add(virtualMachine.VirtualMachineId);
                            }

                            // This mirrors the primary case for offsite pools, looking only at
                            // pools whose IsPrimary is false.
                            if (virtualMachine.MarkedForOffsiteUnassignment && !backupLocationPoolBriefs.Any(x =>
                                x.VirtualMachines.Any(v =>
                                                      v.VirtualMachineId == virtualMachine.VirtualMachineId &&
                                                      !v.MarkedForOffsiteUnassignment) &&
                                                     !x.IsPrimary) && unassignOffsiteIds.All(x => x != virtualMachine.VirtualMachineId))
                            {
                                unassignOffsiteIds.Add(virtualMachine.VirtualMachineId);
                            }
                        }

                        // The VM joins the current pool's list unless it sits in the unassign list
                        // for that pool kind. Because the lists were just updated, a VM unassigned
                        // on this pass never enters the list.
                        if (backupLocationPool.IsPrimary && unassignPrimaryIds.All(x => x != virtualMachine.VirtualMachineId))
                        {
                            primaryPools[backupLocationPool.Id].Add(virtualMachine.VirtualMachineId);
                        }
                        else if (!backupLocationPool.IsPrimary && unassignOffsiteIds.All(x => x != virtualMachine.VirtualMachineId))
                        {
                            offsitePools[backupLocationPool.Id].Add(virtualMachine.VirtualMachineId);
                        }
                    }
                }

                // These flags are set inside the callback and read after the connection closes,
                // with creation failure checked first.
                bool createError = false;
                bool updateError = false;
                AgentServiceReturn createResult = null;
                AgentServiceReturn updateResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // The pool lists carry the ids generated above, so the stubs are created
                    // before the upsert that refers to them.
                    if (createVms.Any())
                    {
                        IEnumerable<KeyValuePair<string, HostVmIdentifier>> output;
                        createResult = serviceProxy.ConfigCreateVirtualMachines(Session.Instance.SessionToken, createVms, out output);
                    }

                    // The upsert runs when there is nothing to create or when creation returned
                    // OK. Otherwise createError is set and the upsert is skipped, which leaves
                    // updateResult null.
                    if (!createVms.Any() || (createResult != null && createResult.ReturnResult == AgentServiceReturnResult.OK))
                    {
                        updateResult = serviceProxy.ConfigUpsertVirtualMachinesBackupLocation(Session.Instance.SessionToken, primaryPools,
                            offsitePools, deletedPools, unassignPrimaryIds, unassignOffsiteIds);

                        if (updateResult.ReturnResult != AgentServiceReturnResult.OK)
                        {
                            updateError = true;
                        }
                    }
                    else
                    {
                        createError = true;
                    }
                }, serviceClientType: AgentServiceClientManager.AgentServiceTimeoutType.Longest);

                if (createError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_195", createResult.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name, result: createResult);
                }
                if (updateError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_196", updateResult.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name, result: updateResult);
                }

                // Neither step failed, so success carries the string "True".
                return ResponseMapper.MapSuccess(true.ToString());
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_197");
            }
        }

        #endregion
    }
}
