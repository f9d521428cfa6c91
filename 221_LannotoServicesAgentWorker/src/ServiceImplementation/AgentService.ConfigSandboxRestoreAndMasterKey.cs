/*
 * Implements the agent's service calls for deleting, matching and assigning sandbox restore
 * settings, for reading, testing and replacing the master encryption key, and for reading backup
 * schedules and their subscribed virtual machines. Methods that change data open a config unit of
 * work without arguments and call SaveChanges. Lookups open it with true. After sandbox restore
 * changes, the schedule times of every affected virtual machine are recalculated and
 * OnConfigurationUpdateTrigger runs. Each call catches any exception and returns an Error result
 * wrapping it under its own ALTERR code, so callers always get a ServiceReturn and out values stay
 * at their defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Security;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Vmb.SharedContracts.Data.Config;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService
    {
        public ServiceReturn ConfigDeleteSandboxRestoreSettings(string sessionToken, IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out bool success)
        {
            // Stays false unless the deletes, the save and the schedule-time refresh all complete.
            success = false;

            try
            {
                // The sequence is enumerated three times below (subscriber scan and two deletes);
                // materialising it once keeps every pass on the same items.
                sandboxRestoreSettings = sandboxRestoreSettings.ToList();

                using (IConfigUow configUow = this.providerFactory.Config.GetConfigUow())
                {
                    // Subscribers are gathered before the deletes, while the schedules still exist
                    // to be looked up. The Contains check keeps a VM subscribed to two of the
                    // deleted schedules from being listed twice.
                    var virtualMachineIdsToRefresh = new List<string>();

                    foreach (var sandboxRestoreSetting in sandboxRestoreSettings)
                        foreach (var vm in configUow.VirtualMachines.GetSubscribers(sandboxRestoreSetting.BackupSchedule.ID))
                            if (!virtualMachineIdsToRefresh.Contains(vm.ID))
                                virtualMachineIdsToRefresh.Add(vm.ID);

                    // Each setting owns its backup schedule, so both the schedule rows and the
                    // setting rows go; nothing is persisted until SaveChanges.
                    configUow.BackupSchedules.Delete(sandboxRestoreSettings.Select(setting => setting.BackupSchedule.ID));
                    configUow.SandboxRestoreSettings.Delete(sandboxRestoreSettings.Select(setting => setting.ID));

                    configUow.SaveChanges();

                    // Re-read after saving so the refresh sees only the subscriptions that
                    // survived the delete.
                    var vms = configUow.VirtualMachines.GetBase(virtualMachineIdsToRefresh).ToList();

                    // Skipped when none of the deleted schedules had subscribers, avoiding a
                    // needless subscription query.
                    if (vms.Any())
                    {
                        var subscriptions = configUow.BackupSchedules.GetBackupScheduleSubscriptions();
                        this.providerFactory.VirtualMachineSummaryProvider.UpdateAllScheduleTimes(
                            vms,
                            subscriptions);
                    }

                    success = true;
                }

                // Runs only after the unit of work is disposed, and only on the success path.
                OnConfigurationUpdateTrigger();
                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_048", ex));
            }
        }

        /// <summary>
        /// Finds an existing setting equal in every schedule and restore field to the candidate.
        /// Its ID is returned, or string.Empty when none matches, still with an OK result.
        /// </summary>
        public ServiceReturn ConfigSandboxRestoreSettingExists(string sessionToken, SandboxRestoreSetting sandboxRestoreSetting, out string sandboxRestoreSettingId)
        {
            sandboxRestoreSettingId = string.Empty;

            try
            {
                using (IConfigUow configUow = this.providerFactory.Config.GetConfigUow(true))
                {
                    var sandboxRestoreSettings = configUow.SandboxRestoreSettings.Get();

                    foreach (var sandboxRestoreSettingToCheck in sandboxRestoreSettings)
                    {
                        // Day lists are sorted before SequenceEqual, so order is ignored but
                        // repeats count. For example, [Mon, Wed] matches [Wed, Mon], while [Mon,
                        // Mon, Wed] does not match [Mon, Wed]. The stored setting's ID plays no
                        // part, so a candidate that is not yet saved can be matched.
                        if (sandboxRestoreSettingToCheck.BackupSchedule.SecondaryMonthly == sandboxRestoreSetting.BackupSchedule.SecondaryMonthly
                            && sandboxRestoreSettingToCheck.BackupSchedule.DayOfMonth == sandboxRestoreSetting.BackupSchedule.DayOfMonth
                            && sandboxRestoreSettingToCheck.BackupSchedule.PrimaryDays.OrderBy(week => week).SequenceEqual(sandboxRestoreSetting.BackupSchedule.PrimaryDays.OrderBy(week => week))
                            && sandboxRestoreSettingToCheck.BackupSchedule.SecondaryDays.OrderBy(week => week).SequenceEqual(sandboxRestoreSetting.BackupSchedule.SecondaryDays.OrderBy(week => week))
                            && sandboxRestoreSettingToCheck.BackupSchedule.PrimaryJobType.Remote == sandboxRestoreSetting.BackupSchedule.PrimaryJobType.Remote
                            && sandboxRestoreSettingToCheck.BackupSchedule.PrimaryJobType.OperationType == sandboxRestoreSetting.BackupSchedule.PrimaryJobType.OperationType
                            && sandboxRestoreSettingToCheck.BackupSchedule.PrimaryJobType.SubOperationType == sandboxRestoreSetting.BackupSchedule.PrimaryJobType.SubOperationType
                            && sandboxRestoreSettingToCheck.BackupSchedule.SecondaryJobType.Remote == sandboxRestoreSetting.BackupSchedule.SecondaryJobType.Remote
                            && sandboxRestoreSettingToCheck.BackupSchedule.SecondaryJobType.OperationType == sandboxRestoreSetting.BackupSchedule.SecondaryJobType.OperationType
                            && sandboxRestoreSettingToCheck.BackupSchedule.SecondaryJobType.SubOperationType == sandboxRestoreSetting.BackupSchedule.SecondaryJobType.SubOperationType
                            && sandboxRestoreSettingToCheck.BackupSchedule.ScheduleType == sandboxRestoreSetting.BackupSchedule.ScheduleType
                            && sandboxRestoreSettingToCheck.BackupSchedule.StartTime == sandboxRestoreSetting.BackupSchedule.StartTime
                            && sandboxRestoreSettingToCheck.AutoDelayDays == sandboxRestoreSetting.AutoDelayDays
                            && sandboxRestoreSettingToCheck.RestoreToHostId == sandboxRestoreSetting.RestoreToHostId
                            && sandboxRestoreSettingToCheck.SandboxRestoreType == sandboxRestoreSetting.SandboxRestoreType
                            && sandboxRestoreSettingToCheck.RestoreToLocation == sandboxRestoreSetting.RestoreToLocation
                            && sandboxRestoreSettingToCheck.RestoreToUnconfiguredHostAddress == sandboxRestoreSetting.RestoreToUnconfiguredHostAddress
                            && sandboxRestoreSettingToCheck.RestoreToUnconfiguredHostName == sandboxRestoreSetting.RestoreToUnconfiguredHostName)
                        {
                            // The first match in the order Get returns wins; later duplicates are
                            // not examined.
                            sandboxRestoreSettingId = sandboxRestoreSettingToCheck.ID;
                            break;
                        }
                    }
                }

                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_049", ex));
            }
        }

        /// <summary>
        /// Both dictionaries map a key, passed as the second argument to Subscribe or Unsubscribe,
        /// to the VM IDs to link or unlink. Every VM touched by any of the three inputs has its
        /// schedule times refreshed.
        /// </summary>
        public ServiceReturn ConfigUpsertVirtualMachinesSandboxRestoreSettings(
            string sessionToken,
            Dictionary<string, List<string>> assign,
            Dictionary<string, List<string>> unassign,
            List<SandboxRestoreSetting> deletedSandboxRestoreSettings)
        {
            try
            {
                List<string> virtualMachineIdsToRefresh = new List<string>();

                using (IConfigUow configUow = providerFactory.Config.GetConfigUow())
                {
                    // first delete new unused BackupScheduleSandboxRestoreSettings assigned before deleted
                    if (deletedSandboxRestoreSettings.Any())
                        foreach (var sandboxRestoreSetting in deletedSandboxRestoreSettings)
                            foreach (var vm in configUow.VirtualMachines.GetSubscribers(sandboxRestoreSetting.BackupSchedule.ID).Select(x=> x.ID).ToList())
                                if (!virtualMachineIdsToRefresh.Contains(vm))
                                    virtualMachineIdsToRefresh.Add(vm);

                    // These run even when the list is empty, with an empty ID sequence.
                    configUow.BackupSchedules.Delete(deletedSandboxRestoreSettings.Select(setting => setting.BackupSchedule.ID));
                    configUow.SandboxRestoreSettings.Delete(deletedSandboxRestoreSettings.Select(setting => setting.ID));

                    foreach (KeyValuePair<string, List<string>> vmIdsPerID in assign)
                    {
                        configUow.VirtualMachines.Subscribe(vmIdsPerID.Value, vmIdsPerID.Key);

                        foreach (var vmId in vmIdsPerID.Value)
                            if (!virtualMachineIdsToRefresh.Contains(vmId))
                                virtualMachineIdsToRefresh.Add(vmId);
                    }

                    // Unassign is applied after assign, so a VM listed under the same key in both
                    // ends with Unsubscribe as the last operation on it.
                    foreach (KeyValuePair<string, List<string>> vmIdsPerID in unassign)
                    {
                        configUow.VirtualMachines.Unsubscribe(vmIdsPerID.Value, vmIdsPerID.Key);
                        
                        foreach (var vmId in vmIdsPerID.Value)
                            if (!virtualMachineIdsToRefresh.Contains(vmId))
                                virtualMachineIdsToRefresh.Add(vmId);
                    }
                    
                    // One SaveChanges covers deletes, subscribes and unsubscribes, so they are
                    // persisted together.
                    configUow.SaveChanges();
                }

                // A fresh unit of work reads the state just saved by the first one.
                using (IConfigUow configUow = providerFactory.Config.GetConfigUow(true))
                {
                    //Update the VM summary status
                    var vms = configUow.VirtualMachines.GetBase(virtualMachineIdsToRefresh).ToList();

                    if (vms.Count > 0)
                    {
                        var subscriptions = configUow.BackupSchedules.GetBackupScheduleSubscriptions();
                        providerFactory.VirtualMachineSummaryProvider.UpdateAllScheduleTimes(vms, subscriptions);
                    }
                }

                OnConfigurationUpdateTrigger();
                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_050", ex));
            }
        }

        /// <summary>
        /// Takes no session token. The out key is null when the read throws, and otherwise whatever
        /// MasterEncryptionKeys.Get returns.
        /// </summary>
        public ServiceReturn ConfigGetMasterEncryptionKey(out MasterEncryptionKey masterEncryptionKey)
        {
            masterEncryptionKey = null;

            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(true))
                {
                    masterEncryptionKey = configUow.MasterEncryptionKeys.Get();
                }

                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_051", ex));
            }
        }

        public ServiceReturn ConfigTestMasterEncryptionKey(string sessionToken, string key, out bool result)
        {
            result = false;

            try
            {
                // The lock serialises every test call, including the key read below, and guards
                // the shared rate counter.
                lock(testEncryptionKeyRateSyncRoot)
                {
                    // This is a fixed window, not a sliding one. The first call after expiry
                    // resets the counter and opens a 5 second window. Calls 1 to 15 inside it
                    // proceed, the 16th and later get the rate limit error until the window ends.
                    if(testEncryptionKeyRateCount.validUntil < DateTime.Now)
                    {
                        testEncryptionKeyRateCount.counter = 0;
                        testEncryptionKeyRateCount.validUntil = DateTime.Now.AddSeconds(5);
                    }
                    // Every call is counted before the key is looked at, including calls with an
                    // empty key.
                    testEncryptionKeyRateCount.counter++;
                    if(testEncryptionKeyRateCount.counter > 15)
                    {
                        return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_575", new Exception("Rate limit reached.")));
                    }

                    // An empty or null key skips the lookup and returns OK with result false.
                    if (!string.IsNullOrEmpty(key))
                    {
                        // A failed read is passed back unchanged. A null key object would throw
                        // here and come back as error 575.
                        var currentKeyResponse = this.ConfigGetMasterEncryptionKey(out var currentMasterEncryptionKey);

                        if (currentKeyResponse.ReturnResult != ServiceReturnResult.OK)
                            return currentKeyResponse;

                        // When no key is stored, any candidate yields false rather than matching
                        // the empty value.
                        if (!string.IsNullOrEmpty(currentMasterEncryptionKey.Key))
                        {
                            // Ordinal comparison: the match is exact and case-sensitive, with no
                            // culture rules.
                            result = string.Equals(key, currentMasterEncryptionKey.Key, StringComparison.Ordinal);
                        }
                    }

                    return Response.Map(ServiceReturnResult.OK);
                }
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_575", ex));
            }
        }

        public ServiceReturn ConfigPreVerifySecurityChallengeCredentials(string sessionToken, SecurityChallengeCredentials securityChallengeCredentials, out bool success)
        {
            success = false;

            try
            {
                // The return value is not checked. If the read fails, the out key is null, the
                // next line throws, and the caller gets error 580.
                this.ConfigGetMasterEncryptionKey(out MasterEncryptionKey currentMasterEncryptionKey);

                // The second argument is true only when a non-empty key is stored and the
                // credentials do not ask to skip key validation. With no stored key, or with the
                // skip flag set, it is false.
                bool isChallengeValid = this.securityChallengeProvider.ValidateChallenge(securityChallengeCredentials, !string.IsNullOrEmpty(currentMasterEncryptionKey.Key) && !securityChallengeCredentials.ForceSkipEncryptionKeyValidation);

                if (!isChallengeValid)
                {
                    return Response.Map(ServiceReturnResult.UserNotAllowed, new Exception("ALTERR_AGENTSERVICE_579"));
                }

                // A second check always passes true. There are three outcomes: first check fails
                // gives UserNotAllowed; first passes but second fails gives OK with success false;
                // both pass gives success true.
                bool hasValidLocalCredentials = this.securityChallengeProvider.ValidateChallenge(securityChallengeCredentials, true);

                if (!hasValidLocalCredentials)
                {
                    return Response.Map(ServiceReturnResult.OK);
                }

                success = true;

                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_580", ex));
            }
        }

        /// <summary>
        /// The credentials are dereferenced even when verifySecurityChallenge is false, because
        /// their ForceSkipEncryptionKeyValidation flag becomes the forceChange argument. Null
        /// credentials therefore end in error 052.
        /// </summary>
        public ServiceReturn ConfigSetMasterEncryptionKey(string masterEncryptionKey, SecurityChallengeCredentials securityChallengeCredentials, bool verifySecurityChallenge, out bool success)
        {
            success = false;

            try
            {
                if (verifySecurityChallenge)
                {
                    bool isChallengeValid = this.securityChallengeProvider.ValidateChallenge(securityChallengeCredentials, true);

                    if (!isChallengeValid)
                    {
                        return Response.Map(ServiceReturnResult.UserNotAllowed, new Exception("ALTERR_AGENTSERVICE_579"));
                    }
                }

                // Success and failure of the private overload are returned as is; its own catch
                // also reports 052.
                return ConfigSetMasterEncryptionKey(masterEncryptionKey, out success, securityChallengeCredentials.ForceSkipEncryptionKeyValidation);
            }
            catch(Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_052", ex));
            }
        }

        /// <summary>
        /// With forceChange, credential records of cloud and secure local backup locations are
        /// deleted before the new key is stored. Both changes share one SaveChanges, so they are
        /// persisted together.
        /// </summary>
        private ServiceReturn ConfigSetMasterEncryptionKey(string masterEncryptionKey, out bool success, bool forceChange = false)
        {
            success = false;

            try
            {
                using (IConfigUow configUow = this.providerFactory.Config.GetConfigUow())
                {
                    if (forceChange)
                    {
                        //Delete the credentials of cloud and secure local backup locations
                        IEnumerable<BackupLocation> locations = configUow.BackupLocations.Get();

                        // Each count check keeps Credentials.Delete from being called when no
                        // location of the listed types exists.
                        if (locations != null && locations.Count() > 0)
                        {
                            // Only these four location types lose their credentials; credentials
                            // of all other locations are left in place.
                            IEnumerable<BackupLocation> locationsToDelete = locations.Where(x => x.LocationType == LocationType.RenvaNorCloud || x.LocationType == LocationType.SecureLocal || x.LocationType == LocationType.SecureLocalBackupCopy || x.LocationType == LocationType.LannotoAzureCloud);

                            if(locationsToDelete != null && locationsToDelete.Count() > 0)
                            {
                                List<string> locationCredentialsFksToDelete = locationsToDelete.Select(x => x.CredentialFk).ToList();

                                if(locationCredentialsFksToDelete != null && locationCredentialsFksToDelete.Count() > 0)
                                { 
                                    configUow.Credentials.Delete(locationCredentialsFksToDelete);
                                }
                            }
                        }
                    }

                    // Upsert replaces the stored key or creates it when none exists, in the same
                    // unit as any credential deletes above.
                    configUow.MasterEncryptionKeys.Upsert(masterEncryptionKey);
                    configUow.SaveChanges();

                    success = true;
                }

                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_052", ex));
            }
        }

        /// <summary>
        /// The subscriptions dictionary is filled only when getSubscriberCount is true and the
        /// schedule exists. Otherwise it stays null and SubscriberCount keeps whatever value was
        /// loaded with the schedule.
        /// </summary>
        public ServiceReturn ConfigGetBackupSchedule(string sessionToken, string id, out BackupSchedule backupSchedule, out Dictionary<BackupSchedule, List<VirtualMachineBase>> subscriptions, bool getSubscriberCount)
        {
            backupSchedule = null;
            subscriptions = null;

            try
            {
                using (IConfigUow uow = providerFactory.Config.GetConfigUow(true))
                {
                    backupSchedule = uow.BackupSchedules.Get(id);

                    if (getSubscriberCount && backupSchedule != null)
                    {
                        // Subscriptions are requested for this single schedule. Each entry's VM
                        // IDs are then resolved to VM base records, with ToList building each list
                        // while the unit of work is still open.
                        var rawSubscriptions = uow.BackupSchedules.GetBackupScheduleSubscriptions(new List<BackupSchedule>() { backupSchedule });
                        // ToDictionary throws on a repeated key, which would surface as error 054.
                        subscriptions = rawSubscriptions.ToDictionary(
                            rawSubscription => rawSubscription.Key,
                            rawSubscription => uow.VirtualMachines.GetBase(rawSubscription.Value).ToList());

                        // The entry is located by ID rather than by key lookup. For example, an
                        // entry whose ID matches and which holds 3 VMs sets SubscriberCount to 3.
                        // When no entry matches, the count is left untouched.
                        if (subscriptions.Keys.FirstOrDefault(x => x.ID == id) != null)
                        {
                            var subscriptionId = subscriptions.First(x => x.Key.ID == id);
                            backupSchedule.SubscriberCount = subscriptionId.Value.Count();
                        }
                    }
                }

                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_054", ex));
            }
        }

        /// <summary>
        /// Returns the VMs subscribed to the given ID as provided by GetSubscribers, or null with
        /// an Error result when the lookup throws.
        /// </summary>
        public ServiceReturn ConfigGetSubscribers(string sessionToken, string id, out IEnumerable<VirtualMachineBase> virtualMachines)
        {
            virtualMachines = null;

            try
            {
                using (IConfigUow uow = providerFactory.Config.GetConfigUow(true))
                {
                    virtualMachines = uow.VirtualMachines.GetSubscribers(id);
                }
                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_055", ex));
            }
        }
    }
}
