using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.OffsiteBackupLocation;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Providers.History.Summary.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
namespace Lannoto.Providers.History.Summary
{
    public partial class VirtualMachineSummaryProvider : VirtualMachineSummaryProviderBase, IVirtualMachineSummaryProvider
    {
        public void UnSetVirtualMachinesOffsiteDataOfVmBackupLocationPool(IEnumerable<VirtualMachineOffsiteLocationPool> virtualMachinesOffsiteLocationPool, bool clearAllOtherOffsiteRelatedFields = true)
        {
            // Failures are collected per VM so that one bad VM does not stop the rest; the
            // successful ones are still committed below.
            var exceptions = new List<Exception>();
            using (var dbcontext = database.GetContext(connectionStringDetails))
            {
                foreach (var vmPool in virtualMachinesOffsiteLocationPool)
                {
                    try
                    {
                        // The slot is worked out from the pool's own id for each VM, so a VM that
                        // holds the pool in its second slot has that slot cleared, not the first.
                        OffsiteBackupLocationNumber backupLocationNumber = OffsiteBackupLocationNumber.Unknown;
                        backupLocationNumber = DetermineOffsiteBackupLocationNumber(vmPool.VirtualMachineId, vmPool.BackupLocationPoolId);

                        SummaryUpdaters.SetOffsiteBackupLocationPoolId(database, dbcontext, vmPool.VirtualMachineId, backupLocationNumber, clearAllOtherOffsiteRelatedFields: clearAllOtherOffsiteRelatedFields, logProvider: logProvider);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(ex);
                    }
                }

                // The commit happens before the aggregated failures are thrown, so partial
                // progress is kept.
                dbcontext.Commit();
            }

            if (exceptions.Any())
            {
                throw new AggregateException("Failed to unset the offsite backup location pool for one or more vms", exceptions);
            }
        }


        /// <summary>
        /// During the shrink process, we wipe out the 'LastXXXCopyLocation' data which historically
        /// were not set on election of the default pool. This wiped them out. This method will
        /// specifically only set 'LastXXXCopyLocation' data in the database, while keeping all other fields
        /// unchanged.
        /// </summary>
        /// <param name="virtualMachineIds"> List of VMs whose 'LastXXXCopyLocation' should be set to their default pool</param>
        public void ResetFirstBackupLocationForDefaultBackupLocation(IEnumerable<string> virtualMachineIds)
        {
            using (var dbcontext = database.GetContext(connectionStringDetails))
            {
                foreach (var virtualMachineId in virtualMachineIds)
                {
                    // Only the first slot is rewritten, with a null pool id and clearing of other
                    // fields turned off, which is meant to leave the VM's other offsite summary
                    // fields as they are.
                    SummaryUpdaters.SetOffsiteBackupLocationPoolId(database, dbcontext, virtualMachineId, OffsiteBackupLocationNumber.First, null, false, logProvider: logProvider);
                }
                dbcontext.Commit();
            }
        }

