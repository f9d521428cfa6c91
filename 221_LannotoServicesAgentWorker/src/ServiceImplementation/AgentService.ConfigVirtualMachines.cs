using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto.ProfileMigration;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService
    {
        public ServiceReturn ConfigCreateVirtualMachines(IEnumerable<VirtualMachineDei> virtualMachines, bool triggerConfigSync, out IEnumerable<KeyValuePair<string, HostVmIdentifier>> hostVmIdentifiers)
        {
            hostVmIdentifiers = new List<KeyValuePair<string, HostVmIdentifier>>();

            try
            {
                // VMs still configured in the older version are dropped from the batch before
                // anything is created, so a machine is never configured in both versions.
                List<VirtualMachineMigratable> vMsConfiguredInV8 = profileMigrationProvider.GetConfiguredV8VirtualMachines();

                // won't save configs version v14 vm those vm's exist in version v8 in Create(...)
                if (vMsConfiguredInV8 != null && vMsConfiguredInV8.Count > 0)
                {
                    var v8COnfiguredSystemIds = vMsConfiguredInV8?.Select(s => s.VirtualMachineSystemId)?.ToHashSet();
                    var vmsNameConfigredInPreviousVersion = virtualMachines.Where(w => v8COnfiguredSystemIds.Contains(w.VirtualMachineSystemId)).Select(s => s.VirtualMachineName).ToList();
                    var vmsConfigredInPreviousVersionSystemIds = virtualMachines.Where(w => v8COnfiguredSystemIds.Contains(w.VirtualMachineSystemId)).Select(s => s.VirtualMachineSystemId).ToList();

                    if (vmsNameConfigredInPreviousVersion != null && vmsNameConfigredInPreviousVersion.Count > 0 && vmsConfigredInPreviousVersionSystemIds != null && vmsConfigredInPreviousVersionSystemIds.Count > 0)
                    {
                        var newVirtualMachines = virtualMachines.ToList();
                        // Entries are matched by system ID, so all entries in the batch sharing an
                        // ID from the older version are removed, not just the first.
                        newVirtualMachines.RemoveAll(x => vmsConfigredInPreviousVersionSystemIds.Contains(x.VirtualMachineSystemId));
                        virtualMachines = newVirtualMachines.AsEnumerable();

                        // The warning lists the names of every skipped VM, comma-separated, after
                        // the ALTERR_MIGRATION_001 code.
                        Tracer.Warn("ALTERR_MIGRATION_001|^|" + string.Join(",", vmsNameConfigredInPreviousVersion), this);
                    }
                }

                #region Support for multiple subscription license keys
                List<VirtualMachineDei> vmDeisNotPreviouslyInConfig = new List<VirtualMachineDei>();
                Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> hostsAndtheirVMs = new Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>>();
                string lastUsedDefaultSubscriptionKey = null;
                using (IConfigUow uow = ProviderFactory.Config.GetConfigUow(false))
                {
                    // Get list of licenses
                    IEnumerable<LicenseDetails> licenses = uow.Licenses.Get(false);
                    Dictionary<string, LicenseDetails> licenseDictionary = licenses.ToDictionary(a => a.LicenseId, b => b);

                    // Get Default subscription legacy license key
                    LicenseDetails defaultSubscriptionLicense = licenses.Where(l => l.Type == LicenseType.Subscription && l.DefaultLicense).FirstOrDefault();

                    int licensesUsedInBatch = 0;

                    Dictionary<string, HostBase> hostIdLookup = new Dictionary<string, HostBase>();
                    IEnumerable<VirtualMachineBase> existingVirtualMachines = uow.VirtualMachines.GetVmsBase(false);

                    foreach (var virtualMachine in virtualMachines)
                    {
                        // Matching needs both host and system ID; the same system ID under another
                        // host counts as a new VM.
                        VirtualMachineBase vmBaseInUow = existingVirtualMachines.Where(vm => vm.HostId == virtualMachine.HostId && vm.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId).FirstOrDefault();
                        if (vmBaseInUow == null)
                        {
                            vmDeisNotPreviouslyInConfig.Add(virtualMachine);
                        }

                        // Check if we already have the host in the lookup dictionary to save more DB calls for host
                        string hostId = virtualMachine.HostId;
                        string hostLicenseId;
                        if (hostIdLookup.ContainsKey(hostId))
                        {
                            hostLicenseId = hostIdLookup[hostId].LicenseKeyId;
                        }
                        else
                        {
                            // Get host from host ID.
                            HostBase host = uow.Hosts.GetBase(hostId, false);
                            hostIdLookup.Add(hostId, host);
                            hostLicenseId = host.LicenseKeyId;

                            // Start the list of virtual machines for this host
                            hostsAndtheirVMs.Add(host, new List<IVirtualMachineDiscoveryIdentifier>());
                        }

                        if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId))
                        {
                            // Generating a GUID id for a virtual machine.
                            virtualMachine.VirtualMachineId = Guid.NewGuid().ToString();
                        }

                        // A licence assigned to the host always wins over the default subscription
                        // licence.
                        if (!string.IsNullOrEmpty(hostLicenseId))
                        {
                            virtualMachine.LicenseId = hostLicenseId;
                        }
                        else
                        {
                            // Fall back to the default subscription license while it has capacity.
                            if (defaultSubscriptionLicense != null && defaultSubscriptionLicense.SubscriptionLimit - defaultSubscriptionLicense.SubscriptionAssignedVms > licensesUsedInBatch)
                            {
                                virtualMachine.LicenseId = defaultSubscriptionLicense.LicenseKey;
                                licensesUsedInBatch++;
                                lastUsedDefaultSubscriptionKey = defaultSubscriptionLicense.LicenseKey;
                            }
                        }

                        // Every host reaching this line was added to hostIdLookup and
                        // hostsAndtheirVMs together above, so the lookup cannot miss; the summary
                        // list gets every VM in the batch, including ones already in config.
                        hostsAndtheirVMs[hostIdLookup[virtualMachine.HostId]].Add(
                            new VirtualMachineBase
                            {
                                HostId = virtualMachine.HostId,
                                ID = virtualMachine.VirtualMachineId,
                                VirtualMachineName = virtualMachine.VirtualMachineName,
                                LicenseId = virtualMachine.LicenseId,
                                VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                                VirtualMachineType = virtualMachine.VirtualMachineType
                            }
                            );
                    }
                    // Only VMs with no existing record matching both HostId and
                    // VirtualMachineSystemId are created here; already configured VMs are not
                    // created again, and their licence changes above are not written back by this
                    // call.
                    hostVmIdentifiers = uow.VirtualMachines.Create(vmDeisNotPreviouslyInConfig, licenseDictionary, skipVssOverride, false, setDedupDefaultDisableOverride);

                    uow.SaveChanges();
                }

                // Only one sync is started, for the default key, and only when at least one VM in
                // the batch took it.
                if (!string.IsNullOrEmpty(lastUsedDefaultSubscriptionKey))
                {
                    HandleSubscriptionLicenseSyncAsync(lastUsedDefaultSubscriptionKey, false);
                }
                #endregion

                providerFactory.VirtualMachineSummaryProvider.CreateVirtualMachineOnFirstConfigure(hostsAndtheirVMs, true);

                // Failing to queue the UI default-values callback is only logged, so VMs already
                // saved are still reported as created.
                try
                {
                    if (isUpgrade)
                    {
                        providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.DefaultGUIValues, true), true);
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(nameof(ConfigCreateVirtualMachines), "Failed to inform UI that File Consistent is now default value for new VMs."
                        , ex);
                }

                if (triggerConfigSync)
                {
                    OnConfigurationUpdateTrigger();
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_032", ex));
            }
        }

        /// <summary>
        /// A missing licence, a paid licence, or an expired-edition licence whose expiry date is
        /// unset or not yet past keeps its retention. The method returns success even when an
        /// exception stops it partway.
        /// </summary>
        public ServiceReturn SetFreewareRetention(IEnumerable<string> hostIds)
        {
            try
            {
                List<string> toApply = new();
                using (IConfigUow uow = providerFactory.Config.GetConfigUow(true))
                {
                    foreach (string id in hostIds)
                    {
                        var license = uow.Licenses.GetByHostId(id);
                        if (license == null)
                            continue;

                        if (license.Edition != Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.Freeware)
                        {
                            // if not a freeware license, check if it's expired - expired treated as free
                            if (license.Edition != Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.Expired)
                                continue;

                            // The expiry is compared with UtcNow, so stored expiry dates are taken
                            // as UTC.
                            if (license.ExpiryDate is null || license.ExpiryDate >= DateTime.UtcNow)
                                continue;
                        }

                        toApply.Add(id);
                    }
                }

                // Retention is removed only after the read-only unit of work is disposed, so the
                // removal runs outside it.
                foreach (string id in toApply)
                    RemoveRetentionPolicy(id);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return Response.Map(ServiceReturnResult.Success);
        }

        public ServiceReturn ConfigUpsertVirtualMachineBackupSettings(Dictionary<string, VirtualMachineBackupSettingsDei> virtualMachineBackupSettingsDei, bool syncConfiguration)
        {
            try
            {
                using (IConfigUow uow = providerFactory.Config.GetConfigUow(false))
                {
                    // The backup settings are written through the MSP provider, which also marks
                    // templates as overridden by UI changes in the same unit of work.
                    providerFactory.MspConfigurationProvider.HandleBackupSettingsOverridenByUiChanges(uow, virtualMachineBackupSettingsDei);

                    uow.SaveChanges();
                }

                if (syncConfiguration)
                {
                    OnConfigurationUpdateTrigger();
                }

                // The MSP update is forced even when syncConfiguration is false.
                providerFactory.VirtualMachineSummaryProvider.ForceMspUpdate();

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_033", ex));
            }
        }

        public ServiceReturn ConfigUpdateApplicationConsistent(string sessionToken, List<string> lannotoVirtualMachineRefs, bool enabledBoolean)
        {
            try
            {
                using (IConfigUow uow = providerFactory.Config.GetConfigUow(false))
                {
                    // The change is saved together with the template status update, so both are
                    // stored or neither is.
                    uow.VirtualMachines.UpdateApplicationConsistent(lannotoVirtualMachineRefs, enabledBoolean);

                    providerFactory.MspConfigurationProvider.SetTemplateStatusToOverriddenByManualProductChanges(uow, lannotoVirtualMachineRefs);

                    uow.SaveChanges();
                }

                OnConfigurationUpdateTrigger();
                providerFactory.VirtualMachineSummaryProvider.ForceMspUpdate();

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_033", ex));
            }
        }

        public ServiceReturn ConfigDeleteVirtualMachine(string sessionToken, IEnumerable<ClusterVmIdentifier> clusterVmIdentifiers, out bool success)
        {
            success = false;

            try
            {
                // The identifiers are copied to a list because they are read twice: once for the
                // config delete and once for the summary delete.
                var clusterVmIdList = clusterVmIdentifiers.ToList();
                List<VirtualMachineDei> replicationRecordsToRemove = new();
                using (IConfigUow uow = providerFactory.Config.GetConfigUow(false))
                {
                    foreach (var VmId in clusterVmIdList)
                    {
                        var VirtualMachine = uow.VirtualMachines.GetByClusterVmIdentifier(VmId, false);
                        if (VirtualMachine != null)
                        {
                            // Only VMs whose ReplicationEnabled is set and true get their
                            // replication records removed; null settings or a null flag are
                            // treated as no replication.
                            if (VirtualMachine.BackupSettings?.ReplicationEnabled is not null)
                            {
                                if (VirtualMachine.BackupSettings.ReplicationEnabled.Value)
                                {
                                    replicationRecordsToRemove.Add(new VirtualMachineDei()
                                    {
                                        HostId = VirtualMachine.HostId,
                                        VirtualMachineId = VirtualMachine.ID,
                                        VirtualMachineName = VirtualMachine.VirtualMachineName,
                                        VirtualMachineSystemId = VirtualMachine.VirtualMachineSystemId
                                    });
                                }
                            }

                            // Identifiers with no config record are skipped here but still passed
                            // to the summary delete below.
                            uow.VirtualMachines.Delete(VirtualMachine.ID);
                        }
                    }

                    uow.SaveChanges();
                }

                // Summary and replication records are removed only after the config delete has
                // been saved; if that save fails, neither is touched.
                foreach (var VmId in clusterVmIdList)
                {
                    // Removes the Virtual Machine Summary item for the cluster VM identifier provided.
                    providerFactory.VirtualMachineSummaryProvider.DeleteVirtualMachine(VmId, true);
                }

                providerFactory.ReplicationSummary.DeleteReplication(replicationRecordsToRemove);

                OnConfigurationUpdateTrigger();

                // The success flag is set only once every step has passed, so it stays false on
                // any exception.
                success = true;

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_034", ex));
            }
        }

		public ServiceReturn ConfigGetResetFlags(out IEnumerable<ResetFlag> resetFlags)
		{
			// On failure resetFlags stays null rather than empty.
			resetFlags = null;

			try
			{
				using (IConfigUow uow = providerFactory.Config.GetConfigUow(true))
				{
					resetFlags = uow.ResetFlags.Get();                    
				}
				return Response.Map(ServiceReturnResult.Success);
			}
			catch (Exception ex)
			{
				return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_035", ex));
			}
		}        

		/// <summary>
		/// resetRequired is not used here, and every update passes null in its place. An identifier
		/// with no config VM throws on the null access and fails the whole batch with nothing
		/// saved.
		/// </summary>
		public ServiceReturn ConfigUpsertResetFlagPermissionGranted( IEnumerable<ClusterHostVmIdentifier> clusterHostVmIdentifiers, bool upsertPrimaryLocation, bool upsertSecondaryLocation, bool resetFlagPermissionGranted, bool resetRequired, bool syncConfig)
		{
			try
			{
				using(IConfigUow uow = providerFactory.Config.GetConfigUow(false))
				{
					foreach(var clusterHostVmIdentifier in clusterHostVmIdentifiers) {
                        VirtualMachine virtualMachine = uow.VirtualMachines.GetByClusterVmIdentifier(new ClusterVmIdentifier() {ClusterId = clusterHostVmIdentifier.ClusterId, VirtualMachineSystemId = clusterHostVmIdentifier.VirtualMachineSystemId }, false);

						if(upsertPrimaryLocation && virtualMachine.PrimaryRepositoryPool != null)
						{                            
							// The permission is written per backup location, so a pool with no
							// locations writes nothing.
							foreach(BackupLocation backupLocation in virtualMachine.PrimaryRepositoryPool.BackupLocations)
							{
								uow.ResetFlags.Update(clusterHostVmIdentifier.ClusterId, clusterHostVmIdentifier.VirtualMachineSystemId, backupLocation.ID, null, resetFlagPermissionGranted);
							}
						}

						if(upsertSecondaryLocation && virtualMachine.SecondaryRepositoryPools != null)
						{
							foreach(var secondaryRepositoryPool in virtualMachine.SecondaryRepositoryPools)
							{
								foreach(BackupLocation backupLocation in secondaryRepositoryPool.BackupLocations)
								{
							        uow.ResetFlags.Update(clusterHostVmIdentifier.ClusterId, clusterHostVmIdentifier.VirtualMachineSystemId, backupLocation.ID, null, resetFlagPermissionGranted);
                                }
							}
						}
					}

					uow.SaveChanges();
				}

				if(syncConfig)
				{
					OnConfigurationUpdateTrigger();
				}

				return Response.Map(ServiceReturnResult.Success);
			}
			catch(Exception ex)
			{
				return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_036", ex));
			}
		}

#if CALLBACK_POLL_CURSOR // left out of this build: nothing calls it, and the history operations it writes through (IProviderFactory.HistoryOperations, CallbackPollCursor) are in no part
        public ServiceReturn ConfigCallbackUpdateStatusCursor(int value, CallbackPollCursor cursor)
        {
            try
            {
                providerFactory.HistoryOperations.ConfigUpsertCallbackPollCursor(value, cursor);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_037", ex));
            }
        }
#endif
    }
}
