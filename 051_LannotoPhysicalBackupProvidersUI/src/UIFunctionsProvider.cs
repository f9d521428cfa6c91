/*
 * Answers the backup user interface's requests by delegating to shared singletons: the
 * configuration provider, the result store, the job scheduler, the cloud management client,
 * licensing and the store provider factory. Most calls read or write the current configuration and
 * persist it with UpdateSettings(settings, true). Every read of the result store runs under one
 * static reader/writer lock, and every start-from-scratch rewrite of it runs under the write side
 * of that lock. Saving backup settings persists the new configuration at once. Slower follow-up
 * work runs on a background task: it refreshes the offsite installation ID and retention, rebuilds
 * the schedules, syncs with the cloud and marks result-store entries unavailable. Restore browsing
 * builds a store provider per call from the given location, with separate paths for server
 * (offsite) locations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel.Security;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.JobScheduler;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Utilities = Lannoto.PhysicalBackup.Common.Utilities;
using static Lannoto.PhysicalBackup.Common.Paths;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Data.LocationManagement;
using Lannoto.PhysicalBackup.Contracts.Data.Support;
using Lannoto.PhysicalBackup.Contracts.Data.Updates;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Providers.Authentication;
using Lannoto.PhysicalBackup.Providers.CmcClient;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.ErrorReporter;
using Lannoto.PhysicalBackup.Providers.Licensing;
using Lannoto.PhysicalBackup.Providers.Notifications;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using Lannoto.PhysicalBackup.Providers.Security;
using Lannoto.PhysicalBackup.Providers.Support;
using Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes;
using Lannoto.Store.AosV7.Contracts;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using Lannoto.WindowsAgent.Contracts.Data.Repository;
using Lannoto.WindowsAgent.Factory;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Controller;

namespace Lannoto.PhysicalBackup.Providers.UIFunctions
{
    /// <summary>
    /// Every public method returns its result directly or turns failures into a neutral value such
    /// as false, null or Guid.Empty. The exception is the background save work, whose errors never
    /// reach the caller.
    /// </summary>
    public class UIFunctionsProvider : IUIFunctions
    {
        /// <summary>
        /// Static, so all instances and the background save task share the same lock. With the
        /// default no-recursion policy, a thread that already holds the write lock must not take
        /// the read lock again, so the write-locked helpers below call the result store directly.
        /// </summary>
        private static readonly ReaderWriterLockSlim resultStoreLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Computed once, when the type is first used, and then returned unchanged by
        /// GetLocalOsVersionInfo for the life of the process.
        /// </summary>
        private static readonly OsVersionInfo osVersionInfo = new OsVersionInfo
        {
            OsVersion = Utilities.GetOsVersion(),
            IsSupported = Utilities.IsOsSupported(),
            IsTls12Supported = SupportProvider.GetInstance().HasInternetConnection()
        };

        /// <summary>
        /// Tracing source passed in by the host. It is also handed to every store provider and
        /// helper created here, so their messages go to the same trace.
        /// </summary>
        private readonly Lannoto.Common.Tracing.Sources.ITraceSource log;
        /// <summary>
        /// Process-wide result store singleton. Reads of it are wrapped in the read lock and
        /// start-from-scratch updates in the write lock.
        /// </summary>
        private readonly IResultStore resultStore;
        /// <summary>
        /// Cloud management client singleton. Its Access, Licensing, Infrastructure and
        /// SocketClient members are used for registration, license retrieval and data sync.
        /// </summary>
        private readonly CmcClientProvider cmcClientProvider;

        /// <summary>
        /// Progress callback forwarded unchanged into every backup, retention, restore and offsite
        /// job created here, including the scheduled ones.
        /// </summary>
        public EventHandler<JobProgress> updateProgressEvent;
        /// <summary>
        /// Callback forwarded to backup and offsite copy jobs so that they can report a
        /// start-from-scratch condition.
        /// </summary>
        public EventHandler<SfsEventArgs> startFromScratchDetectedEvent;

        /// <summary>
        /// The host supplies both callbacks. Each later job and schedule created through this
        /// instance reuses them.
        /// </summary>
        public UIFunctionsProvider(Lannoto.Common.Tracing.Sources.ITraceSource logger, EventHandler<JobProgress> updateProgressEvent, EventHandler<SfsEventArgs> startFromScratchDetectedEvent)
        {
            log = logger;
            resultStore = ResultStoreProvider.GetInstance();
            cmcClientProvider = CmcClientProvider.GetInstance();
            this.updateProgressEvent = updateProgressEvent;
            this.startFromScratchDetectedEvent = startFromScratchDetectedEvent;
        }

        /// <summary>
        /// Authenticate user and store the credentials
        /// </summary>
        /// <param name="loginCredentials">User credentials</param>
        /// <returns>Authentication success status</returns>
        public UserDetails Login(LoginCredentials loginCredentials)
        {
            // A null result means authentication failed. TestHyperVConnection relies on that to
            // report invalid credentials.
            return AuthProvider.GetInstance().AuthenticateUser(loginCredentials);
        }

        /// <summary>
        /// Get current configuration as string Json
        /// </summary>
        /// <returns>configuration as string Json</returns>
        public string GetConfigJson()
        {
            // Serialises the whole current configuration object through its ToString, so the text
            // reflects the in-memory state, including unsaved edits made by other callers.
            return ConfigProvider.GetInstance().GetCurrentConfig().ToString();
        }

        /// <summary>
        /// Gets all result entries from result store
        /// </summary>
        /// <returns>List of all result entries</returns>
        public List<ResultEntry> GetAllResults()
        {
            // EnterReadLock is inside the try, so the finally releases the lock even when Open or
            // the read throws.
            try
            {
                resultStoreLock.EnterReadLock();
                // Open is called only on this path. The paged queries below read without opening
                // first.
                resultStore.Open();
                return resultStore.GetAllResultEntries();
            }
            finally
            {
                resultStoreLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Retrieves a single page of operation history.
        /// </summary>
        /// <param name="pageSize">The page size.</param>
        /// <param name="page">The page.</param>
        /// <param name="jobOperationType">The type(s) of operation requested.</param>
        /// <returns>A page of operation history</returns>
        public OperationHistoryPaged GetOperationHistory(int pageSize, int page, JobOperationTypes jobOperationType)
        {
            try
            {
                resultStoreLock.EnterReadLock();
                // The four nulls leave those filters unset, so only the operation type filter and
                // paging apply.
                return resultStore.GetOperationHistory(jobOperationType, null, null, null, null, pageSize, page);
            }
            finally
            {
                resultStoreLock.ExitReadLock();
            }
            
        }

        public OperationHistoryPaged GetRetainedBackupVersions(int pageSize, int page)
        {
            try
            {
                resultStoreLock.EnterReadLock();
                return resultStore.GetRetainedBackupVersions(pageSize, page);
            }
            finally
            {
                resultStoreLock.ExitReadLock();
            }
        }

        public OperationHistoryPaged GetRetainedOffsiteVersions(int pageSize, int page)
        {
            try
            {
                resultStoreLock.EnterReadLock();
                return resultStore.GetRetainedOffsiteVersions(pageSize, page);
            }
            finally
            {
                resultStoreLock.ExitReadLock();
            }
        }

        public OperationHistory GetLastSuccessfulBackup()
        {
            try
            {
                resultStoreLock.EnterReadLock();
                var resultTypes = new List<ResultType>
                {
                    ResultType.Success,
                    ResultType.Warning
                };
                // Filters Backup history to Success and Warning results, so a backup that ended
                // with warnings still counts. A page size of 1 at page 0 requests the first entry
                // of the filtered history, and SingleOrDefault turns an empty page into null.
                return resultStore.GetOperationHistory(JobOperationTypes.Backup, null, null, resultTypes, null, 1, 0).OperationHistoryList
                    .SingleOrDefault();
            }
            finally
            {
                resultStoreLock.ExitReadLock();
            }
        }

        public OperationHistory GetLastSuccessfulOffsiteCopy()
        {
            try
            {
                resultStoreLock.EnterReadLock();
                var resultTypes = new List<ResultType>
                {
                    ResultType.Success,
                    ResultType.Warning
                };
                // Same query as GetLastSuccessfulBackup but for offsite copies. It yields null
                // when no successful or warning offsite copy is recorded.
                return resultStore.GetOperationHistory(JobOperationTypes.OffsiteCopy, null, null, resultTypes, null, 1, 0).OperationHistoryList
                    .SingleOrDefault();
            }
            finally
            {
                resultStoreLock.ExitReadLock();
            }
        }

        public string GetMachineName()
        {
            return Utilities.GetMachineName();
        }

        /// <summary>
        /// Gets the backup settings.
        /// </summary>
        /// <returns>BackupSettings.</returns>
        public BackupSettings GetBackupSettings()
        {
            // Read on every call from the current configuration, so it reflects the latest saved
            // or in-memory settings.
            return ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
        }

        public EmailNotifs GetEmailNotifcationSettings()
        {
            return ConfigProvider.GetInstance().GetCurrentConfig().GetNotifSettings();
        }

        public SystemSettings GetSystemSettings()
        {
            return ConfigProvider.GetInstance().GetCurrentConfig().GetSystemSettings();
        }

        /// <summary>
        /// Returns a default object of a default object type
        /// </summary>
        /// <returns>default object, cast as object</returns>
        public object GetDefaultObject(DefaultObjectTypes defaultObjectType)
        {
            // Types not handled by the switch fall through and return null.
            object defaultObject = null;

            switch (defaultObjectType)
            {
                case DefaultObjectTypes.BackupSettings:
                    // A fresh BackupSettings carries only the defaults defined by its own
                    // constructor and initialisers.
                    defaultObject = new BackupSettings();
                    break;
            }

            return defaultObject;
        }

        public bool CreateDirectory(string path, string folderName)
        {
            return DirectoryOperations.CreateDirectory(path, folderName);
        }

        public List<DirectoryDetails> ListDirectory(string root, bool ignoreHiddenOrSystem)
        {
            return DirectoryOperations.ListDirectory(root, ignoreHiddenOrSystem);
        }

        public bool SaveBackupSettings(BackupSettings backupSettings)
        {
            // Rejects offsite copying without an encryption key. Nothing is saved and no
            // background work starts when either check fails.
            if (string.IsNullOrEmpty(backupSettings.EncryptionKey) && backupSettings.AosSettings.AosEnabled)
            {
                return false;
            }

            // Also rejects offsite copying while automatic backups are off. GetNextOffsiteCopyTime
            // derives offsite times from the automatic backup times.
            if (backupSettings.AutoBackups == false && backupSettings.AosSettings.AosEnabled)
            {
                return false;
            }


            var configProvider = ConfigProvider.GetInstance();
            var settings = configProvider.GetCurrentConfig();
            // Captured before UpdateBackupSettings so the old values can be compared with the new
            // ones. Both the flag update and the background task depend on that comparison.
            var oldSettings = configProvider.GetCurrentConfig();
            settings.UpdateBackupSettings(backupSettings);
            // Must run before UpdateSettings so the first-backup flags are persisted together with
            // the new backup settings.
            UpdateStartFromScratchFlags(oldSettings, settings);
            configProvider.UpdateSettings(settings, true);

#pragma warning disable 4014
            Task.Run(() =>
            {
                DoPostSaveBackupSettingsTasks(oldSettings, backupSettings);
            });
#pragma warning restore 4014

            return true;
        }

        /// <summary>
        /// Sets the first-backup flags for whichever sides must restart their chain. The primary
        /// side restarts when the key, the encryption switch or the location changed. The secondary
        /// side restarts when the key, the offsite enabled switch or the offsite location changed.
        /// Each detected flag is reset to false so the new chain starts clean.
        /// </summary>
        private void UpdateStartFromScratchFlags(IConfigFile oldSettings, IConfigFile newSettings)
        {
            var oldBackupSettings = oldSettings.GetBackupSettings();
            var newBackupSettings = newSettings.GetBackupSettings();
            var newSystemSettings = newSettings.GetSystemSettings();
            // StartFromScratchNeeded is reused here with its reason discarded.
            // UpdateResultStoreEntries later asks the same question and uses the reason.
            if (StartFromScratchNeeded(oldBackupSettings, newBackupSettings, out _))
            {
                newSystemSettings.IsFirstPrimaryBackup = true;
                newSystemSettings.IsPrimaryStartFromScratchDetected = false;
            }

            var encryptionKeyChanged = oldBackupSettings.IsEncryptionKeyChanged(newBackupSettings);
            var isOffsiteLocationChanged = oldBackupSettings.AosSettings.IsAosEnabledSettingChanged(newBackupSettings.AosSettings) ||
                                           oldBackupSettings.AosSettings.IsAosLocationChanged(newBackupSettings.AosSettings);
            if (encryptionKeyChanged || isOffsiteLocationChanged)
            {
                newSystemSettings.IsFirstSecondaryBackup = true;
                newSystemSettings.IsSecondaryStartFromScratchDetected = false;
            }

            // Writes the changed flags back into newSettings only. The caller persists them.
            newSettings.UpdateSystemSettings(newSystemSettings);
        }

        /// <summary>
        /// Runs on the background task. Holding the write lock across both steps keeps readers of
        /// the result store from seeing entries while schedules and availability are being changed.
        /// </summary>
        private void DoPostSaveBackupSettingsTasks(IConfigFile oldSettings, BackupSettings backupSettings)
        {
            try
            {
                resultStoreLock.EnterWriteLock();

                ApplyNewSettings(oldSettings, backupSettings);
                // UpdateResultStoreEntries checks that this thread holds the write lock, so it has
                // to be called from inside this locked block.
                UpdateResultStoreEntries(oldSettings, backupSettings);
            }
            finally
            {
                resultStoreLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Applies the saved settings to the outside world in order: offsite installation ID,
        /// offsite retention, the local schedule rebuild, then a cloud sync when connected.
        /// </summary>
        private void ApplyNewSettings(IConfigFile oldSettings, BackupSettings backupSettings)
        {
            //AOS
            var newSettings = backupSettings.AosSettings;
            var oldAosSettings = oldSettings.GetBackupSettings().AosSettings;
            // Refreshes the offsite installation ID only when offsite copying was switched on or
            // off or pointed at another server. Otherwise the stored ID is kept.
            if (oldAosSettings.IsAosEnabledSettingChanged(newSettings) || oldAosSettings.IsAosLocationChanged(newSettings))
            {
                UpdateAosInstallationId(backupSettings);
            }

            //Retention
            if (newSettings.AosEnabled)
            {
                // The boolean result is discarded. A failure shows only as the warning that
                // UpdateAosRetentionPolicy logs.
                UpdateAosRetentionPolicy(backupSettings);
            }

            // Clears and re-adds the backup and retention jobs, so changed backup times take
            // effect without a restart.
            StartConfiguredSchedules(updateProgressEvent, startFromScratchDetectedEvent);
            if (CmcClientProvider.IsConnected())
            {
                cmcClientProvider.Infrastructure.SyncData();
            }
        }

        /// <summary>
        /// Clears the installation ID first. When offsite copying is disabled, or the lookup fails,
        /// the saved configuration therefore carries an empty ID.
        /// </summary>
        private void UpdateAosInstallationId(BackupSettings backupSettings)
        {
            backupSettings.AosSettings.AosLocationDetails.AosInstallationId = string.Empty;
            if (backupSettings.AosSettings.AosEnabled)
            {
                var factory = GetWindowsAgentProviderFactory();
                // The store provider is built from the primary backup location even though the ID
                // is requested from the offsite server.
                var aosLocation = new WindowsAgentLocation(backupSettings.BackupLocationDetails);
                var store = factory.GetSblStoreProvider(aosLocation, log);
                store.Init(false, true);
                var server = new AosServerDetails
                {
                    Username = backupSettings.AosSettings.AosLocationDetails.Username,
                    Password = backupSettings.AosSettings.AosLocationDetails.Password,
                    DataPort = backupSettings.AosSettings.AosLocationDetails.TransmitPort,
                    ControlPort = backupSettings.AosSettings.AosLocationDetails.ControlPort,
                    ServerAddress = backupSettings.AosSettings.AosLocationDetails.ServerAddress
                };
                try
                {
                    var aosInstallationId = store.GetAosInstallationId(server);
                    backupSettings.AosSettings.AosLocationDetails.AosInstallationId = aosInstallationId;
                }
                catch (Exception ex)
                {
                    // A lookup failure turns offsite copying off in the settings object that is
                    // persisted below, so later offsite copies stay disabled until settings are
                    // saved again.
                    backupSettings.AosSettings.AosEnabled = false;
                    log.Warn($"Failed to get AOS installation ID from {server.ServerAddress}. Offsite copies will be disabled.", ex);
                }
            }

            // Persists a second time, after SaveBackupSettings already did, so the new ID or the
            // disabled flag reaches the saved configuration.
            var provider = ConfigProvider.GetInstance();
            var settings = provider.GetCurrentConfig();
            settings.UpdateBackupSettings(backupSettings);
            provider.UpdateSettings(settings, true);
        }

        /// <summary>
        /// Marks earlier result-store entries unavailable when the saved change breaks the existing
        /// primary or offsite chain. The primary update is recorded with the new key check value,
        /// location and realm. The offsite update is recorded with the new key check value and the
        /// server address and username.
        /// </summary>
        private void UpdateResultStoreEntries(IConfigFile oldSettings, BackupSettings newBackupSettings)
        {
            // IsWriteLockHeld is per thread, so this passes only when called on the thread that
            // entered the write lock in DoPostSaveBackupSettingsTasks.
            if (!resultStoreLock.IsWriteLockHeld)
            {
                throw new InvalidOperationException("Trying to update result store without a write lock.");
            }

            var oldBackupSettings = oldSettings.GetBackupSettings();

            // Defaults used when no key applies: "0" as the key check value and the all-zero GUID
            // text as the realm ID.
            var keyCheckValue = "0";
            var realmId = Guid.Empty.ToString();
            if (StartFromScratchNeeded(oldBackupSettings, newBackupSettings, out var unavailableReason))
            {
                try
                {
                    // The key check value and the keyed realm lookup are used only when primary
                    // encryption is on and a key is set. Otherwise the realm is looked up without
                    // a key and the value stays "0".
                    if (newBackupSettings.EncryptPrimaryBackups && !string.IsNullOrEmpty(newBackupSettings.EncryptionKey))
                    {
                        using (var encryptionKey = EncryptionHelpers.CreateEncryptionKey(newBackupSettings.EncryptionKey))
                        {
                            keyCheckValue = encryptionKey.GenerateKeyCheckValue().ToString();
                            realmId = GetCurrentRealmId(newBackupSettings, encryptionKey);
                        }
                    }
                    else
                    {
                        realmId = GetCurrentRealmId(newBackupSettings);
                    }

                    // Only the two reasons from StartFromScratchNeeded reach here. A change of
                    // encryption switch or key is recorded as EncrpytionKeyChanged, and anything
                    // else as BackupLocationChanged.
                    if (unavailableReason == UnavailableReason.EncrpytionKeyChanged)
                    {
                        resultStore.SetBackupResultStartFromScratch(UnavailableReason.EncrpytionKeyChanged, keyCheckValue, newBackupSettings.BackupLocationDetails.GetCombinedFullPath(), realmId);
                    }
                    else
                    {
                        resultStore.SetBackupResultStartFromScratch(UnavailableReason.BackupLocationChanged, keyCheckValue, newBackupSettings.BackupLocationDetails.GetCombinedFullPath(), realmId);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and the offsite block below still runs.
                    log.Error("Failed to update primary backup entries in result store.", ex);
                }
            }

            var encryptionKeyChanged = oldBackupSettings.IsEncryptionKeyChanged(newBackupSettings);
            var offsiteLocationChanged = oldBackupSettings.AosSettings.IsAosLocationChanged(newBackupSettings.AosSettings);
            var offsiteEnabledSettingChanged = oldBackupSettings.AosSettings.IsAosEnabledSettingChanged(newBackupSettings.AosSettings);
            // A key change alone also restarts the offsite chain, even when the offsite server is
            // the same.
            if (encryptionKeyChanged || offsiteLocationChanged || offsiteEnabledSettingChanged)
            {
                try
                {
                    if (offsiteLocationChanged)
                    {
                        // For a location change the key check value is taken from any non-empty
                        // key, whether or not primary encryption is on. Otherwise the value left
                        // by the primary block is reused, or "0" when that block did not run.
                        if (!string.IsNullOrEmpty(newBackupSettings.EncryptionKey))
                        {
                            using (var encryptionKey = EncryptionHelpers.CreateEncryptionKey(newBackupSettings.EncryptionKey))
                            {
                                keyCheckValue = encryptionKey.GenerateKeyCheckValue().ToString();
                            }
                        }

                        resultStore.SetAosResultStartFromScratch(UnavailableReason.BackupLocationChanged, keyCheckValue, newBackupSettings.AosSettings.GetAosFullServerAddressAndUsername());
                    }
                    else
                    {
                        // This branch covers both a key change and a switch of the offsite enabled
                        // setting, and both are recorded as EncrpytionKeyChanged.
                        resultStore.SetAosResultStartFromScratch(UnavailableReason.EncrpytionKeyChanged, keyCheckValue, newBackupSettings.AosSettings.GetAosFullServerAddressAndUsername());
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Failed to update offsite copy entries in result store.", ex);
                }
            }
        }

        /// <summary>
        /// Restarts one chain on request: isPrimary picks the primary backup or the offsite copy.
        /// It sets the matching first-backup flag, persists it, then marks the old result-store
        /// entries unavailable with reason MissingRealmId.
        /// </summary>
        public void StartFromScratchSaveSystemSettings(bool isPrimary)
        {
            try
            {
                // The whole sequence runs under the write lock. Every exception is logged rather
                // than thrown, and the finally releases the lock.
                resultStoreLock.EnterWriteLock();

                var configProvider = ConfigProvider.GetInstance();
                var settings = configProvider.GetCurrentConfig();
                var systemSettings = settings.GetSystemSettings();
                if (isPrimary)
                {
                    systemSettings.IsFirstPrimaryBackup = true;
                }
                else
                {
                    systemSettings.IsFirstSecondaryBackup = true;
                }

                settings.UpdateSystemSettings(systemSettings);
                configProvider.UpdateSettings(settings, true);

                var backupSettings = settings.GetBackupSettings();

                long keyCheckValue = 0;
                // Unlike UpdateResultStoreEntries, the key check value here is always derived from
                // the configured key, without checking EncryptPrimaryBackups or whether the key is
                // empty.
                using (var encryptionKey = EncryptionHelpers.CreateEncryptionKey(backupSettings.EncryptionKey))
                {
                    keyCheckValue = encryptionKey.GenerateKeyCheckValue();
                }
                
                if (isPrimary)
                {
                    // GetCurrentRealmId does not take the result-store lock, so calling it here
                    // while the write lock is held is fine.
                    var realmId = GetCurrentRealmId(backupSettings);
                    resultStore.SetBackupResultStartFromScratch(UnavailableReason.MissingRealmId, keyCheckValue.ToString(), backupSettings.BackupLocationDetails.GetCombinedFullPath(), realmId);
                }
                else
                {
                    resultStore.SetAosResultStartFromScratch(UnavailableReason.MissingRealmId, keyCheckValue.ToString(), backupSettings.AosSettings.GetAosFullServerAddressAndUsername());
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to save system settings and updating available backups", e);
            }
            finally
            {
                resultStoreLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Start Backup and Retention schedule jobs from CONFIGURED VALUES!
        /// </summary>
        public static void StartConfiguredSchedules(EventHandler<JobProgress> updateProgressEvent, EventHandler<SfsEventArgs> startFromScratchDetectedEvent)
        {
            // Static so the background save path and other callers can rebuild schedules. The
            // configuration is reread, so the settings just saved apply.
            var backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();

            // Clearing both job types first keeps a rebuild from piling up duplicate timed jobs.
            // Jobs of other types are left alone.
            JobScheduler.Instance.ClearScheduledJobs(typeof(BackupJob));
            JobScheduler.Instance.ClearScheduledJobs(typeof(RetentionJob));

            if (backupSettings.AutoBackups)
            {
                // One BackupJob per configured time string. With times "02:00" and "18:00" two
                // jobs are scheduled.
                foreach (var backupTime in backupSettings.AutoBackupTimes)
                {
                    var backupJob = new BackupJob(updateProgressEvent, backupTime, startFromScratchDetectedEvent);
                    JobScheduler.Instance.AddJob(backupJob);
                }
            }

            if (backupSettings.RetentionPolicy)
            {
                // A single retention job runs at RetentionTime when the policy is enabled.
                var retentionJob = new RetentionJob(updateProgressEvent, backupSettings.RetentionTime);
                JobScheduler.Instance.AddJob(retentionJob);
            }
        }

        /// <summary>
        /// Start the configured Backup and Retention schedule jobs plus the WeeklyReportJob and SubscriptionJob
        /// </summary>
        public static void StartConfiguredSchedulesOnStartUp(EventHandler<JobProgress> updateProgressEvent, EventHandler<SfsEventArgs> startFromScratchDetectedEvent)
        {
            // Adds jobs without clearing any first, then also adds the weekly report and
            // subscription jobs. StartConfiguredSchedules is the variant that clears the backup
            // and retention jobs before adding them again.
            var backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();

            if (backupSettings.AutoBackups)
            {
                foreach (var backupTime in backupSettings.AutoBackupTimes)
                {
                    var backupJob = new BackupJob(updateProgressEvent, backupTime, startFromScratchDetectedEvent);
                    JobScheduler.Instance.AddJob(backupJob);
                }
            }

            if (backupSettings.RetentionPolicy)
            {
                var retentionJob = new RetentionJob(updateProgressEvent, backupSettings.RetentionTime);
                JobScheduler.Instance.AddJob(retentionJob);
            }

            var weeklyReportJob = new WeeklyReportJob();
            JobScheduler.Instance.AddJob(weeklyReportJob);

            var subscriptionJob = new SubscriptionJob();
            JobScheduler.Instance.AddJob(subscriptionJob);
        }

        /// <summary>
        /// Returns false only when updating or persisting throws, and logs the error.
        /// </summary>
        public bool SaveEmailNotifcationSettings(EmailNotifs emailNotifs)
        {
            var provider = ConfigProvider.GetInstance();
            var settings = provider.GetCurrentConfig();
            try
            {
                settings.UpdateNotifSettings(emailNotifs);
                provider.UpdateSettings(settings, true);
            }
            catch (Exception e)
            {
                log.Error("Failed to save e-mail settings", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Failures are logged and swallowed, so the caller cannot tell whether the save succeeded.
        /// </summary>
        public void SaveSystemSettings(SystemSettings systemSettings)
        {
            var provider = ConfigProvider.GetInstance();
            var settings = provider.GetCurrentConfig();
            try
            {
                settings.UpdateSystemSettings(systemSettings);
                provider.UpdateSettings(settings, true);
            }
            catch (Exception e)
            {
                log.Error("Failed to save system settings:", e);
            }
        }

        public List<Contracts.Data.DriveInfo> GetDriveList()
        {
            var driveInfoList = new List<Contracts.Data.DriveInfo>();
            // The factory returns volumes grouped per disk. Each entry's Value holds that disk's
            // partitions.
            var diskList = GetWindowsAgentProviderFactory().GetDisksAndVolumes(log);
            foreach (var disk in diskList)
            {
                foreach (var partition in disk.Value)
                {
                    var logicalDrive = partition.LogicalDrive;
                    // Keeps only partitions with a drive letter and a file system type other than
                    // NTFS. Those without a logical drive are skipped.
                    if (logicalDrive != null && partition.FileSystemType != FileSystem.FileSystemType.NTFS)
                    {
                        var driveInfo = new Contracts.Data.DriveInfo
                        {
                            DeviceId = logicalDrive.DeviceId,
                            FreeSpace = Convert.ToInt64(logicalDrive.FreeSpace),
                            FileSystem = logicalDrive.FileSystem,
                            VolumeName = logicalDrive.VolumeName,
                            VolumeSerialNumber = logicalDrive.VolumeSerialNumber,
                            Description = logicalDrive.Description
                        };
                        driveInfoList.Add(driveInfo);
                    }
                }
            }

            return driveInfoList;
        }

        public bool TestEmailNotification(MailboxSettings mailboxSettings)
        {
            // Renders the test notification from its template and sends it with the mailbox
            // settings passed in, so settings can be tried before they are saved.
            var notif = new Notifications.Notification
            {
                Type = NotifType.NotificationTest
            };
            var htmlBody = new NotifCreator(log).CreateFromTemplate(notif);
            var processedNotif = new ProcessedNotification
            {
				HtmlData = htmlBody,
            };

            return NotificationsProvider.GetInstance().SendEmail(processedNotif, mailboxSettings, true);
        }

        /// <summary>
        /// Returns full live chat data for Pro or Standard licenses, an empty LiveChat object for
        /// other editions, and null when reading the license or the lookup throws.
        /// </summary>
        public LiveChat RetrieveLiveChatInformation()
        {
            LiveChat liveChatInfo = null;
            try
            {
                var licenseInfo = ConfigProvider.GetInstance().GetCurrentConfig().GetLicenseInformation();
                if (licenseInfo.Edition == KeyEditions.Pro || licenseInfo.Edition == KeyEditions.Standard)
                {
                    liveChatInfo = SupportProvider.GetInstance().RetrieveLiveChatInformation();
                }
                else
                {
                    liveChatInfo = new LiveChat();
                    // LogLiveChat Not Allowed, License is Free
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to retrieve LiveChat information", e);
            }


            return liveChatInfo;
        }

        /// <summary>
        /// Returns null when the version lookup throws, after logging it.
        /// </summary>
        public string RetrieveProductVersion()
        {
            string productVersion = null;
            try
            {
                productVersion = Utilities.GetServiceVersion();
            }
            catch (Exception e)
            {
                log.Error("Failed to retrieve product version", e);
            }

            return productVersion;
        }

        public LicenseInformation RetrieveLicenseInformation()
        {
            return ConfigProvider.GetInstance().GetCurrentConfig().GetLicenseInformation();
        }

        /// <summary>
        /// Returns null for editions other than Pro and Standard, and also when the lookup throws.
        /// </summary>
        public List<SupportStatistic> RetrieveSupportStatistics()
        {
            List<SupportStatistic> supportStatistics = null;
            try
            {
                var licenseInfo = ConfigProvider.GetInstance().GetCurrentConfig().GetLicenseInformation();
                if (licenseInfo.Edition == KeyEditions.Pro || licenseInfo.Edition == KeyEditions.Standard)
                {
                    supportStatistics = SupportProvider.GetInstance().RetrieveSupportStatistics();
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to retrieve Support Statistics", e);
            }

            return supportStatistics;
        }

        /// <summary>
        /// Automatic checks respect the stored opt-out and the optional seven-day wait, while
        /// manual checks skip both. Every failure path returns the details object, which is left
        /// empty when the check did not run or threw.
        /// </summary>
        public CheckForUpdateDetails CheckForUpdates(bool autoCheck)
        {
            var updateDetails = new CheckForUpdateDetails();
            try
            {
                var configProvider = ConfigProvider.GetInstance();
                var currentConfig = configProvider.GetCurrentConfig();
                if (autoCheck)
                {
                    var systemSettings = currentConfig.GetSystemSettings();
                    if (!systemSettings.CheckForFutureUpdates)
                    {
                        return updateDetails;
                    }

                    // When automatically checking for updates we respect
                    // "Wait 7 days before checking for new updates setting"
                    if (systemSettings.Wait7DaysBeforeCheck)
                    {
                        // The stored timestamp is compared with UTC, matching the UtcNow written
                        // below. Example: with a last check on the 1st, a run on the 5th skips the
                        // check and a run on the 9th performs it.
                        if (systemSettings.LastCheckForUpdate.AddDays(7) < DateTime.UtcNow)
                        {
                            // Do NOT skip check.
                        }
                        else
                        {
                            return updateDetails; // Skip check.
                        }
                    }
                }

                var _ = currentConfig.GetLicenseInformation();
                var provider = LicensingProvider.GetInstance();
                // If RetrieveProductVersion returns null, the ToString call below throws and the
                // catch returns the details object unchanged.
                var productVersion = RetrieveProductVersion();
                // The out parameter replaces updateDetails with whatever the licensing provider
                // returns.
                var hasNewerProducedBeenFound = provider.CheckForUpdate(autoCheck, productVersion.ToString(), out updateDetails);
                // The timestamp is updated only after an automatic check that found a newer
                // product. A check that finds nothing starts no seven-day wait.
                if (hasNewerProducedBeenFound && autoCheck)
                {
                    var systemSettings = currentConfig.GetSystemSettings();
                    systemSettings.LastCheckForUpdate = DateTime.UtcNow;
                    currentConfig.UpdateSystemSettings(systemSettings);
                    configProvider.UpdateSettings(currentConfig, true);
                }

                return updateDetails;
            }
            catch (Exception e)
            {
                log.Error("CheckForUpdates error", e);
                return updateDetails;
            }
        }

        /// <summary>
        /// Checks Hyper-V host access by asking the host for its operating system type. Any
        /// exception maps to Failed and the returned type is discarded.
        /// </summary>
        public Contracts.Data.ConnectionStatus.ConnectionStatus TestHyperVConnection(string serverName, LoginCredentials loginCredentials)
        {
            HostConnectionDetails connectionDetails = null;
            // Remote hosts get the supplied credentials attached. For a local address the
            // credentials are only verified through AuthProvider and no connection details are
            // passed.
            if (!Utilities.IsLocalIpAddress(serverName))
            {
                connectionDetails = new HostConnectionDetails
                {
                    Domain = loginCredentials.Domain,
                    Username = loginCredentials.Username,
                    Password = loginCredentials.Password
                };
            }
            else if (AuthProvider.GetInstance().AuthenticateUser(loginCredentials) == null)
            {
                return Contracts.Data.ConnectionStatus.ConnectionStatus.InvalidCredentials;
            }

            var hostToTest = new Host
            {
                HostAddress = serverName,
                HostConnectionDetails = connectionDetails
            };

            try
            {
                GetWindowsAgentProviderFactory().GetHyperOperationsProvider(log).GetRemoteHostOperatingSystemType(hostToTest);
            }
            catch (Exception e)
            {
                log.Warn("TestHyperVConnection failed with exception", e);
                return Contracts.Data.ConnectionStatus.ConnectionStatus.Failed;
            }

            return Contracts.Data.ConnectionStatus.ConnectionStatus.Success;
        }

        /// <summary>
        /// Passes the check result through and logs it. Any exception becomes SomeException, so the
        /// caller always receives a status.
        /// </summary>
        public BackupLocationAvailablityStatus VerifyNetworkBackupLocation(string uncPath, string domain, string username,
            string password)
        {
            try
            {
                using (var traceScope = new ScopedTraceSource(log))
                {
                    var result = Utilities.CheckNetworkLocation(uncPath, domain, username, password);
                    log.Info($"Network backup location check returned: {result}");
                    return result;
                }
            }
            catch (Exception e)
            {
                log.Warn("VerifyNetworkBackupLocation threw an exception", e);
                return BackupLocationAvailablityStatus.SomeException;
            }
        }

        /// <summary>
        /// Request to stop a running job
        /// </summary>
        public bool AbortJob(string jobId)
        {
            try
            {
                // new Guid throws on a malformed ID string. The catch turns that, and any
                // scheduler error, into false.
                return JobScheduler.Instance.AbortJobById(new Guid(jobId), true);
            }
            catch (Exception e)
            {
                log.Warn("AbortJob threw an exception", e);
                return false;
            }
        }

        /// <summary>
        /// Builds the disk list the UI shows for protection choices. It lists every volume with a
        /// drive letter, marks each as supported or not, then marks as protected the supported ones
        /// named in the saved settings.
        /// </summary>
        public ProtectedDisksInfo GetProtectedDisks()
        {
            var currentConfig = ConfigProvider.GetInstance().GetCurrentConfig();
            var protectedDisksInfo = new ProtectedDisksInfo();
            var supportedDisks = new List<ProtectedDisk>();

            var settingDisksToBackup = currentConfig.GetProtectedDisks();
            var disksToBackup = settingDisksToBackup.DisksToBackup;
            var backupAllDisks = settingDisksToBackup.BackupAllDisks;

            //Step 1: Get list of system volumes
            var diskList = GetWindowsAgentProviderFactory().GetDisksAndVolumes(log);
            // Support is decided per physical disk: one spanned volume on a disk marks every
            // volume on that disk unsupported.
            foreach (var disk in diskList)
            {
                var volumes = disk.Value;
                var isSpannedVolume = false;
                // check for dynamic volume (unsupported)
                foreach (var volume1 in volumes)
                {
                    if (volume1.IsSpannedVolume)
                    {
                        isSpannedVolume = true;
                        break;
                    }
                }

                foreach (var partition in volumes)
                {
                    var logicalDrive = partition.LogicalDrive;
                    // check if the volume is associated with a drive letter
                    if (logicalDrive != null)
                    {
                        var isFixedDrive = logicalDrive.DriveTypeId == WindowsAgent.Contracts.Data.Hardware.DriveTypes.LocalDisk;
                        var isNotSpanedVolume = !isSpannedVolume;
                        var isNtfsOrRefs = partition.FileSystemType == FileSystem.FileSystemType.NTFS ||
                                           partition.FileSystemType == FileSystem.FileSystemType.ReFS;
                        // Supported means a local disk, on a disk without spanned volumes,
                        // formatted NTFS or ReFS. Example: an NTFS volume on a disk that also
                        // holds a spanned volume is listed as unsupported.
                        var isSupported = isFixedDrive && isNotSpanedVolume && isNtfsOrRefs;

                        var protectedDisk = new ProtectedDisk
                        {
                            IsProtected = false,
                            DeviceId = logicalDrive.DeviceId,
                            FreeSpace = Convert.ToInt64(logicalDrive.FreeSpace),
                            DiskSize = Convert.ToInt64(logicalDrive.Size),
                            FileSystem = logicalDrive.FileSystem,
                            Description = logicalDrive.Description,
                            VolumeId = partition.VolumeName,
                            VolumeName = logicalDrive.VolumeName,
                            VolumeSerialNumber = logicalDrive.VolumeSerialNumber,
                            IsSupported = isSupported,
                            IsSystemVolume = partition.IsSystemVolume
                        };
                        // Unsupported volumes are still added so the UI can show them. Only
                        // IsSupported distinguishes them.
                        supportedDisks.Add(protectedDisk);
                    }
                }
            }

            // Step 2: Check if this drives is supposed to get protected
            foreach (var disk in disksToBackup)
            {
                // Matches the saved IDs against VolumeId, the partition's volume name, and marks
                // only supported matches. A saved ID for a volume that is now unsupported or
                // absent marks nothing.
                supportedDisks.FindAll(x => (x.VolumeId == disk) && x.IsSupported).ToList().ForEach(x => { x.IsProtected = true; });
            }

            // Step 3: Return ProtectedDisksInfo Object
            protectedDisksInfo.AllDisksBackedUp = backupAllDisks;
            // BackupAllDisks is passed through as AllDisksBackedUp and does not set IsProtected on
            // the individual disks.
            protectedDisksInfo.ProtectedDisks = supportedDisks;

            return protectedDisksInfo;
        }


        public void SaveProtectedDisks(ProtectedDisks disksToBackup)
        {
            var settings = ConfigProvider.GetInstance().GetCurrentConfig();
            settings.UpdateProtectedDisks(disksToBackup);
            // The new disk selection is persisted immediately, without validation against the
            // current volume list.
            ConfigProvider.GetInstance().UpdateSettings(settings, true);
        }

        /// <summary>
        /// Opens the store at the given location and lists the restorable volumes of one realm
        /// version. The encryption key comes from the current settings unless a version-specific
        /// key overrides it.
        /// </summary>
        public Dictionary<DiskResult, List<SavedVolumeDetails>> GetDrivesAvailableForRestore(LocationDetails locationDetails, Guid realmId, DateTime timeStamp, bool requiresEncryption, string encryptionKeyForVersion = null)
        {
            var factory = GetWindowsAgentProviderFactory();
            var backupLocation = new WindowsAgentLocation(locationDetails);
            var store = factory.GetSblStoreProvider(backupLocation, log);
            store.Init(true, true);

            var backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
            EncryptionKey encryptionKey = null;

            if (!string.IsNullOrEmpty(backupSettings.EncryptionKey))
            {
                encryptionKey = EncryptionHelpers.CreateEncryptionKey(backupSettings.EncryptionKey);
            }

            // Override the Settings-based key if the Restore Version key is required
            if (requiresEncryption)
            {
                // The override applies only when encryption is required and a version key was
                // given. Otherwise the settings key, or null when none is set, is passed on.
                if (!string.IsNullOrEmpty(encryptionKeyForVersion))
                {
                    encryptionKey = EncryptionHelpers.CreateEncryptionKey(encryptionKeyForVersion);
                }
            }

            return store.GetVolumesAvailableForRestore(realmId, timeStamp, encryptionKey);
        }

        /// <summary>
        /// Server locations are offsite and take the AOS path. All others read the realms stored at
        /// the given location.
        /// </summary>
        public List<RestorableServerDetails> GetRestorableServers(LocationDetails locationDetails)
        {
            if (locationDetails.LocationType == WindowsAgent.Contracts.Data.LocationType.Server)
            {
                return GetRestorableServersAos(locationDetails);
            }

            var settings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();

            var factory = GetWindowsAgentProviderFactory();
            var backupLocation = new WindowsAgentLocation(locationDetails);
            var store = factory.GetSblStoreProvider(backupLocation, log);
            store.Init(true, true);
            List<StoreRealmDetails> storeRealmDetailsList = store.GetServersAvailableForRestore();

            var restorableServerDetailsList = new List<RestorableServerDetails>();
            // Merges realms by machine name, keeps the newest LatestVersion per machine and adds
            // one realm entry per realm. Example: realms A and B for the same machine with
            // versions on the 3rd and the 5th give one server entry with LatestVersion the 5th and
            // two realm entries.
            foreach (var storeRealmDetails in storeRealmDetailsList)
            {
                var restorableServerDetails =
                    restorableServerDetailsList.Find(server => server.MachineName == storeRealmDetails.MachineName);

                if (restorableServerDetails == null)
                {
                    restorableServerDetails = new RestorableServerDetails {MachineName = storeRealmDetails.MachineName};
                    restorableServerDetailsList.Add(restorableServerDetails);
                }

                if (restorableServerDetails.LatestVersion == null ||
                    (restorableServerDetails.LatestVersion < storeRealmDetails.LatestVersion))
                {
                    restorableServerDetails.LatestVersion = storeRealmDetails.LatestVersion;
                }

                var restorableRealmDetails = new RestorableRealmDetails
                {
                    EntityDetails = storeRealmDetails.EntityDetails,
                    IsEncrypted = storeRealmDetails.KeyCheckValue != 0,
                    IsNewEncryptionKeyNeeded = storeRealmDetails.KeyCheckValue != 0
                };

                restorableServerDetails.RealmDetailsList.Add(restorableRealmDetails);
            }

            return restorableServerDetailsList;
        }

        /// <summary>
        /// The local store provider is opened on the configured primary backup location. The
        /// offsite server comes from locationDetails, whose Path is used as the server address.
        /// </summary>
        public List<RestorableServerDetails> GetRestorableServersAos(LocationDetails locationDetails)
        {
            var backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();

            var factory = GetWindowsAgentProviderFactory();
            var backupLocation = new WindowsAgentLocation(backupSettings.BackupLocationDetails);
            var store = factory.GetSblStoreProvider(backupLocation, log);
            store.Init(true, true);
            var server = new AosServerDetails
            {
                DataPort = locationDetails.DataPort,
                ServerAddress = locationDetails.Path,
                ControlPort = locationDetails.ControlPort,
                Username = locationDetails.NetworkCredentials.Username,
                Password = locationDetails.NetworkCredentials.Password
            };
            List<StoreRealmDetails> storeRealmDetailsList = store.GetServersAvailableForRestoreAos(server);

            var restorableServerDetailsList = new List<RestorableServerDetails>();
            foreach (var storeRealmDetails in storeRealmDetailsList)
            {
                var restorableServerDetails =
                    restorableServerDetailsList.Find(restorableServer => restorableServer.MachineName == storeRealmDetails.MachineName);

                if (restorableServerDetails == null)
                {
                    restorableServerDetails = new RestorableServerDetails { MachineName = storeRealmDetails.MachineName };
                    restorableServerDetailsList.Add(restorableServerDetails);
                }

                if (restorableServerDetails.LatestVersion == null ||
                    (restorableServerDetails.LatestVersion < storeRealmDetails.LatestVersion))
                {
                    restorableServerDetails.LatestVersion = storeRealmDetails.LatestVersion;
                }

                var restorableRealmDetails = new RestorableRealmDetails
                {
                    EntityDetails = storeRealmDetails.EntityDetails,
                    IsEncrypted = storeRealmDetails.KeyCheckValue != 0,
                    IsNewEncryptionKeyNeeded = storeRealmDetails.KeyCheckValue != 0
                };

                restorableServerDetails.RealmDetailsList.Add(restorableRealmDetails);
            }

            return restorableServerDetailsList;
        }

        /// <summary>
        /// True only when a version timestamp exactly equals selectedVersion. A difference of a
        /// single tick counts as unavailable.
        /// </summary>
        public bool IsRestoreVersionAvailableAos(LocationDetails locationDetails, string entityDetails, DateTime selectedVersion)
        {
            var backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();

            var factory = GetWindowsAgentProviderFactory();
            var backupLocation = new WindowsAgentLocation(backupSettings.BackupLocationDetails);
            var store = factory.GetSblStoreProvider(backupLocation, log);

            store.Init(true, true);
            var server = new AosServerDetails
            {
                DataPort = locationDetails.DataPort,
                ServerAddress = locationDetails.Path,
                ControlPort = locationDetails.ControlPort,
                Username = locationDetails.NetworkCredentials.Username,
                Password = locationDetails.NetworkCredentials.Password
            };

            return store.GetAllVersionsAos(server, entityDetails).Any(c => c.VersionTimestamp == selectedVersion);
        }

        /// <summary>
        /// Returns every version timestamp per realm, keyed by the realm's EntityDetails string. A
        /// realm listed twice simply overwrites its own entry.
        /// </summary>
        public Dictionary<string, List<DateTime>> GetRestorableVersions(LocationDetails locationDetails, RestorableServerDetails restorableServerDetails)
        {
            if (locationDetails.LocationType == WindowsAgent.Contracts.Data.LocationType.Server)
            {
                return GetRestorableVersionsAos(locationDetails, restorableServerDetails);
            }

            var restorableVersions = new Dictionary<string, List<DateTime>>();

            var factory = GetWindowsAgentProviderFactory();
            var backupLocation = new WindowsAgentLocation(locationDetails);
            var store = factory.GetSblStoreProvider(backupLocation, log);
            store.Init(true, true);
            foreach (var restorableRealmDetails in restorableServerDetails.RealmDetailsList)
            {
                var entityDetails = restorableRealmDetails.EntityDetails;
                List<DateTime> dateTimeList = store.GetAllVersions(entityDetails);
                restorableVersions[entityDetails] = dateTimeList;
            }

            return restorableVersions;
        }

        /// <summary>
        /// For offsite locations EntityDetails holds JSON that is deserialised to
        /// RestorableServerDetailsAos. Only versions whose key check value equals the one in that
        /// JSON are listed, so versions made with another key are omitted.
        /// </summary>
        public Dictionary<string,List<DateTime>> GetRestorableVersionsAos(LocationDetails locationDetails, RestorableServerDetails restorableServerDetails)
        {
            var server = new AosServerDetails
            {
                DataPort = locationDetails.DataPort,
                ServerAddress = locationDetails.Path,
                ControlPort = locationDetails.ControlPort,
                Username = locationDetails.NetworkCredentials.Username,
                Password = locationDetails.NetworkCredentials.Password
            };

            var restorableVersions = new Dictionary<string, List<DateTime>>();

            var factory = GetWindowsAgentProviderFactory();
            var backupLocation = new WindowsAgentLocation(locationDetails);
            var store = factory.GetSblStoreProvider(backupLocation, log);
            store.Init(false, false);
            
            foreach (var restorableRealmDetails in restorableServerDetails.RealmDetailsList)
            {
                var entityDetails = restorableRealmDetails.EntityDetails;
                var availableIndexVersions = store.GetAllVersionsAos(server, entityDetails);
                var restorableServerDetailsAos = Lannoto.Common.Utils.Serialization.JsonSerializerHelper.DeserializeFromString<RestorableServerDetailsAos>(entityDetails);
                // Each realm gets a list even when no version matches, so the caller sees an empty
                // list rather than a missing key.
                restorableVersions[entityDetails] = new List<DateTime>();
                foreach (var version in availableIndexVersions)
                {
                    if (version.KeyCheckValue == restorableServerDetailsAos.KeyCheckValue)
                    {
                        restorableVersions[entityDetails].Add(version.VersionTimestamp);
                    }
                }
            }

            return restorableVersions;
        }

        /// <summary>
        /// Similar to GetRestorableVersions but include Restorable RealmDetails Dictionary key instead of just string of EntityDetails
        /// </summary>
        public Dictionary<RestorableRealmDetails, List<DateTime>> GetRestorableVersionsAndRealmDetails(LocationDetails locationDetails, RestorableServerDetails restorableServerDetails)
        {
            if (locationDetails.LocationType == WindowsAgent.Contracts.Data.LocationType.Server)
            {
                return GetRestorableVersionsAndRealmDetailsAos(locationDetails, restorableServerDetails);
            }

            var restorableVersions = new Dictionary<RestorableRealmDetails, List<DateTime>>();

            var factory = GetWindowsAgentProviderFactory();
            var backupLocation = new WindowsAgentLocation(locationDetails);
            var store = factory.GetSblStoreProvider(backupLocation, log);
            store.Init(true, true);
            foreach (var restorableRealmDetails in restorableServerDetails.RealmDetailsList)
            {
                List<DateTime> dateTimeList = store.GetAllVersions(restorableRealmDetails.EntityDetails);
                restorableVersions[restorableRealmDetails] = dateTimeList;
            }

            return restorableVersions;
        }

        /// <summary>
        /// Same filtering as GetRestorableVersionsAos, but keyed by the realm details object
        /// instead of its EntityDetails string.
        /// </summary>
        private Dictionary<RestorableRealmDetails, List<DateTime>> GetRestorableVersionsAndRealmDetailsAos(LocationDetails locationDetails, RestorableServerDetails restorableServerDetails)
        {
            var server = new AosServerDetails
            {
                DataPort = locationDetails.DataPort,
                ServerAddress = locationDetails.Path,
                ControlPort = locationDetails.ControlPort,
                Username = locationDetails.NetworkCredentials.Username,
                Password = locationDetails.NetworkCredentials.Password
            };

            var restorableVersions = new Dictionary<RestorableRealmDetails, List<DateTime>>();

            var factory = GetWindowsAgentProviderFactory();
            var backupLocation = new WindowsAgentLocation(locationDetails);
            var store = factory.GetSblStoreProvider(backupLocation, log);
            store.Init(true, true);

            foreach (var restorableRealmDetails in restorableServerDetails.RealmDetailsList)
            {
                var entityDetails = restorableRealmDetails.EntityDetails;
                var availableIndexVersions = store.GetAllVersionsAos(server, entityDetails);
                var restorableServerDetailsAos = Lannoto.Common.Utils.Serialization.JsonSerializerHelper.DeserializeFromString<RestorableServerDetailsAos>(entityDetails);
                restorableVersions[restorableRealmDetails] = new List<DateTime>();
                foreach (var version in availableIndexVersions)
                {
                    if (version.KeyCheckValue == restorableServerDetailsAos.KeyCheckValue)
                    {
                        restorableVersions[restorableRealmDetails].Add(version.VersionTimestamp);
                    }
                }
            }

            return restorableVersions;
        }


        public string GetConfigFile()
        {
           // Returns whatever SaveSettings produces for the current configuration, as the
           // counterpart of UpdateConfigFile.
           return ConfigProvider.GetInstance().SaveSettings();
        }

        /// <summary>
        /// Loads the JSON into the configuration provider and then writes it to disk. The result
        /// reflects only the disk write.
        /// </summary>
        public bool UpdateConfigFile(string jsonConfig)
        {
            var cp = ConfigProvider.GetInstance();
            cp.LoadSettings(jsonConfig);
            return cp.SaveSettingsToDisk();
        }

        /// <summary>
        /// Start Backup on demand
        /// </summary>
        public Guid StartBackup()
        {
            var jobId = Guid.Empty;
            try
            {
                // This constructor takes no backup time, unlike the scheduled jobs. Guid.Empty is
                // returned when creating or queueing the job throws.
                var backupJob = new BackupJob(updateProgressEvent, startFromScratchDetectedEvent);
                JobScheduler.Instance.AddJob(backupJob);
                jobId = backupJob.JobId;
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | StartBackup | Error", e);
            }

            return jobId;
        }

        /// <summary>
        /// Start Retention Cleanup
        /// </summary>
        public Guid StartRetentionCleanup()
        {
            var jobId = Guid.Empty;
            try
            {
                // Guid.Empty is returned if creating or queueing the job fails, so callers can
                // test for it.
                var retentionJob = new RetentionJob(updateProgressEvent);
                JobScheduler.Instance.AddJob(retentionJob);
                jobId = retentionJob.JobId;
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | StartRetentionCleanup | Error", e);
            }

            return jobId;
        }

        /// <summary>
        /// Start Restore
        /// </summary>
        public Guid StartRestore(RestoreDetails restoreDetails)
        {
            var jobId = Guid.Empty;
            try
            {
                Job restoreJob;
                // A server location means an offsite restore and needs OffsiteRestoreJob. Every
                // other location type uses RestoreJob.
                if (restoreDetails.BackupLocation.LocationType == WindowsAgent.Contracts.Data.LocationType.Server)
                {
                    restoreJob = new OffsiteRestoreJob(restoreDetails, updateProgressEvent);
                }
                else
                {
                    restoreJob = new RestoreJob(restoreDetails, updateProgressEvent);
                }
                
                JobScheduler.Instance.AddJob(restoreJob);
                jobId = restoreJob.JobId;
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | StartRestore | Error", e);
            }

            return jobId;
        }

        /// <summary>
        /// Start Offsite Copy
        /// </summary>
        public Guid StartOffsiteCopy(bool resetPermissionGranted)
        {
            var jobId = Guid.Empty;
            try
            {
                // resetPermissionGranted is passed through to the job. Guid.Empty signals that the
                // job could not be created or queued.
                var offsiteCopyJob = new OffsiteCopyJob(resetPermissionGranted, updateProgressEvent, startFromScratchDetectedEvent, false);
                JobScheduler.Instance.AddJob(offsiteCopyJob);
                jobId = offsiteCopyJob.JobId;
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | StartOffsiteCopy | Error", e);
            }

            return jobId;
        }

        public long GetCurrentMachineRamSize()
        {
            // Returns 0 when reading the memory size throws.
            long memorySize = 0;
            try
            {
                memorySize = Utilities.GetCurrentMachineRamSize();
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | GetCurrentMachineRamSize | Error", e);
            }

            return memorySize;
        }

        /// <summary>
        /// Checks a candidate password against stored backup data. Offsite realms compare the key
        /// check value held in the EntityDetails JSON. Other locations parse EntityDetails as a
        /// realm GUID and let the store verify the key.
        /// </summary>
        public bool TestEncryptionKey(LocationDetails locationDetails, string entityDetails, string password)
        {
            long calculatedKeyCheckValue;
            using (var encryptionKey = EncryptionHelpers.CreateEncryptionKey(password))
            {
                if (locationDetails.LocationType == WindowsAgent.Contracts.Data.LocationType.Server)
                {
                    var restorableServerDetailsAos = Lannoto.Common.Utils.Serialization.JsonSerializerHelper.DeserializeFromString<RestorableServerDetailsAos>(entityDetails);
                    var knownKeyCheckValue = restorableServerDetailsAos.KeyCheckValue;
                    calculatedKeyCheckValue = encryptionKey.GenerateKeyCheckValue();
                    // The key check value is compared as text: the calculated long is converted
                    // with ToString before the comparison.
                    return knownKeyCheckValue == calculatedKeyCheckValue.ToString();
                }

                // Guid.Parse throws FormatException for non-GUID details, and nothing here catches
                // it.
                var realmId = Guid.Parse(entityDetails);
                var factory = GetWindowsAgentProviderFactory();
                var backupLocation = new WindowsAgentLocation(locationDetails);
                var store = factory.GetSblStoreProvider(backupLocation, log);
                store.Init(true, true);
                return store.VerifyEncryptionKey(realmId, encryptionKey);
            }
        }

        public bool TestCurrentEncryptionKey(string encryptionKey)
        {
            var cp = new CryptographyProvider();
            cp.ProtectString(encryptionKey);
            // Compares the supplied text with the saved key using ordinal string equality.
            return ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings().EncryptionKey ==
                   encryptionKey;
        }

        public AosConnectionStatus TestAosConnection(string serverAddress, string username, string password, int controlPort, int dataPort)
        {
            try
            {
                // A username with a blank password falls back to the saved offsite password, so a
                // form that leaves the password blank is tested with the stored one.
                if (!string.IsNullOrWhiteSpace(username) && string.IsNullOrWhiteSpace(password))
                {
                    password = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings().AosSettings.AosLocationDetails.Password;
                }

                AosHelpers.TestConnection(serverAddress, username, password, controlPort, dataPort, log);
                return AosConnectionStatus.Connected;
            }
            catch (MessageSecurityException ex)
            {
                log.Error("Error in TestAosConnection. Invalid credentials.", ex);
                return AosConnectionStatus.IncorrectCredentials;
            }
            catch (AosV7Exception ex)
            {
                // A protocol version mismatch reported by the server maps to Unsupported. Every
                // other server error maps to NotConnected, without logging.
                if (ex.Key == "ProductProtocolVersionMismatch")
                {
                    return AosConnectionStatus.Unsupported;
                }
                return AosConnectionStatus.NotConnected;
            }
            catch (Exception ex)
            {
                log.Error("Error in TestAosConnection.", ex);
            }

            return AosConnectionStatus.NotConnected;
        }

        /// <summary>
        /// Reports are generated only for Pro and Standard editions. True means the request was
        /// made without throwing, not that the report is finished.
        /// </summary>
        public bool GenerateErrorReport(ErrorReportDetails errorReportDetails)
        {
            var reportGenerated = false;
            try
            {
                var licenseInfo = ConfigProvider.GetInstance().GetCurrentConfig().GetLicenseInformation();
                if (licenseInfo.Edition == KeyEditions.Pro || licenseInfo.Edition == KeyEditions.Standard)
                {
                    ErrorReporterProvider.GetInstance().GenerateReportAsync(errorReportDetails, null);
                    reportGenerated = true;
                }
                else
                {
                    log.Warn("Can not generate error report due to license type");
                    // No error report will be generated for free version users.
                }
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | GenerateErrorReport | Error", e);
            }

            return reportGenerated;
        }

        public bool AbortErrorReport()
        {
            var reportAborted = false;
            try
            {
                ErrorReporterProvider.GetInstance().AbortErrorReport();
                reportAborted = true;
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | AbortErrorReport | Error", e);
            }

            return reportAborted;
        }

        /// <summary>
        /// Same edition gate as GenerateErrorReport. True means the upload call returned without
        /// throwing.
        /// </summary>
        public bool UploadErrorReport(ErrorReportDetails errorReportDetails)
        {
            var reportUploaded = false;
            try
            {
                var licenseInfo = ConfigProvider.GetInstance().GetCurrentConfig().GetLicenseInformation();
                if (licenseInfo.Edition == KeyEditions.Pro || licenseInfo.Edition == KeyEditions.Standard)
                {
                    ErrorReporterProvider.GetInstance().UploadErrorReportAsync(errorReportDetails);
                    reportUploaded = true;
                }
                else
                {
                    log.Warn("Can not upload error report due to license type");
                    // No error report will be uploaded for free version users.
                }
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | UploadErrorReport | Error", e);
            }

            return reportUploaded;
        }

        public bool LaunchErrorToolExternally()
        {
            var _launchedExternally = false;
            try
            {
                ErrorReporterProvider.GetInstance().LaunchToolExternally();
                _launchedExternally = true;
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | LaunchErrorToolExternally | Error", e);
            }

            return _launchedExternally;
        }

        /// <summary>
        /// A cloud-registered product accepts keys only when fromCMC is set. Re-entering the key
        /// already stored returns None without contacting licensing.
        /// </summary>
        public CannotUseLicenseKeyReason ActivateLicenseKey(string signedLicense, bool fromCMC = false)
        {
            if (CmcClientProvider.IsRegistered() && !fromCMC)
            {
                return CannotUseLicenseKeyReason.ProductConnectedToCloud;
            }

            var licenseInfo = ConfigProvider.GetInstance().GetCurrentConfig().GetLicenseInformation();
            if (!string.IsNullOrEmpty(licenseInfo.LicenseKey) && licenseInfo.LicenseKey.Equals(signedLicense))
            {
                return CannotUseLicenseKeyReason.None;
            }

            return LicensingProvider.GetInstance().ActivateKey(signedLicense, fromCMC);
        }

        public OsVersionInfo GetLocalOsVersionInfo()
        {
            return osVersionInfo;
        }

        public bool IsLocalAddress(string address)
        {
            return NetworkHelpers.IsLocalMachine(address);
        }

        public PhysicalServerMspDetailsBrief GetMspDetails(PhysicalServerAuthenticationDetailsBrief physicalServerAuthenticationDetails)
        {
            PhysicalServerMspDetailsBrief physicalServerMspDetailsBrief = null;
            try
            {
                physicalServerMspDetailsBrief = cmcClientProvider.Access.GetMspDetails(physicalServerAuthenticationDetails);
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | GetMspDetails | Error", e);
            }

            return physicalServerMspDetailsBrief;
        }

        /// <summary>
        /// Registers with the cloud and, on success, connects the socket and persists
        /// IsAPBRegistered. The subscription license is then fetched even when registration
        /// returned false. The return value reflects registration alone.
        /// </summary>
        public bool Register(string customerEntityId)
        {
            var registered = false;
            try
            {
                registered = cmcClientProvider.Access.Register(customerEntityId);

                if (registered)
                {
                    cmcClientProvider.SocketClient.ConnectAsync();
                    var provider = ConfigProvider.GetInstance();
                    var settings = provider.GetCurrentConfig();
                    var licenseInfo = settings.GetLicenseInformation();
                
                    licenseInfo.IsAPBRegistered = true;
                    settings.UpdateLicenseInformation(licenseInfo);

                    provider.UpdateSettings(settings, true);
                }

                var physicalServerLicenseKeyBrief = cmcClientProvider.Licensing.RetrieveLatestSubscriptionBasedLicenseKey();
                if (physicalServerLicenseKeyBrief != null)
                {
                    var licensingProvider = LicensingProvider.GetInstance();
                    // An empty key from the cloud removes the local license, and a non-empty one
                    // is activated as coming from the cloud.
                    if (string.IsNullOrEmpty(physicalServerLicenseKeyBrief.Key))
                    {
                        log.Info("Received empty key after registering, clearing license");
                        licensingProvider.RemoveLicense();
                    }
                    else
                    {
                        licensingProvider.ActivateKey(physicalServerLicenseKeyBrief.Key, fromCMC: true);
                    }

                    cmcClientProvider.Infrastructure.SyncData();
                }
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | Register | Error", e);
            }

            return registered;
        }

        private WindowsAgent.Factory.Providers GetWindowsAgentProviderFactory()
        {
            // A new factory is built on each call, rooted at the product data directory, so
            // callers never share provider instances.
            return new WindowsAgent.Factory.Providers(Directories.ApbDataDirectory.ToString());
        }

        /// <summary>
        /// Computes the next automatic backup from the configured times of day, in local time. It
        /// returns null when automatic backups are off or no times are set.
        /// </summary>
        public DateTime? GetNextBackupTime()
        {
            DateTime? nextBackup = null;

            var currentTime = DateTime.Now;

            var backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();

            if (backupSettings.AutoBackups)
            {
                foreach (var backupTime in backupSettings.AutoBackupTimes)
                {
                    // DateTime.Parse of a time-only string yields that time on today's date.
                    // Example: at 14:00, "02:00" moves to 02:00 tomorrow and "18:00" stays at
                    // 18:00 today, so today 18:00 is returned.
                    var backupTimeToday = DateTime.Parse(backupTime);
                    if (backupTimeToday < currentTime)
                    {
                        backupTimeToday = backupTimeToday.AddDays(1);
                    }

                    // A time exactly equal to now is neither moved forward nor accepted, so it is
                    // skipped.
                    if (backupTimeToday > currentTime)
                    {
                        if (!nextBackup.HasValue || nextBackup.Value > backupTimeToday)
                        {
                            nextBackup = backupTimeToday;
                        }
                    }
                }
            }

            return nextBackup;
        }

        /// <summary>
        /// Offsite copy times follow the automatic backup times. The result is null when offsite
        /// copying is disabled or automatic backups are off.
        /// </summary>
        public DateTime? GetNextOffsiteCopyTime()
        {
            var backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();

            if (!backupSettings.AosSettings.AosEnabled)
            {
                return null;
            }

            DateTime? nextAosBackup = null;
            var currentTime = DateTime.Now;

            if (backupSettings.AutoBackups)
            {
                foreach (var backupTime in backupSettings.AutoBackupTimes)
                {
                    var backupTimeToday = DateTime.Parse(backupTime);
                    if (backupTimeToday < currentTime)
                    {
                        backupTimeToday = backupTimeToday.AddDays(1);
                    }

                    // Unlike GetNextBackupTime there is no strictly-later check, so a time equal
                    // to now is returned as it is.
                    if (!nextAosBackup.HasValue || nextAosBackup.Value > backupTimeToday)
                    {
                        nextAosBackup = backupTimeToday;
                    }
                }
            }

            return nextAosBackup;
        }

        /// <summary>
        /// Sends the offsite retention policy to the server for the primary backup realm. It
        /// returns false, after a logged warning, when the realm cannot be found or the server
        /// rejects the policy.
        /// </summary>
        private bool UpdateAosRetentionPolicy(BackupSettings backupSettings)
        {
            var factory = GetWindowsAgentProviderFactory();
            var backupLocation = new WindowsAgentLocation(backupSettings.BackupLocationDetails);
            var store = factory.GetSblStoreProvider(backupLocation, log);
            store.Init(false, true);

            var realmId = Guid.Empty;
            try
            {
                // The realm is looked up with a key made from the configured key, whatever the
                // EncryptPrimaryBackups setting.
                using (var encryptionKey = EncryptionHelpers.CreateEncryptionKey(backupSettings.EncryptionKey))
                {
                    realmId = store.FindRealmId(encryptionKey, false);
                }
            }
            catch (Exception ex)
            {
                log.Warn("Failed to get primary backup realm ID. Make sure a valid primary backup can be found using the current configuration.", ex);
                return false;
            }

            var aosSettings = backupSettings.AosSettings;
            var server = new AosServerDetails
            {
                Username = aosSettings.AosLocationDetails.Username,
                Password = aosSettings.AosLocationDetails.Password,
                DataPort = aosSettings.AosLocationDetails.TransmitPort,
                ControlPort = aosSettings.AosLocationDetails.ControlPort,
                ServerAddress = aosSettings.AosLocationDetails.ServerAddress
            };

            var retentionDays = aosSettings.RetentionDays;
            if (!aosSettings.AosRetention)
            {
                // Sends 0 days when offsite retention is switched off. The configured day count is
                // ignored in that case.
                retentionDays = 0;
            }

            try
            { 
                store.SetAosRetentionPolicy(server, realmId, retentionDays);
            }
            catch (Exception ex)
            {
                log.Warn("Failed to set retention policy on AOS.", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the realm of the configured primary backup and asks the result store whether it is
        /// available. Any failure yields false.
        /// </summary>
        public bool IsPrimaryBackupAvailable()
        {
            var settings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
            var factory = GetWindowsAgentProviderFactory();
            var backupLocation = new WindowsAgentLocation(settings.BackupLocationDetails);
            var store = factory.GetSblStoreProvider(backupLocation, log);
            store.Init(false, true);

            EncryptionKey encryptionKey = null;
            if (settings.EncryptPrimaryBackups && !string.IsNullOrEmpty(settings.EncryptionKey))
            {
                encryptionKey = EncryptionHelpers.CreateEncryptionKey(settings.EncryptionKey);
            }

            try
            {
                // FindRealmId runs before the lock is taken. If it throws, no lock is held, which
                // is why the finally checks IsReadLockHeld before exiting.
                var realmId = store.FindRealmId(encryptionKey, false);
                resultStoreLock.EnterReadLock();
                return resultStore.IsPrimaryBackupAvailable(realmId);
            }
            catch
            {
                // The bare catch also covers lock errors and logs no exception details.
                log.Warn("Failed to get primary backup is availability.");
                return false;
            }
            finally
            {
                if (resultStoreLock.IsReadLockHeld)
                {
                    resultStoreLock.ExitReadLock();
                }
            }
        }

        public CmcSettings GetCmcSettings()
        {
            return ConfigProvider.GetInstance().GetCurrentConfig().GetCmcSettings();
        }

        public CmcConnectionState GetCmcConnectionState()
        {
            // Returns the last state recorded on the client type. No new connection attempt is
            // made.
            return CmcClientProvider.LatestCmcConnectionStateUpdate;
        }

        public PhysicalServerMspDetailsBrief GetCachedMspDetails()
        {
            // Reads the MSP details cached in configuration, without a network call, unlike
            // GetMspDetails.
            return ConfigProvider.GetInstance().GetCurrentConfig().GetCmcSettings().MspDetails;
        }

        public void ConnectToSocket()
        {
            try
            {
                // Only exceptions thrown while starting the connection are caught here. The
                // outcome of the connection attempt itself is not awaited.
                cmcClientProvider.SocketClient.ConnectAsync();
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | ConnectToSocket | Error", e);
            }
        }

        public bool UnRegister()
        {
            var unregistered = false;
            try
            {
                // Returns false when the unregister call fails or throws. The stored
                // IsAPBRegistered flag is not changed here.
                unregistered = cmcClientProvider.Access.Unregister();
            }
            catch (Exception e)
            {
                log.Error("UIFunctions | UnRegister | Error", e);
            }

            return unregistered;
        }

        /// <summary>
        /// A change of the encryption switch or the key takes precedence over a location change in
        /// the reported reason. Example: changing both key and path yields EncrpytionKeyChanged.
        /// </summary>
        private bool StartFromScratchNeeded(BackupSettings oldBackupSettings, BackupSettings newBackupSettings, out UnavailableReason unavailableReason)
        {
            unavailableReason = UnavailableReason.Available;
            if ((oldBackupSettings.EncryptPrimaryBackups != newBackupSettings.EncryptPrimaryBackups) ||
                (oldBackupSettings.IsEncryptionKeyChanged(newBackupSettings)))
            {
                unavailableReason = UnavailableReason.EncrpytionKeyChanged;
                return true;
            }
            
            if (BackupLocationChanged(oldBackupSettings.BackupLocationDetails, newBackupSettings.BackupLocationDetails))
            {
                unavailableReason = UnavailableReason.BackupLocationChanged;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Location counts as changed when either the volume ID or the path string differs. The
        /// comparison uses ordinal string equality, so a case-only change of the path counts too.
        /// </summary>
        private bool BackupLocationChanged(LocationDetails oldLocationDetails, LocationDetails newLocationDetails)
        {
            if (oldLocationDetails.VolumeId != newLocationDetails.VolumeId)
            {
                return true;
            }

            if (oldLocationDetails.Path != newLocationDetails.Path)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up the primary realm at the configured location and returns its GUID as text. Any
        /// lookup failure yields the all-zero GUID text.
        /// </summary>
        private string GetCurrentRealmId(BackupSettings backupSettings, EncryptionKey encryptionKey = null)
        {
            // Appends a separator to a path without one, for example "E:" becomes "E:\". This
            // changes the settings object passed in, which callers may persist later.
            if (!backupSettings.BackupLocationDetails.Path.Contains(Path.DirectorySeparatorChar))
            {
                backupSettings.BackupLocationDetails.Path += "\\";
            }
            var factory = GetWindowsAgentProviderFactory();
            var backupLocation = new WindowsAgentLocation(backupSettings.BackupLocationDetails);
            var store = factory.GetSblStoreProvider(backupLocation, log);
            store.Init(false, true);

            // A key passed in by the caller wins. One is built from settings only when primary
            // encryption is on, a key is set and none was supplied.
            if (backupSettings.EncryptPrimaryBackups && !string.IsNullOrEmpty(backupSettings.EncryptionKey) && encryptionKey == null)
            {
                encryptionKey = EncryptionHelpers.CreateEncryptionKey(backupSettings.EncryptionKey);
            }

            var realmId = Guid.Empty;
            try
            {
                realmId = store.FindRealmId(encryptionKey, false);
            }
            catch
            {
                // ignored
            }
            
            return realmId.ToString();
        }
    }
}