        public void SetVirtualMachinesOffsiteBackupLocationPool(List<VirtualMachineOffsiteLocationPool> virtualMachinesOffsiteLocationPool, List<string> poolIdThatAreImmutable, IEnumerable<Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool> secondaryPools, List<VirtualMachineOffsiteLocationPool> originalFullList)
        {
            // An empty batch returns before a database context is opened.
            if (virtualMachinesOffsiteLocationPool.Count == 0)
            {
                return;
            }

            var exceptions = new List<Exception>();
            using (var dbcontext = database.GetContext(connectionStringDetails))
            {
                foreach (var virtualMachineOffsiteLocationPool in virtualMachinesOffsiteLocationPool)
                {
                    try
                    {
                        // Every pool assigned to this VM is collected from the full list, not just
                        // the pools in this batch, because the slot a pool gets depends on all the
                        // VM's pools. For example, with pools A and B both assigned and only B in
                        // this batch, the count is 2 and B is placed by priority.
                        HashSet<string> totalAssignedLocations = originalFullList.Where(w => w.VirtualMachineId.Equals(virtualMachineOffsiteLocationPool.VirtualMachineId)).Select(s => s.BackupLocationPoolId).ToHashSet();
                        bool isImmutablePool = poolIdThatAreImmutable != null && poolIdThatAreImmutable.Any(a => string.Equals(virtualMachineOffsiteLocationPool.BackupLocationPoolId, a));
                        // With exactly one assigned pool, that pool always takes the first offsite
                        // slot and priority is not checked.
                        if (totalAssignedLocations.Count == 1)
                        {
                            /// This means that this is the first location pool that we are assigning to our virtual machines. Thus, the vm belongs in the first pool.
                            SummaryUpdaters.SetOffsiteBackupLocationPoolId(database, dbcontext, virtualMachineOffsiteLocationPool.VirtualMachineId,
                                OffsiteBackupLocationNumber.First, virtualMachineOffsiteLocationPool.BackupLocationPoolId, false, isImmutablePool, logProvider);
                        }
                        else
                        {
                            /// In this scenario, we already have more than 1 pool assigned.
                            /// Thus, our approach is to order the secondary pools by the backup 
                            /// priority of their child and find the index where this new pool would
                            /// be located (backup priority wise) in order to find which offsite backup
                            /// location we are dealing with.
                            var sortedBackupPriority = secondaryPools.Where(w => totalAssignedLocations.Contains(w.ID)).OrderBy(o => o.BackupPriority).ToList();
                            if (sortedBackupPriority[0].ID.Equals(virtualMachineOffsiteLocationPool.BackupLocationPoolId))
                            {
                                SummaryUpdaters.SetOffsiteBackupLocationPoolId(database, dbcontext, virtualMachineOffsiteLocationPool.VirtualMachineId,
                                OffsiteBackupLocationNumber.First, virtualMachineOffsiteLocationPool.BackupLocationPoolId, false, isImmutablePool, logProvider);
                            }
                            else if (sortedBackupPriority[1].ID.Equals(virtualMachineOffsiteLocationPool.BackupLocationPoolId))
                            {
                                SummaryUpdaters.SetOffsiteBackupLocationPoolId(database, dbcontext, virtualMachineOffsiteLocationPool.VirtualMachineId,
                                OffsiteBackupLocationNumber.Second, virtualMachineOffsiteLocationPool.BackupLocationPoolId, false, isImmutablePool, logProvider);
                            }
                            else
                            {
                                // This throw is caught by the surrounding catch, so one VM failing
                                // does not stop the others in the batch.
                                string message = $"Unable to set offsite backup location pool id '{virtualMachineOffsiteLocationPool.BackupLocationPoolId}' for virtualMachineDbId '{virtualMachineOffsiteLocationPool.VirtualMachineId}' in the virtual machine summary because no empty slots exist."; ;
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, message); throw new Exception(message);
                            }
                        }
                    }

                    catch (Exception ex)
                    {
                        exceptions.Add(ex);
                    }
                }

                // The commit runs even when some VMs failed, so successful updates are kept and
                // the failures are reported together afterwards.
                dbcontext.Commit();
            }

            if (exceptions.Any())
            {
                throw new AggregateException("Failed to set the offsite backup location pool for one or more vms", exceptions);
            }
        }

