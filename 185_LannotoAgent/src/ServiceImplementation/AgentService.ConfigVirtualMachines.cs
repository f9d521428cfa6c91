/*
 * Implements the agent service operations that write virtual machine configuration to the
 * configuration database: creating and deleting VMs, backup and retention settings, excluded
 * drives, reset flags and backup location pool assignments. Each public method first checks the
 * session token and then opens a configuration context and a unit of work. It stages its changes
 * through the unit of work's repositories and commits them with one SaveChanges call. Any
 * exception is caught and turned into a Failed response carrying its own error code rather than
 * thrown to the caller. Follow-up work that runs once the unit of work is committed (summary
 * updates, summary deletions, share removal) happens after SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Mappers;
using Lannoto.Agent.Interface.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Interface.Data;
using Lannoto.SubAgent.Proxy;

namespace Lannoto.Agent.ServiceImplementation
{
    public partial class AgentService : IAgentService,
                                IAgentBackupOperations,
                                IAgentConfiguration,
                                IAgentConnectionManagement,
                                IAgentDriveManagement,
                                IAgentErrorHistory,
                                IAgentFileSystem,
                                IAgentHistory,
                                IAgentHostEnvironment,
                                IAgentInstantBoot,
                                IAgentItemLevelRestore,
                                IAgentJobManagement,
                                IAgentJobScheduling,
                                IAgentLicensing,
                                IAgentMaintenance,
                                IAgentMigrate,
                                IAgentNotifications,
                                IAgentOffsiteCopyOperations,
                                IAgentProgress,
                                IAgentQueries,
                                IAgentRestoreOperations,
                                IAgentVirtualMachineSummary,
                                IAgentReports,
                                IAgentCallbacks,
                                IAgentInstallers,
                                IAgentExchangeItemLevelRestore,
                                IAgentCharts, 
                                IAgentCentralMonitoringConsole,
                                IAgentErrorReport,
                                IAgentMspLink

    {
        // Persists new VM records and then registers each created VM with the summary provider.
        // The out list pairs each VM database id (the key) with its host and VM identifiers (the
        // value).
        public AgentServiceReturn ConfigCreateVirtualMachines(string sessionToken, IEnumerable<VirtualMachineDei> virtualMachines, 
                                                              out IEnumerable<KeyValuePair<string, HostVmIdentifier>> hostVmIdentifiers)
        {
            // The out value is assigned before anything can fail, so a rejected token returns an
            // empty list. If a step after Create throws, the out value already holds the created
            // identifiers even though the result is Failed.
            hostVmIdentifiers = new List<KeyValuePair<string,HostVmIdentifier>>();

            try
            {
                // An invalid token returns at once with its own error code, before any database
                // context is opened.
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.FailedInvalidSessionToken,
                                        new Exception("ALTERR_AGENTSERVICE_217"));
                }

                using (IConfigContext contextProvider = configProvider.DbContext)
                using (IConfigUow unitOfWork = contextProvider.CreateUnitOfWork(force:false))
                {
                    // Create returns the identifiers for the VMs it staged. SaveChanges is then
                    // called before the summary step, so the summary provider reads VMs that are
                    // already committed.
                    hostVmIdentifiers = unitOfWork.VirtualMachines.Create(virtualMachines);
                    unitOfWork.SaveChanges();
                    
                    // Builds (hostId, vmDbId) pairs, host first, from the (vmDbId, identifier)
                    // pairs Create returned; the key and value order is swapped here. For example,
                    // an entry ("vm-7", {HostId = "h-2"}) becomes ("h-2", "vm-7").
                    var updateData = new List<KeyValuePair<string, string>>();
                    foreach (var hostVmIdentifier in hostVmIdentifiers)
                    {
                        var hostId = hostVmIdentifier.Value.HostId;
                        var vmdbId = hostVmIdentifier.Key;

                        updateData.Add(new KeyValuePair<string, string>(hostId, vmdbId));
                    }
                    // GetUpdateData receives the same unit of work, so it works inside the
                    // still-open context. The named flag asks the provider to also update the
                    // cluster VM identifier mapping.
                    VirtualMachineSummaryProvider.CreateVirtualMachineOnFirstConfigure(VirtualMachineSummaryProvider.GetUpdateData(updateData, unitOfWork), 
                                                                                       updateClusterVmIdentifierMapping: true);
                }
                return Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch(Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Failed,
                                    new Exception("ALTERR_AGENTSERVICE_032", ex));
            }
        }

        // Upserts backup settings per VM, where each dictionary key is one VM id and its value
        // holds that VM's settings.
        public AgentServiceReturn ConfigUpsertVirtualMachineBackupSettings(string sessionToken,
                                                                           Dictionary<string, VirtualMachineBackupSettingsDei> virtualMachineBackupSettingsDei)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.FailedInvalidSessionToken,
                                        new Exception("ALTERR_AGENTSERVICE_218"));
                }

                using (IConfigContext contextProvider = configProvider.DbContext)
                using (IConfigUow unitOfWork = contextProvider.CreateUnitOfWork(force:false))
                {

                    // Each entry is upserted separately through a one-element id list, because
                    // every VM carries its own settings object. One SaveChanges call then commits
                    // all of them together. An empty dictionary still reaches SaveChanges and
                    // returns Success.
                    foreach (KeyValuePair<string, VirtualMachineBackupSettingsDei> backupSettings in virtualMachineBackupSettingsDei)
                    {
                        unitOfWork.VirtualMachines.UpsertBackupSettings(new List<string>
                            {
                                backupSettings.Key
                            }, backupSettings.Value);
                    }
                    unitOfWork.SaveChanges();
                }
                return Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Failed,
                                    new Exception("ALTERR_AGENTSERVICE_033", ex));
            }
        }

        // Deletes VMs by cluster VM identifier from the database and then from the summary
        // provider. success is true only when every step finished without an exception.
        public AgentServiceReturn ConfigDeleteVirtualMachine(string sessionToken, 
                                                             IEnumerable<ClusterVmIdentifier> clusterVmIdentifiers, 
                                                             out bool success)
        {
            success = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.FailedInvalidSessionToken,
                                        new Exception("ALTERR_AGENTSERVICE_219"));
                }


                // Materialised once so the identifiers are enumerated the same way by both loops
                // below, even if the caller passed a lazy sequence.
                var clusterVmIdentifiersList = clusterVmIdentifiers.ToList();

                using (IConfigContext contextProvider = configProvider.DbContext)
                using (IConfigUow unitOfWork = contextProvider.CreateUnitOfWork(force:false))
                {
                    foreach (ClusterVmIdentifier clusterVmIdentifier in clusterVmIdentifiersList)
                    {
                        // Already-deleted VMs are excluded from the lookup. An identifier with no
                        // live VM is simply skipped instead of failing the whole call.
                        VirtualMachine vm = unitOfWork.VirtualMachines.GetByClusterVmIdentifier(clusterVmIdentifier, includeDeleted: false);
                        if (vm != null)
                        {
                            unitOfWork.VirtualMachines.Delete(vm.ID);
                        }
                    }
                    // The database delete is committed and the context disposed before the summary
                    // provider is touched.
                    unitOfWork.SaveChanges();
                }

                // Runs for every requested identifier, including ones for which no live VM was
                // found above. If this loop throws, the database deletions are already committed,
                // but success stays false and the result is Failed.
                foreach (var clusterVmIdentifier in clusterVmIdentifiersList)
                {
                    VirtualMachineSummaryProvider.DeleteVirtualMachine(clusterVmIdentifier, true);
                }

                success = true;

                return Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Failed,
                                    new Exception("ALTERR_AGENTSERVICE_034", ex));
            }
        }

        // Reads all reset flags. On a rejected token or a failure the out value stays null, not
        // empty.
        public AgentServiceReturn ConfigGetResetFlags(string sessionToken, out IEnumerable<ResetFlag> resetFlags)
        {
            resetFlags = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.FailedInvalidSessionToken,
                                        new Exception("ALTERR_AGENTSERVICE_220"));
                }

                // This is the only method here that opens its unit of work with force set to true;
                // every other method passes false.
                using (IConfigContext contextProvider = configProvider.DbContext)
                using (IConfigUow unitOfWork = contextProvider.CreateUnitOfWork(force:true))
                {
                    resetFlags = unitOfWork.ResetFlags.Get();
                }

                return Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Failed,
                                    new Exception("ALTERR_AGENTSERVICE_035", ex));
            }
        }

        // Writes reset flags for every backup location in the VM's primary and/or secondary
        // repository pool. The two booleans choose which pools are touched, and the permission
        // flag is applied to each upserted record.
        public AgentServiceReturn ConfigUpsertResetFlagPermissionGranted(string sessionToken, 
                                                                         IEnumerable<ClusterHostVmIdentifier> clusterHostVmIdentifiers, 
                                                                         bool upsertPrimaryLocation, 
                                                                         bool upsertSecondaryLocation,
                                                                         bool resetFlagPermissionGranted, 
                                                                         bool resetRequired)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.FailedInvalidSessionToken,
                                        new Exception("ALTERR_AGENTSERVICE_221"));
                }

                using (IConfigContext contextProvider = configProvider.DbContext)
                using (IConfigUow unitOfWork = contextProvider.CreateUnitOfWork(force:false))
                {
                    foreach (ClusterHostVmIdentifier vmIdentifier in clusterHostVmIdentifiers)
                    {
                        // The lookup key is rebuilt from the cluster and VM system ids only, so
                        // the host part of the identifier plays no role in finding the VM.
                        VirtualMachine vm = unitOfWork.VirtualMachines.GetByClusterVmIdentifier(new ClusterVmIdentifier
                            {
                                ClusterId = vmIdentifier.ClusterId,
                                VirtualMachineSystemId = vmIdentifier.VirtualMachineSystemId
                            }, includeDeleted:false);
                        // Identifiers with no live VM are skipped silently, with nothing logged.
                        if (vm == null)
                        {
                            continue;
                        }

                        // The third Upsert argument selects the location kind. True marks the
                        // primary location, as ConfigUpsertResetParameters also shows, and the
                        // caller's resetRequired value is passed along.
                        if (upsertPrimaryLocation && vm.PrimaryRepositoryPool != null)
                        {
                            foreach (BackupLocation location in vm.PrimaryRepositoryPool.BackupLocations)
                            {
                                unitOfWork.ResetFlags.Upsert(new ClusterVmIdentifier
                                    {
                                        ClusterId = vmIdentifier.ClusterId,
                                        VirtualMachineSystemId = vmIdentifier.VirtualMachineSystemId
                                    }, location, true, resetRequired, upsertResetFlagPermissionGranted: resetFlagPermissionGranted);
                            }
                        }

                        // The secondary branch passes false for the location kind and supplies no
                        // resetRequired argument, so that parameter takes whatever default the
                        // Upsert overload declares. A pool that is null is skipped without error.
                        if (upsertSecondaryLocation && vm.SecondaryRepositoryPool != null)
                        {
                            foreach (BackupLocation location in vm.SecondaryRepositoryPool.BackupLocations)
                            {
                                unitOfWork.ResetFlags.Upsert(new ClusterVmIdentifier
                                    {
                                        ClusterId = vmIdentifier.ClusterId,
                                        VirtualMachineSystemId = vmIdentifier.VirtualMachineSystemId
                                    }, location, false, upsertResetFlagPermissionGranted: resetFlagPermissionGranted);
                            }
                        }
                    }
                    // All flags for all VMs are committed together. A VM with both switches on and
                    // two locations in each pool gets four upserts.
                    unitOfWork.SaveChanges();
                }

                return Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch(Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Failed,
                                    new Exception("ALTERR_AGENTSERVICE_036", ex));
            }
        }

        // Upserts complete reset flag objects as given, then commits them all with one SaveChanges
        // call.
        public AgentServiceReturn ConfigUpsertResetFlags(string sessionToken, IEnumerable<ResetFlag> resetFlags)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.FailedInvalidSessionToken,
                                        new Exception("ALTERR_AGENTSERVICE_222"));
                }

                using (IConfigContext contextProvider = configProvider.DbContext)
                using (IConfigUow unitOfWork = contextProvider.CreateUnitOfWork(force:false))
                {
                    foreach (var resetFlag in resetFlags)
                    {
                        unitOfWork.ResetFlags.Upsert(resetFlag);
                    }
                    unitOfWork.SaveChanges();
                }

                return Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Failed,
                                    new Exception("ALTERR_AGENTSERVICE_037", ex));
            }
        }

        // Turns each reset parameter into a reset-required flag on its job's location. The flag is
        // stored for the primary location for backup jobs and for the secondary location for
        // offsite copy jobs.
        public AgentServiceReturn ConfigUpsertResetParameters(string sessionToken, 
                                                              IEnumerable<ResetParameters> resetParameters, 
                                                              bool resetPermissionGranted)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.FailedInvalidSessionToken,
                                        new Exception("ALTERR_AGENTSERVICE_223"));
                }

                using (IConfigContext contextProvider = configProvider.DbContext)
                using (IConfigUow unitOfWork = contextProvider.CreateUnitOfWork(force:false))
                {
                    foreach (ResetParameters resetParameter in resetParameters)
                    {
                        // The cluster id is not carried by the job, so it is taken from the job's
                        // host. A missing host or an empty cluster id is traced and that entry is
                        // skipped, while the rest of the batch continues.
                        Host host = unitOfWork.Hosts.Get(resetParameter.Job.HostId, false);
                        if (host == null)
                        {
                            logProvider.Trace("ConfigUpsertResetParameters", "Error: [host] is null");
                            continue;
                        }

                        string clusterId = host.ClusterId;
                        if (string.IsNullOrEmpty(clusterId))
                        {
                            logProvider.Trace("ConfigUpsertResetParameters", "Error: [clusterId] is null or empty");
                            continue;
                        }

                        var clusterVmIdentifier = new ClusterVmIdentifier
                            {
                                ClusterId = clusterId,
                                VirtualMachineSystemId = resetParameter.Job.VirtualMachineSystemId
                            };

                        bool upsertPrimaryLocation;
                        // Only Backup and OffsiteCopy jobs are mapped. Any other operation type
                        // throws, and the outer catch returns Failed before SaveChanges is
                        // reached, so no entry in the batch is committed.
                        switch (resetParameter.Job.JobType.OperationType)
                        {
                            case JobOperationType.Backup:
                                upsertPrimaryLocation = true;
                                break;
                            case JobOperationType.OffsiteCopy:
                                upsertPrimaryLocation = false;
                                break;
                            default:
                                throw new Exception("Job Type not supported");
                        }

                        // Set ResetFlag
                        unitOfWork.ResetFlags.Upsert(clusterVmIdentifier,
                            resetParameter.ResetLocation, 
                            upsertPrimaryLocation,
                            resetRequired: true, 
                            resetBackupReason: (int)resetParameter.ResetBackupReason, 
                            upsertResetFlagPermissionGranted: resetPermissionGranted);
                    }
                    // The reset reason enum is stored as its integer value, and resetRequired is
                    // always true on this path.
                    unitOfWork.SaveChanges();
                }

                return Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Failed,
                                    new Exception("ALTERR_AGENTSERVICE_038", ex));
            }
        }

        // Applies the same local and offsite retention values to every listed VM database id in a
        // single repository call.
        public AgentServiceReturn ConfigUpsertVirtualMachineBackupRetentionSettings(string sessionToken, 
                                                                                     IEnumerable<string> virtualMachineDbIds, 
                                                                                     int localRetention, 
                                                                                     int offsiteRetention)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.FailedInvalidSessionToken,
                                        new Exception("ALTERR_AGENTSERVICE_225"));
                }

                using (IConfigContext contextProvider = configProvider.DbContext)
                using (IConfigUow unitOfWork = contextProvider.CreateUnitOfWork(force:false))
                {
                    // The ids are materialised into a list before being passed on. An empty id
                    // list still reaches SaveChanges.
                    unitOfWork.VirtualMachines.UpsertBackupRetentionSettings(virtualMachineDbIds.ToList(), localRetention, offsiteRetention);
                    unitOfWork.SaveChanges();
                }

                return Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Failed,
                                    new Exception("ALTERR_AGENTSERVICE_040", ex));
            }
                    
        }

        // Applies one excluded-drive list to all listed VMs. Both sequences are materialised into
        // lists before the repository call.
        public AgentServiceReturn ConfigUpsertVirtualMachineExcludedDrives(string sessionToken, 
                                                                           IEnumerable<string> virtualMachineDbIds, 
                                                                           IEnumerable<string> excludedDrives)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.FailedInvalidSessionToken,
                                        new Exception("ALTERR_AGENTSERVICE_226"));
                }

                using (IConfigContext contextProvider = configProvider.DbContext)
                using (IConfigUow unitOfWork = contextProvider.CreateUnitOfWork(force:false))
                {
                    unitOfWork.VirtualMachines.UpsertExcludedDrives(virtualMachineDbIds.ToList(), excludedDrives.ToList());
                    unitOfWork.SaveChanges();
                }

                return Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Failed,
                                    new Exception("ALTERR_AGENTSERVICE_041", ex));
            }
                    
        }

        // Updates backup location pools in four stages. It deletes pools, assigns VMs to primary
        // and offsite pools, clears pool assignments, and finally removes file shares that only
        // the deleted pools used. The pool dictionaries map a pool id to the VM ids being assigned
        // to it.
        public AgentServiceReturn ConfigUpsertVirtualMachinesBackupLocation(
            string sessionToken, 
            Dictionary<string, List<string>> primaryPools, 
            Dictionary<string, List<string>> offsitePools, 
            List<string> deletedPools, 
            List<string> unassignPrimaryIds, 
            List<string> unassignOffsiteIds)
        {
            try
            {
                // Collects local locations whose share must be removed. The actual share removal
                // waits until the database work is committed and the context is disposed.
                var localShares = new List<LocalBackupLocation>();
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.FailedInvalidSessionToken,
                                        new Exception("ALTERR_AGENTSERVICE_227"));
                }

                using (IConfigContext contextProvider = configProvider.DbContext)
                using (IConfigUow unitOfWork = contextProvider.CreateUnitOfWork(force:false))
                {
                    // A null deletedPools list is treated as empty. primaryPools, offsitePools and
                    // the unassign lists are dereferenced without such a check, so a null there
                    // throws and ends in the outer Failed result.
                    IList<string> deletedPoolsIds = deletedPools ?? new List<string>();
                    foreach (string poolId in deletedPoolsIds)
                    {
                        try
                        {
                            // Only local backup locations from the pool can own a share, so other
                            // location types are filtered out.
                            List<LocalBackupLocation> shares =
                                unitOfWork.BackupLocations.GetByPoolId(poolId).OfType<LocalBackupLocation>().ToList();

                            foreach (var localBackupLocation in shares)
                            {
                                if (!string.IsNullOrEmpty(localBackupLocation.SharedAsPath))
                                {
                                    var backupLocations =
                                        unitOfWork.BackupLocations.GetBySharedPath(localBackupLocation.SharedAsPath);
                                    // A share is queued only when its shared path maps to exactly
                                    // one backup location. For example, if two locations point at
                                    // the same shared path, the count is 2 and the share is kept
                                    // for the other user.
                                    if (backupLocations.Count() == 1)
                                    {
                                        localShares.Add(localBackupLocation);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure inspecting one pool is traced and the loop moves on, so
                            // that pool is still deleted below but its shares are not queued.
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed while processing backup location pool: " + poolId, ex);
                        }
                    }
                    // The pools are deleted only after their locations were inspected above,
                    // because GetByPoolId needs the pools to still exist.
                    unitOfWork.BackupLocationPools.Delete(deletedPoolsIds);

                    foreach (KeyValuePair<string, List<string>> locationPool in primaryPools)
                    {
                        // Key.Any() checks that the pool id string has at least one character. An
                        // entry is applied only when both the pool id and its VM list are
                        // non-empty.
                        if (locationPool.Key.Any() && locationPool.Value.Any())
                        {
                            unitOfWork.VirtualMachines.UpdateBackupLocationPool(locationPool.Value, locationPool.Key, true);
                        }
                    }

                    // These are the same rules as the primary loop, but false passed as the last
                    // argument writes the offsite pool instead of the primary one.
                    foreach (KeyValuePair<string, List<string>> locationPool in offsitePools)
                    {
                        if (locationPool.Key.Any() && locationPool.Value.Any())
                        {
                            unitOfWork.VirtualMachines.UpdateBackupLocationPool(locationPool.Value, locationPool.Key, false);
                        }
                    }

                    // A null pool id detaches the listed VMs from their primary pool, and the next
                    // block does the same for offsite pools. Unassigning runs after assigning, so
                    // a VM that appears in both a pool list and an unassign list ends up
                    // unassigned.
                    if (unassignPrimaryIds.Any())
                    {
                        unitOfWork.VirtualMachines.UpdateBackupLocationPool(unassignPrimaryIds, null, true);
                    }
                    if (unassignOffsiteIds.Any())
                    {
                        unitOfWork.VirtualMachines.UpdateBackupLocationPool(unassignOffsiteIds, null, false);
                    }

                    unitOfWork.SaveChanges();
                    // Called directly with null sender and arguments once the commit has
                    // succeeded, and still inside the open context.
                    VirtualMachineSummaryProviderUpdateMspEventHandler(null, null);
                }

                // Each share removal is isolated by its own try block. A failed removal is only
                // traced and never changes the Success result, because the database changes are
                // already committed.
                foreach (var backupLocation in localShares)
                {
                    try
                    {
                        // A location with no connected host has its share removed by the agent's
                        // own environment provider. Otherwise the removal is sent to the sub-agent
                        // on that host, which is reached at the host's address using its
                        // authentication token.
                        if (backupLocation.ConnectedToHost == null)
                        {
                            providerFactory.AgentEnvironmentProvider.DeleteDriveShare(backupLocation);
                        }
                        else
                        {
                            SubAgentServiceReturn returnData = null;
                            var subAgentClient = new SubAgentServiceConnectionDetails
                            {
                                ServerAddress = backupLocation.ConnectedToHost.HostAddress,
                                Password = backupLocation.ConnectedToHost.AuthenticationToken,
                            };
                            var proxyHelper = new ProxyHelper<ISubAgentService>();
                            // The loop variable is copied into a local variable that the lambda
                            // captures for the proxy call.
                            var location = backupLocation;
                            proxyHelper.OpenConnection(subAgentClient, serviceProxy =>
                            {
                                // The callback sends the caller's session token and a copy of the
                                // host built by CopyAsHost, together with the location itself.
                                returnData = serviceProxy.DeleteDriveShare(sessionToken, BackupLocationParentHost.CopyAsHost(location.ConnectedToHost), location);
                            });
                            // returnData is filled only by the callback. If the callback did not
                            // run, returnData stays null and reading it throws, which the catch
                            // below traces. A non-success result is traced together with its
                            // message.
                            if (returnData.ReturnResult != SubAgentServiceReturnResult.Success)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    string.Format("Could not delete the share: {0}. ReturnResult = {1}, ReturnMessage = {2}", backupLocation,
                                        returnData.ReturnResult, returnData.ReturnMessage));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Could not delete the share: {0}", backupLocation), ex);
                    }
                }

                // Success is returned once the database work is committed, whatever happened to
                // the individual share removals.
                return Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Failed,
                                    new Exception("ALTERR_AGENTSERVICE_042", ex));
            }
        }
    }
}
