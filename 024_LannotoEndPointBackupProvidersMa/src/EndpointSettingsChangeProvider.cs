/*
 * Runs a per-endpoint background queue of settings changes. Callers add SettingsChange items
 * through EnqueueSettingsChange, and one task started by the constructor takes them in order and
 * dispatches on ChangeType. The work is generating settings (realm selection, SAS tokens, push,
 * optional backup), deleting endpoint data, enabling, or disabling. Items whose ProcessingTime is
 * still in the future are handed back to LoadedEpSettingsProvidersHandler instead of being run,
 * and failed generate or disable work is handed back the same way with forced realm selection four
 * minutes later. Initialized backup-location stores are cached per location id for reuse. Dispose
 * cancels the consumer, closes the queue and waits for the task.
 */
#region Using Statements
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Providers.Manager.Config;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault;
using Lannoto.Store.Contracts;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Factory;
#endregion

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService
{
    /// <summary>
    /// Each instance is tied to one endpoint through the identifier built in the constructor, and
    /// owns its own queue and consumer task.
    /// </summary>
    public class EndpointSettingsChangeProvider : IDisposable
    {
        /// <summary>
        /// Static, so every instance writes to the same trace source.
        /// </summary>
        private static readonly ITraceSource Logger = ServiceTracing.InitTraceSource("SettingsChangeProvider");

        /// <summary>
        /// Unbounded FIFO queue. EnqueueSettingsChange is the producer and HandleSettingsChange is
        /// the only consumer inside this class.
        /// </summary>
        private readonly BlockingCollection<SettingsChange> queue = new BlockingCollection<SettingsChange>();
        /// <summary>
        /// Built once from the constructor's endpointId and entityId. SAS generation in
        /// SelectRealmAndUpdateDbs and DeleteEntity use it, while GenerateEndpointSettings builds
        /// its own identifier from the EndpointInfo it receives.
        /// </summary>
        private readonly EntityIdentifier entityIdentifer;
        private readonly Lannoto.WindowsAgent.Factory.Providers providerFactory;
        /// <summary>
        /// Cancelled in Dispose so that a Take blocked on an empty queue returns with
        /// OperationCanceledException.
        /// </summary>
        private readonly CancellationTokenSource cancellationToken;
        /// <summary>
        /// Stays null when the constructor is called with startThread false, so nothing here drains
        /// the queue; Dispose allows for that with the null-conditional Wait.
        /// </summary>
        private readonly Task queueHandler;
        /// <summary>
        /// Counts enqueues since the last trace line and is reset to zero each time that line is
        /// written.
        /// </summary>
        private long settingsChangeCount;
        /// <summary>
        /// Keyed by backup location id. Once an id is cached, the location details passed on later
        /// lookups for that id are not used.
        /// </summary>
        private readonly Dictionary<string, IStore> backupLocationsCache = new Dictionary<string, IStore>();
        private readonly ConfigProvider configProvider = ConfigProvider.GetInstance();
        private readonly KeyVaultDbProvider vaultProvider = KeyVaultDbProvider.GetInstance();
        /// <summary>
        /// Limits the enqueue trace to one line per ten-second window; EnqueueSettingsChange
        /// replaces it under loggingDeadlineLock after it expires.
        /// </summary>
        private Deadline traceDeadline;
        private readonly object loggingDeadlineLock = new object();

        /// <summary>
        /// With startThread false the instance can still call GenerateEndpointSettings directly,
        /// but queued changes are never processed.
        /// </summary>
        public EndpointSettingsChangeProvider(string entityId, string endpointId, bool startThread = true)
        {
            entityIdentifer = new EndPointMachineIdentifier(endpointId, entityId);
            providerFactory = new Lannoto.WindowsAgent.Factory.Providers(Paths.CurrentProfileName);
            cancellationToken = new CancellationTokenSource();
            if (startThread)
            {
                Logger.Info("Started handle settings change thread for endpoint ", entityIdentifer);
                // The task runs HandleSettingsChange until cancellation or until the queue is
                // completed and drained.
                queueHandler = new Task(() => { HandleSettingsChange(); });
                queueHandler.Start();
            }

            traceDeadline = new Deadline(TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Looks up the key group for the endpoint's KCV and asks the store for a realm. It writes
        /// the result into endpointInfo.RealmId, which SelectRealmAndUpdateDbs reads next, and
        /// returns the key group id. It throws when no key group matches the KCV, and that
        /// exception reaches GenerateSettings' retry path.
        /// </summary>
        private string SelectRealm(EndpointInfo endpointInfo, IStore store)
        {
            var endpointManagerId = vaultProvider.GetEndpointManagerId();
            var keyGroupId = vaultProvider.GetKeyGroupFromKcv(endpointInfo.KCV);
            if (keyGroupId == null)
            {
                Logger.Error($"Did not find key group id for KCV {endpointInfo.KCV}");
                throw new InvalidOperationException("Cannot select realm when key group id is not set");
            }

            // The selector partitions by key group and by the endpoint's EntityId, with no
            // compression and AES-256.
            var selector = new RealmSelector
            {
                InstallationId = endpointManagerId,
                Compression = Lannoto.Common.Compression.CompressionAlgorithm.None,
                EncryptionAlgo = Lannoto.Common.Encryption.EncryptionAlgorithm.Aes256,
                EntityType = EntityIdentifier.EntityTypes.EndPointMachine,
                Partition = new Partition
                {
                    KeyGroupId = keyGroupId,
                    CustomerId = endpointInfo.EntityId
                }
            };
            endpointInfo.RealmId = store.SelectRealm(selector, true);
            return keyGroupId;
        }

        /// <summary>
        /// The item is added first, so it is queued even if the trace step fails. Add throws once
        /// Dispose has called CompleteAdding. For example, 37 enqueues within ten seconds produce
        /// one line, "Enqueued 37…", on the first enqueue after the deadline expires, and the count
        /// then starts again from zero.
        /// </summary>
        public void EnqueueSettingsChange(SettingsChange settingsChange)
        {
            queue.Add(settingsChange);
            Interlocked.Increment(ref settingsChangeCount);
            if (traceDeadline.Expired)
            {
                Logger.Info($"Enqueued {settingsChangeCount} settings change for entity", entityIdentifer);
                Interlocked.Exchange(ref settingsChangeCount , 0);
                lock (loggingDeadlineLock)
                {
                    traceDeadline = new Deadline(TimeSpan.FromSeconds(10));
                }
                
            }
        }

        /// <summary>
        /// Counts only waiting items; the one the handler is processing has already been taken out.
        /// </summary>
        public int GetQueuedSettingsChangeCount()
        {
            return queue.Count;
        }

        #region Settings Change Handlers

        /// <summary>
        /// Runs the steps in a fixed order: build settings, update connected info when
        /// GenerateEndpointSettings reports a change, push settings, then start a backup if
        /// requested. A null result stops everything after the error log. Any exception is caught
        /// here, so callers such as the DisableEndpoint case continue with their next step.
        /// </summary>
        private void GenerateSettings(SettingsChange settingsChange)
        {
            try
            {
                var endpointSettings = GenerateEndpointSettings(settingsChange.EndpointInfo,
                    settingsChange.GenerateEntityTokens, out bool changedConnectedInfoSettings,
                    settingsChange.ForceRealmSelection);
                if (endpointSettings == null)
                {
                    Logger.Error("Generated null as endpoint settings");
                    return;
                }

                if (changedConnectedInfoSettings)
                {
                    Logger.Info("Updating connected endpoint info");
                    EndpointManagerService.UpdateConnectedEndpointInfo(settingsChange.EndpointInfo,
                        settingsChange.PreviousEndpointId);
                }

                if (settingsChange.PushEndpointSettings)
                {
                    Logger.Info("Pushing endpoint settings to endpoint");
                    EndpointManagerService.PushEndpointSettings(settingsChange.EndpointInfo,
                        endpointSettings.EndpointSettings, new AzureSasLocationDetails(endpointSettings.Tokens));
                }

                if (settingsChange.ForceBackupAfterSettingsChange)
                {
                    EndpointManagerService.StartBackup(settingsChange.EndpointInfo.Id);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to generate endpoint settings", settingsChange, e);

                // On failure the same object is marked for forced realm selection and due in four
                // minutes. HandleSettingsChange keeps handing it back every couple of seconds
                // until that time passes.
                settingsChange.ForceRealmSelection = true;
                settingsChange.ProcessingTime = DateTime.UtcNow.AddMinutes(4);
                // The resubmission runs on a separate task, so the handler loop does not wait on
                // LoadedEpSettingsProvidersHandler.
                Task.Run(() =>
                {
                    LoadedEpSettingsProvidersHandler.AddSettingsChangeForEndpoint(settingsChange.EndpointInfo,
                        settingsChange);
                    Logger.Info("Enqueued settings change with forced realm selection");
                });
                Logger.Info("Started task to enqueue settings change");
            }
        }

        /// <summary>
        /// Consumer loop. Take blocks until an item arrives. After Dispose cancels the token, the
        /// next Take throws OperationCanceledException, which ends the loop silently; items still
        /// queued are dropped.
        /// </summary>
        private void HandleSettingsChange()
        {
            try
            {
                while (!queue.IsCompleted)
                {
                    var settingsChange = queue.Take(cancellationToken.Token);
                    // The item is not due yet. The two-second sleep throttles how fast it circles
                    // back through LoadedEpSettingsProvidersHandler, and it also holds up every
                    // item behind it. Because of the sleep, an item is run up to about two seconds
                    // after its ProcessingTime.
                    if (DateTime.UtcNow < settingsChange.ProcessingTime)
                    {
                        try
                        {
                            Thread.Sleep(2000); //up to 2 seconds late due to sleep isn't accurate
                            Task.Run(() =>
                            {
                                // Unlike the failure paths, this resubmission passes true as the
                                // third argument.
                                LoadedEpSettingsProvidersHandler.AddSettingsChangeForEndpoint(
                                    settingsChange.EndpointInfo, settingsChange, true);
                            });
                            continue;
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Failed to add settings change for endpoint", settingsChange, e);
                            continue;
                        }
                    }

                    try
                    {
                        // EnableEndpoint is GenerateSettings with realm selection forced.
                        // DisableEndpoint first generates settings and then disables, so disabling
                        // runs even if generation failed and rescheduled itself.
                        switch (settingsChange.ChangeType)
                        {
                            case ChangeType.GenerateSettings:
                                GenerateSettings(settingsChange);
                                break;
                            case ChangeType.DeleteEndpointData:
                                DeleteEndpointData(settingsChange.EndpointInfo, settingsChange.EndpointDeleted);
                                break;
                            case ChangeType.EnableEndpoint:
                                Logger.Info($"Forcing realm selection for endpoint with id " +
                                            settingsChange.EndpointInfo.Id);
                                settingsChange.ForceRealmSelection = true;
                                GenerateSettings(settingsChange);
                                break;
                            case ChangeType.DisableEndpoint:
                                GenerateSettings(settingsChange);
                                DisableEndpoint(settingsChange);
                                break;
                            // An unknown change type ends up in the catch below, so one bad item
                            // does not stop the loop.
                            default:
                                throw new NotSupportedException(
                                    $"Unknown change type: {settingsChange.ChangeType}");
                        }
                    }
                    catch (Exception e)
                    {
                        // This catch keeps the loop alive after any failure in a single item.
                        Logger.Error("Failed to handle settings change", settingsChange, e);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Logger.Error("Failed to handle settings change", e);
            }
        }

        #endregion

        /// <summary>
        /// Uses the endpoint's own policy, or falls back to the entity's default policy when it has
        /// none. It then resolves the policy's backup location into location details. Every failure
        /// returns (null, null) after logging, and callers check only the policy element.
        /// </summary>
        private (EndpointPolicy, WindowsAgentLocation) GetEndpointPolicyAndLocation(EndpointInfo endpointInfo)
        {
            var policyId = endpointInfo.PolicyId;
            if (string.IsNullOrEmpty(policyId))
            {
                policyId = configProvider.GetDefaultPolicyId(endpointInfo.EntityId);
            }

            if (string.IsNullOrEmpty(policyId))
            {
                Logger.Error("Policy not found for endpoint " + endpointInfo.Id);
                return (null, null);
            }

            var policy = configProvider.GetPolicy(endpointInfo.EntityId, policyId);
            if (policy == null)
            {
                Logger.Error("Policy ID " + policyId + " not found.");
                return (null, null);
            }

            var backupLocation =
                EndpointManagerEngine.GetBackupLocation(policy.EntityId, policy.BackupLocationId, true);
            if (backupLocation == null)
            {
                Logger.Error("Backup location ID " + policy.BackupLocationId + " not found.");
                return (null, null);
            }

            return (policy, WindowsAgentLocation.CreateLocationFromConnString(backupLocation.ConnectionString,
                backupLocation.Id));
        }

        /// <summary>
        /// Creates and initializes a store with Init(true, true) the first time a location id is
        /// seen; later calls return the cached instance.
        /// </summary>
        private IStore GetBackupLocationStore(string backupLocationId, Lannoto.WindowsAgent.Contracts.Interfaces.ILocationDetails locationDetails)
        {
            if (!backupLocationsCache.TryGetValue(backupLocationId, out IStore store))
            {
                store = providerFactory.GetSblStoreProvider(locationDetails, Logger);
                store.Init(true, true);

                backupLocationsCache.Add(backupLocationId, store);
                Logger.Info("Cached backup location store");
            }

            return store;
        }

        /// <summary>
        /// Returns settings plus SAS tokens for one endpoint. An unapproved endpoint gets a minimal
        /// settings object with IsApproved false and no tokens, and it is flagged as changed so
        /// GenerateSettings updates connected info. The method returns null when the endpoint is
        /// missing from config or has no usable policy. Realm selection runs when no realm is
        /// stored or selection is forced. Otherwise a single entity token is generated only if
        /// requested and the endpoint is not disabled by the endpoint manager or Cmc.
        /// </summary>
        public FullEndpointSettings GenerateEndpointSettings(EndpointInfo endpointInfo, bool generateEntityTokens, out bool changedConnectedInfoSettings, bool forceRealmSelection = false)
        {
            changedConnectedInfoSettings = false;
            var mspSettings = EndpointManagerEngine.GetCmcSettings();

            if (!endpointInfo.IsApproved)
            {
                changedConnectedInfoSettings = true;
                Logger.Info("Endpoint is not approved, not generating settings for " + endpointInfo.Id);
                return new FullEndpointSettings
                {
                    EndpointSettings = new EndpointSettings
                    {
                        IsApproved = false,
                        Id = endpointInfo.Id,
                        EntityId = endpointInfo.EntityId,
                        EndpointManagerMspSettings = new EndpointManagerMspSettings
                        {
                            MspManagerName = Utilities.GetMachineName(),
                            MspName = mspSettings.MspDetails.MspDetails.DisplayName
                        }
                    },
                    Tokens = new Dictionary<RealmResource, string>()
                };
            }

            Logger.Info("Generating Endpoint settings for " + endpointInfo.Id +
                        " with disabled state " + endpointInfo.DisabledState.ToString("G"));

            var endpointInfoFromMasterDb = configProvider.GetEndpointInfo(endpointInfo.Id, false);
            if (endpointInfoFromMasterDb == null)
            {
                Logger.Error("Endpoint with id " + endpointInfo.Id + " not found in config");
                return null;
            }

            // A realm id in the request that differs from the master DB, or an expired access
            // policy, forces selection. For example, request realm A with DB realm B leads to a
            // new selection rather than a plain copy of B.
            if (endpointInfo!=null && (endpointInfo.RealmId != endpointInfoFromMasterDb.RealmId ||
                                       endpointInfo.DisabledState == EndpointDisabledState.AccessPolicyExpired))
            {
                //Old version of endpoint expired policy and stopped SAS token regen. Force realm seledction (delete old tokens)
                Logger.Info("Change in realm id, forcing realm selection");
                forceRealmSelection = true;
            }

            // Overwritten only after the comparison above, so the mismatch check sees both values.
            endpointInfo.RealmId = endpointInfoFromMasterDb.RealmId;

            var (policy, backupLocation) = GetEndpointPolicyAndLocation(endpointInfo);
            if (policy == null)
            {
                return null; //error already logged
            }

            var tokens = new Dictionary<RealmResource, string>();
            var entityId = new EndPointMachineIdentifier(endpointInfo.Id, endpointInfo.EntityId);

            string keyGroupId;
            // Also reached when the DB realm is Guid.Empty, as for an endpoint that was never
            // assigned one.
            if (endpointInfo.RealmId == Guid.Empty | forceRealmSelection)
            {
                Logger.Info($"Selecting realm, force realm selection: {forceRealmSelection}");
                // A disabled endpoint still gets a realm but no SAS tokens, so its token
                // dictionary stays empty.
                var generateSasTokens = !endpointInfo.IsEndpointDisabled();
                tokens = SelectRealmAndUpdateDbs(policy.BackupLocationId, endpointInfo, backupLocation, generateSasTokens);
                // Realm selection with fresh tokens clears the expired-policy state by marking the
                // endpoint NotDisabled.
                if (endpointInfo.DisabledState == EndpointDisabledState.AccessPolicyExpired)
                {
                    configProvider.DisableEndpoints(EndpointDisabledState.NotDisabled,
                        new List<string>() { endpointInfo.Id });
                }
                Logger.Info($"Selected realm {endpointInfo.RealmId}");
                changedConnectedInfoSettings = true;
                // The configuration databases are backed up after each realm selection, tagged
                // with RealmSelection as the reason.
                EndpointManagerEngine.BackupConfigDatabases(EndpointManagerEngine.ConfigBackupReason.RealmSelection, endpointInfo.EntityId);

            }
            else if (generateEntityTokens && endpointInfo.DisabledState != EndpointDisabledState.DisabledByByEndpointManager && endpointInfo.DisabledState != EndpointDisabledState.DisabledByCmc)
            {
                // In this path the store returns exactly one resource/token pair for the
                // endpoint's existing realm.
                var (realmResource, sharedAccessSignature) = GetBackupLocationStore(policy.BackupLocationId, backupLocation).GenerateEntitySasTokens(endpointInfo.RealmId, entityId, endpointInfo.RealmId.ToString(), Constants.SasPolicyTime, true);
                tokens.Add(realmResource, sharedAccessSignature);
            }

            // The key group is derived from the entity and KCV and passed into the policy mapping
            // below.
            keyGroupId = EndpointManagerEngine.GetEncryptionKeyFromKcv(endpointInfo.EntityId, endpointInfo.KCV);

            var endpointSettings = new FullEndpointSettings
            {
                EndpointSettings = EndpointPolicyMappers.ToEndpointSettings(policy, endpointInfo, keyGroupId),
                Tokens = tokens
            };
            // Overwrites whatever MSP settings the mapper produced with this machine's name and
            // the MSP display name.
            endpointSettings.EndpointSettings.EndpointManagerMspSettings = new EndpointManagerMspSettings
            {
                MspManagerName = Utilities.GetMachineName(),
                MspName = mspSettings.MspDetails.MspDetails.DisplayName
            };
            return endpointSettings;
        }

        /// <summary>
        /// The order matters. SelectRealm sets endpointInfo.RealmId, and the vault inserts and
        /// token generation that follow all read that new id. The config update runs last with the
        /// access policy time: DateTime.MaxValue when no tokens are made, the current UTC time when
        /// they are.
        /// </summary>
        private Dictionary<RealmResource, string> SelectRealmAndUpdateDbs(string backupLocationId,
            EndpointInfo endpointInfo, ILocationDetails location, bool generateSasTokens)
        {
            var store = GetBackupLocationStore(backupLocationId, location);
            var keyGroupId = SelectRealm(endpointInfo, store);

            vaultProvider.InsertKeyGroup(keyGroupId, endpointInfo.RealmId, endpointInfo.EntityId);
            vaultProvider.InsertEndpointRealm(backupLocationId, endpointInfo.RealmId, endpointInfo.EntityId,
                endpointInfo.Id);

            var accessPolicyTime = DateTime.MaxValue;

            var tokens = new Dictionary<RealmResource, string>();
            if (generateSasTokens)
            {
                accessPolicyTime = DateTime.UtcNow;
                // Tokens are generated for the identifier built in the constructor, not for one
                // built from endpointInfo.
                var tokensList = store.GenerateSasTokens(endpointInfo.RealmId, entityIdentifer, endpointInfo.RealmId.ToString(), Constants.SasPolicyTime, true);
                Logger.Info($"Generated access policy with SAS tokens for realm {endpointInfo.RealmId}");

                foreach (var sasToken in tokensList)
                {
                    // Add throws if the store returns the same resource twice.
                    tokens.Add(sasToken.Key, sasToken.Value);
                }
            }

            configProvider.UpdateEndpointRealmId(endpointInfo, accessPolicyTime);
            Logger.Info("Updated endpoint's realm id");

            return tokens;
        }

        /// <summary>
        /// Used when the endpoint itself is deleted. It refreshes the KCV from config and removes
        /// the endpoint from config, stopping if that fails. For each vault realm it drops the
        /// endpoint–realm link and deletes the whole realm from the store. It then hands every
        /// processed realm to DeleteAllEndpointDetails.
        /// </summary>
        private void DeleteEndpointRealms(EndpointInfo endpointInfo)
        {
            try
            {
                Logger.Info("Deleting endpoint realms for " + endpointInfo.Id);

                //This info could be obtained only in endpoint deletion where this method is called.
                var endpointInfoFromMasterDb = configProvider.GetEndpointInfo(endpointInfo.Id, true);
                // Only the KCV is copied from the master DB record, presumably for the key cleanup
                // in DeleteAllEndpointDetails.
                if (endpointInfoFromMasterDb != null)
                {
                    endpointInfo.KCV = endpointInfoFromMasterDb.KCV;
                }

                if (!configProvider.DeleteEndpoint(endpointInfo.Id))
                {
                    Logger.Warn("Failed to delete endpoint from config");
                    return;
                }

                Logger.Info("Deleted endpoint from config.");

                var handledLocationsAndRealms = new List<Tuple<string, Guid>>();

                foreach (var realm in vaultProvider.GetAllEndpointRealms(endpointInfo.Id))
                {
                    // Stays empty if an exception occurs before the location is resolved, so that
                    // realm is recorded with an empty location id.
                    var backupLocationId = string.Empty;
                    try
                    {
                        var (keyGroupId, backupLocationIdToDelete) = vaultProvider.GetRealmBackupLocationId(realm);
                        Logger.Info($"Handling realm {realm} in backup location with id {backupLocationIdToDelete}");

                        var backupLocation =
                            EndpointManagerEngine.GetBackupLocation(keyGroupId, backupLocationIdToDelete, true);
                        if (backupLocation == null)
                        {
                            Logger.Error("Backup location ID " + backupLocationIdToDelete + " not found.");
                            // A realm whose location cannot be found is skipped and not added to
                            // handledLocationsAndRealms.
                            continue;
                        }

                        backupLocationId = backupLocationIdToDelete;

                        var locationDetails =
                            WindowsAgentLocation.CreateLocationFromConnString(backupLocation.ConnectionString,
                                backupLocation.Id);
                        KeyVaultDbProvider.GetInstance().DeleteEndpointRealm(endpointInfo.Id, realm);
                        Logger.Info($"Deleted relationship between endpoint {endpointInfo.Id} and realm {realm}");

                        Logger.Info($"Deleting whole realm {realm}");
                        GetBackupLocationStore(backupLocationIdToDelete, locationDetails).DeleteRealm(realm);

                        Logger.Info($"Finished deleting endpoint realm {realm}");
                    }
                    catch (Exception e)
                    {
                        Logger.Warn("Failed to purge entity data", e);
                    }

                    // Realms that threw are still recorded here, unlike the ones skipped by
                    // continue above.
                    handledLocationsAndRealms.Add(new Tuple<string, Guid>(backupLocationId, realm));
                }

                Logger.Info("Deleting endpoint encryption key from the vault");

                EndpointManagerEngine.DeleteAllEndpointDetails(endpointInfo, handledLocationsAndRealms);
            }
            catch (Exception e)
            {
                Logger.Warn("Failed to delete entity data", e);
            }

            // Sync and config backup run even when the deletion above failed or returned early.
            EndpointManagerService.SyncDataAsync();
            EndpointManagerEngine.BackupConfigDatabases(EndpointManagerEngine.ConfigBackupReason.DeletedEndpointData, endpointInfo.EntityId);

        }

        /// <summary>
        /// Used when data is deleted but the endpoint stays. Backups are stopped and the endpoint
        /// is marked as needing token regeneration. Each realm's entity data is then deleted,
        /// rather than the whole realm, and backups are resumed. Finally a GenerateSettings change
        /// with forced realm selection and push is queued so the endpoint moves to a new realm.
        /// </summary>
        private void DeleteDataAndReselectRealm(EndpointInfo endpointInfo)
        {
            //Before deleting data, stop backups
            EndpointManagerService.StopEndpointBackups(endpointInfo);

            var configProvider = ConfigProvider.GetInstance();
            var dateTimeUtcNow = DateTime.UtcNow;
            configProvider.UpdateEndpointRegenerateSasTokens(endpointInfo.Id, dateTimeUtcNow);
            Logger.Info($"Updated Endpoint requires regeneration of tokens with time {dateTimeUtcNow}");
            
            // The timer first fires after 15 minutes and then every 15 minutes, stopping backups
            // again while a long deletion is still running.
            TimeSpan timeSpan = TimeSpan.FromMinutes(15);
            try
            {
            // The using block disposes the timer before the finally block resumes backups, so no
            // periodic stop is scheduled after resumption.
            using (var timer = new Timer((_) =>
            {
                EndpointManagerService.StopEndpointBackups(endpointInfo);
            }, null, timeSpan, timeSpan))
            {
                foreach (var realm in vaultProvider.GetAllEndpointRealms(endpointInfo.Id))
                {
                    try
                    {
                        var (keyGroupId, backupLocationId) = vaultProvider.GetRealmBackupLocationId(realm);

                        Logger.Info($"Handling realm {realm} in backup location with id {backupLocationId}");

                        var backupLocation =
                            EndpointManagerEngine.GetBackupLocation(keyGroupId, backupLocationId, true);
                        if (backupLocation == null)
                        {
                            Logger.Error("Backup location ID " + backupLocationId + " not found.");
                            continue;
                        }

                        var locationDetails =
                            WindowsAgentLocation.CreateLocationFromConnString(backupLocation.ConnectionString,
                                backupLocation.Id);

                        KeyVaultDbProvider.GetInstance().DeleteEndpointRealm(endpointInfo.Id, realm);
                        Logger.Info($"Deleted relationship between endpoint {endpointInfo.Id} and realm {realm}");

                        Logger.Info($"Deleting entity in realm {realm}");
                        // Each call uses a fresh Guid and CancellationToken.None, so Dispose does
                        // not interrupt a deletion already in progress.
                        GetBackupLocationStore(backupLocationId, locationDetails)
                            .DeleteEntity(Guid.NewGuid(), entityIdentifer, realm, CancellationToken.None);

                        Logger.Info($"Finished deleting endpoint data in realm {realm}");
                    }
                    catch (Exception e)
                    {
                        Logger.Warn("Failed to purge entity data", e);
                    }
                }
            }
            }
            finally
            {
                //Start endpoint backup after delete is finished
                EndpointManagerService.ContinueEndpointBackups(endpointInfo);
            }

            Logger.Info($"Will re-perform realm selection for entity");
            // The endpoint is read again from config so the new realm selection starts from
            // current data rather than the caller's copy.
            var endpoint = configProvider.GetEndpointInfo(endpointInfo.Id, false);
            if (endpoint != null)
            {
                var generateSettingsWithNewRealm = new SettingsChange
                {
                    ChangeType = ChangeType.GenerateSettings,
                    EndpointInfo = endpoint,
                    PushEndpointSettings = true,
                    ForceRealmSelection = true,
                };

                // Queued on a separate task like the retry paths, so the handler loop does not
                // wait for it.
                Task.Run(() =>
                {
                    LoadedEpSettingsProvidersHandler.AddSettingsChangeForEndpoint(
                        generateSettingsWithNewRealm.EndpointInfo, generateSettingsWithNewRealm);
                    Logger.Info("Enqueued settings change with forced realm selection");
                });
            }
            else
            {
                Logger.Info($"Failed to obtain info of endpoint");
            }

        }

        /// <summary>
        /// The flag chooses between removing the endpoint with its whole realms and deleting its
        /// data so a new realm can be selected.
        /// </summary>
        private void DeleteEndpointData(EndpointInfo endpointInfo, bool endpointDeletion)
        {
            try
            {
                Logger.Info("Deleting endpoint data for " + endpointInfo.Id);
                if (endpointDeletion)
                {
                    DeleteEndpointRealms(endpointInfo);
                }
                else
                {
                    DeleteDataAndReselectRealm(endpointInfo);
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Failed to delete entity data", e);
            }

            // On the deletion path DeleteEndpointRealms has already made these two calls, so they
            // run a second time.
            EndpointManagerService.SyncDataAsync();
            EndpointManagerEngine.BackupConfigDatabases(EndpointManagerEngine.ConfigBackupReason.DeletedEndpointData, endpointInfo.EntityId);

        }

        /// <summary>
        /// Runs after GenerateSettings in the DisableEndpoint case and reads the endpoint again
        /// from config. If a realm is set, it deletes the access tokens for that realm in the
        /// policy's store. It then sets the access policy time to DateTime.MaxValue and marks the
        /// endpoint DisabledByByEndpointManager.
        /// </summary>
        private void DisableEndpoint(SettingsChange settingsChange)
        {
            try
            {
                Logger.Info("Disabling endpoint " + settingsChange.EndpointInfo.Id);
                var configProvider = ConfigProvider.GetInstance();
                var endpointInfo = configProvider.GetEndpointInfo(settingsChange.EndpointInfo.Id, false);
                if (endpointInfo == null)
                {
                    Logger.Warn("Could not find endpoint with Id " + settingsChange.EndpointInfo.Id + " in config");
                    return;
                }

                // Without a realm there are no tokens to revoke, but the endpoint is still marked
                // disabled below.
                if (endpointInfo.RealmId != Guid.Empty)
                {
                    var (policy, locationDetails) = GetEndpointPolicyAndLocation(endpointInfo);

                    if (policy == null)
                    {
                        Logger.Warn("Did not find endpoint policy");
                        return;
                    }
                    var store = GetBackupLocationStore(policy.BackupLocationId, locationDetails);
                    SasAccessPolicyProvider.Instance.DeleteAccessTokens(store, new EndPointMachineIdentifier(endpointInfo.Id, endpointInfo.EntityId), endpointInfo.RealmId, endpointInfo.RealmId.ToString());
                }
                else
                {
                    Logger.Warn($"Endpoint {endpointInfo.Id} does not have a realm set");
                }

                configProvider.UpdateEndpointAccessPolicyTime(endpointInfo.Id, DateTime.MaxValue);
                configProvider.DisableEndpoints(EndpointDisabledState.DisabledByByEndpointManager, new List<string>() { endpointInfo.Id });
                Logger.Warn($"Marked endpoint {endpointInfo.Id} as disabled");
            }
            catch (Exception e)
            {
                Logger.Error("Failed to disable endpoint", settingsChange, e);

                // The requeued object keeps ChangeType DisableEndpoint, so the retry generates
                // settings with forced realm selection and then disables again.
                settingsChange.ForceRealmSelection = true;
                settingsChange.ProcessingTime = DateTime.UtcNow.AddMinutes(4);
                Task.Run(() =>
                {
                    LoadedEpSettingsProvidersHandler.AddSettingsChangeForEndpoint(settingsChange.EndpointInfo,
                        settingsChange);
                    Logger.Info("Enqueued settings change with forced realm selection");
                });
                Logger.Info("Started task to enqueue settings change");
            }
        }

        /// <summary>
        /// Cancels the token first so a blocked Take wakes up, then completes the queue so later
        /// enqueues throw. It waits for the handler, which finishes the item in progress, and
        /// disposes the token and queue only after that. The handler catches all its own
        /// exceptions, so Wait normally returns without throwing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                cancellationToken?.Cancel();
            }
            catch (Exception e)
            {
                Logger.Warn("Failed to cancel token", e);
            }

            Logger.Info("Canceled token");

            try
            {
                queue?.CompleteAdding();
            }
            catch (Exception e)
            {
                Logger.Warn("Failed to mark queue as completed", e);
            }

            Logger.Info("Waiting for task to complete...");
            try
            {
                queueHandler?.Wait();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Logger.Warn("Failed to wait for queue thread", e);
            }

            Logger.Info("Finished waiting for queue handler");

            cancellationToken?.Dispose();
            Logger.Info("Disposed cancellation token");

            queue?.Dispose();
            Logger.Info("Disposed Endpoint Settings change provider");
        }
    }
}