        /// <summary>
        /// Locates the virtual machine based on its machine id in the database and then modifies
        /// the vm location pool.
        /// </summary>
        /// <param name="oldPoolId">The id of the pool to be changed from.</param>
        /// <param name="newPoolId">The id of the new pool to which the old pool is to be changed.</param>
        /// <param name="virtualMachineIds">List of machine ids in which the changes are to be made.</param>
        public void ChangeOffsiteLocationPoolId(string oldPoolId, string newPoolId, List<string> virtualMachineIds)
        {
            // A null or empty pool id, or a null VM list, is rejected before any database work
            // starts; an empty list is allowed and only commits an unchanged context.
            if (string.IsNullOrEmpty(oldPoolId) || string.IsNullOrEmpty(newPoolId) || virtualMachineIds == null)
            {
                throw new ArgumentNullException("Failed to change the backup location pool. Invalid parameter specified.");
            }

            var exceptions = new List<Exception>();
            using (var dbcontext = database.GetContext(connectionStringDetails))
            {
                foreach (var virtualMachineId in virtualMachineIds)
                {
                    try
                    {
                        // The current pool ids are read before anything is written; both slots are
                        // checked separately, so a VM that holds oldPoolId in both slots has both
                        // replaced.
                        OffsiteBackupLocationsPoolId offsiteBackupLocationId = GetOffsiteBackupLocationsPoolId(virtualMachineId);
                        // Pool ids are compared ignoring case; a null slot is skipped so that
                        // Equals is never called on null.
                        if (offsiteBackupLocationId.FirstOffsiteBackupLocationPoolId != null && offsiteBackupLocationId.FirstOffsiteBackupLocationPoolId.Equals(oldPoolId, StringComparison.OrdinalIgnoreCase))
                        {
                            SummaryUpdaters.SetOffsiteBackupLocationPoolId(database, dbcontext, virtualMachineId, OffsiteBackupLocationNumber.First, newPoolId, logProvider: logProvider);
                        }
                        if (offsiteBackupLocationId.SecondOffsiteBackupLocationPoolId != null && offsiteBackupLocationId.SecondOffsiteBackupLocationPoolId.Equals(oldPoolId, StringComparison.OrdinalIgnoreCase))
                        {
                            SummaryUpdaters.SetOffsiteBackupLocationPoolId(database, dbcontext, virtualMachineId, OffsiteBackupLocationNumber.Second, newPoolId, logProvider: logProvider);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Each failing VM is traced here as well as being collected, because the
                        // aggregate thrown at the end only carries the exceptions.
                        logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Failed to change the backup location pool for virtual machine with id {virtualMachineId}");
                        exceptions.Add(ex);
                    }
                }

                dbcontext.Commit();
            }

            if (exceptions.Any())
            {
                throw new AggregateException("Failed to change the offsite backup location pool for one or more vms", exceptions);
            }
        }

        /// <summary>
        /// Given a virtual machine that moved between hosts, this method
        /// gets the updated data needed to update the msp, sets the new host id on the vm
        /// in the databse (on config database) and updates the msp to have the new host.
        /// </summary>
        /// <param name="clusterId"> The id of the cluster in which the target host is in.</param>
        /// <param name="targetHostName"> The new host of then virtual machine. Name since this method was designed for Proxmox </param>
        /// <param name="originalHostId"> The db id of the original host</param>
        /// <param name="virtualMachineDbId"> The db id of the vm</param>
        /// <param name="targetHost"> The new host </param>
        /// <param name="originalHost"> The original host </param>
        public void VirtualMachineMovedBetweenHosts(string clusterId, string targetHostName, string originalHostId, string virtualMachineDbId,
                                                                                                        out IHost targetHost, out IHost originalHost)
        {
            //We need to target the new host by using the cluster id and its registered name, since it has no host id (db id of host) yet.
            //We also verify the old host by cluster id and its db id since it will contain the vm we are trying to target
            targetHost = null;
            originalHost = null;
            // Both out hosts start as null and are resolved inside the config unit of work; if no
            // tracked host in the cluster matches the target name, targetHost stays null and the
            // SetHostId call below throws before anything is saved.
            using (var uow = config.GetConfigUow())
            {
                IEnumerable<HostBase> trackedHosts = uow.Hosts.GetHostDetailsOnlyByClusterId(clusterId);

                // The target host is matched by name, ignoring case, because it is looked up
                // before its database id is known; the original host is matched by its database
                // id, also ignoring case.
                targetHost = trackedHosts.FirstOrDefault(f => f.HostName.Equals(targetHostName, StringComparison.OrdinalIgnoreCase));
                originalHost = trackedHosts.FirstOrDefault(f => f.ID.Equals(originalHostId, StringComparison.OrdinalIgnoreCase));

                //Set the host id of the virtual machine to the target host id.
                uow.VirtualMachines.SetHostId(virtualMachineDbId, targetHost.ID);

                //We need to associate this key to the target host.
                IVirtualMachineDiscoveryIdentifier virtualMachineId = uow.VirtualMachines.GetVMIdentifier(virtualMachineDbId);

                /// An 'arbitrary license key' is a license key that can potentially
                /// be paired with any VM due to the way our product license is setup.
                /// More specifically, arbitrary license keys allow one to link vms
                /// under one group such that upon exceeding a certain subscription limit,
                /// backups will stop for the vms in this case.
                if (!string.IsNullOrEmpty(targetHost.LicenseKeyId) || string.IsNullOrEmpty(virtualMachineId.LicenseId))
                    uow.VirtualMachines.UpdateLicenseKeyId(virtualMachineDbId, targetHost.LicenseKeyId);
                else
                {
                    ILicensesRead licensesReader = uow.Licenses;
                    LicenseDetails license = licensesReader.Get(virtualMachineId.LicenseId);
                    // A license id that no longer resolves to a license leaves the VM's key
                    // unchanged.
                    if (license != null && license.Type != LicenseType.IndividualKey)
                        uow.VirtualMachines.UpdateLicenseKeyId(virtualMachineDbId, null);
                }

                // A single pair of target host id and VM db id is enough here, because only one VM
                // moved and it now belongs to the target host.
                List<KeyValuePair<string, string>> hostVmIdIdentifiers = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(targetHost.ID, virtualMachineDbId)
                };

                Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> updateData = GetUpdateData(hostVmIdIdentifiers, uow);

                // The summary is updated before SaveChanges, so if this update throws, the config
                // changes above are not saved.
                UpdateHostDetailsAndVirtualMachineName(updateData);
                uow.SaveChanges();
            }
        }

