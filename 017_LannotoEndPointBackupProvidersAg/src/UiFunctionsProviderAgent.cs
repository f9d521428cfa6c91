namespace Lannoto.EndPointBackup.Providers.Agent.UIFunctions
{
    #region

    using Lannoto.Common.Encryption;
    using Lannoto.Common.JobScheduler;
    using Lannoto.Common.Tracing;
    using Lannoto.Common.Tracing.Sources;
    using Lannoto.EndPointBackup.Contracts.Data;
    using Lannoto.EndPointBackup.Contracts.Data.LocationManagement;
    using Lannoto.EndPointBackup.Contracts.Interfaces;
    using Lannoto.EndPointBackup.Providers.Agent.Config;
    using Lannoto.EndPointBackup.Providers.Agent.ErrorReporter;
    using Lannoto.EndPointBackup.Providers.Agent.UIFunctions.JobTypes;
    using Lannoto.EndPointBackup.Providers.Authentication;
    using Lannoto.EndPointBackup.Providers.Support;
    using Lannoto.WindowsAgent.Common;
    using Lannoto.WindowsAgent.Contracts.Data.Hardware;
    using static Lannoto.WindowsAgent.Contracts.Data.Hardware.FileSystem;
    using Utilities = Lannoto.EndPointBackup.Common.Utilities;
    using FileSystemType = Lannoto.WindowsAgent.Contracts.Data.Hardware.FileSystem.FileSystemType;
    using Lannoto.WindowsAgent.Contracts.Interfaces;
    using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
    using Lannoto.WindowsAgent.Factory;
    using Lannoto.WindowsAgent.Providers.Common;
    using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
    using WelleRix.Contracts.Dto.Enums.Common;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using DriveInfo = Lannoto.EndPointBackup.Contracts.Data.DriveInfo;
    using SBL = Lannoto.WindowsAgent.Contracts;
    using EPB = Lannoto.EndPointBackup.Contracts;


    using Lannoto.EndPointBackup.Common;
    #endregion

    /// <summary>
    /// Exposes the agent's service-side operations to the user interface. The job-history store and
    /// the backup pause state are shared, so they are guarded by locks.
    /// </summary>
    public class UiFunctionsProviderAgent : EPB.Interfaces.IUIFunctionsAgent
    {
        #region Fields

        /// <summary>
        /// The result store lock.
        /// </summary>
        private static readonly ReaderWriterLockSlim resultStoreLock = new ReaderWriterLockSlim();

        /// <summary>
        /// The log.
        /// </summary>
        private readonly ITraceSource log;

        /// <summary>
        /// The result store.
        /// </summary>
        private readonly IResultStore resultStore;

        /// <summary>
        /// The OS version info.
        /// </summary>
        private static readonly OsVersionInfo osVersionInfo = new OsVersionInfo
                                                              {
                                                                  OsVersion = Utilities.GetOsVersion(),
                                                                  IsSupported = Utilities.IsClientOsSupported(),
                                                                  IsTls12Supported = SupportProvider.IsTls12Supported(
                                                                      SupportProvider
                                                                          .Tls12Support
                                                                          .Background)
                                                              };

        /// <summary>
        /// The update progress.
        /// </summary>
        private readonly EventHandler<JobProgress> updateProgressEvent;

        /// <summary>
        /// Non-null only while backups are paused on instruction from the manager.
        /// AreBackupsStopped treats a non-null timer as "stopped".
        /// </summary>
        private Timer stoppedBackupTimer;
        /// <summary>
        /// Guards stoppedBackupTimer and lastStoppedBackupTime. Both must change together, or a
        /// timer tick could act on a half-updated state.
        /// </summary>
        private readonly object stoppedBackupLock = new object();
        /// <summary>
        /// DateTime.MinValue means no stop instruction is pending. Any other value is the UTC time
        /// of the most recent stop heartbeat.
        /// </summary>
        private DateTime lastStoppedBackupTime = DateTime.MinValue;
        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="UiFunctionsProviderAgent"/> class.
        /// </summary>
        /// <param name="resultStore">
        /// The result store.
        /// </param>
        /// <param name="updateProgressEvent">
        /// The update progress event.
        /// </param>
        /// <param name="logger">
        /// The logger.
        /// </param>
        public UiFunctionsProviderAgent(IResultStore resultStore, EventHandler<JobProgress> updateProgressEvent, ITraceSource logger)
        {
            this.log = logger;
            this.resultStore = resultStore;
            this.updateProgressEvent = updateProgressEvent;
        }

        /// <summary>
        /// Static, so the flag is shared by all instances.
        /// </summary>
        public static bool ConcurrentAgentMode { get; set; }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the endpoint agent controller.
        /// </summary>
        public static IEndpointAgentController EndpointAgentController { get; set; }

        #endregion

        #region Public Methods and Operators
        public EndPointBackup.Contracts.Data.UserDetails Login(LoginCredentials loginCredentials)
        {
            return AuthProvider.GetInstance().AuthenticateUser(loginCredentials);
        }

        /// <summary>
        /// The get config json.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public string GetConfigJson()
        {
            var configJson = ConfigProvider.GetInstance().GetCurrentConfig().ToString();
            return configJson;
        }

        /// <summary>
        /// The get all results.
        /// </summary>
        /// <returns>
        /// The <see cref="List{T}"/>.
        /// </returns>
        public List<ResultEntry> GetAllResults()
        {
            List<ResultEntry> results;
            try
            {
                resultStoreLock.EnterReadLock();
                this.resultStore.Open();
                results = this.resultStore.GetAllResultEntries();
            }
            finally
            {
                resultStoreLock.ExitReadLock();
            }

            return results;
        }

        /// <summary>
        /// The get operation history.
        /// </summary>
        /// <param name="pageSize">
        /// The page size.
        /// </param>
        /// <param name="page">
        /// The page.
        /// </param>
        /// <param name="jobOperationType">
        /// The job operation type.
        /// </param>
        /// <returns>
        /// The <see cref="OperationHistoryPaged"/>.
        /// </returns>
        public OperationHistoryPaged GetOperationHistory(
            int pageSize,
            int page,
            JobOperationTypes jobOperationType)
        {
            try
            {
                resultStoreLock.EnterReadLock();
                return this.resultStore.GetOperationHistory(
                    jobOperationType,
                    null,
                    null,
                    null,
                    null,
                    null,
                    pageSize,
                    page);
            }
            finally
            {
                resultStoreLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Fetches the available backups for a specific location.
        /// </summary>
        /// <param name="pageSize">
        /// The page Size.
        /// </param>
        /// <param name="page">
        /// The page.
        /// </param>
        /// <returns>
        /// A list of available backup operations.
        /// </returns>
        public OperationHistoryPaged GetRetainedBackupVersions(int pageSize, int page)
        {
            try
            {
                resultStoreLock.EnterReadLock();
                return this.resultStore.GetRetainedBackupVersions(pageSize, page);
            }
            finally
            {
                resultStoreLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns the last successful backup operation.
        /// </summary>
        /// <returns>
        /// last successful backup operation.
        /// </returns>
        public OperationHistory GetLastSuccessfulBackup()
        {
            try
            {
                resultStoreLock.EnterReadLock();
                var resultTypes = new List<ResultType> { ResultType.Success, ResultType.PartialSuccess };
                // Page 0 with page size 1 returns at most one entry, so SingleOrDefault cannot
                // throw for multiple matches. The result is null when no Success or PartialSuccess
                // backup exists.
                var lastSuccessfulBackupsHistory = this.resultStore.GetOperationHistory(
                    JobOperationTypes.Backup,
                    null,
                    null,
                    null,
                    resultTypes,
                    null,
                    1,
                    0).OperationHistoryList.SingleOrDefault();
                return lastSuccessfulBackupsHistory;
            }
            finally
            {
                resultStoreLock.ExitReadLock();
            }
        }

        /// <summary>
        /// The get machine name.
        /// </summary>
        /// <returns>
        /// The <see cref="String"/>.
        /// </returns>
        public string GetMachineName()
        {
            return Utilities.GetMachineName();
        }

        /// <summary>
        /// The create directory.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="folderName">
        /// The folder Name.
        /// </param>
        public CreateNewFolderResult CreateDirectory(string path, string folderName)
        {
            return DirectoryOperations.CreateDirectory(path, folderName);
        }

        /// <summary>
        /// The list directory.
        /// </summary>
        /// <param name="root">
        /// The root.
        /// </param>
        /// <param name="ignoreHiddenOrSystem">
        /// Ignore hidden files or directories if true.
        /// </param>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        public List<DirectoryDetails> ListDirectory(string root, bool ignoreHiddenOrSystem)
        {
            return DirectoryOperations.ListDirectory(root, ignoreHiddenOrSystem);
        }

        /// <summary>
        /// Starts background operations on EPA startup.
        /// </summary>
        /// <param name="updateProgressEvent">
        /// The update Progress Event.
        /// </param>
        public static void StartConfiguredBackupSchedules(EventHandler<JobProgress> updateProgressEvent)
        {
            // Clearing existing BackupJob schedules first means calling this again, for example
            // after a settings change or a resume, never leaves two schedules running side by
            // side.
            Tracer.Info("StartConfiguredBackupSchedules...", null, nameof(StartConfiguredBackupSchedules));         
            JobScheduler.Instance.ClearScheduledJobs(typeof(BackupJob));
            IEndpointSettings settings = ConfigProvider.GetInstance().GetCurrentConfig();
            Tracer.Info($"Current disabled flag: {settings.IsDisabled}", null, nameof(StartConfiguredBackupSchedules));
            Tracer.Info($"Current approved flag: {settings.IsApproved}", null, nameof(StartConfiguredBackupSchedules));
            var backupSchedule = settings.BackupSchedule;
            // A schedule is added only when all three hold: the interval is non-zero, the endpoint
            // is not disabled, and it is approved. A zero interval means no automatic backups.
            if (settings.BackupSchedule != TimeSpan.Zero && !settings.IsDisabled && settings.IsApproved)
            {
                var backupJob = new BackupJob(updateProgressEvent, settings.BackupSchedule);
                JobScheduler.Instance.AddJob(backupJob);
            }
            else
            {
                Tracer.Warn($"Start configured backups schedules skipped", null, nameof(StartConfiguredBackupSchedules));
            }
            // Runs whether or not a schedule was added, so the load time reflects every settings
            // load. EndpointAgentController is static and must be set before this call, or it
            // throws.
            EndpointAgentController.UpdateLatestSettingsLoadTime();
        }

        /// <summary>
        /// Gets a mapped drive list (mapped to SBL friendly types) with only supported file systems.
        /// </summary>
        /// <returns>
        /// The list of drives.
        /// </returns>
        public List<DriveInfo> GetDriveList()
        {
            var driveList = new List<DriveInfo>();
            // Each entry maps a disk to its volumes. Only volumes that have a logical drive and a
            // known, supported file system are returned.
            var disks = GetWindowsAgentProviderFactory().GetDisksAndVolumes(this.log);
            foreach (var disk in disks)
            {
                var volumeDetails = disk.Value;
                foreach (var volume in volumeDetails)
                {
                    var logicalDrive = volume.LogicalDrive;
                    if (logicalDrive == null || volume.FileSystemType == FileSystemType.Unsupported
                        || volume.FileSystemType == FileSystemType.Unknown)
                    {
                        continue;
                    }

                    var drive = new DriveInfo
                                    {
                                        DeviceId = logicalDrive.DeviceId,
                                        VolumeName = logicalDrive.DeviceId,
                                        FileSystem = logicalDrive.FileSystem,
                                        Description = logicalDrive.Description,
                                        FreeSpace = Convert.ToInt64(logicalDrive.FreeSpace),
                                        VolumeSerialNumber = logicalDrive.VolumeSerialNumber,
                                    };

                    driveList.Add(drive);
                }    
            }


            return driveList;
        }

        /// <summary>
        /// The retrieve product version.
        /// </summary>
        /// <returns>
        /// The version.
        /// </returns>
        public string RetrieveProductVersion()
        {
            string version = null;
            try
            {
                version = Utilities.GetServiceVersion();
            }
            catch (Exception ex)
            {
                this.log.Error("Failed to retrieve product version", ex, this);
                // On failure the caller receives null rather than an exception.
                return version;
            }

            return version;
        }

        /// <summary>
        /// Verifies that a network location is available.
        /// </summary>
        /// <param name="uncPath">
        /// The UNC path to the network location.
        /// </param>
        /// <param name="domain">
        /// The domain.
        /// </param>
        /// <param name="username">
        /// The username.
        /// </param>
        /// <param name="password">
        /// The password.
        /// </param>
        /// <returns>
        /// Status when checking location.
        /// </returns>
        public BackupLocationAvailablityStatus VerifyNetworkBackupLocation(
            string uncPath,
            string domain,
            string username,
            string password)
        {
            try
            {
                return Utilities.CheckNetworkLocation(uncPath, domain, username, password);
            }
            catch (Exception ex)
            {
                this.log.Warn("VerifyNetworkBackupLocation threw an exception", ex, this);
                // Any exception from the check is reported as Failed, so callers never see it
                // thrown.
                return BackupLocationAvailablityStatus.Failed;
            }
        }

        /// <summary>
        /// Aborts all running jobs of the given type.
        /// </summary>
        /// <param name="type">
        /// The job type to be aborted.
        /// </param>
        /// <returns>
        /// True if at the end of the call there are no jobs of the given type. False otherwise.
        /// </returns>
        public bool AbortAllJobsWithType(Type type)
        {
            try
            {
                // Returns false on any exception as well as when jobs of the type remain.
                return JobScheduler.Instance.AbortAllJobsWithType(true, type);
            }
            catch (Exception ex)
            {
                this.log.Warn("AbortAllJobsWithType failed", ex, this);
                return false;
            }
        }

        /// <summary>
        /// Aborts a running job by ID.
        /// </summary>
        public bool AbortJob(string jobId)
        {
            try
            {
                // A null or badly formatted jobId makes the Guid constructor throw. That is caught
                // below and reported as false, the same as a failed abort.
                return JobScheduler.Instance.AbortJobById(new Guid(jobId), true);
            }
            catch (Exception ex)
            {
                this.log.Warn("AbortJob threw an exception", ex, this);
                return false;
            }
        }

        /// <summary>
        /// Gets all drives backed up at the last backup process available for restore at the given backup
        /// location. If no restore points are available an empty dictionary is returned, otherwise a
        /// dictionary where the key indicates the result of the disk scan and the value represents the
        /// list of volumes with matching configuration on the machine.
        /// </summary>
        /// <param name="locationDetails">
        /// The locationDetails.
        /// </param>
        /// <param name="realmId">
        /// The realm Id.
        /// </param>
        /// <param name="timeStamp">
        /// The timeStamp.
        /// </param>
        /// <param name="requiresEncryption">
        /// if set to <c>true</c> [requires encryption].
        /// </param>
        /// <param name="encryptionKeyForVersion">
        /// The encryption key for version.
        /// </param>
        /// <returns>
        /// A Dictionary containing the last restore point available for every drive (if any).
        /// </returns>
        public Dictionary<DiskResult, List<SBL.Data.SavedVolumeDetails>> GetDrivesAvailableForRestore(
            LocationDetails locationDetails,
            Guid realmId,
            DateTime timeStamp,
            bool requiresEncryption,
            string encryptionKeyForVersion = null)
        {
            var factory = GetWindowsAgentProviderFactory();
            var sblLocationDetails = new WindowsAgentLocation(locationDetails);
            var backupStore = factory.GetSblStoreProvider(sblLocationDetails, this.log);
            backupStore.Init(true, true);
            var currentSettings = ConfigProvider.GetInstance().GetCurrentConfig();
            EncryptionKey encryptionKey = null;
            // The key from the current settings is the default, and an empty setting leaves it
            // null.
            if (!string.IsNullOrEmpty(currentSettings.EncryptionKey))
            {
                encryptionKey = EncryptionHelpers.CreateEncryptionKey(currentSettings.EncryptionKey);
            }

            // A version-specific key replaces the settings key only when the version is encrypted
            // and a non-empty key was supplied. Otherwise the settings key, or null, is used.
            if (requiresEncryption && !string.IsNullOrEmpty(encryptionKeyForVersion))
            {
                encryptionKey = EncryptionHelpers.CreateEncryptionKey(encryptionKeyForVersion);
            }

            return backupStore.GetVolumesAvailableForRestore(realmId, timeStamp, encryptionKey);
        }

        /// <summary>
        /// The machines with backups at the location, one entry per machine name with all of its
        /// realms; LatestVersion is the newest across them.
        /// </summary>
        public List<RestorableEndpointDetails> GetRestorableServers(LocationDetails locationDetails)
        {
            var backupStore = GetWindowsAgentProviderFactory().GetSblStoreProvider(new WindowsAgentLocation(locationDetails), this.log);
            backupStore.Init(true, true, null);
            var restorableEndpoints = new List<RestorableEndpointDetails>();
            foreach (var storeRealmDetails in backupStore.GetServersAvailableForRestore())
            {
                var endpoint = restorableEndpoints.Find(e => e.EndpointName == storeRealmDetails.MachineName);
                if (endpoint == null)
                {
                    endpoint = new RestorableEndpointDetails { EndpointName = storeRealmDetails.MachineName };
                    restorableEndpoints.Add(endpoint);
                }
                if (endpoint.LatestVersion == null || endpoint.LatestVersion < storeRealmDetails.LatestVersion)
                {
                    endpoint.LatestVersion = storeRealmDetails.LatestVersion;
                }
                endpoint.RealmDetailsList.Add(new RestorableRealmDetails
                {
                    EntityDetails = storeRealmDetails.EntityDetails,
                    IsEncrypted = storeRealmDetails.KeyCheckValue != 0,
                    IsNewEncryptionKeyNeeded = storeRealmDetails.KeyCheckValue != 0
                });
            }
            return restorableEndpoints;
        }

        /// <summary>
        /// Gets the restorable versions for a realm.
        /// </summary>
        /// <param name="locationDetails">
        /// The location Details.
        /// </param>
        /// <param name="restorableServerDetails">
        /// The restorable server details.
        /// </param>
        /// <returns>
        /// The date times that match the restorable versions.
        /// </returns>
        public Dictionary<string, List<DateTime>> GetRestorableVersions(
            LocationDetails locationDetails,
            RestorableEndpointDetails restorableServerDetails)
        {
            var restorableVersionsByRealmPath = new Dictionary<string, List<DateTime>>();
            var factory = GetWindowsAgentProviderFactory();
            var sblLocationDetails = new WindowsAgentLocation(locationDetails);
            var backupStore = factory.GetSblStoreProvider(sblLocationDetails, this.log);
            backupStore.Init(true, true, null);
            // If two realms carry the same EntityDetails path, the later entry overwrites the
            // earlier one in the result.
            foreach (var restorableRealmDetails in restorableServerDetails.RealmDetailsList)
            {
                string path = restorableRealmDetails.EntityDetails;
                var restorableVersions = backupStore.GetAllVersions(path);
                restorableVersionsByRealmPath[path] = restorableVersions;
            }

            return restorableVersionsByRealmPath;
        }

        public Dictionary<RestorableRealmDetails, List<DateTime>> GetRestorableVersionsAndRealmDetails(
                    LocationDetails locationDetails,
                    RestorableEndpointDetails restorableServerDetails)
        {
            var restorableVersionsByRealmDetails = new Dictionary<RestorableRealmDetails, List<DateTime>>();
            var factory = GetWindowsAgentProviderFactory();
            var sblLocationDetails = new WindowsAgentLocation(locationDetails);
            var backupStore = factory.GetSblStoreProvider(sblLocationDetails, this.log);
            backupStore.Init(true, true, null);
            // Keys are the realm detail objects themselves, so duplicates are decided by
            // RestorableRealmDetails equality.
            foreach (var restorableRealmDetails in restorableServerDetails.RealmDetailsList)
            {
                var restorableVersions = backupStore.GetAllVersions(restorableRealmDetails.EntityDetails);
                restorableVersionsByRealmDetails[restorableRealmDetails] = restorableVersions;
            }

            return restorableVersionsByRealmDetails;
        }

        /// <summary>
        /// Both manual and scheduled requests are refused while a manager stop is in effect.
        /// Refusal is only logged; the caller gets no signal.
        /// </summary>
        public void StartBackup(bool manualBackup)
        {
            if (AreBackupsStopped())
            {
                this.log.Info("Will not perform backup as still receiving stop backup instruction from manager", this);
                return;
            }

            try
            {
                // Failures to create or queue the job are logged and swallowed.
                var backupJob = new BackupJob(this.updateProgressEvent, manualBackup);
                JobScheduler.Instance.AddJob(backupJob);
                this.log.Info("Added backup job", this);
            }
            catch (Exception ex)
            {
                this.log.Warn("Failed to start backup.", ex, this);
            }
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread every 15 minutes while backups are stopped.
        /// It takes the same lock as StopBackups and ContinueBackups, so a tick never interleaves
        /// with a heartbeat or a resume.
        /// </summary>
        private void MonitorStopBackups()
        {
            lock (this.stoppedBackupLock)
            {
                if (this.lastStoppedBackupTime != DateTime.MinValue && DateTime.UtcNow <= this.lastStoppedBackupTime.AddHours(1))
                {
                    this.log.Info("Clearing backup jobs", this);
                    JobScheduler.Instance.ClearScheduledJobs(typeof(BackupJob));
                }
                else if(DateTime.UtcNow > this.lastStoppedBackupTime.AddHours(1))
                {
                    this.log.Info("Timed out waiting for stop backup instruction", this);
                    // ContinueBackups takes stoppedBackupLock again. C# lock is re-entrant on the
                    // same thread, so this does not deadlock.
                    ContinueBackups();
                }
            }
        }
        /// <summary>
        /// The manager is expected to call this repeatedly as a heartbeat. The first call starts
        /// the monitor timer; later calls only refresh lastStoppedBackupTime and so extend the
        /// pause.
        /// </summary>
        public void StopBackups()
        {
            lock (this.stoppedBackupLock)
            {
                // Recorded before the timer is created. Since the timer's first tick is immediate,
                // it already sees a non-MinValue time and does not treat this as a timeout.
                this.lastStoppedBackupTime = DateTime.UtcNow;
                if (this.stoppedBackupTimer == null)
                {
                    this.log.Info("Starting stopped backups timer", this);
                    // A due time of zero makes the first check run immediately, then every 15
                    // minutes until ContinueBackups disposes the timer.
                    this.stoppedBackupTimer = new Timer(
                                                            _ => { MonitorStopBackups(); },
                                                            null,
                                                            TimeSpan.Zero,
                                                            TimeSpan.FromMinutes(15));
                }
                else
                {
                    this.log.Info("Received stop backups heartbeat", this);
                }
            }
        }

        public bool AreBackupsStopped()
        {
            lock (this.stoppedBackupLock)
            {
                return this.stoppedBackupTimer != null;
            }
        }

        /// <summary>
        /// Reached either from the manager or from the one-hour timeout. It clears the pause state
        /// and then re-creates the configured schedule, which still applies the disabled, approved
        /// and zero-interval checks.
        /// </summary>
        public void ContinueBackups()
        {
            this.log.Info("Continuing backups", this);
            lock (this.stoppedBackupLock)
            {
                this.log.Info("Dispose stopped backups timer", this);
                // The state is reset before disposing, so AreBackupsStopped reports false as soon
                // as the lock is released.
                this.lastStoppedBackupTime = DateTime.MinValue;
                this.stoppedBackupTimer?.Dispose();
                this.stoppedBackupTimer = null;
            }

            this.log.Info("Re-starting schedules", this);
            // Runs outside the lock when called directly, but inside it when reached from
            // MonitorStopBackups.
            StartConfiguredBackupSchedules(this.updateProgressEvent);
        }

        /// <summary>
        /// Stop backups due to license expiry
        /// </summary>
        public void StopBackupsPermanently()
        {
            // Only scheduled backup jobs are cleared here. The stop timer is not started, so
            // AreBackupsStopped stays false and StartBackup is not blocked by this call.
            JobScheduler.Instance.ClearScheduledJobs(typeof(BackupJob));
        }

        /// <summary>
        /// The start restore.
        /// </summary>
        /// <param name="restoreDetails">
        /// The restore Details.
        /// </param>
        /// <returns>
        /// The <see cref="Guid"/>.
        /// </returns>
        public Guid StartRestore(RestoreDetails restoreDetails)
        {
            var jobId = Guid.Empty;

            try
            {
                // Without an explicit location, the restore uses the SAS tokens from the current
                // endpoint details. This writes into the caller's RestoreDetails object.
                if(restoreDetails.BackupLocation == null)
                {
                    var sasTokens = EndpointDetailsProvider.GetInstance().GetCurrentConfig().SasTokens;
                    var azureSasDetails = new AzureSasLocationDetails(sasTokens);
                    restoreDetails.BackupLocation = azureSasDetails;
                }

                var endpointSettings = ConfigProvider.GetInstance().GetCurrentConfig();
                // A disabled endpoint returns Guid.Empty without queuing anything. Guid.Empty is
                // also returned when any step throws, so callers cannot tell the two cases apart.
                if (endpointSettings.IsDisabled)
                {
                    this.log.Warn("Could not start restore job as EPA is disabled", this);
                    return jobId;
                }

                // The licence flag is captured now and passed to the job, so a later licence
                // change does not affect a restore that is already queued.
                var licensed = endpointSettings.IsLicensed;
                
                var restoreJob = new RestoreJob(restoreDetails, this.updateProgressEvent, licensed);
                JobScheduler.Instance.AddJob(restoreJob);
                jobId = restoreJob.JobId;
            }
            catch (Exception ex)
            {
                this.log.Error("UIFunctions | StartRestore | Error", ex, this);
            }

            return jobId;
        }

        public void GenerateErrorReport(ErrorReportDetails errorReportDetails, string directory)
        {
            try
            {
                // Only exceptions thrown while starting the report are caught here.
                ErrorReporterProvider.GetInstance().GenerateReportAsync(errorReportDetails, directory);
            }
            catch (Exception ex)
            {
                this.log.Error("UIFunctions | GenerateErrorReport | Error", ex, this);
            }
        }
        public bool LaunchErrorToolExternally()
        {
            bool errorToolLaunched = false;
            try
            {
                ErrorReporterProvider.GetInstance().LaunchToolExternally();
                // Set only after the launch call returns without throwing.
                errorToolLaunched = true;
            }
            catch (Exception ex)
            {
                this.log.Error("UIFunctions | LaunchErrorToolExternally | Error", ex, this);
            }

            return errorToolLaunched; 
        }
        public OsVersionInfo GetLocalOsVersionInfo() {
            return osVersionInfo;
        }

        public bool IsLocalAddress(string address)
        {
            // Whether the address refers to this machine is decided entirely by NetworkHelpers.
            return NetworkHelpers.IsLocalMachine(address);
        }
        #endregion

        #region Private methods

        private Providers GetWindowsAgentProviderFactory()
        {
            // A new provider factory is built per call, bound to the current profile name at that
            // moment.
            return new Providers(Paths.CurrentProfileName);
        }

        public DateTime? GetNextBackupTime()
        {
            return null;
        }

        public EndpointManagerMspSettings GetCachedMspDetails()
        {
            return ConfigProvider.GetInstance().GetCurrentConfig().EndpointManagerMspSettings;
        }

        /// <summary>
        /// Returns true, with the matching reason, when the new settings require a backup chain to
        /// start from scratch. An encryption key change is checked first and takes precedence over
        /// the token comparison.
        /// </summary>
        private bool StartFromScratchNeeded(FullEndpointSettings oldEndpointSettings, FullEndpointSettings newEndpointSettings, out UnavailableReason unavailableReason)
        {
            unavailableReason = UnavailableReason.None;
            if (oldEndpointSettings.EndpointSettings.IsEncryptionKeyChanged(newEndpointSettings.EndpointSettings))
            {
                unavailableReason = UnavailableReason.NewPoliciyEncryptionKeyAssigned;
                return true;
            }

            if (!oldEndpointSettings.AreSasTokensEqual(newEndpointSettings.Tokens))
            {
                unavailableReason = UnavailableReason.NewDestinationLocation;  
                return true;
            }

            return false;
        }
        #endregion
    }
}
