/*
 * Reads and writes host and backup-location configuration through a config unit of work from
 * providerFactory.Config, returning a ServiceReturn built by Response.Map and handing data back
 * through out parameters. Read methods open the unit with GetConfigUow(true); only the upsert
 * opens it with false and calls SaveChanges. Each out parameter is assigned before its try block,
 * and any exception is wrapped in a new Exception carrying an error code and returned as an Error
 * result. The upsert replaces each pool's backup locations by deleting the stored ones and
 * recreating them with fresh priorities, then recomputes offsite priorities, commits once and
 * fires OnConfigurationUpdateTrigger. ConfigBackupLocationPoolExists compares the first location
 * of a candidate pool against the first location of every other pool of the same primary or
 * offsite kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.PortalModels.SubscriptionApi;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Common.Utils;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using CloudBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.CloudBackupLocation;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using NetworkBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation;
using S3BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.S3BackupLocation;
using ServerBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService
    {
        public ServiceReturn ConfigGetHostsByType(out IEnumerable<Host> hosts, HostType hostType, bool loadClusterDetails = false, bool includeRestoreHost = false)
        {
            hosts = null;
            try
            {
                using (var configDb = this.providerFactory.Config.GetConfigUow(true))
                {
                    // Hosts are loaded without their VMs here; VMs are attached below from a
                    // single VM read, rather than one read per host.
                    hosts = configDb.Hosts.GetHostOnly(hostType, false, includeRestoreHost);

                    // The same includeRestoreHost flag is passed to both reads, so the VM set
                    // matches the host set that was loaded.
                    var allVms = configDb.VirtualMachines.GetVirtualMachinesBase("", includeRestoreHost);

                    //Finally, attach VMs to each host
                    foreach (var host in hosts)
                    {
                        // Each host gets a new list of new VirtualMachine objects holding only the
                        // listed fields. Any other VM field keeps its default. Example: VMs with
                        // HostId h1, h1 and h2 give host h1 two entries, and a host with no
                        // matching VM gets an empty list.
                        host.VirtualMachines = allVms.Where(w => w.HostId.Equals(host.ID))
                            .Select(s => new VirtualMachine
                            {
                                ID = s.ID,
                                HostId = s.HostId,
                                LicenseId = s.LicenseId,
                                VirtualMachineSystemId = s.VirtualMachineSystemId,
                                VirtualMachineName = s.VirtualMachineName,
                                LicenseLastUpdateDate = s.LicenseLastUpdateDate,
                                HostLabel = s.HostLabel,
                                VirtualMachineType = s.VirtualMachineType,
                                LastKnowNodeCache = s.LastKnowNodeCache,
                                EncryptionKeyOverride = s.EncryptionKeyOverride,
                                BackupSettings = s.BackupSettings,
                                PrimaryBackupLocationId = s.PrimaryBackupLocationId,
                                SecondaryBackupLocationsIds = s.SecondaryBackupLocationsIds,
                            })
                            .ToList();
                    }

                    if (loadClusterDetails)
                    {
                        // Only hosts with a non-empty ClusterId are visited, and each one costs
                        // one cluster read.
                        foreach (Host host in hosts.Where(host => !string.IsNullOrEmpty(host.ClusterId)))
                        {
                            // Only the fields listed below are copied into a new HostCluster, so
                            // other cluster data is not carried on the host.
                            var cluster = ((IClustersRead)configDb.Clusters).Get(host.ClusterId, false);

                            // We only map the relevant details for safety sake
                            host.Cluster = new HostCluster
                            {
                                ID = cluster.ID,
                                ClusterAddress = cluster.ClusterAddress,
                                ClusterName = cluster.ClusterName,
                                ClusterType = cluster.ClusterType,
                                ClusterPorts = cluster.ClusterPorts,
                                SsoAddress = cluster.SsoAddress,
                                Credentials = cluster.Credentials
                            };
                        }
                    }
                }
                // OK is returned only after the using block has disposed the unit of work.
                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception exception)
            {
                // this is our agent service, no need to log the full stack up here.
                // Let the ConfigProvider log.
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_004", exception));
            }
        }

        public ServiceReturn ConfigGetBackupLocationPool(string backupLocationPoolId, out BackupLocationPool backupLocationPool, bool getSubscriberCount = false)
        {
            backupLocationPool = null;
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    // The pool is read by ID, and the rest of this method works on that returned
                    // object.
                    backupLocationPool = ((IBackupLocationPoolsRead)uow.BackupLocationPools).Get(backupLocationPoolId);

                    // This flag is true when any Local location in the pool is connected to a host
                    // with a non-empty ID. It is passed to the subscriber query.
                    bool hasRestoreEnabledHosts = false;

                    // Only Local locations are cast to LocalBackupLocation, and the loop stops at
                    // the first connected one. Example: a pool with a Network location and a Local
                    // location whose ConnectedToHost.ID is "x" sets the flag to true.
                    foreach (var backupLocation in backupLocationPool.BackupLocations.Where(x=>x.LocationType == LocationType.Local))
                    {
                        if (!string.IsNullOrEmpty(((LocalBackupLocation)backupLocation).ConnectedToHost?.ID))
                        {
                            hasRestoreEnabledHosts = true;
                            break;
                        }
                    }

                    // Without getSubscriberCount, Subscribers and SubscriberCount stay as the
                    // repository returned them.
                    if (getSubscriberCount)
                    {
                        // This passes null as the last argument, where
                        // ConfigGetBackupLocationPools passes one shared list for all pools.
                        backupLocationPool.Subscribers = ((IVirtualMachinesRead)uow.VirtualMachines).GetVmDetailsOnlyByBackupLocationPoolId(backupLocationPool.ID,backupLocationPool.IsPrimary,hasRestoreEnabledHosts,backupLocationPool.IsDefault, false, null).ToList();
                        // SubscriberCount always equals the length of the list just stored.
                        backupLocationPool.SubscriberCount = backupLocationPool.Subscribers.Count;
                    }

                    return Response.Map(ServiceReturnResult.OK);
                }
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_005", ex));
            }
        }

        public ServiceReturn ConfigGetBackupLocationPools(out IEnumerable<BackupLocationPool> backupLocationPools, bool? isPrimary = null, bool getSubscriberCount = false)
        {
            backupLocationPools = null;
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    // ToList materialises the pools, so the objects changed in the loop below are
                    // the same ones handed to the caller, not re-enumerated copies.
                    backupLocationPools = ((IBackupLocationPoolsRead)uow.BackupLocationPools).Get(isPrimary).ToList();
                    if (getSubscriberCount)
                    {
                        // One list instance is passed to the subscriber query for every pool in
                        // turn. It is not read anywhere else here.
                        var allSubscribers = new List<VirtualMachineOffsiteLocationPool>();
                        foreach (var pool in backupLocationPools)
                        {
                            // This is the same connected-Local-location check as in
                            // ConfigGetBackupLocationPool, worked out again for each pool.
                            bool hasRestoreEnabledHosts = false;
                            foreach (var backupLocation in pool.BackupLocations.Where(x => x.LocationType == LocationType.Local))
                            {
                                if (!string.IsNullOrEmpty(((LocalBackupLocation)backupLocation).ConnectedToHost?.ID))
                                {
                                    hasRestoreEnabledHosts = true;
                                    break;
                                }
                            }

                            var subscribers = ((IVirtualMachinesRead)uow.VirtualMachines).GetVmDetailsOnlyByBackupLocationPoolId(pool.ID, pool.IsPrimary, hasRestoreEnabledHosts, pool.IsDefault, false, allSubscribers).ToList();

                            pool.SubscriberCount = subscribers.Count();
                            pool.Subscribers = subscribers;
                        }
                    }
                }
                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                // Unlike the other methods here, this one traces its inputs with the exception
                // before wrapping it.
                Tracer.Info(
                    $"isPrimary = {isPrimary}, getSubscriberCount = {getSubscriberCount}",
                    ex,
                    this
                );

                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_006", ex));
            }
        }

        public ServiceReturn ConfigUpsertBackupLocationPools(IEnumerable<BackupLocationPool> backupLocationPools, out IEnumerable<BackupLocationPool> updatedBackupLocationPools)
        {
            // The caller gets an empty list on failure. It is replaced with the input pools only
            // after the commit succeeds.
            updatedBackupLocationPools = new List<BackupLocationPool>();

            try
            {
                // This collects the IDs of the backup locations deleted across all pools. After
                // the commit they are passed to DeleteBackupLocationVerificationStatus.
                var retentionPolicyIdsToDelete = new List<string>();
                // The unit is opened with false, and changes are committed only by SaveChanges
                // below. Any throw before that point skips the commit.
                using (IConfigUow uow = providerFactory.Config.GetConfigUow(false))
                {
                    foreach (BackupLocationPool backupLocationPool in backupLocationPools)
                    {
                        // A drive-rotation pool with more than one location may not use the same
                        // volume twice among its Local locations. Example: serial numbers A, B, A
                        // throw on the third. Non-local locations are ignored.
                        if (backupLocationPool.IsDriveRotation() && backupLocationPool.BackupLocations != null && backupLocationPool.BackupLocations.Count > 1)
                        {
                            var driveRotationVolumeIds = new List<string>();
                            foreach (BackupLocation location in backupLocationPool.BackupLocations)
                            {
                                if (location.LocationType == LocationType.Local)
                                {
                                    LocalBackupLocation localBackupLocation = (LocalBackupLocation)location;
                                    if (driveRotationVolumeIds.Contains(localBackupLocation.VolumeSerialNumber))
                                    {
                                        // The user has selected the same USB drive for any two BLs Rotation Location
                                        throw new Exception("ALTERR_AGENTSERVICE_469");
                                    }

                                    driveRotationVolumeIds.Add(localBackupLocation.VolumeSerialNumber);
                                }
                            }
                        }

                        var existingLocations = new List<BackupLocation>();
                        string dynamicIdToEquals = string.Empty;

                        // Stored locations are read only for a pool that already has an ID. A pool
                        // without one gets a new GUID and takes the create path.
                        if (!string.IsNullOrEmpty(backupLocationPool.ID))
                        {
                            existingLocations = ((IBackupLocationsRead)uow.BackupLocations).GetByPoolId(backupLocationPool.ID).ToList();
                        }
                        else
                        {
                            backupLocationPool.ID = Guid.NewGuid().ToString();
                        }

                        // A pool whose ID has no stored locations is also created rather than
                        // updated.
                        if ((existingLocations == null) || (existingLocations.Count == 0))
                        {
                            // BL Pool doesn't exist .. Create
                            uow.BackupLocationPools.Create(backupLocationPool);
                            foreach (var bui in backupLocationPool.BackupLocations)
                            {
                                // Clearing the IDs forces every location through the create branch
                                // below.
                                bui.ID = null;
                            }
                        }
                        else
                        {
                            // BL Pool exists .. Update it as-is, along with children.
                            // Later, if BL doesnt have ID -> we create one and add (below)
                            if (backupLocationPool.IsCMCManaged)
                            {
                                // For CMC-managed pools, the ID of the first stored location is
                                // kept, so the recreated priority-1 location can reuse it.
                                dynamicIdToEquals = ((List<BackupLocation>)existingLocations)[0].ID;
                            }
                            // The stored locations are deleted, along with any retention policies
                            // they reference by a non-blank RetentionPolicyId. The incoming
                            // locations are then recreated rather than matched to them.
                            retentionPolicyIdsToDelete.AddRange(existingLocations.Select(x => x.ID));
                            uow.BackupLocations.Delete(existingLocations.Select(x => x.ID));
                            uow.RetentionPolicies.DeleteRetentionPolicies(existingLocations.Where(c=>!string.IsNullOrWhiteSpace(c.RetentionPolicyId)).Select(c=>c.RetentionPolicyId).ToList());
                            foreach (var bui in backupLocationPool.BackupLocations)
                            {
                                bui.ID = null;
                            }
                            uow.BackupLocationPools.Update(backupLocationPool);
                        }

                        // recreates all BL
                        var priority = 0;//start with 1, used to avoid prioritty overlaping between backup locations from the same pool
                        // Priorities are given 1..n in input order. Example: three locations get
                        // 1, 2 and 3.
                        foreach (var backupLocation in backupLocationPool.BackupLocations)
                        {
                            priority++;
                            backupLocation.Priority = priority;
                            if (string.IsNullOrEmpty(backupLocation.ID))
                            {
                                string retentionPolicyId = null;
                                // Example: a CMC-managed pool whose first stored location was L1
                                // recreates its first location as L1, and the others get new
                                // GUIDs.
                                backupLocation.ID = (backupLocationPool.IsCMCManaged && priority == 1 && !string.IsNullOrEmpty(dynamicIdToEquals))
                                    ? dynamicIdToEquals : Guid.NewGuid().ToString();
                                // The retention policy ID is set before Create, so the stored
                                // location already references the policy inserted below.
                                if (backupLocation.IsImmutable)
                                {
                                    retentionPolicyId = Guid.NewGuid().ToString();
                                    backupLocation.RetentionPolicyId = retentionPolicyId;
                                }
                                backupLocation.BackupLocationPoolId = backupLocationPool.ID;
                                uow.BackupLocations.Create(backupLocation);
                                // Besides setting BackupLocationPoolId, the location is also
                                // linked to the pool through this call.
                                uow.BackupLocations.AssignPoolToBackupLocation(backupLocationPool.ID, backupLocation.ID);
                                if (backupLocation.IsImmutable)
                                {
                                    // An immutable location needs ImmutableRetentionDays. Throwing
                                    // here aborts the whole upsert before SaveChanges is reached.
                                    if (!backupLocation.ImmutableRetentionDays.HasValue)
                                    {
                                        throw new Exception("ALTERR_AGENTSERVICE_471");
                                    }

                                    if (string.IsNullOrWhiteSpace(retentionPolicyId))
                                    {
                                        throw new Exception("ALTERR_AGENTSERVICE_472");
                                    }

                                    // The policy is immutable, not primary, not default and not
                                    // deletable. It is tied to the location through
                                    // BackupLocationIdFk and takes its days from the location.
                                    var newRetentionPolicy = new RetentionPolicy()
                                    {
                                        Id = retentionPolicyId,
                                        IsPrimary = false,
                                        RetentionDays = backupLocation.ImmutableRetentionDays.Value,
                                        CanDelete = false,
                                        IsDefault = false,
                                        IsImmutable = true,
                                        BackupLocationIdFk = backupLocation.ID
                                    };
                                    uow.RetentionPolicies.InsertRetentionPolicy(newRetentionPolicy);
                                    // The event log entry is written right away, before
                                    // SaveChanges runs.
                                    eventLogProvider.WriteToEventLog_ImmutableBackupLocationCreated(backupLocation);
                                }
                            }
                            else
                            {
                                uow.BackupLocations.Update(backupLocation, false);
                            }
                        }
                    }

                    // Offsite priorities are recomputed only when at least one input pool is not
                    // primary. The results are copied by matching ID onto the input pool objects
                    // that are returned to the caller.
                    var offsitePools = backupLocationPools.Where(pool => !pool.IsPrimary);
                    if (offsitePools.Any())
                    {
                        var updatedOffsitePools = FixBackupPriorities(uow);
                        if (updatedOffsitePools != null)
                        {
                            foreach (var offsitePool in offsitePools)
                            {
                                var poolWithPriority = updatedOffsitePools.FirstOrDefault(pool => pool.ID == offsitePool.ID);
                                offsitePool.BackupPriority = poolWithPriority.BackupPriority;
                            }
                        }
                    }

                    // A single commit covers every pool in the input.
                    uow.SaveChanges();
                }
                // This runs after the unit of work is disposed, and only after a successful
                // commit.
                providerFactory.DataVerificationDatabaseProvider.DeleteBackupLocationVerificationStatus(retentionPolicyIdsToDelete);
                updatedBackupLocationPools = backupLocationPools;

                // Listeners are notified only after the commit and the verification-status cleanup
                // have both completed.
                OnConfigurationUpdateTrigger();
                
                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_007", ex));
            }
        }

        public ServiceReturn ConfigBackupLocationPoolExists(BackupLocationPool backupLocationPool, out string existingBackupLocationPoolId)
        {
            existingBackupLocationPoolId = string.Empty;
            try
            {
                // Offsite drive-rotation pools skip the check entirely and return OK with an empty
                // ID.
                if (!backupLocationPool.IsPrimary && backupLocationPool.IsDriveRotation())
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Duplicate backup location check is not applicable for backup locations of type Drive Rotation");
                    return Response.Map(ServiceReturnResult.OK);
                }

                IEnumerable<BackupLocationPool> backupLocationPools;
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    // The candidate is compared only with pools that have the same IsPrimary
                    // value.
                    backupLocationPools = ((IBackupLocationPoolsRead)uow.BackupLocationPools).Get(backupLocationPool.IsPrimary);
                }

                // Only the first location of each pool takes part in the comparison. First throws
                // on a pool with no locations, and that case is returned as an Error.
                var currentPoolBackupLocation = backupLocationPool.BackupLocations.First();

                foreach (BackupLocationPool currentBLPool in backupLocationPools)
                {
                    // Skipping the pool's own ID means that re-saving an existing pool never
                    // matches itself.
                    if (currentBLPool.ID == backupLocationPool.ID) continue;
                    bool duplicate = false;
                    var blToCheck = currentBLPool.BackupLocations.First();
                    // Locations of different types are never treated as duplicates.
                    if (currentPoolBackupLocation.LocationType == blToCheck.LocationType)
                    {
                        switch (currentPoolBackupLocation.LocationType)
                        {
                            case LocationType.Local:
                                var localBackupLocationInDB = blToCheck as LocalBackupLocation;
                                var localBLPool = currentPoolBackupLocation as LocalBackupLocation;
                                // The volume serial number must match, and the directory must
                                // match, with a null candidate directory treated as "". The hosts
                                // match when both are the same reference or both are null. If only
                                // one is null they do not match; otherwise their IDs are compared.
                                // Example: two distinct host objects with ID h1 match.
                                duplicate = localBackupLocationInDB != null
                                    && localBackupLocationInDB.VolumeSerialNumber == localBLPool.VolumeSerialNumber
                                    && localBackupLocationInDB.Directory == (localBLPool.Directory ?? "")
                                    && (localBLPool.ConnectedToHost == localBackupLocationInDB.ConnectedToHost ? true : (localBLPool.ConnectedToHost == null) ? false : (localBackupLocationInDB.ConnectedToHost == null) ? false : localBLPool.ConnectedToHost.ID == localBackupLocationInDB.ConnectedToHost.ID);
                                break;

                            case LocationType.Network: 
                                var networkBackupLocationInDB = blToCheck as NetworkBackupLocation;
                                var networkBLPool = currentPoolBackupLocation as NetworkBackupLocation;
                                // UNC paths that differ only in letter case count as the same
                                // share.
                                duplicate = networkBLPool != null
                                            && networkBackupLocationInDB != null
                                            && string.Equals(networkBLPool.UncPath, networkBackupLocationInDB.UncPath, StringComparison.OrdinalIgnoreCase);
                                break;
                            case LocationType.Server:
                                var serverBackupLocationInDB = blToCheck as ServerBackupLocation;
                                var serverBackupLocationPool = currentPoolBackupLocation as ServerBackupLocation;
                                // The server address is compared case-insensitively. The
                                // credentials match when they are the same reference or have equal
                                // usernames.
                                duplicate = serverBackupLocationPool != null
                                            && serverBackupLocationInDB != null
                                            && string.Equals(serverBackupLocationPool.ServerAddress, serverBackupLocationInDB.ServerAddress, StringComparison.OrdinalIgnoreCase)
                                            && (serverBackupLocationPool.Credential == serverBackupLocationInDB.Credential || serverBackupLocationPool.Credential.Username == serverBackupLocationInDB.Credential.Username);
                                break;
                            case LocationType.Cloud:
                                var cloudBackupLocationInDB = blToCheck as CloudBackupLocation;
                                var cloudBackupLocationPool = currentPoolBackupLocation as CloudBackupLocation;
                                // Username, password and container name must all be equal, and the
                                // comparison is case-sensitive.
                                duplicate = cloudBackupLocationPool != null
                                            && cloudBackupLocationInDB != null
                                            && cloudBackupLocationPool.Credential.Username == cloudBackupLocationInDB.Credential.Username
                                            && cloudBackupLocationPool.Credential.Password == cloudBackupLocationInDB.Credential.Password
                                                && cloudBackupLocationPool.ContainerName == cloudBackupLocationInDB.ContainerName;
                                break;
                            case LocationType.S3:
                                var s3BackupLocationInDB = blToCheck as S3BackupLocation;
                                var s3BackupLocationPool = currentPoolBackupLocation as S3BackupLocation;
                                // S3 locations match on S3Type and BucketName only.
                                duplicate = s3BackupLocationPool != null
                                            && s3BackupLocationInDB != null
                                            && s3BackupLocationPool.S3Type == s3BackupLocationInDB.S3Type
                                            && s3BackupLocationPool.BucketName == s3BackupLocationInDB.BucketName;
                                break;
                            default:
                                // Any other location type throws, and the catch below turns that
                                // into an Error result.
                                throw new ArgumentOutOfRangeException();
                        }
                        
                        // The first duplicate ends the search. If none is found, the ID stays
                        // empty and the result is still OK.
                        if (duplicate)
                        {
                            existingBackupLocationPoolId = currentBLPool.ID;
                            break;
                        }
                    }
                }

                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_008", ex));
            }
        }
    }
}