        public Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> GetUpdateData(List<KeyValuePair<string, string>> hostVmIdIdentifiers, IConfigUow uow)
        {
            Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> result = new Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>>();

            Dictionary<string, HostBase> hosts = new Dictionary<string, HostBase>();

            foreach (KeyValuePair<string, string> hostVmIdPair in hostVmIdIdentifiers)
            {
                string hostId = hostVmIdPair.Key;
                string vmDbId = hostVmIdPair.Value;

                HostBase host;
                // Each host is fetched once and cached, so several VMs on the same host are
                // grouped under one key in the result. The dictionary keys are the fetched host
                // objects themselves, so the local cache by id is what prevents duplicate keys.
                if (hosts.ContainsKey(hostId))
                {
                    host = hosts[hostId];
                }
                else
                {
                    host = uow.Hosts.GetBase(hostId);
                    hosts.Add(hostId, host);
                    result.Add(host, new List<IVirtualMachineDiscoveryIdentifier>());
                }

                IVirtualMachineDiscoveryIdentifier virtualMachineIdentifier = uow.VirtualMachines.GetVMIdentifier(vmDbId);

                result[host].Add(virtualMachineIdentifier);
            }

            return result;
        }

        public void CreateVirtualMachineOnFirstConfigure(Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> updateData, bool updateMsp = true)
        {
            SummaryUpdaters.CreateVirtualMachineOnFirstConfigure(database, connectionStringDetails, updateData, logProvider);
            // The non-short-circuit & evaluates both operands, but both are plain bools, so the
            // result is the same as &&. The event is raised only when a listener exists and
            // updateMsp is true.
            if (UpdateMspEventHandler != null & updateMsp)
            {
                UpdateMspEventHandler(this, new EventArgs());
            }
        }

        public void ForceMspUpdate()
        {
            // This raises the event unconditionally, regardless of any updateMsp flag, when a
            // listener exists.
            UpdateMspEventHandler?.Invoke(this, new EventArgs());
        }


