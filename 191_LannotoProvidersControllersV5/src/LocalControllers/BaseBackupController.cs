/*
 * Runs one backup job for a virtual machine as a fixed pipeline driven by DoWork. Parameters and
 * locations are initialised, reset conditions and retention are handled, and a new in-progress
 * backup history entry is built and saved. The subclass's MainBackupOperations then moves the
 * data, and a finally block finalises history, reset flags and a follow-up retention or rollback.
 * The instance fields carry state from step to step, so each method relies on earlier steps having
 * set BackupParameters, HostMachine, VirtualMachine, BackupLocation, VmBackupFolder, ResetFlag and
 * the history manager. When running remotely, shared local locations are swapped for network ones,
 * and a reverse map lets reset flags and job history record the local location. Static helpers
 * load configuration before the job, save sharing details, and write reset flags and VSS agent
 * status back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Data.VirtualEnvironment;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VirtualEnvironment;
using Lannoto.Providers.ControllersV5.Helpers;
using Lannoto.Resources.Strings;
#pragma warning disable 3003

// ReSharper disable once CheckNamespace
namespace Lannoto.Providers.ControllersV5.LocalControllers
{
    /// <summary>
    /// This class defines the common functionality for a backup task to perform a VM process to back up data
    /// </summary>
    public abstract class BaseBackupController : BaseOperationController
    {
        //Global paramaters for use by the rest of the controller
        protected Dictionary<BackupLocation, BackupLocation> BackupLocationsUnshared = new Dictionary<BackupLocation, BackupLocation>(); //At the start of a job, a shared local backup location is converted to a network one.  This maps it back to the local location
        /// <summary>
        /// Set in PrepareBackupData to the version timestamp of the most recently deleted history
        /// entry. It stays DateTime.MinValue when the history holds no deleted version.
        /// </summary>
        protected DateTime RetentionDateTimeForDtRestore = DateTime.MinValue;
        /// <summary>
        /// Filled only through the out parameter of AllowOperation in DoWork. It stays
        /// DateTime.MinValue if DoWork fails before that call.
        /// </summary>
        protected DateTime LastSuccessfulBackupForTimezoneCheck = DateTime.MinValue;
        /// <summary>
        /// Keyed, sorted collection; adding a key that is already present throws ArgumentException
        /// rather than overwriting.
        /// </summary>
        protected readonly SortedList<string, string> CbtDatabaseFiles = new SortedList<string, string>();

        /// <summary>
        /// Copied into CbtBackupStatus of every result built by BuildOperationResult. It stays
        /// Unknown unless a derived controller changes it before the result is built.
        /// </summary>
        protected BackupCbtStatus SavedCbtStatusForBackupResult = BackupCbtStatus.Unknown;

        /// <summary>
        /// Taken from Job.PreloadedConfig, or loaded through GetConfigurationData in
        /// InitialiseLocations when the job carries none. GetResetFlagBasedOnLocation throws if it
        /// is still null.
        /// </summary>
        protected BackupPreloadedConfig BackupPreloadedConfig;
        protected BackupParameters BackupParameters;
        protected VirtualMachine VirtualMachine;
        protected Host HostMachine;
        /// <summary>
        /// Active location for this run, chosen by SetActiveBackupLocation. For a remote run it can
        /// be the network alias of a shared local location, which is why it is used as a key into
        /// BackupLocationsUnshared.
        /// </summary>
        protected BackupLocation BackupLocation;
        /// <summary>
        /// Both license fields are copied from the preloaded license details only when those
        /// details exist; otherwise they keep their defaults of false and null.
        /// </summary>
        protected bool SplaLicense;
        protected string LicenseKey;
        /// <summary>
        /// Recreated empty by InitialiseParameters. It gets one entry per retention run that kept
        /// history entries and one per start-from-scratch reset, and the same list object is handed
        /// to every operation result.
        /// </summary>
        protected List<RetentionResults> RetentionResults;
        /// <summary>
        /// Folder that holds this VM's backup data inside the active location, computed by
        /// SetVmBackupFolder. Reset handling, retention, history and rollback all work against it.
        /// </summary>
        protected string VmBackupFolder;
        /// <summary>
        /// Built by PrepareBackupData and null before then. FinaliseBackupData checks for null,
        /// while BuildOperationResult reads it only for a Success result, which can only happen
        /// after PrepareBackupData ran.
        /// </summary>
        protected BackupHistory NewBackupHistoryEntry;
        /// <summary>
        /// Together with ResetRequiredDuringNextBackup, set just before a reset-related exception
        /// is thrown. FinaliseBackupData copies both into the reset flag written for a failed run.
        /// </summary>
        protected ResetBackupReason ResetRequiredDuringNextBackupReason = ResetBackupReason.NoResetReason;
        /// <summary>
        /// Copied into VssAgentStatus of each operation result; SetConfigurationData skips saving
        /// it when it is Unknown.
        /// </summary>
        protected VssAgentStatus AgentStatus;
        protected bool AddedCbtWarning;
        protected ValidationStatus SavedCbtValidationForBackupResult;

        /// <summary>
        /// Created in DoWork before InitialiseLocations, which passes its FolderPath to the backup
        /// provider. It is disposed in DoWork only when the job succeeds.
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        protected IBackupProvider BackupProvider;
        /// <summary>
        /// Created in PreBackupOperations after the pre-backup retention. It is null for any
        /// failure before that point, which FinaliseBackupData checks before writing history.
        /// </summary>
        private IBackupHistoryManager _backupHistoryManagerV5;
        protected string Password;
        /// <summary>
        /// Reset state stored for this VM, cluster and active location, found by
        /// GetResetFlagBasedOnLocation. It decides which reset branch PreBackupOperations takes.
        /// </summary>
        protected ResetFlag ResetFlag;
        protected bool ResetRequiredDuringNextBackup;

        /// <summary>
        /// Becomes true once GetAndPrepareBackupData returns. FinaliseBackupData then still calls
        /// ProcessSetBackupData even if no new history entry was built.
        /// </summary>
        private bool _gotBackupData;
        /// <summary>
        /// Becomes true once the in-progress history entry has been saved. FollowUpOperations rolls
        /// back a non-successful run only while this is true, and clears it before the attempt so
        /// the rollback is tried at most once.
        /// </summary>
        private bool _rollbackTransactionStarted;

        protected BaseBackupController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "") : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            logProvider?.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating BaseBackupController");
            _rollbackTransactionStarted = false;
        }

        /// <summary>
        /// Must run first in the pipeline: it validates Job.OperationParameters, stores them in
        /// BackupParameters, logs them and resets RetentionResults and the progress object.
        /// </summary>
        protected void InitialiseParameters()
        {
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(nameof(Job), "BaseOperationParameters are not not set to an instance");
            }

            // Compares exact runtime types, so a parameter object whose type derives from
            // BackupParameters is rejected here as well.
            if (Job.OperationParameters.GetType() != typeof(BackupParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type BackupParameters");
            }

            BackupParameters = Job.OperationParameters as BackupParameters;

            //Logging
            if (BackupParameters != null && Logger != null)
            {
                Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "BackupParameters: version time: " + BackupParameters.VersionTime.ToLongDateString() + " " + BackupParameters.VersionTime.ToLongTimeString());
                Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "BackupParameters: snapshot result: " + BackupParameters.SnapshotResult);

                if (BackupParameters.BackupSourceFiles != null)
                {
                    Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "BackupParameters: backup source files count: " + BackupParameters.BackupSourceFiles.Count);
                    foreach (BackupSourceFile f in BackupParameters.BackupSourceFiles)
                    {
                        Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "BackupSourceFile: path: " + f.SourcePath);
                        Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "BackupSourceFile: platform path: " + f.PlatformPath);
                    }
                }

                if (BackupParameters.BackupLocationOverride != null)
                {
                    Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "BackupParameters: BackupLocationOverride: true");
                }
            }


            // A fresh list per run, so results from a previous use of this instance never carry
            // over.
            RetentionResults = new List<RetentionResults>();

            // The new progress object is indeterminate (marquee) and allows neither abort nor
            // pause while preparation runs.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "BACKUP",
                CurrentSubOperationCode = "PREPARING"
            };
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Writes the history manager's backup data, wrapping any failure in an exception with code
        /// 001 and the original exception inside it. With verify false it passes no operation time
        /// and the default result. With verify true it passes Job.OperationTime and the given
        /// result. PrepareBackupData calls it with (true, true, Failed), recording a Failed result
        /// up front; FinaliseBackupData later passes verify = success and the real job result.
        /// </summary>
        private void ProcessSetBackupData(bool leaveLocked = false, bool verify = false, BaseResult result = default(BaseResult))
        {
            Log(MethodBase.GetCurrentMethod().Name, "Setting backup data...");
            try
            {
                if (verify == false)
                {
                    _backupHistoryManagerV5.SetBackupData(VirtualMachine.VirtualMachineName, Job.HostId, Job.HostName, HostMachine.ClusterId, default(DateTime?), default(BaseResult), false);
                }
                else
                {
                    _backupHistoryManagerV5.SetBackupData(VirtualMachine.VirtualMachineName, Job.HostId, Job.HostName, HostMachine.ClusterId, Job.OperationTime, result, true);
                }

                // With leaveLocked, waits one second and then calls GetBackupData(true) on the
                // same manager after writing.
                if (leaveLocked)
                {
                    Thread.Sleep(1000);
                    Log(MethodBase.GetCurrentMethod().Name, "Leaving locked!");
                    _backupHistoryManagerV5.GetBackupData(true);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_001", ex);
            }
        }


        // ReSharper disable once InconsistentNaming
        /// <summary>
        /// This method runs the main retention, cleaning up backup versions based on the policy defined settings
        /// </summary>
        private bool PerformRetention(out ErrorMessage errorMessage)
        {
            // Returns true with no work when retention is not configured, for example
            // RetentionDays of 0. It returns false with errorMessage set on any failure. Callers
            // decide the impact: PreBackupOperations turns false into a ControllerException,
            // FollowUpOperations only adds the message.
            errorMessage = null;

            if (VirtualMachine == null || VirtualMachine.BackupSettings == null || VirtualMachine.BackupSettings.RetentionDays < 1)
            {
                //No retention then?
                return true;
            }


            // Shows RETENTION as a non-abortable, indeterminate step while the retention provider
            // runs.
            ProgressObject.CurrentSubOperationCode = "RETENTION";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject);

            try
            {
                // A separate temporary folder is used, scoped to this call and disposed when the
                // using block ends, independent of TemporaryFolderProvider.
                using (IDisposableTemporaryFolderProvider t = ProviderFactory.GetIDisposableTempFolderProvider())
                {
                    RetentionResults retentionResults = ProviderFactory.GetIRetentionProvider(VmBackupFolder, t.FolderPath, ProviderFactory.BackupPathProvider.BackupDataDbFileName, Logger).PerformRetention(VirtualMachine.BackupSettings.RetentionDays);

                    if (retentionResults != null)
                    {
                        // A result is kept in RetentionResults only when it kept at least one
                        // history entry. A run that changed nothing therefore adds nothing to the
                        // reported results.
                        if (retentionResults.MaintainedBackupHistoryEntries != null && retentionResults.MaintainedBackupHistoryEntries.Any())
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "Adding Maintained Backup History Entries to RetentionResults");
                            RetentionResults.Add(retentionResults);
                        }

                        //Write this data to the debug log
                        foreach (var fileRetained in retentionResults.MaintainedFiles)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "File Maintained - " + fileRetained.BackupFile.File + " : " + fileRetained.BackupFile.Operation);
                        }
                        foreach (BackupHistory historyRetained in retentionResults.MaintainedBackupHistoryEntries)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "History Entry Maintained - " + historyRetained.VersionTimestamp);
                        }
                    }
                }

                return true;
            }
            catch (Exception er)
            {
                // The exception is wrapped with code 002 and the job ID so the caller can report
                // it as a backup-type error.
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Retention Error - ", er);
                errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_002", er), Job.ID, ErrorMessageOperationType.Backup);
                return false;
            }
        }



        /// <summary>
        /// Finds the stored reset flag for the given location by comparing against every flag in
        /// the preloaded config. A network alias is first mapped back to its local location so it
        /// can match flags saved with the local volume and directory. With no match it returns a
        /// new ResetFlag, so callers never receive null. With several matches the first is used.
        /// </summary>
        private ResetFlag GetResetFlagBasedOnLocation(BackupLocation location)
        {
            List<ResetFlag> r = new List<ResetFlag>();



            //VERIFY INPUTS
            if (location == null)
            {
                // Missing location, preloaded config or flag list are treated as hard errors
                // (codes 021 to 023) rather than "no flag".
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_021");
            }

            if (BackupPreloadedConfig == null)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_022");
            }

            if (BackupPreloadedConfig.ResetFlags == null)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_023");
            }



            //We must extract the local location referred to within the reset flag for locations that are shared.  If we don't do this
            //we won't be able to match the rest-flags to a location e.g. when running scheduled directly to the location
            BackupLocation trueLocation = BackupLocationsUnshared.ContainsKey(location) ? BackupLocationsUnshared[location] : location;



            //Check if this matches based on any of the existing reset flags retrieved from config mgr which must already be filtered for the relevant vm and cluster
            foreach (ResetFlag flag in BackupPreloadedConfig.ResetFlags)
            {
                //Compare the local locations
                if (trueLocation is LocalBackupLocation)
                {
                    LocalBackupLocation localLocation = trueLocation as LocalBackupLocation;



                    Log(MethodBase.GetCurrentMethod().Name, "localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber);
                    Log(MethodBase.GetCurrentMethod().Name, "localLocation.Directory: " + localLocation.Directory);



                    // Local locations match on both volume serial number and directory, each
                    // compared case-insensitively. A location that is neither local nor network
                    // matches no flag.
                    if (flag.LocalLocationVolumeSerialNumber.Equals(localLocation.VolumeSerialNumber, StringComparison.OrdinalIgnoreCase) && flag.LocalLocationDirectory.Equals(localLocation.Directory, StringComparison.OrdinalIgnoreCase))
                    {
                        r.Add(flag);

                        Log(MethodBase.GetCurrentMethod().Name, "Matching Reset Flag found");
                    }
                }
                //Compare the network locations
                else if (trueLocation is NetworkBackupLocation)
                {
                    NetworkBackupLocation networkLocation = trueLocation as NetworkBackupLocation;



                    Log(MethodBase.GetCurrentMethod().Name, "networkLocation.UncPath: " + networkLocation.UncPath);



                    // Network locations match on the UNC path alone, case-insensitively.
                    if (flag.NetworkLocationUncPath.Equals(networkLocation.UncPath, StringComparison.OrdinalIgnoreCase))
                    {
                        r.Add(flag);

                        Log(MethodBase.GetCurrentMethod().Name, "Matching Reset Flag found");
                    }
                }
            }



            //CHCEK IF MATCHING RESET FLAG IS FOUND, IF NOT RETURN DEFAULT RESET FLAG.  NOTE: IF MULTIPLE RESET FLAGS ARE FOUND ONLY USE THE FIRST ONE RETRIEVED WHICH WILL BE THE CLUSTER BASED ONE SINCE THIS IS LISTED FIRST IN THE SELECT CONDITION
            if (r.Count == 0)
            {
                Log(MethodBase.GetCurrentMethod().Name, "No reset flags found for this vm, cluster, location combination.");

                // The returned flag comes from its parameterless constructor, not from config.
                return new ResetFlag();
            }

            if (r.Count > 1)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Multiple reset flags found for the same location, vm, cluster combination.  Using first reset flag.");

                return r.First();
            }

            Log(MethodBase.GetCurrentMethod().Name, "One reset flag found for this vm, cluster, location combination.");

            return r.First();
        }

        /// <summary>
        /// Builds the reset flag to be stored for this VM, cluster and location. It is always
        /// marked as the primary location, which GetConfigurationData later filters on when it
        /// loads flags. LastBackupVersionFormat is fixed to Version0. A null location throws code
        /// 024. A location of any other type gets no LocationType or address fields.
        /// </summary>
        private ResetFlag CreateResetFlag(string cluserId, string vmId, BackupLocation location, bool backupTaken, bool resetRequired, ResetBackupReason resetRequiredReason, bool resetPermissionGranted, bool forceResetOnNextBackup)
        {
            ResetFlag result = new ResetFlag
            {
                BackupTaken = backupTaken,
                ClusterId = cluserId,
                VirtualMachineSystemId = vmId,
                ForceReset = forceResetOnNextBackup,
                ResetPermissionGranted = resetPermissionGranted,
                ResetRequired = resetRequired,
                ResetRequiredReason = resetRequiredReason,
                IsPrimaryLocation = true,
                LastBackupVersionFormat = BackupVersionFormat.Version0
            };



            //VERIFY INPUTS
            if (location == null)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_024");
            }

            if (location is LocalBackupLocation)
            {
                LocalBackupLocation localLocation = location as LocalBackupLocation;



                Log(MethodBase.GetCurrentMethod().Name, "localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber);
                Log(MethodBase.GetCurrentMethod().Name, "localLocation.Directory: " + localLocation.Directory);



                result.LocationType = LocationType.Local;
                result.LocalLocationVolumeSerialNumber = localLocation.VolumeSerialNumber;
                result.LocalLocationDirectory = localLocation.Directory;
            }
            else if (location is NetworkBackupLocation)
            {
                NetworkBackupLocation networkLocation = location as NetworkBackupLocation;



                Log(MethodBase.GetCurrentMethod().Name, "networkLocation.UncPath: " + networkLocation.UncPath);



                result.LocationType = LocationType.Network;
                result.NetworkLocationUncPath = networkLocation.UncPath;
            }

            return result;
        }

        /// <summary>
        /// Stops the active timer and builds a BackupOperationResult timestamped now. Durations are
        /// whole seconds truncated by the long cast, so 90.9 seconds is stored as 90. VssResult
        /// falls back to Disabled when parameter setup never succeeded. FilesProcessedCount counts
        /// updated files only for Success and is 0 otherwise.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Building backup result: " + result);

            StopActiveTime();
            DateTime endedTime = DateTime.Now;

            return new BackupOperationResult
            {
                TimeEnded = endedTime,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)endedTime.Subtract(Job.OperationTime).TotalSeconds,
                VssResult = BackupParameters == null ? SnapshotResult.Disabled : BackupParameters.SnapshotResult,
                FilesProcessedCount = result == BaseResult.Success ? NewBackupHistoryEntry.Files.Count(file => file.Updated) : 0,
                HasWarnings = warningIcon,
                RetentionResults = RetentionResults,
                SplaLicense = SplaLicense,
                LicenseKey = LicenseKey,
                VssAgentStatus = AgentStatus,
                CbtBackupStatus = SavedCbtStatusForBackupResult,
                CbtValidationStatus = SavedCbtValidationForBackupResult,
                BackupVersionFormat = BackupVersionFormat.Version0
            };
        }


        /// <summary>
        /// Must run after InitialiseParameters and after TemporaryFolderProvider is created. It
        /// loads config if needed, converts shared locations, picks the active location, finds its
        /// reset flag, records the job retrospective, computes the VM folder, prepares the location
        /// and creates the backup provider, in that dependent order.
        /// </summary>
        protected void InitialiseLocations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Initialising locations...");



            ProgressObject.AllowAbort = false;
            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.ShowMarquee = true;
            SetProgressObject(ProgressObject);



            // The as-cast leaves the field null when the job carries no preloaded config or one of
            // another type, which triggers the load below.
            BackupPreloadedConfig = Job.PreloadedConfig as BackupPreloadedConfig;



            //Preloaded config may not have been retrieved at the time that initialise locations is called
            if (BackupPreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");

                // The loaded config is written back to the job so later readers of
                // Job.PreloadedConfig see the same object.
                BackupPreloadedConfig = GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider, Logger) as BackupPreloadedConfig;

                Job.PreloadedConfig = BackupPreloadedConfig;

                ShareLocations(ProviderFactory.SmbProvider, BackupPreloadedConfig, Logger);
            }



            Log(MethodBase.GetCurrentMethod().Name, "Setting controller variables from PreloadedConfig");
            
            HostMachine = BackupPreloadedConfig.HostMachine;



            // The cluster ID is required here because reset flags are both looked up and later
            // created per cluster.
            if (string.IsNullOrEmpty(HostMachine.ClusterId))
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cluster ID cannot be empty");

                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_003");
            }



            VirtualMachine = BackupPreloadedConfig.VirtualMachine;
            // The key chosen in GetConfigurationData; PrepareBackupData passes it on only when the
            // VM's backup settings enable encryption.
            Password = BackupPreloadedConfig.EncryptionKey;

            if (BackupPreloadedConfig.LicenseDetails != null)
            {
                SplaLicense = BackupPreloadedConfig.LicenseDetails.Spla;
                LicenseKey = BackupPreloadedConfig.LicenseDetails.LicenseKey;
            }

            Log(MethodBase.GetCurrentMethod().Name, $"Remote Invoker Address: {RemoteInvokerAddress}");



            //Convert the backup locations to network locations if shared
            ConvertLocalSharedLocationsToNetworkLocations();



            //Now determine our backup location
            SetActiveBackupLocation();



            // SetActiveBackupLocation can yield null from the pool manager, so the check is
            // repeated here with its own error code 004.
            if (BackupLocation == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot take a backup with a null Backup Location");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_004");
            }



            //ResetFlag determination (must come after active location is determined)
            ResetFlag = GetResetFlagBasedOnLocation(BackupLocation);



            // The flag found here drives the reset branches in PreBackupOperations, and its values
            // carry into the failed-run flag built in FinaliseBackupData.
            Log(MethodBase.GetCurrentMethod().Name, "ResetFlag obtained");
            Log(MethodBase.GetCurrentMethod().Name, ResetFlag.GetLogInformation());



            //Define the actual location used for backup (established at this point) and create a backup retrospective with other details set from config
            BackupLocation backupRetrospectiveLocationUsedCandidate;


            //Backup location used for backup takes account of shared locations being an alias for local locations
            if (BackupLocationsUnshared.ContainsKey(BackupLocation))
            {
                Log(MethodBase.GetCurrentMethod().Name, $"Shared backup location {BackupLocation} found. Using unshared location {BackupLocationsUnshared[BackupLocation]} for JobHistory");
                backupRetrospectiveLocationUsedCandidate = BackupLocationsUnshared[BackupLocation];
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, $"{BackupLocation} is not a shared backup location. Using it for JobHistory");
                backupRetrospectiveLocationUsedCandidate = BackupLocation;
            }



            // The retrospective records the local location even when the backup actually ran
            // through a network share, so job history points at the configured location.
            Job.OperationRetrospective = new BackupRetrospective()
            {
                Host = HostMachine,
                BackedUpToLocation = backupRetrospectiveLocationUsedCandidate,
                VirtualMachine = VirtualMachine
            };

            Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");



            //VM Backup Folder
            SetVmBackupFolder();
            // Runs after SetVmBackupFolder, and reads HostMachine and VirtualMachine fields
            // without null checks.
            LogConfigurationProperties();

            //Get the backup provider
            Log(MethodBase.GetCurrentMethod().Name, "Preparing backup location...");
            // The location is prepared before the backup provider is created, and the provider is
            // bound to this exact location and the controller's temporary folder.
            ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger, BackupLocation);

            Log(MethodBase.GetCurrentMethod().Name, "Getting backup provider...");
            BackupProvider = ProviderFactory.GetIBackupProviderV5(HostMachine, VirtualMachine, BackupLocation, Logger, TemporaryFolderProvider.FolderPath);
        }

 

        /// <summary>
        /// Applies reset handling first, then runs retention, then creates the history manager and
        /// performs any needed rollback. The reset checks go in order: forced reset with
        /// permission; forced reset without permission, which throws 025; required reset with
        /// permission; and an existing backup whose folder fails the health check. A required reset
        /// without permission matches none of these and the run continues.
        /// </summary>
        protected void PreBackupOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Pre-backup operations...");



            //RESET - Process and deal with reset conditions as detected from backup location and backup history
            if (ResetFlag.ForceReset && ResetFlag.ResetPermissionGranted)
            {
                Log(MethodBase.GetCurrentMethod().Name, "RESET: ForceReset AND ResetPermissionGranted - Deleting backup folder: " + VmBackupFolder);
                BackupProvider.DeleteBackupFolder(VmBackupFolder);
                // Each wipe of the folder adds a start-from-scratch marker to RetentionResults and
                // then recreates the empty folder.
                AddStartFromScratchToRetentionResults();

                try
                {
                    FolderOp.Create(VmBackupFolder);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, $"Cannot create folder: {VmBackupFolder}");
                    // The folder path is appended after the |^| separator of the error code, with
                    // the creation failure kept as the inner exception.
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_010|^|" + VmBackupFolder, ex);
                }
            }
            else if (ResetFlag.ForceReset && !ResetFlag.ResetPermissionGranted)
            {
                Log(MethodBase.GetCurrentMethod().Name, $"Force reset required but user permission not granted: {VmBackupFolder}");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_025|^|" + VmBackupFolder);
            }
            else if (ResetFlag.ResetRequired && ResetFlag.ResetPermissionGranted)
            {
                Log(MethodBase.GetCurrentMethod().Name, "RESET: ResetRequired AND ResetPermissionGranted - Deleting backup folder: " + VmBackupFolder);
                BackupProvider.DeleteBackupFolder(VmBackupFolder);
                AddStartFromScratchToRetentionResults();

                try
                {
                    FolderOp.Create(VmBackupFolder);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, $"Cannot create folder: {VmBackupFolder}");
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_011|^|" + VmBackupFolder, ex);
                }
            }
            else if (ResetFlag.BackupTaken && !BackupProvider.CheckFolderHealth(VmBackupFolder))
            {
                Log(MethodBase.GetCurrentMethod().Name, $"RESET: Detected missing backup folder: {VmBackupFolder}!");

                if (ResetFlag.ResetPermissionGranted)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "RESET PERMISSION GRANTED... - Deleting backup folder: " + VmBackupFolder);
                    BackupProvider.DeleteBackupFolder(VmBackupFolder);
                    AddStartFromScratchToRetentionResults();

                    try
                    {
                        FolderOp.Create(VmBackupFolder);
                    }
                    catch (Exception ex)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, $"Cannot create folder: {VmBackupFolder}");
                        throw new Exception("ALTERR_BASEBACKUPCONTROLLER_012|^|" + VmBackupFolder, ex);
                    }
                }
                else
                {
                    // Without permission the missing folder is not repaired. It is flagged as
                    // MissingBackupFolder for the next backup, and FinaliseBackupData stores that
                    // flag when this exception makes the run fail.
                    ResetRequiredDuringNextBackup = true;
                    ResetRequiredDuringNextBackupReason = ResetBackupReason.MissingBackupFolder;
                    throw new Exception("ALTERR_SPECIAL_BACKUP_CONTROLLER_1000");
                }
            }



            Logger.DebugLogFileList(VmBackupFolder, "Pre-local backup file list");



            ErrorMessage errorMessage;

            Log(MethodBase.GetCurrentMethod().Name, "Performing retention now...");

            // The ControllerException is caught in DoWork by its own handler, which uses its
            // BaseResult and error message.
            if (!PerformRetention(out errorMessage))
            {
                //There was an error in the retention process; throw a controller exception to cause the error to be properly handled
                throw new ControllerException(BaseResult.Error, errorMessage);
            }

            Log(MethodBase.GetCurrentMethod().Name, "Retention completed successfully");


            //Versioning
            _backupHistoryManagerV5 = ProviderFactory.GetIBackupHistoryManagerInstance(VmBackupFolder, TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProvider.BackupDataDbFileName, Logger);

            // The rollback provider shares the history manager just created. When the folder's
            // state calls for it, the rollback runs before any new data is prepared.
            IRollbackProvider rollbackProvider = ProviderFactory.GetIRollbackProvider(_backupHistoryManagerV5, VmBackupFolder, Logger, false);

            if (rollbackProvider.IsRollbackRequired())
            {
                Log(MethodBase.GetCurrentMethod().Name, "ROLLBACK REQUIRED");

                ProgressObject.CurrentSubOperationCode = "ROLLBACK";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                SetProgressObject(ProgressObject);

                Log(MethodBase.GetCurrentMethod().Name, "Preforming rollback now...");

                rollbackProvider.PerformRollback();

                Log(MethodBase.GetCurrentMethod().Name, "Rollback completed successfully");

                // Restores the PREPARING sub-operation that was shown before the rollback.
                ProgressObject.CurrentSubOperationCode = "PREPARING";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                SetProgressObject(ProgressObject);
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, "Rollback not required");
            }
        }

        // ReSharper disable once CyclomaticComplexity
        protected void PrepareBackupData()
        {
            // Runs after PreBackupOperations. It builds the new history entry from the provider's
            // data and the job parameters and checks it against the previous successful entry. It
            // then saves the entry as in progress and starts the rollback transaction, and finally
            // sizes the progress counters.
            Log(MethodBase.GetCurrentMethod().Name, "Preparing backup data...");



            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject);


            //Get and prepare the backup data
            BackupProvider.GetAndPrepareBackupData(_backupHistoryManagerV5, !ResetFlag.BackupTaken);
            // From here on FinaliseBackupData will write back the backup data even if no history
            // entry gets built.
            _gotBackupData = true;



            //Now use the data we have to prepare some backup history details
            string hostName = "";

            if (HostMachine != null)
            {
                hostName = HostMachine.HostName;
            }



            string productVersion = "";

            try
            {
                // The version comes from the file of the executing assembly. Any failure leaves an
                // empty string instead of stopping the backup.
                productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot get product version - ProductVersion in backup history will be empty", ex);
            }



            // Windows is the default, kept when OS detection throws.
            HostOperatingSystemType operatingSystem = HostOperatingSystemType.Windows;

            try
            {
                HostType hostType = Job.HostType;

                if (hostType == HostType.VMWare)
                {
                    operatingSystem = ProviderFactory.GetVmwareHostEnvironmentProvider(Logger).GetOperatingSystem(HostMachine);
                }
                else
                {
                    operatingSystem = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
                }
            }
            catch (Exception ex)
            {
                //Don't need this to throw an exception.  Just leave the operating system determine as default (Windows)
                Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", ex);
            }



            //Get the virtual hardware version (hash version value) - for VMWARE jobs ONLY
            string hashVersion = string.Empty;

            // The hardware version is fetched only for VMware hosts. For other hosts it stays an
            // empty string in the history entry.
            if (Job.HostType == HostType.VMWare)
            {
                hashVersion = ProviderFactory.VSphereEnvironmentProvider.GetVirtualMachineHardwareVersion(HostMachine, VirtualMachine);
            }



            //Make a new backup history entry but don't save it
            NewBackupHistoryEntry = BackupProvider.SetUpNewBackupHistoryEntry(
                BackupParameters.BackupSourceFiles,
                BackupParameters.AdditionalExclusions,
                _backupHistoryManagerV5,
                Job,
                BackupParameters.VersionTime,
                BackupParameters.SnapshotResult,
                BackupParameters.SnapshotMetadata,
                VirtualMachine.BackupSettings.UseEncryption ? Password : string.Empty,
                hostName,
                operatingSystem,
                productVersion,
                hashVersion,
                null);



            string currentEc = NewBackupHistoryEntry.ECHash;
            BackupHistory previousSuccessfulEntry = BackupProvider.PreviousSuccessfulBackupEntry;
            // Lookup only; when present its timestamp becomes RetentionDateTimeForDtRestore.
            BackupHistory mostRecentDeletedEntry = _backupHistoryManagerV5.GetMostRecentDeleted();

            if (mostRecentDeletedEntry != null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Setting most recent deleted timestamp as: " + mostRecentDeletedEntry.VersionTimestamp.ToLongDateString() + " " + mostRecentDeletedEntry.VersionTimestamp.ToLongTimeString());
                RetentionDateTimeForDtRestore = mostRecentDeletedEntry.VersionTimestamp;
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, "No deleted versions found.");
            }



            //Mark resized disks for a full backup - Only for VMWARE JOBS
            if (Job.HostType == HostType.VMWare)
            {
                //Disk resize check that must come after previous backup entry is set
                foreach (BackupFile backupFile in NewBackupHistoryEntry.Files.Where(backupFile => backupFile.OriginalDiskCapacity < backupFile.PreviousVersionFileSize && backupFile.FullBackupReason == FullBackupReason.None))
                {
                    // A VMware file whose OriginalDiskCapacity is below PreviousVersionFileSize
                    // and has no other full-backup reason is forced to a full copy. For example, a
                    // capacity of 80 against a previous size of 100 marks it DiskResize, resets
                    // its sequence number to 0 and flags it modified.
                    backupFile.FullBackupReason = FullBackupReason.DiskResize;
                    backupFile.SequenceNumber = 0;
                    backupFile.Modified = true;
                }
            }



            //Next make sure that the confidentiality of the current and previous restore points are parity (new to ver 2.0.0)
            if (previousSuccessfulEntry != null)
            {
                //First check that the relationship between current and previous restore points match (e.g. handles change in encryption setting and causes start-from-scratch accordingly)
                if (VirtualMachine.BackupSettings.UseEncryption && string.IsNullOrEmpty(previousSuccessfulEntry.ECHash))
                {
                    // Encryption is now on, but the previous successful entry has no EC hash. The
                    // run fails and a reset is requested for the next backup.
                    Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Encryption is on and previous EC hash is empty");
                    ResetRequiredDuringNextBackup = true;
                    ResetRequiredDuringNextBackupReason = default(ResetBackupReason);
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_006");
                }

                if (!VirtualMachine.BackupSettings.UseEncryption && !string.IsNullOrEmpty(previousSuccessfulEntry.ECHash))
                {
                    // The reverse case: encryption is now off, but the previous entry was
                    // encrypted, so a reset is likewise requested and the run fails.
                    Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Encryption is off and previous EC hash is not empty");
                    ResetRequiredDuringNextBackup = true;
                    ResetRequiredDuringNextBackupReason = default(ResetBackupReason);
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_007");
                }

                //Next perform the per restore point encryption key changed check
                if (VirtualMachine.BackupSettings.UseEncryption && !string.IsNullOrEmpty(previousSuccessfulEntry.ECHash) && BackupProvider.CheckEcHashChange(currentEc))
                {
                    // Both entries are encrypted but the provider reports a different EC hash. The
                    // pending reset reason is EncryptionKeyChange, so the failed-run flag records
                    // the key change.
                    Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Detected change in EC hash!");
                    ResetRequiredDuringNextBackup = true;
                    ResetRequiredDuringNextBackupReason = ResetBackupReason.EncryptionKeyChange;
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_008");
                }



                //Next perform the treatment changed check
                if (BackupProvider.CheckTreatmentChange())
                {
                    // A treatment change also fails the run. These throws all happen before the
                    // entry is saved, so no rollback transaction is open yet.
                    Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Detected change in treatment!");
                    ResetRequiredDuringNextBackup = true;
                    ResetRequiredDuringNextBackupReason = default(ResetBackupReason);
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_009");
                }
            }



            //Save our history entry
            _backupHistoryManagerV5.AddHistoryEntry(NewBackupHistoryEntry);
            // Saving the entry and writing the backup data as Failed, with the data left locked,
            // must finish before the transaction flag is set.
            ProcessSetBackupData(true, true, BaseResult.Failed);
            // From this point a non-successful result makes FollowUpOperations roll back data
            // written by this run.
            _rollbackTransactionStarted = true;



            //Log the new backup history entry for debugging
            Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Set \"IN PROGRESS\" backup history entry as follows:");
            Log(MethodBase.GetCurrentMethod().Name, NewBackupHistoryEntry.ToString());
            Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));



            //Set the progress size tracking as soon as all backup history is determined
            ProgressObject.Total = NewBackupHistoryEntry.OriginalSize;
            // Counts only files that will be transferred. On VMware the modified config file is
            // then removed from the count, so 3 modified files including the config give a
            // FileTotal of 2.
            ProgressObject.FileTotal = NewBackupHistoryEntry.Files.Count(file => file.Modified);

            Log(MethodBase.GetCurrentMethod().Name, "Set Progress Total as: " + ProgressObject.Total);

            //For config record only
            if (Job.HostType == HostType.VMWare)
            {
                if (NewBackupHistoryEntry.Files.Any(file => file.Modified && file.Key == FileAndFolderNames.ConfigPath))
                {
                    ProgressObject.FileTotal--;
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Set Progress File Total as: " + ProgressObject.FileTotal);
            // Counters restart at zero so MainBackupOperations reports progress against the totals
            // just set.
            ProgressObject.FileCurrent = 0;
            ProgressObject.Current = 0;
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Hook called after InitialiseParameters and before InitialiseLocations, so
        /// BackupParameters is set but locations are not.
        /// </summary>
        protected virtual void HandleVssResult()
        {
            //Default is to do nothing
        }

        /// <summary>
        /// The data transfer itself, supplied by each derived controller. It runs after
        /// PrepareBackupData and before PostBackupOperations.
        /// </summary>
        protected abstract void MainBackupOperations();

        /// <summary>
        /// Hook called after PreBackupOperations, so reset handling, retention and rollback have
        /// already run, but before the new history entry exists.
        /// </summary>
        protected virtual void PlatformSpecificPreBackupCalls()
        {
        }




        /// <summary>
        /// The base version only switches progress to COMPLETING and clears FileTotal. Overrides
        /// that call it keep that behaviour.
        /// </summary>
        protected virtual void PostBackupOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post backup operations...");



            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Hook called in DoWork's finally block before FinaliseBackupData, with whatever result
        /// was built, including error results.
        /// </summary>
        protected virtual void PlatformSpecificReleaseOperations(BaseOperationResult returnResult)
        {
        }

        /// <summary>
        /// Hook called after FinaliseBackupData and before FollowUpOperations.
        /// </summary>
        protected virtual void PlatformSpecificFollowUpOperations(BaseOperationResult returnResult)
        {
        }




        /// <summary>
        /// Runs the pipeline and maps each exception type to a result. The finally block then
        /// records the error message, runs the release hook and finalises backup data. After that
        /// come the follow-up hook, retention or rollback, the COMPLETED progress state, temporary
        /// folder disposal and the final log.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage mainErrorMessage = null;
            BaseOperationResult backupResult = null;
            // Cleared so the finally block can tell whether a temporary folder was created before
            // any failure.
            TemporaryFolderProvider = null;
            try
            {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Backup Controller: Virtual Machine = {Job.VirtualMachineSystemId} ({Job.VmName})");
                StartActiveTime();

                // A job cancelled while pending fails fast through the OperationCanceledException
                // handler, before the temporary folder or any config is touched.
                if (Job.Cancelled)
                {
                    //User cancelled while job pending.  Advise cancelling...
                    ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "BACKUP",
                        CurrentSubOperationCode = "CANCELLING"
                    };

                    throw new OperationCanceledException();
                }

                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);

                Log(MethodBase.GetCurrentMethod().Name, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);


                //INIT
                InitialiseParameters();
                HandleVssResult();
                InitialiseLocations();


                // When AllowOperation refuses, the out message is reported and an Error result is
                // built. No backup step runs, but the finally block still finalises and follows
                // up.
                if (!AllowOperation(HostMachine, VirtualMachine, BackupLocation, null, VmBackupFolder, out mainErrorMessage, out LastSuccessfulBackupForTimezoneCheck))
                {
                    backupResult = BuildOperationResult(BaseResult.Error);
                }
                else
                {
                    //PRE BACKUP
                    PreBackupOperations();
                    PlatformSpecificPreBackupCalls();



                    //BACKUP DATA
                    PrepareBackupData();



                    //BACKUP!
                    MainBackupOperations();



                    //BACKUP DATA TEARDOWN
                    PostBackupOperations();



                    //OK EVERYTHING SUCCESSFUL - SO BUILD YOUR SUCCESS RESULT
                    backupResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }
            catch (ControllerException cex)
            {
                // Keeps the thrower's error message and result, adding a top-level item with code
                // 016 above it.
                mainErrorMessage = cex.ErrorMessage;

                mainErrorMessage.AddTopLevelItem("ALTERR_BASEBACKUPCONTROLLER_016", default(ErrorMessageOperationType));
                backupResult = BuildOperationResult(cex.BaseResult);
            }
            catch (JobPostponedException jex)
            {
                // Postponed results are flagged with the warning icon and keep the exception's own
                // message.
                mainErrorMessage = jex.ErrorMessage;
                backupResult = BuildOperationResult(BaseResult.Postponed, true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported at Warning severity with code 017 and a warning icon.
                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_017"), Job.ID, ErrorMessageOperationType.InitialisingWorkflow, ErrorMessageSeverity.Warning, true);
                backupResult = BuildOperationResult(BaseResult.Cancelled, true);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", ex);

                //Just default to general exception
                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_018", ex), Job.ID);
                // Any other exception is wrapped with code 018 and ends as Error.
                backupResult = BuildOperationResult(BaseResult.Error);
            }

            finally
            {
                try
                {
                    // Empty strings replace missing job identifiers so the error message always
                    // carries four non-null fields.
                    if (mainErrorMessage != null)
                    {
                        //Set the error message ID fields
                        mainErrorMessage.HostGuid = Job.HostId ?? "";
                        mainErrorMessage.HostName = Job.HostName ?? "";
                        mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        mainErrorMessage.VmName = Job.VmName ?? "";



                        Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(mainErrorMessage);
                    }

                    //Platform specific release operations that must come before FinaliseBackupData
                    PlatformSpecificReleaseOperations(backupResult);

                    //Set all the data as best we can in a failed scenario before we dispose everything
                    FinaliseBackupData(backupResult, mainErrorMessage);

                    //Platform specific release operations that must come after FinaliseBackupData
                    PlatformSpecificFollowUpOperations(backupResult);

                    //Now whatever happens in the follow-up operations always do the follow channel operations
                    FollowUpOperations(backupResult);



                    if (ProgressObject != null)
                    {
                        ProgressObject.CurrentSubOperationCode = "COMPLETED";
                        SetProgressObject(ProgressObject);
                    }

                    
                    // The temporary folder is disposed only after a successful run.
                    if (TemporaryFolderProvider != null && backupResult != null && backupResult.JobResult == BaseResult.Success)
                    {
                        TemporaryFolderProvider.Dispose();
                    }

                    Logger.DebugLogFileList(VmBackupFolder, "Post-local backup file list");
                }
                catch (Exception ex)
                {
                    // A failure anywhere in the finishing steps is added as an extra error with
                    // code 019. If the run had succeeded, the result is rebuilt as Error;
                    // otherwise the earlier result stands.
                    Log(MethodBase.GetCurrentMethod().Name, backupResult != null && backupResult.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");

                    ErrorMessage errMess = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_019", ex), Job.ID, ErrorMessageOperationType.InitialisingWorkflow);
                    AddErrorMessage(errMess);

                    if (backupResult != null && backupResult.JobResult == BaseResult.Success)
                    {
                        backupResult = BuildOperationResult(BaseResult.Error);
                    }
                }
                finally
                {
                    // The log region is closed and the final result is logged even when the
                    // finishing steps fail.
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Backup Controller");

                    if (backupResult != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + backupResult.JobResult);
                    }
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork");
            return backupResult;
        }


        //This is a function because it might fail to complete
        protected void FinaliseBackupData(BaseOperationResult returnResult, ErrorMessage mainErrorMessage = null)
        {
            // Two independent stages, each with its own catch, so a failure building reset flags
            // does not stop history from being written. The first stage fills UpdatedResetFlags
            // and LocationUsed on the result. The second completes the history entry, stores it,
            // and writes the backup data, ending the transaction started in PrepareBackupData.
            Log(MethodBase.GetCurrentMethod().Name, "Finalising and unlocking BackupData");



            //INTERESTING PART - DETERMINATION OF RESET FLAGS
            try
            {
                BackupOperationResult bor = returnResult as BackupOperationResult;

                if (bor != null)
                {
                    // Cleared first so the result carries exactly one flag for the location used.
                    bor.UpdatedResetFlags.Clear();

                    // Network aliases are mapped back to their local location. If BackupLocation
                    // is null, Dictionary.ContainsKey throws and the catch below leaves
                    // UpdatedResetFlags empty.
                    bor.LocationUsed = BackupLocationsUnshared.ContainsKey(BackupLocation) ? BackupLocationsUnshared[BackupLocation] : BackupLocation;




                    //SUCCESSFUL
                    if (returnResult.JobResult == BaseResult.Success)
                    {
                        //Successful
                        ResetFlag successFlag = CreateResetFlag(HostMachine.ClusterId, VirtualMachine.VirtualMachineSystemId, bor.LocationUsed, true, false, ResetBackupReason.NoResetReason, false, false);



                        Log(MethodBase.GetCurrentMethod().Name, "Updated Reset Flag for successful backup:");
                        Log(MethodBase.GetCurrentMethod().Name, successFlag.GetLogInformation());



                        bor.UpdatedResetFlags.Add(successFlag);
                    }
                    //FAILED
                    else
                    {
                        //Non-successful - pick up existing values
                        ResetFlag failedFlag = CreateResetFlag(HostMachine.ClusterId, VirtualMachine.VirtualMachineSystemId, bor.LocationUsed, ResetFlag != null && ResetFlag.BackupTaken, ResetRequiredDuringNextBackup, ResetRequiredDuringNextBackupReason, ResetFlag != null && ResetFlag.ResetPermissionGranted, ResetFlag != null && ResetFlag.ForceReset);



                        Log(MethodBase.GetCurrentMethod().Name, "Updated Reset Flag for failed backup:");
                        Log(MethodBase.GetCurrentMethod().Name, failedFlag.GetLogInformation());



                        bor.UpdatedResetFlags.Add(failedFlag);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "CANNOT BUILD RESET FLAG", ex);
            }


            //OK NOW FILE PROCESSING


            try
            {
                // Without an entry or a manager there is nothing to store. Data already fetched is
                // still written back, unlocked, with the default arguments.
                if (NewBackupHistoryEntry == null || _backupHistoryManagerV5 == null)
                {
                    //We might have got the backup data unlocked
                    if (_backupHistoryManagerV5 != null && _gotBackupData)
                    {
                        ProcessSetBackupData();
                    }

                    Log(MethodBase.GetCurrentMethod().Name, "Returning from finalise backup due to null references");
                    return;
                }

                if (mainErrorMessage != null)
                {
                    // The main error is stored in the entry as a one-item list encoded to Base64.
                    NewBackupHistoryEntry.ErrorMessageEncoded = ErrorMessageHandler.ConvertToBase64String(new List<ErrorMessage> { mainErrorMessage });
                }

                // Only success changes the entry's result; otherwise it keeps the result set when
                // it was created.
                if (returnResult.JobResult == BaseResult.Success)
                {
                    NewBackupHistoryEntry.BackupResult = BaseResult.Success;
                }

                returnResult.TotalVmSourceSize = NewBackupHistoryEntry.OriginalSize;
                returnResult.TotalSize = FolderOp.GetSize(VmBackupFolder, new List<string>());

                // Sizes sum only files updated in this run and skip config files. Two updated
                // disks of 10 and 5 plus an updated config file give 15.
                returnResult.TreatedSizeProcessed = NewBackupHistoryEntry.TransmittedSize = NewBackupHistoryEntry.Files.Where(file => file.Updated && !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.TransmittedSize);

                returnResult.OriginalSizeProcessed = NewBackupHistoryEntry.DeltaSize = NewBackupHistoryEntry.Files.Where(file => file.Updated && !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.DeltaSize);

                returnResult.TotalLatestSize = NewBackupHistoryEntry.Files.Where(file => file.Updated && !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.FinalSize);

                NewBackupHistoryEntry.ActiveDuration = TimeSpan.FromSeconds(returnResult.ActiveDuration);
                NewBackupHistoryEntry.TotalDuration = TimeSpan.FromSeconds(returnResult.TotalDuration);
                // A missing end time is stored as DateTime.MinValue.
                NewBackupHistoryEntry.EndTime = returnResult.TimeEnded ?? DateTime.MinValue;

                try
                {
                    if (returnResult is BackupOperationResult)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CBT validation: " + (returnResult as BackupOperationResult).CbtBackupStatus + ", " + (returnResult as BackupOperationResult).CbtValidationStatus);
                    }
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Cannot log CBT validation status", ex);
                }

                // An entry with no ID has not been stored yet and is added; one with an ID is
                // updated in place.
                if (string.IsNullOrEmpty(NewBackupHistoryEntry.ID))
                {
                    _backupHistoryManagerV5.AddHistoryEntry(NewBackupHistoryEntry);
                }
                else
                {
                    //Since the ID is set we must update
                    _backupHistoryManagerV5.UpdateHistoryEntry(NewBackupHistoryEntry);
                }

                // Verification and the real result are passed only for success. Any other result
                // goes through the default path of ProcessSetBackupData.
                ProcessSetBackupData(false, returnResult.JobResult == BaseResult.Success, returnResult.JobResult);

                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Set FINAL backup history entry as follows:");
                Log(MethodBase.GetCurrentMethod().Name, NewBackupHistoryEntry.ToString());
                Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }
            catch (Exception ex)
            {
                // A storing failure is added with code 014. A result that was Success is changed
                // to Error on the same object that DoWork returns.
                ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_014", ex), Job.ID);
                Log(MethodBase.GetCurrentMethod().Name, returnResult != null && returnResult.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding SetBackupData error message:" : "ADDITIONAL EXCEPTION: Adding extra SetBackupData error message:", ex);
                AddErrorMessage(errorMessage);
                if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                {
                    returnResult.JobResult = BaseResult.Error;
                }
            }
        }

        /// <summary>
        /// Handles non-success by rolling back data from an open transaction, and success by
        /// running retention again. The rollback is told whether the job was cancelled or
        /// postponed. Its failure is only added as an error message. A retention failure after
        /// success also only adds a message and leaves the result as Success.
        /// </summary>
        protected void FollowUpOperations(BaseOperationResult returnResult)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Follow up operations...");

            if (returnResult.JobResult != BaseResult.Success)
            {
                //There is a failure; if we are in a transaction we should rollback any data that was produced to avoid idle data generated from a failed task to be coerced back into the correct place
                if (_rollbackTransactionStarted)
                {
                    try
                    {
                        // Cleared before the attempt so a failing rollback is never retried by a
                        // later call.
                        _rollbackTransactionStarted = false;

                        Log(MethodBase.GetCurrentMethod().Name, "Performing rollback on failed backup");

                        IRollbackProvider rollbackProvider = ProviderFactory.GetIRollbackProvider(_backupHistoryManagerV5, VmBackupFolder, Logger, false);

                        ProgressObject.CurrentSubOperationCode = "ROLLBACK";
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = false;
                        SetProgressObject(ProgressObject);

                        Log(MethodBase.GetCurrentMethod().Name, "Performing rollback now...");

                        rollbackProvider.PerformRollback(returnResult.JobResult == BaseResult.Cancelled, returnResult.JobResult == BaseResult.Postponed);

                        Log(MethodBase.GetCurrentMethod().Name, "Rollback completed successfully");
                    }
                    catch (Exception ex)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL EXCEPTION: Adding extra rollback error message:", ex);
                        AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, ex, "", ErrorMessageOperationType.CleanupForRollback));
                    }

                    // Progress returns to COMPLETING only when a rollback was attempted.
                    ProgressObject.CurrentSubOperationCode = "COMPLETING";
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    ProgressObject.FileTotal = 0;
                    SetProgressObject(ProgressObject);
                }
            }
            else
            {
                //Perform retention after success
                Log(MethodBase.GetCurrentMethod().Name, "Performing retention...");

                ErrorMessage errorMessage;
                if (!PerformRetention(out errorMessage))
                {
                    Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL RETENTION EXCEPTION (Backup has already failed: Adding extra retention error message:");
                    AddErrorMessage(errorMessage);
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Retention completed successfully");
                }
            }
        }




        /// <summary>
        /// This method reads data from the database, configuration system and licensing into a preloaded config for the backup controller, this is to lighten the preload data for offsite controllers as much as possible
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, ILogProvider logProvider)
        {
            // Reads, in one unit of work, everything the controller needs from configuration: the
            // VM and host, diagnostics globals, verified license details, the download ID, the
            // encryption key and the primary-location reset flags for this cluster and VM.
            BackupPreloadedConfig result = new BackupPreloadedConfig();

            string methodName = MethodBase.GetCurrentMethod().Name;
            logProvider.Trace(methodName, "Getting configuration data in PreloadedConfig");



            //VERSION - Calculate last backup version format
            BackupVersioningProvider.GetLastBackupVersionFormat(config, job);



            //VIRTUAL MACHINE AND HOST MACHINE
            using (IConfigContext viEc = config.DbContext)
            {
                using (IConfigUow viUow = viEc.CreateUnitOfWork())
                {
                    result.VirtualMachine = viUow.VirtualMachines.Get(job.VirtualMachineDbId, false);
                    result.HostMachine = viUow.Hosts.Get(job.HostId, false);

                    try
                    {
                        // If any of the three globals fails to load, all three fall back to false,
                        // false and an empty string together.
                        result.SubmitDiagnosticData = viUow.Globals.GetState("CBT_GatherDiagnostics");
                        result.SendAutoErrorReport = viUow.Globals.GetState("CBT_SendAutoErrorReport");
                        result.ContactDetails = viUow.Globals.Get("CBT_DiagnosticsEmail").Value;
                    }
                    catch (Exception ex)
                    {
                        result.SubmitDiagnosticData = false;
                        result.SendAutoErrorReport = false;
                        result.ContactDetails = "";

                        logProvider.Trace(methodName, "Failed to get SubmitDiagnosticData global.  We will default the setting to false.", ex);
                    }

                    try
                    {
                        // Details with edition None are kept as stored. Otherwise they are
                        // replaced by the verified output of VerifyLicenseKey. Any failure leaves
                        // them null and the job proceeds.
                        result.LicenseDetails = viUow.Licenses.Get(result.HostMachine.LicenseKeyId);

                        if (result.LicenseDetails != null && result.LicenseDetails.Edition != LicenseKeyEdition.None)
                        {
                            //This call will decode the signed license key on our behalf
                            LicenseDetails verifiedLicenceDetails;
                            CannotUseLicenseKeyReason cannotUseLicenseKeyReason;

                            licensingProvider.VerifyLicenseKey(result.LicenseDetails.SignedLicenseKey, result.LicenseDetails.Deactivated, result.LicenseDetails.DeactivationDate, out verifiedLicenceDetails, out cannotUseLicenseKeyReason);

                            result.LicenseDetails = verifiedLicenceDetails;
                        }
                    }
                    catch (Exception ex)
                    {
                        //Since we can have a trial edition and not rely upon a license being there, we should allow to proceed
                        result.LicenseDetails = null;
                        logProvider.Trace(methodName, "Failed to get license details.  For now we will NULL the key only.", ex);
                    }

                    result.DownloadId = licensingProvider.DownloadId;

                    //Determine encryption key to use
                    result.EncryptionKey = string.IsNullOrEmpty(result.VirtualMachine.EncryptionKeyOverride) ? result.HostMachine.EncryptionKeyOverride : result.VirtualMachine.EncryptionKeyOverride;

                    //Master key is the last fallback for encryption
                    if (string.IsNullOrEmpty(result.EncryptionKey))
                    {
                        // Key precedence: the VM override, then the host override, then the master
                        // key. For example, an empty VM override and an empty host override end
                        // with the master key.
                        result.EncryptionKey = viUow.MasterEncryptionKeys.Get().Key;
                    }

                    //Get the reset flags for controller (only record here is the cluster that this host belongs to)
                    List<ResetFlag> resetFlagCandidates = viUow.ResetFlags.Get(new ClusterVmIdentifier { ClusterId = result.HostMachine.ClusterId, VirtualMachineSystemId = job.VirtualMachineSystemId });
                    // Only flags marked as primary location are kept. These are the same kind
                    // CreateResetFlag writes, and GetResetFlagBasedOnLocation later searches them.
                    result.ResetFlags = new List<ResetFlag>();

                    //Filter to only take primary location
                    foreach (ResetFlag resetFlag in resetFlagCandidates.Where(resetFlag => resetFlag.IsPrimaryLocation))
                    {
                        result.ResetFlags.Add(resetFlag);
                    }
                }
            }



            //FINISHED!
            logProvider.Trace(methodName, "Configuration data retrieved to PreloadedConfig");
            return result;
        }

        /// <summary>
        /// Lists the local locations that the shareable-location provider says must be shared for
        /// this job: the local override first, then each local location in the VM's primary pool.
        /// Every entry is marked primary. Network and other location types are never returned.
        /// </summary>
        public static IEnumerable<BackupLocationIsPrimary> GetShareableBackupLocations(Job job, IConfig config, IShareableLocationProvider shareableLocationProvider, ILogProvider logProvider)
        {
            List<BackupLocationIsPrimary> result = new List<BackupLocationIsPrimary>();



            string methodName = MethodBase.GetCurrentMethod().Name;
            logProvider.Trace(methodName, "Getting local backup locations to check for required sharing");



            Host host;



            using (IConfigContext viEc = config.DbContext)
            {
                using (IConfigUow viUow = viEc.CreateUnitOfWork())
                {
                    host = viUow.Hosts.Get(job.HostId, false);
                }
            }



            //First the backup location override if applicable
            BackupParameters backupParameters = (BackupParameters)job.OperationParameters;

            // Only a local override can need sharing; a network override is skipped.
            if (backupParameters.BackupLocationOverride != null && backupParameters.BackupLocationOverride is LocalBackupLocation)
            {
                LocalBackupLocation locationOverrideCandidate = (LocalBackupLocation)backupParameters.BackupLocationOverride;



                if (shareableLocationProvider.MustShare(host, locationOverrideCandidate))
                {
                    //Backup location override is considered primary
                    result.Add(new BackupLocationIsPrimary { BackupLocation = locationOverrideCandidate, IsPrimary = true });
                }
            }



            //Now the primary backup locations
            using (IConfigContext viEc = config.DbContext)
            {
                using (IConfigUow viUow = viEc.CreateUnitOfWork())
                {
                    // The VM is loaded afresh from config here, independent of any preloaded copy
                    // on the job.
                    foreach (LocalBackupLocation localBackupLocation in viUow.VirtualMachines.Get(job.VirtualMachineDbId, false).PrimaryRepositoryPool.BackupLocations.OfType<LocalBackupLocation>().ToList())
                    {
                        if (shareableLocationProvider.MustShare(host, localBackupLocation))
                        {
                            result.Add(new BackupLocationIsPrimary { BackupLocation = localBackupLocation, IsPrimary = true });
                        }
                    }
                }
            }



            return result;
        }

        /// <summary>
        /// Puts updated sharing details into the job's in-memory parameters and preloaded config,
        /// then saves them to config. Locations are matched by ID, case-insensitively. Only
        /// locations that matched the override or a pool entry are saved, and one that matches both
        /// is added twice. The job must already carry a BackupPreloadedConfig.
        /// </summary>
        public static void SetShareableBackupLocations(Job job, IConfig config, IEnumerable<LocalBackupLocation> updatedBackupLocations, ILogProvider logProvider)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            logProvider.Trace(methodName, "Updating local locations with shared details and saving them to config");




            List<LocalBackupLocation> savedLocations = new List<LocalBackupLocation>();


            BackupParameters backupParameters = (BackupParameters)job.OperationParameters;
            BackupPreloadedConfig backupPreloadedConfig = (BackupPreloadedConfig)job.PreloadedConfig;

            foreach (LocalBackupLocation backupLocation in updatedBackupLocations)
            {
                if (backupParameters.BackupLocationOverride != null && backupParameters.BackupLocationOverride.ID.Equals(backupLocation.ID, StringComparison.OrdinalIgnoreCase))
                {
                    backupParameters.BackupLocationOverride = backupLocation;
                    savedLocations.Add(backupLocation);
                }

                for (int i = 0; i < backupPreloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations.Count; i++)
                {
                    if (backupLocation.ID.Equals(backupPreloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations[i].ID, StringComparison.OrdinalIgnoreCase))
                    {
                        backupPreloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations[i] = backupLocation;
                        savedLocations.Add(backupLocation);
                        break;
                    }
                }
            }



            using (IConfigContext viEc = config.DbContext)
            {
                // The unit of work is opened with false, as with the other write paths in this
                // file, and committed with one SaveChanges.
                using (IConfigUow viUow = viEc.CreateUnitOfWork(false))
                {
                    viUow.BackupLocations.SetSharingDetails(savedLocations);
                    viUow.SaveChanges();
                }
            }
        }


        /// <summary>
        /// This method saves the configuration data from a BackupController runner to config mgr
        /// </summary>
        public static void SetConfigurationData(IConfig config, List<ResetFlag> resetFlags, string virtualMachineDbId, VssAgentStatus vssAgentStatus, ILogProvider logProvider)
        {
            // Reset flags are upserted and saved in one commit, and their failures propagate to
            // the caller. The VSS agent status is saved separately and every failure there is only
            // logged. It is skipped when the VM ID is empty or the status is Unknown.
            string methodName = MethodBase.GetCurrentMethod().Name;

            logProvider.Trace(methodName, "Setting configuration data");

            //RESET FLAGS
            using (IConfigContext viEc = config.DbContext)
            {
                using (IConfigUow viUow = viEc.CreateUnitOfWork(false))
                {
                    foreach (ResetFlag resetFlag in resetFlags)
                    {
                        viUow.ResetFlags.Upsert(resetFlag);
                    }

                    viUow.SaveChanges();
                }
            }

            logProvider.Trace(methodName, "Updated Reset Flags");



            //VSS AGENT STATUS
            //We don't need VSS agent status to throw an exceptions, just return null on any errors
            try
            {
                if (string.IsNullOrEmpty(virtualMachineDbId))
                {
                    logProvider.Trace(methodName, "Won't update VSS Agent Status because vm details are empty");
                }
                else if (vssAgentStatus == VssAgentStatus.Unknown)
                {
                    logProvider.Trace(methodName, "Won't update VSS Agent Status because it is set as Unknown");
                }
                else
                {
                    logProvider.Trace(methodName, $"Setting vssAgentStatus to {vssAgentStatus} for VM DB ID {virtualMachineDbId}");

                    using (IConfigContext viEc = config.DbContext)
                    {
                        using (IConfigUow viUow = viEc.CreateUnitOfWork(false))
                        {
                            viUow.VirtualMachines.UpdateVirtualMachineAgentStatus(virtualMachineDbId, vssAgentStatus);

                            viUow.SaveChanges();
                        }
                    }

                    logProvider.Trace(methodName, "Updated VSS Agent Status");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(methodName, "Failed to update VSS Agent Status", ex);
            }

            //FINISHED!
            logProvider.Trace(methodName, "Configuration data saved to Config");
        }



        public static void ShareLocations(ISmbProvider smbProvider, BasePreloadedConfig preloadedConfig, ILogProvider logProvider)
        {
        }

        private void ConvertLocalSharedLocationsToNetworkLocations()
        {
            // Rebuilt on every call, so mappings from an earlier run of this instance are dropped.
            BackupLocationsUnshared = new Dictionary<BackupLocation, BackupLocation>();

            //If the controller is not running remotely then we can't have shared locations in this capacity...
            if (!Remote)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Controller is not running remotely.  No need to use shared path");
                return;
            }



            //BACKUP LOCATION OVERRIDE - But only process these if the controller is running remotely i.e. no point processing in a local scenario
            if (BackupParameters.BackupLocationOverride != null && Remote && BackupParameters.BackupLocationOverride is LocalBackupLocation)
            {
                // The pool manager returns either a network alias for the local override or the
                // location unchanged. Only a network result is recorded, mapped back to the
                // original local override.
                BackupLocation networkLocationCandidate = ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(ProviderFactory.DriveProvider, ProviderFactory.ShareableLocationProvider, Logger, (LocalBackupLocation)BackupParameters.BackupLocationOverride, HostMachine, RemoteInvokerAddress);

                //We must maintain record of the unshared backup locations since we need to convert later back to local when saving reset data
                if (networkLocationCandidate is NetworkBackupLocation && !BackupLocationsUnshared.ContainsKey(networkLocationCandidate))
                {
                    BackupLocationsUnshared.Add(networkLocationCandidate, BackupParameters.BackupLocationOverride);
                }

                BackupParameters.BackupLocationOverride = networkLocationCandidate;
            }



            //PRIMARY LOCATIONS
            if (VirtualMachine.PrimaryRepositoryPool == null)
            {
                // Remote runs require the VM's primary pool here, with the same code 026 used by
                // SetActiveBackupLocation.
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_026");
            }

            List<BackupLocation> newVmPrimaryBackupLocations = new List<BackupLocation>();

            foreach (BackupLocation backupLocation in VirtualMachine.PrimaryRepositoryPool.BackupLocations)
            {
                // Each local location is replaced by its network alias when one is returned. Other
                // locations are kept, and the list keeps the pool's original order.
                if (Remote && backupLocation is LocalBackupLocation)
                {
                    BackupLocation networkLocationCandidate = ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(ProviderFactory.DriveProvider, ProviderFactory.ShareableLocationProvider, Logger, (LocalBackupLocation)backupLocation, HostMachine, RemoteInvokerAddress);

                    //We must maintain record of the unshared backup locations since we need to convert later back to local when saving reset data
                    if (networkLocationCandidate is NetworkBackupLocation && !BackupLocationsUnshared.ContainsKey(networkLocationCandidate))
                    {
                        BackupLocationsUnshared.Add(networkLocationCandidate, backupLocation);
                    }

                    newVmPrimaryBackupLocations.Add(networkLocationCandidate);
                }
                else
                {
                    //Default behaviour
                    newVmPrimaryBackupLocations.Add(backupLocation);
                }
            }

            // The pool's list is refilled in place, so the VM object held by the preloaded config
            // now lists the converted locations.
            VirtualMachine.PrimaryRepositoryPool.BackupLocations.Clear();
            VirtualMachine.PrimaryRepositoryPool.BackupLocations.AddRange(newVmPrimaryBackupLocations);
        }



        /// <summary>
        /// An override in the parameters wins. Otherwise the pool must exist, be non-empty and
        /// contain no ServerBackupLocation, and the pool manager picks the active location. The
        /// result can still be null, which InitialiseLocations rejects.
        /// </summary>
        private void SetActiveBackupLocation()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Getting active location from sub agent");



            if (BackupParameters.BackupLocationOverride == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "No backup location override - get active location from Config");

                if (VirtualMachine.PrimaryRepositoryPool == null || VirtualMachine.PrimaryRepositoryPool.BackupLocations == null || VirtualMachine.PrimaryRepositoryPool.BackupLocations.Count == 0)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "No backup location set for this VM - primary backup must be aborted");

                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_026");
                }

                if (VirtualMachine.PrimaryRepositoryPool.BackupLocations.OfType<ServerBackupLocation>().Any())
                {
                    Log(MethodBase.GetCurrentMethod().Name, "ServerBackupLocation detected - this is not supported for primary backup");
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_015");
                }

                BackupLocation = ProviderFactory.BackupLocationPoolManager.GetActiveLocation(ProviderFactory.DriveProvider, Logger, VirtualMachine.PrimaryRepositoryPool);
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, "Backup location override - get active location from Paramaters");
                BackupLocation = BackupParameters.BackupLocationOverride;
            }
        }

        /// <summary>
        /// Determines the full backup folder for a vm and calculates the location of the VM backup data folder in that
        /// </summary>
        private void SetVmBackupFolder()
        {
            // Depends on the final active location, so it must follow SetActiveBackupLocation; a
            // network alias therefore yields a path through the share.
            VmBackupFolder = ProviderFactory.BackupPathProvider.GetBackupFolderPath(BackupLocation, HostMachine, VirtualMachine);

            Log(MethodBase.GetCurrentMethod().Name, "Calculated VM backup folder as: " + VmBackupFolder);
        }

        private void AddStartFromScratchToRetentionResults()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Adding Start From Scratch entry to RetentionResults");
            // The marker is a history entry built from DateTime.MaxValue and the job's version
            // time, reported as kept history with no file list.
            var mb = new List<BackupHistory> { new BackupHistory(DateTime.MaxValue, ((BackupParameters)Job.OperationParameters).VersionTime) };
            RetentionResults.Add(new RetentionResults(null, mb));
        }

        private void LogConfigurationProperties()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Host: " + HostMachine.HostName);
            Log(MethodBase.GetCurrentMethod().Name, "AutoBackupAllVms: " + HostMachine.AutoBackupAllVms);
            // Only whether an encryption key override is set is logged, never the key itself.
            Log(MethodBase.GetCurrentMethod().Name, "EncryptionKeyOverride: " + (HostMachine.EncryptionKeyOverride != ""));
            Log(MethodBase.GetCurrentMethod().Name, "HostAddress: " + HostMachine.HostAddress);
            Log(MethodBase.GetCurrentMethod().Name, "HostLabel: " + HostMachine.HostLabel);
            Log(MethodBase.GetCurrentMethod().Name, "HostName: " + HostMachine.HostName);
            Log(MethodBase.GetCurrentMethod().Name, "HostType: " + HostMachine.HostType);
            Log(MethodBase.GetCurrentMethod().Name, "HostPrimaryRepositoryPool: " + (HostMachine.PrimaryRepositoryPool == null ? "null" : HostMachine.PrimaryRepositoryPool.PoolLabel));
            Log(MethodBase.GetCurrentMethod().Name, "HostSecondaryRepositoryPool: " + (HostMachine.SecondaryRepositoryPool == null ? "null" : HostMachine.SecondaryRepositoryPool.PoolLabel));
            Log(MethodBase.GetCurrentMethod().Name, "");
            Log(MethodBase.GetCurrentMethod().Name, "Virtual machine: " + VirtualMachine.VirtualMachineName);
            Log(MethodBase.GetCurrentMethod().Name, "BackupSettings: " + VirtualMachine.BackupSettings);
            Log(MethodBase.GetCurrentMethod().Name, "EncryptionKeyOverride: " + (VirtualMachine.EncryptionKeyOverride != ""));
            Log(MethodBase.GetCurrentMethod().Name, "Host: " + VirtualMachine.HostId);
            Log(MethodBase.GetCurrentMethod().Name, "LastKnowNodeCache: " + VirtualMachine.LastKnowNodeCache);
            Log(MethodBase.GetCurrentMethod().Name, "VmPrimaryRepositoryPool: " + (VirtualMachine.PrimaryRepositoryPool == null ? "null" : VirtualMachine.PrimaryRepositoryPool.PoolLabel));
            Log(MethodBase.GetCurrentMethod().Name, "VmSecondaryRepositoryPool: " + (VirtualMachine.SecondaryRepositoryPool == null ? "null" : VirtualMachine.SecondaryRepositoryPool.PoolLabel));
            Log(MethodBase.GetCurrentMethod().Name, "VirtualMachineName: " + VirtualMachine.VirtualMachineName);
            Log(MethodBase.GetCurrentMethod().Name, "VirtualMachineSystemId: " + VirtualMachine.VirtualMachineSystemId);
            Log(MethodBase.GetCurrentMethod().Name, "VirtualMachineType: " + VirtualMachine.VirtualMachineType);
        }
    }
}