        public void UpdateHostDetailsAndVirtualMachineName(Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> updateData, bool updateMsp = true)
        {
            // The summary write and the event raised afterwards share discoveryLock with the other
            // discovery updates, so listeners never run in the middle of an update.
            lock (discoveryLock)
            {
                SummaryUpdaters.UpdateHostDetailsAndVirtualMachineName(database, connectionStringDetails, updateData, logProvider);

                if (UpdateMspEventHandler != null & updateMsp)
                {
                    UpdateMspEventHandler(this, new EventArgs());
                }
            }
        }


        /// <summary>
        /// Update all schedule time information for the summary table.
        /// </summary>
        /// <param name="virtualMachines">The virtual machines to update.</param>
        /// <param name="scheduleSubscriptions">Mapping of the VM db IDs subscribled to each schedule.</param>
        /// <param name="updateMsp">Should the msp update be pushed or not.</param>
        public void UpdateAllScheduleTimes(IEnumerable<VirtualMachineBase> virtualMachines, Dictionary<BackupSchedule, List<string>> scheduleSubscriptions, bool updateMsp = true)
        {
            // These run as three separate summary updates, each given the same VMs and
            // subscriptions. If one throws, the updates after it and the event do not run.
            SummaryUpdaters.UpdateNextBackupTime(database, connectionStringDetails, virtualMachines, scheduleSubscriptions, scheduleSearcher, logProvider);
            SummaryUpdaters.UpdateNextAndLastScheduledOffsiteCopyTime(database, connectionStringDetails, virtualMachines, scheduleSubscriptions, scheduleSearcher, logProvider);
            SummaryUpdaters.UpdateNextVerificationTime(database, connectionStringDetails, virtualMachines, scheduleSubscriptions, scheduleSearcher, logProvider);

            if (UpdateMspEventHandler != null & updateMsp)
            {
                UpdateMspEventHandler(this, new EventArgs());
            }
        }


        public void UpdateNextBackupTime(IEnumerable<IVirtualMachineBase> virtualMachines, Dictionary<BackupSchedule, List<string>> scheduleSubscriptions, bool updateMsp = true)
        {
            // Unlike the verification-time update, this method does not take discoveryLock.
            SummaryUpdaters.UpdateNextBackupTime(database, connectionStringDetails, virtualMachines, scheduleSubscriptions, scheduleSearcher, logProvider);
            if (UpdateMspEventHandler != null & updateMsp)
            {
                UpdateMspEventHandler(this, new EventArgs());
            }
        }

        public void UpdateNextVerificationTime(IEnumerable<IVirtualMachineBase> virtualMachines, Dictionary<BackupSchedule, List<string>> scheduleSubscriptions, bool updateMsp = true)
        {
            lock (discoveryLock)
            {
                SummaryUpdaters.UpdateNextVerificationTime(database, connectionStringDetails, virtualMachines, scheduleSubscriptions, scheduleSearcher, logProvider);
                if (UpdateMspEventHandler != null & updateMsp)
                {
                    UpdateMspEventHandler(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// This method updates the section of the summary (in this provider) that denotes
        /// if a host has been marked as removed. In this case, removed is able to mean destroyed.
        /// </summary>
        /// <param name="hostId">The id of the host to be updated.</param>
        /// <param name="hostRemoved">True if the host has bee removed, false otherwise</param>
        /// <param name="updateMsp">Indicates if the summary table pull should be updated.</param>
        public void UpdateHostRemovedFlag(string hostId, bool hostRemoved, bool updateMsp = true)
        {
            lock (discoveryLock)
            {
                SummaryUpdaters.UpdateHostRemovedFlag(database, connectionStringDetails, hostId, hostRemoved, logProvider);
                if (UpdateMspEventHandler != null & updateMsp)
                {
                    UpdateMspEventHandler(this, new EventArgs());
                }
            }
        }

        #region Delete Data

        /// <summary>
        /// The caller must already hold discoveryLock; this method only opens its own context and
        /// commits it.
        /// </summary>
        private void DeleteLatestBackupDataNoLock(string virtualMachineDbId, bool isPrimary)
        {
            using (var dbcontext = database.GetContext(connectionStringDetails))
            {
                var qb = database.GetQueryBuilder();
                qb.QueryType = QueryType.Update;
                qb.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);

                qb.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId, Comparison.Equals, virtualMachineDbId);

                // isPrimary true clears the latest local backup fields. False clears both the
                // first and second offsite copy fields together, so the two offsite slots cannot
                // be wiped one at a time here.
                if (isPrimary)
                {
                    // Empty out data in configured virtual machines fields regarding the latest local backup.
                    qb.Updates = new Dictionary<string, object>()
                        {
                            { Schema.ConfiguredVirtualMachine.LastBackupDuration.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastAttemptedBackupDuration.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastBackupLocation.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastAttemptedBackupLocation.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastBackupOriginalTransferSize.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastAttemptedBackupOriginalTransferSize.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastBackupProcessedTransferSize.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastAttemptedBackupProcessedTransferSize.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastBackupTime.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastBackupIsInterim.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastAttemptedBackupTime.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastBackupHasWarnings.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastBackupResult.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastBackupInfo.Name, null },
                            { Schema.ConfiguredVirtualMachine.TotalBackupSize.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastBackupJobId.Name, null }
                        };
                }
#pragma warning disable CS0618 // Type or member is obsolete
                else
                {
                    qb.Updates = new Dictionary<string, object>()
                        {
                            { Schema.ConfiguredVirtualMachine.LastOffsiteCopyDuration.Name, null }, { Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyDuration.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastOffsiteCopyLocation.Name, null }, { Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyLocation.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastOffsiteCopyOriginalTransferSize.Name, null }, { Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyOriginalTransferSize.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastOffsiteCopyProcessedTransferSize.Name, null }, { Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyProcessedTransferSize.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastOffsiteCopyTime.Name, null }, { Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTime.Name, null }, { Schema.ConfiguredVirtualMachine.LastOffsiteCopyHasWarnings.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastOffsiteCopyResult.Name, null }, { Schema.ConfiguredVirtualMachine.LastOffsiteCopyInfo.Name, null }, { Schema.ConfiguredVirtualMachine.TotalOffsiteCopySize.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastOffsiteCopyJobId.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyDuration.Name, null }, { Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyDuration.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyLocation.Name, null }, { Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyLocation.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyOriginalTransferSize.Name, null }, { Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyOriginalTransferSize.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyProcessedTransferSize.Name, null }, { Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyProcessedTransferSize.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTime.Name, null }, { Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTime.Name, null }, { Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyHasWarnings.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyResult.Name, null }, { Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyInfo.Name, null }, { Schema.ConfiguredVirtualMachine.TotalSecondOffsiteCopySize.Name, null },
                            { Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyJobId.Name, null }
                        };
                }
#pragma warning restore CS0618 // Type or member is obsolete

                // Don't allow the update to affect anything but the specified records.
                qb.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, Comparison.Equals, virtualMachineDbId, ComparisonMode.SqliteDefault, LogicOperator.And);

                // The update is committed immediately, so the data is already gone when the trace
                // is written and the event is raised.
                dbcontext.ExecuteNonQuery(qb.BuildQuery(nameof(DeleteLatestBackupDataNoLock)));
                dbcontext.Commit();
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"DELETED LAST {(isPrimary ? "LOCAL" : "OFFSITE")} BACKUPS IN VM SUMMARY TABLE Virtual Machine DB Id: {virtualMachineDbId}");
            }
        }

        public void DeleteLatestBackupData(string virtualMachineDbId, bool isPrimary, bool updateMsp = true)
        {
            // The lock is held across the delete and the event, so listeners see the cleared state
            // before another discovery update can start.
            lock (discoveryLock)
            {
                DeleteLatestBackupDataNoLock(virtualMachineDbId, isPrimary);
                if (UpdateMspEventHandler != null & updateMsp)
                {
                    UpdateMspEventHandler(this, new EventArgs());
                }
            }
        }

        #endregion
    }
}
