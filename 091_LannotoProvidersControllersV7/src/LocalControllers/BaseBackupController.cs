/*
 * Runs one backup job for a single virtual machine as a fixed sequence of stages and reports the
 * outcome as a BackupOperationResult. DoWork drives the stages in order: parameters, location and
 * reset-flag selection, repository realm selection, leftover rollback, history preparation with
 * encryption and treatment checks, the subclass's MainBackupOperations, and post-backup steps.
 * Whatever the outcome, it then finalises history, reset flags, rollback, retention and an
 * event-log scan. The stages pass data through protected fields that earlier stages fill and later
 * stages read, so calling them out of order leaves fields null. Static helpers load the preloaded
 * configuration and write reset flags, sharing details and agent status back through the
 * configuration database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Plugins.Encryption.Api;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.BackupV5;
using Lannoto.Contracts.Data.Controllers.DisasterRecoveryV5.BackupSearch;
using Lannoto.Contracts.Data.Controllers.Preflights;
using Lannoto.Contracts.Data.Controllers.Preflights.Results;
using Lannoto.Contracts.Data.Controllers.Restore.Destination;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.ErrorPopup;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.OffsiteServer;
using Lannoto.Contracts.Data.OffsiteServer.ResponseObjects.BackupServicesManagement;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Data.Versions;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers.Backup;
using Lannoto.Contracts.Interfaces.Controllers.Backup.DedupV5;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Controllers.V7;
using Lannoto.Contracts.Interfaces.DataTransfer.CBT;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DisasterRecovery.Download;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ControllersV5;
using Lannoto.Providers.ControllersV5.Helpers;
using Lannoto.Providers.ControllersV7.Helpers;
using Lannoto.Providers.ControllersV7.Results;
using Lannoto.Providers.Deduplication.Archives;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    /// <summary>
    /// Subclasses supply MainBackupOperations and may override the empty hooks. DoWork decides when
    /// each one runs and turns every exception into a result, so an override signals failure just
    /// by throwing. ResetException, ControllerException, JobPostponedException and
    /// OperationCanceledException each map to a different result kind.
    /// </summary>
    public abstract class BaseBackupController : BaseOperationController
    {
        /// <summary>
        /// Filled by InitialiseLocations from Job.PreloadedConfig, or loaded through
        /// GetConfigurationData when the job arrives without one. Host, virtual machine, password,
        /// license, dedup service details and reset flags are all read from it, so it must be set
        /// before any of them is used.
        /// </summary>
        protected BackupPreloadedConfig BackupPreloadedConfig;
        protected VirtualMachine VirtualMachine;
        protected Host HostMachine;
        /// <summary>
        /// Path of this VM's folder inside the selected realm, set at the end of SetVmBackupFolder.
        /// The history manager and both rollback providers are built on it. It is null until then,
        /// which the DoWork finally block checks before logging file lists.
        /// </summary>
        protected string VmBackupFolder;
        /// <summary>
        /// Data folder of the selected realm. It is set together with VmBackupFolder and is used
        /// here only for the before-and-after debug file listings.
        /// </summary>
        protected string RealmDataFolder;
        protected bool SplaLicense;
        protected string LicenseKey;
        /// <summary>
        /// History entry for this run: created in PrepareBackupData, stored as in progress, then
        /// completed and written again by FinaliseBackupData. It stays null when the job fails
        /// before SetUpNewBackupHistoryEntry returns, and FinaliseBackupData then skips every
        /// history write.
        /// </summary>
        protected BackupHistory NewBackupHistoryEntry;
        protected BackupParameters BackupParameters;
        /// <summary>
        /// Location this run writes to, chosen by SetActiveBackupLocation. When the controller runs
        /// remotely it may be the network form of a local location. Code that must report or match
        /// the location as configured therefore looks it up in BackupLocationsUnshared first.
        /// </summary>
        protected BackupLocation BackupLocation;
        /// <summary>
        /// Maps each network location made for a shared local location back to that original local
        /// location. For example, when a remote run turns local location L into network location N,
        /// the entry is N to L, so reset flags, job history and LocationUsed all refer to L.
        /// ConvertLocalSharedLocationsToNetworkLocations replaces the whole dictionary on each
        /// call, and it stays empty for runs that are not remote.
        /// </summary>
        protected Dictionary<BackupLocation, BackupLocation> BackupLocationsUnshared = new Dictionary<BackupLocation, BackupLocation>();
        /// <summary>
        /// Created empty by InitialiseParameters. PerformV6Retention appends a result only when
        /// that pass kept history entries, and BuildOperationResult passes the list to the result.
        /// </summary>
        protected List<RetentionResults> RetentionResults;
        protected VssAgentStatus AgentStatus;
        protected DedupService DedupServiceDetails;
        protected bool AddedCbtWarning;

        /// <summary>
        /// Copied into every result that BuildOperationResult builds, so it stays Default unless a
        /// stage assigns it before the result is built.
        /// </summary>
        protected BackupCbtStatus SavedCbtStatusForBackupResult = BackupCbtStatus.Default;
        protected ValidationStatus SavedCbtValidationForBackupResult;
        /// <summary>
        /// Set in PrepareBackupData to the version time of the most recently deleted history entry.
        /// It stays MinValue when no deleted version exists.
        /// </summary>
        protected DateTime RetentionDateTimeForDtRestore = DateTime.MinValue;
        /// <summary>
        /// Passed by reference to AllowOperation, which can therefore change it during the
        /// permission check.
        /// </summary>
        protected DateTime LastSuccessfulBackupForTimezoneCheck = DateTime.MinValue;

        // For progressive CBT backups
        protected readonly SortedList<string, SortedList<long, long>> CbtChangeLists = new SortedList<string, SortedList<long, long>>(); // Key == source file path, Value = extents(Key = Offset, Value = Length)
        protected readonly SortedList<string, long> CbtChangeSizes = new SortedList<string, long>(); // Key == source file path, Value = total extent lengths

        /// <summary>
        /// Reason the next backup must reset. It is set together with ResetRequiredDuringNextBackup
        /// when PrepareBackupData detects an encryption or treatment change, or from a caught
        /// ResetException. FinaliseBackupData writes it into the reset flag for a run that did not
        /// succeed.
        /// </summary>
        protected ResetBackupReason ResetRequiredDuringNextBackupReason = ResetBackupReason.NotSet;
        /// <summary>
        /// Created first in DoWork. Its folder holds repository working files, repairs and history
        /// manager temporaries, and DoWork disposes it only when the result is Success.
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        /// <summary>
        /// Obtained in InitialiseLocations for the active location. PrepareBackupData uses it to
        /// load history, build the new entry, and compare the EC hash and treatment with the
        /// previous backup.
        /// </summary>
        protected IBackupProvider BackupProvider;
        /// <summary>
        /// Filled in PrepareBackupData, for HostType.Vmware jobs from the host environment provider
        /// and otherwise from the agent environment provider. It stays NotSet if that lookup throws
        /// and is stored in the new history entry.
        /// </summary>
        protected HostOperatingSystemType OperatingSystemType;

        /// <summary>
        /// Created in PreBackupOperations, so it is null for any job that fails earlier.
        /// FinaliseBackupData checks for that. FollowUpOperations never reaches the null case
        /// because it rolls back only after inProgressEntryRegistered is set.
        /// </summary>
        protected IBackupHistoryManager BackupHistoryManager { get; private set; }

        /// <summary>
        /// Encryption key text copied from the preloaded configuration. PrepareEncryption derives
        /// EncKey from it when the VM uses encryption.
        /// </summary>
        protected string Password;
        /// <summary>
        /// Derived key used for realm selection and for the EC test string. DoWork clears it and
        /// sets it to null at the start of its finally block, before any reporting runs.
        /// </summary>
        protected EncryptionKey EncKey;

        /// <summary>
        /// Realm chosen by SetVmBackupFolder, which also copies it into the job's
        /// BackupRetrospective.
        /// </summary>
        protected Guid RealmId;

        /// <summary>
        /// Stored reset flag for this cluster, VM and location, found by
        /// GetResetFlagBasedOnLocation. When no stored flag matches, it is a newly constructed
        /// ResetFlag.
        /// </summary>
        protected ResetFlag ResetFlag;
        /// <summary>
        /// True when a flag exists and either no backup has been taken at this location yet or a
        /// reset was permitted. For example: no flag gives false; BackupTaken false gives true;
        /// BackupTaken true with permission gives true; BackupTaken true without permission gives
        /// false. It decides whether the repository and realm may be created, whether CheckVmExists
        /// runs, and what GetAndPrepareBackupData is told.
        /// </summary>
        protected bool FirstBackupOrPermissionGranted
        {
            get { return ResetFlag != null && (!ResetFlag.BackupTaken || ResetFlag.ResetPermissionGranted); }
        }

        /// <summary>
        /// Set when this run finds that the next run must start over. FinaliseBackupData writes it
        /// into the reset flag for any result other than Success.
        /// </summary>
        protected bool ResetRequiredDuringNextBackup;

        private readonly JsonSerializer jsonSerializer = new JsonSerializer();
        /// <summary>
        /// Set once GetAndPrepareBackupData returns. When no history entry exists,
        /// FinaliseBackupData uses it to decide whether backup data still has to be set back.
        /// </summary>
        private bool gotBackupData;
        /// <summary>
        /// True only between registering the in-progress history entry and a completed rollback.
        /// FollowUpOperations rolls back a failed run only while it is true, so a job that failed
        /// before PrepareBackupData finished leaves history untouched.
        /// </summary>
        private bool inProgressEntryRegistered;

        protected IConfigurationProvider ConfigurationProvider;

        /// <summary>
        /// Set from the caught exception in DoWork's general handler. FollowUpOperations raises its
        /// extra warning only when this is true and the event log also shows delayed write errors.
        /// </summary>
        private bool networkDropErrorDetected;
        /// <summary>
        /// Path that SetAffectedVMs passes to the verification provider.
        /// </summary>
        protected string RealmPath;
        /// <summary>
        /// Created by CreateDataVerificationResult once the location is known, filled by
        /// SetAffectedVMs, and attached to every result built afterwards.
        /// </summary>
        private DataVerificationResults dataVerificationResults;

        /// <summary>
        /// The logger may be null here, so the trace call uses null-conditional access.
        /// </summary>
        protected BaseBackupController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "") : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            logProvider?.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), "ctor"), "Instantiating BaseBackupController");
            this.inProgressEntryRegistered = false;
        }

        /// <summary>
        /// Validates and records the job's parameters, then builds the configuration provider, the
        /// empty retention list and the initial progress object. The type check compares exact
        /// types, so an object of a class derived from BackupParameters is rejected with
        /// InvalidCastException. The configuration provider made here is needed by
        /// InitialiseLocations and by every repository provider, so this method must run first.
        /// </summary>
        protected virtual void InitialiseParameters()
        {
            if (this.Job.OperationParameters == null)
            {
                throw new ArgumentNullException("Job", "BaseOperationParameters are not not set to an instance");
            }

            if (this.Job.OperationParameters.GetType() != typeof(BackupParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type BackupParameters");
            }

            this.BackupParameters = this.Job.OperationParameters as BackupParameters;

            if (this.BackupParameters != null && this.Logger != null)
            {
                // HOTFIX to set Backup parameters version time to UTC
                if(this.BackupParameters.VersionTime != DateTime.MinValue)
                    this.BackupParameters.VersionTime = this.BackupParameters.VersionTime.ToUniversalTime();
                
                // VersionTime is logged after the UTC conversion above, so the traced value is in
                // UTC unless it was MinValue, which is left as is.
                this.Logger.Trace(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "BackupParameters: version time: " + this.BackupParameters.VersionTime.ToLongDateString() + " " + this.BackupParameters.VersionTime.ToLongTimeString());
                this.Logger.Trace(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "BackupParameters: snapshot result: " + this.BackupParameters.SnapshotResult);

                if (this.BackupParameters.BackupSourceFiles != null)
                {
                    this.Logger.Trace(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "BackupParameters: backup source files count: " + this.BackupParameters.BackupSourceFiles.Count);
                    foreach (BackupSourceFile sf in this.BackupParameters.BackupSourceFiles)
                    {
                        this.Logger.Trace(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "BackupSourceFile: path: " + sf.SourcePath);
                        this.Logger.Trace(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "BackupSourceFile: platform path: " + sf.PlatformPath);
                    }
                }

                if (this.BackupParameters.BackupLocationOverride != null)
                {
                    this.Logger.Trace(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),  "BackupParameters: BackupLocationOverride: true");
                }
            }

            // Created here because InitialiseLocations, SetVmBackupFolder and FinaliseBackupData
            // all read timeouts, the compression algorithm and folders from it.
            this.ConfigurationProvider = this.ProviderFactory.DedupProvider.CreateConfigurationProvider(this.ProviderFactory.ProfileFolderProvider, this.Logger);

            this.RetentionResults = new List<RetentionResults>();

            // While preparing, the job cannot be aborted or paused, and the progress display shows
            // a marquee instead of a percentage.
            this.ProgressObject = new BaseProgressObject()
            {                     
                AllowAbort = false,                     
                AllowPause = false,                     
                ShowMarquee = true,                     
                CurrentOperationCode = "BACKUP",                     
                CurrentSubOperationCode = "PREPARING"
            };

            this.SetProgressObject(this.ProgressObject);
        }

        /// <summary>
        /// The subclass's backup work. DoWork calls it after PrepareBackupData has registered the
        /// in-progress entry and before PostBackupOperations, so any exception it throws leads to a
        /// rollback in FollowUpOperations.
        /// </summary>
        protected abstract void MainBackupOperations();

        /// <summary>
        /// Writes the VM's backup data record through the history manager in one of two modes.
        /// Without verify it passes no operation time, NotSet and false; with verify it passes the
        /// job's operation time, the given result and true. For example, PrepareBackupData calls it
        /// with leaveLocked, verify and IsInProgress, while FinaliseBackupData sets verify only on
        /// success, so a failed or cancelled run is written in the first mode. Any failure is
        /// rethrown wrapped in ALTERR_BASEBACKUPCONTROLLER_001.
        /// </summary>
        private void ProcessSetBackupData(bool leaveLocked = false, bool verify = false, BaseResult result = BaseResult.NotSet)
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Setting backup data...");

            try
            {
                if (!verify)
                {
                    this.BackupHistoryManager.SetBackupData(this.VirtualMachine.VirtualMachineName, this.Job.HostId, this.Job.HostName, this.HostMachine.ClusterId, null, BaseResult.NotSet, false);
                }
                else
                {
                    this.BackupHistoryManager.SetBackupData(this.VirtualMachine.VirtualMachineName, this.Job.HostId, this.Job.HostName, this.HostMachine.ClusterId, this.Job.OperationTime, result, true);
                }

                if (leaveLocked)
                {
                    // Wait long enough to avoid saving the history file twice when two events happen close together
                    Thread.Sleep(1000);
                    this.Log(MethodBase.GetCurrentMethod().Name, "Leaving locked!");
                    // After the pause it reads the backup data back with true and logs that the
                    // data stays locked. The later call from FinaliseBackupData passes leaveLocked
                    // false.
                    this.BackupHistoryManager.GetBackupData(true);
                }
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_001", e);
            }
        }

        /// <summary>
        /// Finds the stored reset flag for a location. A shared network location is first
        /// translated back to its original local location, because flags are stored against the
        /// location as configured. Local locations match on volume serial number and directory,
        /// network locations on UNC path, both ignoring case, and other location types match no
        /// flag. No match yields a new ResetFlag, and several matches yield the first in list
        /// order.
        /// </summary>
        private ResetFlag GetResetFlagBasedOnLocation(BackupLocation location)
        {
            List<ResetFlag> matchingResetFlags = new List<ResetFlag>();


            if (location == null)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_021");
            }

            if (this.BackupPreloadedConfig == null)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_022");
            }

            if (this.BackupPreloadedConfig.ResetFlags == null)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_023");
            }

            // Example: a remote run writing to network location N that came from local location L
            // compares flags against L's serial number and directory.
            BackupLocation matchingLocation = this.BackupLocationsUnshared.ContainsKey(location)
                ? this.BackupLocationsUnshared[location]
                : location;
            
            foreach (ResetFlag resetFlag in this.BackupPreloadedConfig.ResetFlags)
            {
                if (matchingLocation is LocalBackupLocation)
                {
                    LocalBackupLocation localLocation = matchingLocation as LocalBackupLocation;
                    this.Log(MethodBase.GetCurrentMethod().Name, "localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber);
                    this.Log(MethodBase.GetCurrentMethod().Name, "localLocation.Directory: " + localLocation.Directory);
                    
                    if (resetFlag.LocalLocationVolumeSerialNumber.Equals(localLocation.VolumeSerialNumber, StringComparison.OrdinalIgnoreCase) && resetFlag.LocalLocationDirectory.Equals(localLocation.Directory, StringComparison.OrdinalIgnoreCase))
                    {
                        matchingResetFlags.Add(resetFlag);
                        this.Log(MethodBase.GetCurrentMethod().Name, "Matching Reset Flag found");
                    }
                }
                else if (matchingLocation is NetworkBackupLocation)
                {
                    NetworkBackupLocation networkLocation = matchingLocation as NetworkBackupLocation;
                    this.Log(MethodBase.GetCurrentMethod().Name, "networkLocation.UncPath: " + networkLocation.UncPath);
                    
                    if (resetFlag.NetworkLocationUncPath.Equals(networkLocation.UncPath, StringComparison.OrdinalIgnoreCase))
                    {
                        matchingResetFlags.Add(resetFlag);
                        this.Log(MethodBase.GetCurrentMethod().Name, "Matching Reset Flag found");
                    }

                }
            }
            // Both the single-match and multiple-match branches return the first match; they
            // differ only in what they log.
            if (matchingResetFlags.Count == 0)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "No reset flags found for this vm, cluster, location combination.");
                return new ResetFlag();
            }
            else if (matchingResetFlags.Count > 1)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Multiple reset flags found for the same location, vm, cluster combination.  Using first reset flag.");
                return matchingResetFlags.First();
            }
            else
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "One reset flag found for this vm, cluster, location combination.");
                return matchingResetFlags.First();
            }
        }

        /// <summary>
        /// Builds the flag that FinaliseBackupData reports for this cluster, VM and location.
        /// IsPrimaryLocation true and the HighLatencyAzureBackupHistory format are the two
        /// conditions GetConfigurationData filters on, so a flag written from here is read back on
        /// the next run. The null location check comes after the object is built, and only local
        /// and network locations fill the location fields.
        /// </summary>
        private ResetFlag CreateResetFlag(string cluserId, string vmId, BackupLocation location, bool backupTaken, bool resetRequired, ResetBackupReason resetRequiredReason, bool resetPermissionGranted, bool forceResetOnNextBackup)
        {
            ResetFlag resetFlag = new ResetFlag()
            { 
                BackupTaken = backupTaken,
                ClusterId = cluserId,
                VirtualMachineSystemId = vmId,
                ForceReset = forceResetOnNextBackup,
                ResetPermissionGranted = resetPermissionGranted,
                ResetRequired = resetRequired,
                ResetRequiredReason = resetRequiredReason,
                IsPrimaryLocation = true,
                //For new (V6/V7) backups, the lastbackupversionformat should always be HighLatencyAzureBackupHistory
                LastBackupVersionFormat = BackupVersionFormat.HighLatencyAzureBackupHistory
            };
            
            if (location == null)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_024");
            }
            if (location is LocalBackupLocation)
            {
                LocalBackupLocation localLocation = location as LocalBackupLocation;
                this.Log(MethodBase.GetCurrentMethod().Name, "localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber);
                this.Log(MethodBase.GetCurrentMethod().Name, "localLocation.Directory: " + localLocation.Directory);
                resetFlag.LocationType = LocationType.Local;
                resetFlag.LocalLocationVolumeSerialNumber = localLocation.VolumeSerialNumber;
                resetFlag.LocalLocationDirectory = localLocation.Directory;
            }
            else if (location is NetworkBackupLocation)
            {
                NetworkBackupLocation networkLocation = location as NetworkBackupLocation;
                this.Log(MethodBase.GetCurrentMethod().Name, "networkLocation.UncPath: " + networkLocation.UncPath);
                resetFlag.LocationType = LocationType.Network;
                resetFlag.NetworkLocationUncPath = networkLocation.UncPath;
            }

            return resetFlag;
        }

        /// <summary>
        /// Must run after InitialiseLocations because it records the active BackupLocation. It
        /// starts with no realms, zero percent and FullScanComplete false.
        /// </summary>
        private void CreateDataVerificationResult()
        {
            this.dataVerificationResults = new DataVerificationResults
            {
                AffectedRealms = new List<DataVerificationRealmResult>(),
                BackupLocation = this.BackupLocation,
                FullScanComplete = false,
                Percentage = 0
            };
        }

        /// <summary>
        /// Asks the verification provider for the VMs affected in RealmPath and adds them to the
        /// verification results under realmGuid. Every exception, including the argument checks at
        /// the top, is logged as a warning and swallowed. A failure therefore leaves the results
        /// without that realm but does not fail the backup.
        /// </summary>
        protected void SetAffectedVMs(IDataVerificationProvider verificationProvider, string realmGuid)
        {
            try
            {
                if (verificationProvider == null)
                    throw new ArgumentNullException(nameof(verificationProvider));

                if (string.IsNullOrEmpty(realmGuid))
                    throw new ArgumentNullException(nameof(realmGuid));

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Getting affected VMs for realm {realmGuid}");
                IList<AffectedVm> affectedVms = verificationProvider.GetAffectedVms(this.RealmPath);

                var realmResult = new DataVerificationRealmResult(realmGuid, affectedVms.ToList());
                this.dataVerificationResults.AffectedRealms.Add(realmResult);

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found {affectedVms.Count} affected VMs");
            }
            catch (Exception e)
            {
                this.Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Unable to get affected VMs", e);
            }
        }

        /// <summary>
        /// Builds the result from job and controller state and stops the active-time clock. Total
        /// duration is whole seconds from the job's operation time to now, so a job started at
        /// 10:00:00 and ending at 10:02:30.9 reports 150. FilesProcessedCount counts history files
        /// marked Updated only for Success and is 0 otherwise, so a null history entry is never
        /// read on failure. VssResult falls back to NoSnapshotPerformed when the parameters were
        /// never read.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Building backup result: " + result);
            this.StopActiveTime();

            DateTime timeEnded = DateTime.Now;

            BackupOperationResult backupResult = new BackupOperationResult()
            {
                TimeEnded = timeEnded,
                TimeStarted = this.Job.OperationTime,
                ActiveDuration = (long)this.ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)timeEnded.Subtract(this.Job.OperationTime).TotalSeconds,
                VssResult = this.BackupParameters == null ? SnapshotResult.NoSnapshotPerformed : this.BackupParameters.SnapshotResult,
                FilesProcessedCount = result == BaseResult.Success ? (long)this.NewBackupHistoryEntry.Files.Count(file => file.Updated): 0,
                HasWarnings = warningIcon,
                RetentionResults = this.RetentionResults,
                SplaLicense = this.SplaLicense,
                LicenseKey = this.LicenseKey,
                VssAgentStatus = this.AgentStatus,
                CbtBackupStatus = this.SavedCbtStatusForBackupResult,
                CbtValidationStatus = this.SavedCbtValidationForBackupResult,
                BackupVersionFormat = BackupVersionFormat.HighLatencyAzureBackupHistory,
                DataVerificationResults = this.dataVerificationResults
            };

            return backupResult;
        }

        /// <summary>
        /// Settles where and how this run writes, and the order of steps matters. Shared locations
        /// are converted before the active location is picked, so the override and pool already
        /// hold their network forms. The reset flag and job retrospective are set before
        /// SetVmBackupFolder, which uses FirstBackupOrPermissionGranted for realm creation and
        /// writes the realm ID into the retrospective. PrepareEncryption also runs before it,
        /// because the realm selector carries EncKey.
        /// </summary>
        protected void InitialiseLocations()
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Initialising locations...");

            this.ProgressObject.CurrentSubOperationCode = "PREPARING";
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            this.SetProgressObject(this.ProgressObject);

            // A job may arrive with its configuration already loaded. Otherwise the configuration
            // is loaded now and stored back on the job, so later users of the job see the same
            // object.
            this.BackupPreloadedConfig = this.Job.PreloadedConfig as BackupPreloadedConfig;

            if (this.BackupPreloadedConfig == null)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");

                this.BackupPreloadedConfig = (BackupPreloadedConfig)GetConfigurationData(this.Job, this.ProviderFactory.Config, this.ProviderFactory.LicensingProvider, this.ConfigurationProvider, this.ProviderFactory.DedupProvider, this.ProviderFactory.ProfileFolderProvider, this.Logger);
                this.Job.PreloadedConfig = this.BackupPreloadedConfig;
                ShareLocations(this.ProviderFactory.SmbProvider, this.BackupPreloadedConfig, this.Logger);
            }

            this.Log(MethodBase.GetCurrentMethod().Name, "Setting controller variables from PreloadedConfig");
            this.HostMachine = this.BackupPreloadedConfig.HostMachine;
            // The cluster ID goes into reset flags, partitions and VM folder paths, so an empty
            // one stops the job here.
            if (string.IsNullOrEmpty(this.HostMachine.ClusterId))
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Cluster ID cannot be empty");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_003");
            }
            this.VirtualMachine = this.BackupPreloadedConfig.VirtualMachine;
            this.Password = this.BackupPreloadedConfig.EncryptionKey;

            // This check runs before any location is prepared, so a VM with encryption on but no
            // key fails early.
            if (this.VirtualMachine.BackupSettings.UseEncryption &&
                string.IsNullOrEmpty(this.Password))
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Encryption key has not been set");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_031");
            }

            // License details are null when GetConfigurationData could not load them, and
            // SplaLicense and LicenseKey then keep their defaults.
            if (this.BackupPreloadedConfig.LicenseDetails != null)
            {
                this.SplaLicense = this.BackupPreloadedConfig.LicenseDetails.Spla;
                this.LicenseKey = this.BackupPreloadedConfig.LicenseDetails.LicenseKey;
            }

            this.Log(MethodBase.GetCurrentMethod().Name, $"Remote Invoker Address: {this.RemoteInvokerAddress}");
            
            this.ConvertLocalSharedLocationsToNetworkLocations();
            this.SetActiveBackupLocation();

            if (this.BackupLocation == null)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Cannot take a backup with a null Backup Location");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_004");
            }

            this.ResetFlag = this.GetResetFlagBasedOnLocation(this.BackupLocation);
            this.Log(MethodBase.GetCurrentMethod().Name, "ResetFlag obtained");
            this.Log(MethodBase.GetCurrentMethod().Name, this.ResetFlag.GetLogInformation());
            
            // get the un-shared location if it exists, we send this to the JobHistory
            BackupLocation jobHistoryLocation;
            // Job history gets the configured location, not its network form, using the same
            // lookup as GetResetFlagBasedOnLocation.
            if (this.BackupLocationsUnshared.ContainsKey(this.BackupLocation))
            {
                this.Log(MethodBase.GetCurrentMethod().Name, $"Shared backup location {this.BackupLocation} found. Using unshared location {this.BackupLocationsUnshared[this.BackupLocation]} for JobHistory");
                jobHistoryLocation = this.BackupLocationsUnshared[this.BackupLocation];
            }
            else
            {
                this.Log(MethodBase.GetCurrentMethod().Name, $"{this.BackupLocation} is not a shared backup location. Using it for JobHistory");
                jobHistoryLocation = this.BackupLocation;
            }

            this.Job.OperationRetrospective = new BackupRetrospective()
            {
                Host = this.HostMachine,
                BackedUpToLocation = jobHistoryLocation,
                VirtualMachine = this.VirtualMachine
            };
            this.Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");
            
            // Log all the configuration properties after we set the shared paths
            this.LogConfigurationProperties();
            
            this.Log(MethodBase.GetCurrentMethod().Name, "Preparing backup location...");

            // A false return stops the job with ALTERR_DRIVELOCATION_001 before a backup provider
            // is created.
            if (!this.ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(this.ProviderFactory.DriveProvider, this.Logger, this.BackupLocation))
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Location could not be prepared");
                throw new Exception("ALTERR_DRIVELOCATION_001");
            }
            this.Log(MethodBase.GetCurrentMethod().Name, "Getting backup provider...");
            // Needs the temporary folder that DoWork creates before it calls InitialiseParameters.
            this.BackupProvider = this.ProviderFactory.GetIBackupProviderV7(this.HostMachine, this.VirtualMachine, this.BackupLocation, this.Logger, this.TemporaryFolderProvider.FolderPath);

            // The repository is repaired only when the stored flag both requires a reset and
            // grants permission. The repair works in a Repairs subfolder of the temporary folder
            // and uses the corruption detail in BackupParameters, the same field that DoWork's
            // ResetException handler sets.
            if (this.ResetFlag.ResetRequired && this.ResetFlag.ResetPermissionGranted)
            {
                string repairFolder = Paths.Combine(this.TemporaryFolderProvider.FolderPath, "Repairs");
                FolderOp.Create(repairFolder);
                var repo = new RepositoryProvider(this.BackupLocation, this.ConfigurationProvider, repairFolder, this.Logger, FileAndFolderNames.V7BasePath);
                repo.Repair(this.BackupParameters.ResetCorruptionDetail);
            }

            this.PrepareEncryption();

            this.SetVmBackupFolder();
        }

        /// <summary>
        /// Copies the dedup service details into their field and logs them. A null value only logs
        /// and returns here.
        /// </summary>
        private void InitialiseDedupServiceDetails()
        {
            this.DedupServiceDetails = this.BackupPreloadedConfig.DedupServiceDetails;

            if (this.DedupServiceDetails == null)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "No dedup service details provided");
                return;
            }

            this.Log(MethodBase.GetCurrentMethod().Name, "dedup service details provided");
            this.Log(MethodBase.GetCurrentMethod().Name, "ID:      " + this.DedupServiceDetails.Id);
            this.Log(MethodBase.GetCurrentMethod().Name, "Address: " + this.DedupServiceDetails.Address);
            this.Log(MethodBase.GetCurrentMethod().Name, "Port:    " + this.DedupServiceDetails.Port);
        }

        /// <summary>
        /// Builds the history manager on the VM folder and performs a rollback when the provider
        /// reports one is required, before this run adds its own entry. The two false arguments are
        /// the cancelled and deadline-reached flags, in the order FollowUpOperations also passes
        /// them. Requires SetVmBackupFolder to have set VmBackupFolder.
        /// </summary>
        protected void PreBackupOperations()
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Pre-backup operations");

            this.Logger.DebugLogFileList(this.VmBackupFolder, "Pre-local VM backup file list");
            this.Logger.DebugLogFileList(this.RealmDataFolder, "Pre-local Realm data file list");

            this.Log(MethodBase.GetCurrentMethod().Name, "Getting backup history manager");
            this.BackupHistoryManager = this.ProviderFactory.GetIBackupHistoryManagerInstance(this.VmBackupFolder, this.TemporaryFolderProvider.FolderPath, this.ProviderFactory.BackupPathProvider.BackupDataDbFileName, this.Logger);

            IRollbackProvider rollbackProvider = this.ProviderFactory.GetIRollbackProviderDedup(this.BackupHistoryManager, this.VmBackupFolder, this.Logger);

            if (rollbackProvider.IsRollbackRequired())
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Preforming rollback now...");

                rollbackProvider.PerformRollback(false, false);

                this.Log(MethodBase.GetCurrentMethod().Name, "Rollback completed successfully");
            }
            else
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Rollback not required");
            }

            this.Log(MethodBase.GetCurrentMethod().Name, "Pre-backup operations done");
        }

        /// <summary>
        /// Loads existing history, runs a first retention pass, builds the new history entry with
        /// host, product and time zone details, checks it against the previous successful backup,
        /// and then registers it as in progress. Each reset check throws before the entry is added,
        /// so a run stopped by them has no in-progress entry and needs no rollback.
        /// </summary>
        protected void PrepareBackupData()
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Preparing backup data...");

            this.ProgressObject.CurrentSubOperationCode = "PREPARING";
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            this.SetProgressObject(this.ProgressObject);

            // FirstBackupOrPermissionGranted tells the provider whether this run may start from an
            // empty history.
            this.BackupProvider.GetAndPrepareBackupData(this.BackupHistoryManager, this.FirstBackupOrPermissionGranted);
            this.gotBackupData = true;

            // Retention Code. Some retention may occur here, if there is a solid amount
            // of retention to do, there should be more in PostBackupOperations
            try
            {
                // Find the latest history entry
                BackupHistory lastEntry = this.BackupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Success, true).SingleOrDefault(); // We use Single to make sure there's only 1 most recent entry

                // Example: with the latest successful version at time T and RetentionDays 30, the
                // cutoff is T minus 30 days. Any exception here, including SingleOrDefault finding
                // more than one entry, is logged and skips retention, not the backup.
                if (lastEntry != null)
                {
                    DateTime perform = lastEntry.VersionTimestamp;

                    // Perform retention 
                    this.PerformV6Retention(perform.AddDays(-this.VirtualMachine.BackupSettings.RetentionDays));
                }
            }
            catch (Exception retentionException)
            {
                this.Log(MethodBase.GetCurrentMethod().Name,"Retention Exception",retentionException);
            }

            // do these two for V7 backups to set the OS properly
            string machineName = string.Empty;

            if (this.HostMachine != null)
            {
                machineName = this.HostMachine.HostName;
            }
            
            string productVersion = string.Empty;
            
            try
            {
                // File version of the running assembly. If it cannot be read, the history entry
                // gets an empty product version.
                productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
            catch (Exception e)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Cannot get product version - ProductVersion in backup history will be empty", e);
            }

            this.OperatingSystemType = HostOperatingSystemType.NotSet;
            try
            {
                if (this.Job.HostType == HostType.Vmware)
                {
                    IHostEnvironmentProvider hostEnvironmentProvider = this.ProviderFactory.GetVmwareHostEnvironmentProvider(this.Logger);
                    this.OperatingSystemType = hostEnvironmentProvider.GetOperatingSystem(this.HostMachine);
                }
                else
                {
                    this.OperatingSystemType = this.ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
                }
            }
            catch (Exception e)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", e);
            }

            string virtualMachineHardwareVersion = string.Empty;

            // Only HostType.Vmware jobs get a hardware version. Unlike the OS lookup, this call is
            // not guarded, so its failure fails the backup.
            if (this.Job.HostType == HostType.Vmware)
            {
                virtualMachineHardwareVersion = this.ProviderFactory.VSphereEnvironmentProvider.GetVirtualMachineHardwareVersion(this.HostMachine, this.VirtualMachine);
            }

            // The EC test string is EncKey's key check value when encryption is on and empty
            // otherwise; the checks below compare ECHash against the previous entry. The offset is
            // the base offset in minutes, without daylight saving: +05:30 becomes 330 and -08:00
            // becomes -480.
            this.NewBackupHistoryEntry = this.BackupProvider.SetUpNewBackupHistoryEntry(this.BackupParameters.BackupSourceFiles,
                this.BackupParameters.AdditionalExclusions,
                this.BackupHistoryManager, this.Job, this.BackupParameters.VersionTime,
                (SnapshotResult)this.BackupParameters.SnapshotResult, this.BackupParameters.SnapshotMetadata, 
                this.VirtualMachine.BackupSettings.UseEncryption ? this.EncKey.GenerateKeyCheckValue().ToString() : string.Empty, // Create EC test string
                machineName,
                this.OperatingSystemType,
                productVersion,
                virtualMachineHardwareVersion,
                TimeZoneInfo.Local.Id, // we also save utc offset below
                Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),
                this.BackupParameters.VirtualMachineState);
            
            // SpecifyKind only relabels the value as UTC without shifting it, so a stored time of
            // 12:00 stays 12:00.
            foreach (var backupFile in this.NewBackupHistoryEntry.Files)
            {
                if (backupFile.PreviousTimestamp.HasValue)
                {
                    backupFile.PreviousTimestamp = DateTime.SpecifyKind(backupFile.PreviousTimestamp.Value, DateTimeKind.Utc);
                }
            }

            var previousHistoryEntry = this.BackupProvider.PreviousSuccessfulBackupEntry;

            var mostRecentDeleted = this.BackupHistoryManager.GetMostRecentDeleted();

            if (mostRecentDeleted != null)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Setting most recent deleted timestamp as: " + mostRecentDeleted.VersionTimestamp.ToLongDateString() + " " + mostRecentDeleted.VersionTimestamp.ToLongTimeString());
                this.RetentionDateTimeForDtRestore = mostRecentDeleted.VersionTimestamp;
            }
            else
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "No deleted versions found.");
            }

            // A file is forced to a full backup when its disk capacity now exceeds the previous
            // version's file size and it was not already due a full backup. Example: capacity 200
            // against a previous size of 150 gives GrownDisk and sequence number 0. A file already
            // marked with another full-backup reason keeps that reason.
            if (this.Job.HostType == HostType.Vmware)
            {
                // for vmware backups if the current backup is bigger than the last one, ensure we actually take a full backup
                var listOfPotentialVmwareFulls = this.NewBackupHistoryEntry.Files.Where(backupFile => backupFile.OriginalDiskCapacity > backupFile.PreviousVersionFileSize)
                                                                                 .Where(backupFile => backupFile.FullBackupReason == FullBackupReason.NotNeeded);
                foreach (var backupFile in listOfPotentialVmwareFulls)
                {
                    backupFile.FullBackupReason = FullBackupReason.GrownDisk;
                    backupFile.SequenceNumber = 0;
                    backupFile.Modified = true; // mark as modified or it won't be included in the changes in the history
                }
            }

            // Verify the history
            if (previousHistoryEntry != null)
            {
                // Check EC string
                if (this.VirtualMachine.BackupSettings.UseEncryption &&
                    string.IsNullOrEmpty(previousHistoryEntry.ECHash))
                {
                    // This check and the next two compare this run's encryption with the previous
                    // successful entry: encryption on but no stored hash, encryption off but a
                    // stored hash, or both present with a changed hash. Each marks the next backup
                    // for a reset with its reason and throws. DoWork then reports Failed, and
                    // FinaliseBackupData writes a reset flag with ResetRequired true.
                    this.Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Encryption is on and previous EC hash is empty");
                    this.ResetRequiredDuringNextBackup = true;
                    this.ResetRequiredDuringNextBackupReason = ResetBackupReason.ChangeDetectedInEncryptionAndCompression;

                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_006");
                }
                if (!this.VirtualMachine.BackupSettings.UseEncryption &&
                    !string.IsNullOrEmpty(previousHistoryEntry.ECHash))
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Encryption is off and previous EC hash is not empty");
                    this.ResetRequiredDuringNextBackup = true;
                    this.ResetRequiredDuringNextBackupReason = ResetBackupReason.ChangeDetectedInEncryptionAndCompression;

                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_007");
                }
                if (this.VirtualMachine.BackupSettings.UseEncryption &&
                    !string.IsNullOrEmpty(previousHistoryEntry.ECHash) &&
                    this.BackupProvider.CheckEcHashChange(this.NewBackupHistoryEntry.ECHash))
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Detected change in EC hash!");
                    this.ResetRequiredDuringNextBackup = true;
                    this.ResetRequiredDuringNextBackupReason = ResetBackupReason.ChangeDetectedInEncryptionKey;

                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_008");
                }
                
                // Check treatment
                if (this.BackupProvider.CheckTreatmentChange())
                {
                    // A change of treatment compared with the previous entry is handled the same
                    // way and uses the encryption and compression reason.
                    this.Log(MethodBase.GetCurrentMethod().Name, "START FROM SCRATCH: Detected change in treatment!");
                    this.ResetRequiredDuringNextBackup = true;
                    this.ResetRequiredDuringNextBackupReason = ResetBackupReason.ChangeDetectedInEncryptionAndCompression;

                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_009");
                }
            }

            // The entry is stored first, then backup data is written as in progress and left
            // locked. Only after both does inProgressEntryRegistered become true, which is what
            // later allows a rollback.
            this.BackupHistoryManager.AddHistoryEntry(this.NewBackupHistoryEntry);

            this.ProcessSetBackupData(true, true, BaseResult.IsInProgress);
            this.inProgressEntryRegistered = true;

            this.Logger.StartRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Set \"IN PROGRESS\" backup history entry as follows:");
            this.Log(MethodBase.GetCurrentMethod().Name, this.NewBackupHistoryEntry.ToString());
            this.Logger.EndRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Hook that runs after InitialiseParameters and before InitialiseLocations; the base does
        /// nothing.
        /// </summary>
        protected virtual void HandleVssResult()
        {
        }

        /// <summary>
        /// Hook that runs after PreBackupOperations has rolled back leftovers and before
        /// PrepareBackupData; the base does nothing.
        /// </summary>
        protected virtual void PlatformSpecificPreBackupCalls()
        {
        }
        
        /// <summary>
        /// Runs after MainBackupOperations, on the success path only. The base just switches the
        /// progress display to COMPLETING with a zero file total.
        /// </summary>
        protected virtual void PostBackupOperations()
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Post backup operations...");

            this.ProgressObject.CurrentSubOperationCode = "COMPLETING";
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            this.ProgressObject.FileTotal = 0;

            this.SetProgressObject(this.ProgressObject);
        }

        /// <summary>
        /// Hook that runs in DoWork's finally block after error messages are added and before
        /// FinaliseBackupData. It receives the result built so far, which can be for any outcome.
        /// </summary>
        protected virtual void PlatformSpecificReleaseOperations(BaseOperationResult returnResult)
        {
        }
        /// <summary>
        /// Hook that runs after FinaliseBackupData and before FollowUpOperations, with the same
        /// result object.
        /// </summary>
        protected virtual void PlatformSpecificFollowUpOperations(BaseOperationResult returnResult)
        {
        }

        /// <summary>
        /// Runs the whole job and returns a result built by BuildOperationResult. The try block
        /// runs the stages in order, and each catch turns one kind of exception into a result and a
        /// main error message. The finally block clears the key, adds the error message, runs the
        /// release hook, finalises history and reset flags, runs the follow-up hook and
        /// FollowUpOperations, and disposes the temporary folder after success. A failure inside
        /// the finally block is reported as an extra error and turns a successful result into
        /// Failed.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage mainErrorMessage = null;
            BaseOperationResult returnResult = null;
            // Reset to null first so the finally block can tell whether a temporary folder was
            // ever created.
            this.TemporaryFolderProvider = null;
            
            try
            {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    $"Backup Controller: Virtual Machine = {Job.VirtualMachineSystemId} ({Job.VmName})");
                StartActiveTime();
                
                // A job cancelled before it starts never touches locations or history. The
                // cancelling progress object replaces the current one here and is pushed later,
                // when the finally block marks it COMPLETED.
                if (this.Job.Cancelled)
                {
                    this.ProgressObject = new BaseProgressObject()
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "BACKUP",
                        CurrentSubOperationCode = "CANCELLING"
                    };

                    throw new OperationCanceledException();
                }

                // The folder path is logged together with the job's other trace output.
                this.TemporaryFolderProvider = this.ProviderFactory.GetIDisposableTempFolderProvider(this.Logger, "", "");
                this.Log(MethodBase.GetCurrentMethod().Name, "Using temporary folder: " + this.TemporaryFolderProvider.FolderPath);

                // Required order: parameters come before the VSS hook and locations, and locations
                // come before the dedup details and the verification result, which records the
                // chosen location.
                this.InitialiseParameters();
                this.HandleVssResult();
                this.InitialiseLocations();                   
                this.InitialiseDedupServiceDetails();
                this.CreateDataVerificationResult();

                // When AllowOperation refuses, the result is Skipped, and mainErrorMessage carries
                // whatever AllowOperation set through its reference parameter.
                if (!this.AllowOperation(this.HostMachine, this.VirtualMachine, this.BackupLocation, null, this.VmBackupFolder, ref mainErrorMessage, ref this.LastSuccessfulBackupForTimezoneCheck))
                {
                    returnResult = this.BuildOperationResult(BaseResult.Skipped);
                }
                else
                {
                    this.PreBackupOperations();

                    this.PlatformSpecificPreBackupCalls();

                    this.PrepareBackupData();

                    this.MainBackupOperations();

                    this.PostBackupOperations();

                    returnResult = this.BuildOperationResult(BaseResult.Success, this.WarningIcon);
                }
            }
            catch (ResetException e)
            {
                // The reset is recorded both in the controller and in BackupParameters, so
                // FinaliseBackupData writes a reset flag with this reason.
                this.Log(MethodBase.GetCurrentMethod().Name, "Reset Exception", e);

                this.ResetRequiredDuringNextBackup = true;
                this.ResetRequiredDuringNextBackupReason = e.Detail.Reason;
                this.BackupParameters.ResetCorruptionDetail = e.Detail;

                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_029", e), this.Job.ID, ErrorMessageOperationType.Backup, ErrorMessageSeverity.Error, false);
                returnResult = this.BuildOperationResult(BaseResult.Failed);
            }
            catch (ControllerException e)
            {
                // The controller exception carries its own message and result kind; only a
                // top-level item is added here.
                mainErrorMessage = e.ErrorMessage;
                mainErrorMessage.AddTopLevelItem("ALTERR_BASEBACKUPCONTROLLER_016", ErrorMessageOperationType.NotSet);
                returnResult = this.BuildOperationResult(e.BaseResult);
            }
            catch (JobPostponedException e)
            {
                // A postponed job reports DeadlineReached with the warning icon, and
                // FollowUpOperations passes that outcome to the rollback.
                mainErrorMessage = e.ErrorMessage;
                returnResult = this.BuildOperationResult(BaseResult.DeadlineReached, true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as a warning with the warning icon, and
                // FollowUpOperations rolls it back as cancelled.
                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_017"), this.Job.ID, ErrorMessageOperationType.Backup, ErrorMessageSeverity.Warning, true);
                returnResult = this.BuildOperationResult(BaseResult.Cancelled, true);
            }
            catch (Exception e)
            {
                // Any other exception becomes Failed. The message code depends on whether
                // OperationHelpers finds a recovery action in the exception.
                Exception returnException = new Exception(
                    OperationHelpers.WasRecoveryActionTaken(e) ? "ALTERR_BASEBACKUPCONTROLLER_030" : "ALTERR_BASEBACKUPCONTROLLER_018", e);

                this.Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", returnException);
                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, returnException, this.Job.ID, ErrorMessageOperationType.Backup, ErrorMessageSeverity.Error, false);
                returnResult = this.BuildOperationResult(BaseResult.Failed);

                this.networkDropErrorDetected = OperationHelpers.WasNetworkDropErrorDetected(e);
                this.Log(MethodBase.GetCurrentMethod().Name, $"{(this.networkDropErrorDetected ? "Network" : "No network")} drop errors detected");
            }
            finally
            {
                try
                {
                    // The key is cleared first, so the reporting code that follows never sees it.
                    if (this.EncKey != null)
                    {
                        this.EncKey.Clear();
                        this.EncKey = null;
                    }

                    // IMPORTANT : This is to ensure that at least one item is in the errorMessages
                    if (mainErrorMessage != null)
                    {
                        // Missing job identity fields become empty strings before the message is
                        // added.
                        mainErrorMessage.HostGuid = this.Job.HostId ?? "";
                        mainErrorMessage.HostName = this.Job.HostName ?? "";
                        mainErrorMessage.VmGuid = this.Job.VirtualMachineSystemId ?? "";
                        mainErrorMessage.VmName = this.Job.VmName ?? "";

                        this.Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION: Adding main error message object:");
                        this.AddErrorMessage(mainErrorMessage);
                    }

                    // These four steps run for every outcome, in this order: release hook, history
                    // and reset-flag finalisation, follow-up hook, then rollback, retention and
                    // event-log checks.
                    this.PlatformSpecificReleaseOperations(returnResult);

                    this.FinaliseBackupData(returnResult, mainErrorMessage);

                    this.PlatformSpecificFollowUpOperations(returnResult);

                    this.FollowUpOperations(returnResult);

                    if (this.ProgressObject != null)
                    {
                        this.ProgressObject.CurrentSubOperationCode = "COMPLETED";
                        this.SetProgressObject(this.ProgressObject);
                    }

                    // Only dispose if we succeed so that rollbacks are at least somewhat possible even if it causes some later failures hopefully by uncorrupting a repo
                    if (this.TemporaryFolderProvider != null && returnResult != null && returnResult.JobResult == BaseResult.Success)
                    {
                        this.TemporaryFolderProvider.Dispose();
                    }

                    // File lists are logged only when SetVmBackupFolder set both folders.
                    if (!string.IsNullOrEmpty(this.VmBackupFolder) && !string.IsNullOrEmpty(this.RealmDataFolder))
                    {
                        this.Logger.DebugLogFileList(this.VmBackupFolder, "Post-local VM backup file list");
                        this.Logger.DebugLogFileList(this.RealmDataFolder, "Post-local Realm data file list");
                    }
                }
                catch (Exception e)
                {
                    // A failure while finishing is added as ALTERR_BASEBACKUPCONTROLLER_019. The
                    // log line calls it the main error only when the job had succeeded.
                    this.Log(MethodBase.GetCurrentMethod().Name, returnResult != null && returnResult.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");

                    var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_019", e), this.Job.ID, ErrorMessageOperationType.Backup, ErrorMessageSeverity.Error, false);
                    this.AddErrorMessage(errorMessage);

                    // A successful result is rebuilt as Failed, which also restamps its end time
                    // and durations. The rebuilt result is only returned, since FinaliseBackupData
                    // has already run.
                    if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                    {
                        returnResult = this.BuildOperationResult(BaseResult.Failed);
                    }
                }
                finally
                {
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Backup Controller");
                    if (returnResult != null)
                        this.Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + returnResult.JobResult);
                }
            }

            this.Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork");
            return returnResult;
        }

        /// <summary>
        /// Records the outcome in two places: reset flags on the result, then the history entry and
        /// backup data. Errors while building reset flags are only logged. Any later error adds
        /// ALTERR_BASEBACKUPCONTROLLER_014 and changes a Success result to Failed in place. When no
        /// history entry or manager exists, only backup data is written back, and only if it had
        /// been loaded.
        /// </summary>
        protected void FinaliseBackupData(BaseOperationResult returnResult, ErrorMessage mainErrorMessage = null)
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Finalising and unlocking BackupData");

            try
            {
                try
                {
                    BackupOperationResult backupOperationResult = returnResult as BackupOperationResult;

                    if (backupOperationResult != null)
                    {
                        // Starts from an empty list so that only the flag built here is reported.
                        backupOperationResult.UpdatedResetFlags.Clear();
                        // LocationUsed is the configured location, translated from its network
                        // form when needed.
                        backupOperationResult.LocationUsed = this.BackupLocationsUnshared.ContainsKey(this.BackupLocation) ? this.BackupLocationsUnshared[this.BackupLocation] : this.BackupLocation;
                        if (returnResult.JobResult == BaseResult.Success)
                        {
                            // After success the flag records that a backup was taken and clears
                            // reset, permission and forced reset. The next run therefore opens the
                            // existing repository instead of creating it.
                            ResetFlag flag = this.CreateResetFlag(this.HostMachine.ClusterId, this.VirtualMachine.VirtualMachineSystemId, backupOperationResult.LocationUsed, true, false, ResetBackupReason.NotSet, false, false);
                            this.Log(MethodBase.GetCurrentMethod().Name, "Updated Reset Flag for successful backup:");
                            this.Log(MethodBase.GetCurrentMethod().Name, flag.GetLogInformation());
                            backupOperationResult.UpdatedResetFlags.Add(flag);
                        }
                        else
                        {
                            // After any other outcome the flag keeps BackupTaken, permission and
                            // forced reset from the stored flag, together with this run's reset
                            // requirement and reason. For example, a first backup that fails keeps
                            // BackupTaken false, so the next run may still create the repository.
                            ResetFlag flag = this.CreateResetFlag(this.HostMachine.ClusterId, this.VirtualMachine.VirtualMachineSystemId, backupOperationResult.LocationUsed, this.ResetFlag != null ? this.ResetFlag.BackupTaken : false, this.ResetRequiredDuringNextBackup, this.ResetRequiredDuringNextBackupReason, this.ResetFlag != null ? this.ResetFlag.ResetPermissionGranted : false, this.ResetFlag != null ? this.ResetFlag.ForceReset : false);
                            this.Log(MethodBase.GetCurrentMethod().Name, "Updated Reset Flag for failed backup:");
                            this.Log(MethodBase.GetCurrentMethod().Name, flag.GetLogInformation());
                            backupOperationResult.UpdatedResetFlags.Add(flag);
                        }
                    }
                }
                catch (Exception e)
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "CANNOT BUILD RESET FLAG", e);
                }

                // Without both objects there is no entry to complete. Backup data that was loaded
                // is written back in its non-verify form before returning.
                if (this.NewBackupHistoryEntry == null || this.BackupHistoryManager == null)
                {
                    // if the backup manager is not null but somehow the backup history entry is (should never happen), set backup data isn't in progress
                    if (this.BackupHistoryManager != null && this.gotBackupData)
                    {
                        this.ProcessSetBackupData();
                    }

                    // If this happens, we should log but perform no other operations because there's no data to update
                    this.Log(MethodBase.GetCurrentMethod().Name, "Returning from finalise backup due to null references");
                    return;
                }

                // The main error is stored in the entry as a base64-encoded list holding that one
                // message.
                if (mainErrorMessage != null)
                {
                    this.NewBackupHistoryEntry.ErrorMessageEncoded = 
                        ErrorMessageHandler.ConvertToBase64String(new List<ErrorMessage> { mainErrorMessage });
                }

                // Only success changes the entry's result here; for other outcomes the entry keeps
                // its stored result.
                if (returnResult.JobResult == BaseResult.Success)
                {
                    this.NewBackupHistoryEntry.BackupResult = BaseResult.Success;
                }

                // fill in results data in Job and files in Configuration
                returnResult.TotalVmSourceSize = this.NewBackupHistoryEntry.OriginalSize;
                // The three totals sum only files marked Updated that are not recognised as
                // configuration files, and each total is written to both the result and the entry.
                // Example: an updated disk with delta 100, an unchanged disk with delta 40 and an
                // updated configuration file with delta 5 give 100.
                returnResult.OriginalSizeProcessed = this.NewBackupHistoryEntry.DeltaSize = this.NewBackupHistoryEntry.Files.Where(file => file.Updated && !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.DeltaSize);
                returnResult.TreatedSizeProcessed = this.NewBackupHistoryEntry.TransmittedSize = this.NewBackupHistoryEntry.Files.Where(file => file.Updated && !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.TransmittedSize);
                returnResult.UncompressedWrittenData = this.NewBackupHistoryEntry.UncompressedWrittenData = this.NewBackupHistoryEntry.Files.Where(file => file.Updated && !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.UncompressedWrittenData);
                try
                {
                    long size;
                    returnResult.DiskFreeSpace = this.ProviderFactory.DriveProvider.GetFreeSpace(this.BackupLocation, out size);
                    returnResult.DiskSize = size;
                }
                catch (Exception e)
                {
                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed getting disk size / free space", e);
                }

                if (returnResult.JobResult == BaseResult.Success)
                {
                    try
                    {
                        returnResult.DedupEnabled = this.VirtualMachine.BackupSettings.DedupEnabled;
                    }
                    catch (Exception e)
                    {
                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed getting dedup enabled", e);
                    }
                    // calculate the tracked size on the repository and put it in the result
                    try
                    {
                        // Opens the repository with the short lock timeout. Any failure, including
                        // a timeout, leaves TotalSize unassigned and only logs a warning.
                        RepositoryProvider repositoryProvider = this.CreateRepositoryProvider(FileMode.Open, new Deadline(this.ConfigurationProvider.DedupFileLockShortTimeout));

                        returnResult.TotalSize = repositoryProvider.GetTrackedSize(RepositoryProvider.BackupPartitionType.RestoreToAllHosts, this.DedupServiceDetails.Id);
                    }
                    catch (Exception e)
                    {
                        this.Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed getting BackupLocationTrackedSize", e);
                    }
                }

                // Other fields to save to return result
                this.NewBackupHistoryEntry.ActiveDuration = TimeSpan.FromSeconds(returnResult.ActiveDuration);
                this.NewBackupHistoryEntry.TotalDuration = TimeSpan.FromSeconds(returnResult.TotalDuration);
                // The end time falls back to MinValue when the result has none.
                this.NewBackupHistoryEntry.EndTime = returnResult.TimeEnded ?? DateTime.MinValue;

                try
                {
                    if (returnResult is BackupOperationResult)
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, "CBT validation: " + (returnResult as BackupOperationResult).CbtBackupStatus + ", " + (returnResult as BackupOperationResult).CbtValidationStatus);
                    }
                }
                catch (Exception e)
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Cannot log CBT validation status", e);
                }

                // Write the backup history to the files...
                if (String.IsNullOrEmpty(this.NewBackupHistoryEntry.ID))
                {
                    // The entry is added when its ID is empty and updated otherwise.
                    this.BackupHistoryManager.AddHistoryEntry(this.NewBackupHistoryEntry);
                }
                else
                {
                    this.BackupHistoryManager.UpdateHistoryEntry(this.NewBackupHistoryEntry);
                }

                OperationHelpers.PopulateTotalProtectedVmDataSizeInResult(returnResult, this.BackupHistoryManager, this.Logger);

                // Only success is written with verify true and the job's operation time. Every
                // other outcome takes the non-verify path, which passes NotSet instead of the
                // result.
                this.ProcessSetBackupData(false, returnResult.JobResult == BaseResult.Success, returnResult.JobResult);
                this.Logger.StartRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Set FINAL backup history entry as follows:");
                this.Log(MethodBase.GetCurrentMethod().Name, this.NewBackupHistoryEntry.ToString());
                this.Logger.EndRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }
            catch (Exception e)
            {
                ErrorMessage errMsg = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_014", e), this.Job.ID, ErrorMessageOperationType.Backup, ErrorMessageSeverity.Error, false);
                this.Log(MethodBase.GetCurrentMethod().Name, returnResult != null && returnResult.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding SetBackupData error message:" : "ADDITIONAL EXCEPTION: Adding extra SetBackupData error message:", e);
                this.AddErrorMessage(errMsg);

                if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                {
                    returnResult.JobResult = BaseResult.Failed;
                }
            }
        }

        /// <summary>
        /// Runs after finalisation for every outcome and expects a non-null result. A failed run
        /// that registered an in-progress entry is rolled back, and a successful one runs retention
        /// from its own version time. The event log since the job started is then scanned;
        /// suspicious events can add warnings or the Failed post-operation flag.
        /// </summary>
        protected void FollowUpOperations(BaseOperationResult returnResult)
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Follow up operations...");

            // If the backup didn't exit successfully -- and we already registered an IN_PROGRESS client entry -- we should rollback
            if (returnResult.JobResult != BaseResult.Success && this.inProgressEntryRegistered)
            {
                try
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Performing rollback on failed backup");

                    IRollbackProvider rollbackProvider = this.ProviderFactory.GetIRollbackProviderDedup(this.BackupHistoryManager, this.VmBackupFolder, this.Logger);

                    this.Log(MethodBase.GetCurrentMethod().Name, "Performing rollback now...");

                    // The rollback provider is told whether the job was cancelled or reached its
                    // deadline.
                    rollbackProvider.PerformRollback(returnResult.JobResult == BaseResult.Cancelled, returnResult.JobResult == BaseResult.DeadlineReached);

                    this.Log(MethodBase.GetCurrentMethod().Name, "Rollback completed successfully");
                    this.inProgressEntryRegistered = false;
                }
                catch (Exception e)
                {
                    // A rollback failure is added as a Rollback message and leaves
                    // inProgressEntryRegistered true.
                    this.Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL EXCEPTION: Adding extra rollback error message:", e);
                    // jobid is left blank as it is not needed
                    this.AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, e, string.Empty, ErrorMessageOperationType.Rollback, ErrorMessageSeverity.Error, false));
                }
            }

            // Retention
            if (returnResult.JobResult == BaseResult.Success)
            {
                // Second retention pass: the cutoff is the new entry's version time minus
                // RetentionDays.
                this.PerformV6Retention(this.NewBackupHistoryEntry.VersionTimestamp.AddDays(-this.VirtualMachine.BackupSettings.RetentionDays));
            }

            long suspiciousFailures = 0;
            uint delayedWriteErrors = 0;
            try
            {
                // If the scan throws, both counts stay 0 and no event-log warning is raised.
                delayedWriteErrors = this.ScanEventLog( out suspiciousFailures);
            }
            catch (Exception e)
            {
                this.Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Event log scanning failed", e);
            }

            // Both signals are required: delayed write errors in the event log and a network drop
            // found in the caught exception. The message is built as an error and lowered to a
            // warning. The job is flagged Failed through PostOperationFlag, while JobResult stays
            // unchanged.
            if (delayedWriteErrors > 0 && this.networkDropErrorDetected)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Event log indicates delayed write failed errors and network drops were detected");

                var exception = new Exception("ALTERR_BASEBACKUPCONTROLLER_032");
                var errMsg = ErrorMessageHandler.BuildFromException(
                    DateTime.Now,
                    exception,
                    this.Job.ID,
                    ErrorMessageOperationType.Backup,
                    ErrorMessageSeverity.Error,
                    false);
                errMsg.Severity = ErrorMessageSeverity.Warning;
                this.AddErrorMessage(errMsg);

                // Fail
                returnResult.PostOperationFlag |= BaseOperationResult.PostOperationFlags.Failed;
            }

            // Suspicious events only add a warning, and only to a successful job.
            if (suspiciousFailures > 0 && returnResult.JobResult == BaseResult.Success)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Event log indicates suspicious {suspiciousFailures} errors.");

                var exception = new Exception("ALTERR_BASEBACKUPCONTROLLER_033");
                var errMsg = ErrorMessageHandler.BuildFromException(
                    DateTime.Now,
                    exception,
                    this.Job.ID,
                    ErrorMessageOperationType.Backup,
                    ErrorMessageSeverity.Error,
                    false);
                errMsg.Severity = ErrorMessageSeverity.Warning;
                this.AddErrorMessage(errMsg);
            }
        }

        /// <summary>
        /// Queries the event log from the job's operation time using SuspiciousEvents. It returns
        /// the count in DelayedWriteFailedGrouping and passes the total count of matching events
        /// out. Matching events are logged and saved in one transaction to the events database in
        /// the verification folder, under this job's ID.
        /// </summary>
        private uint ScanEventLog(out long totalSuspiciousRecords)
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Scanning event log");

            var provider = this.ProviderFactory.EventLogQueryProvider;
            var filter = new EventLogQueryParameters
            {
                EventFilters = SuspiciousEvents,
                DateFrom = this.Job.OperationTime
            };

            IDictionary<int, uint> groupings;
            var records = provider.GetLogEvents(filter, out groupings).ToArray();

            // The grouping count comes from the provider's groupings dictionary, indexed by the
            // grouping number set on the filters.
            uint delayedWriteErrorCount = groupings[DelayedWriteFailedGrouping];
            
            if (records.Any())
            {
                // Log every single event
                totalSuspiciousRecords = records.Length;
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found {totalSuspiciousRecords} suspicious records, including {delayedWriteErrorCount} delayed write failed records");
                foreach (var record in records)
                {
                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Suspicious record: {record.ToXml()}");
                }

                var fileName = Paths.Combine(this.ConfigurationProvider.VerificationFolder,
                    FileAndFolderNames.OsEventsDbFilename);

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Saving records to {fileName}");
                // The database is opened or created, and all records are inserted before a single
                // commit.
                using (var database = new EventsDatabase(fileName, this.Logger))
                {
                    database.Open(FileMode.OpenOrCreate);
                    using (var unitOfWork = database.StartTransaction())
                    {
                        foreach (var record in records)
                        {
                            database.Insert(this.Job.ID, record);
                        }

                        unitOfWork.Commit();
                    }
                }

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Saved");
            }
            else
            {
                // The common path, no suspicious events found
                totalSuspiciousRecords = 0;
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "No suspicious records found");
            }

            return delayedWriteErrorCount;
        }

        /// <summary>
        /// Applies retention to this VM's V6 backup folder, which is separate from the V7 realm
        /// folder. It does nothing when settings are missing, RetentionDays is below 1 (so 0
        /// disables it), the location reports IsLannotoShared, or the folder does not exist. Every
        /// exception is logged and swallowed, so retention cannot fail the backup.
        /// </summary>
        private void PerformV6Retention(DateTime cutoffDate)
        {
            try
            {
                if (this.VirtualMachine.BackupSettings == null || this.VirtualMachine.BackupSettings.RetentionDays < 1)
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "V6 Retention is not going to run");
                    return;
                }

                if (this.BackupLocation.IsLannotoShared())
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "V6 Retention is not supported for backup locations using Lannoto shares");
                    return;
                }

                string vmBackupFolder = this.ProviderFactory.BackupPathProvider.GetBackupFolderPath(this.BackupLocation, this.HostMachine, this.VirtualMachine);
                this.Log(MethodBase.GetCurrentMethod().Name, $"Calculated V6 VmBackupFolder path as {vmBackupFolder}");
                if (!FolderOp.Exists(vmBackupFolder))
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "V6 Backup folder does not exist. Retention is not going to run");
                    return;
                }

                this.Log(MethodBase.GetCurrentMethod().Name, $"V6 retention cutoff date calculated to {cutoffDate}");

                // Each pass uses its own temporary folder, which is disposed when the pass ends.
                using (var tempProvider = this.ProviderFactory.GetIDisposableTempFolderProvider(null, "", ""))
                {
                    var retentionProvider = this.ProviderFactory.GetIRetentionProvider(vmBackupFolder, tempProvider.FolderPath,
                        this.ProviderFactory.BackupPathProvider.BackupDataDbFileName, this.Logger);

                    RetentionResults result = retentionProvider.PerformRetention(cutoffDate, true);
                    
                    // A result is kept for the operation result only when history entries were
                    // maintained; maintained files and entries are logged either way.
                    if (result != null)
                    {
                        if (result.MaintainedBackupHistoryEntries != null && result.MaintainedBackupHistoryEntries.Any())
                        {
                            this.Log(MethodBase.GetCurrentMethod().Name, "Adding Maintained Backup History Entries to RetentionResults");
                            this.RetentionResults.Add(result);
                        }

                        foreach (var file in result.MaintainedFiles)
                        {
                            this.Log(MethodBase.GetCurrentMethod().Name, $"File Maintained - {file.BackupFile.File} : {file.BackupFile.Operation}");
                        }

                        foreach (var entry in result.MaintainedBackupHistoryEntries)
                        {
                            this.Log(MethodBase.GetCurrentMethod().Name, $"History Entry Maintained - {entry.VersionTimestamp}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this.Logger.Trace(MethodBase.GetCurrentMethod().Name, "V6 Retention Error - ", e);
            }
        }

        /// <summary>
        /// Loads what a backup needs from the configuration database in one unit of work: VM, host,
        /// dedup service details, diagnostic globals, license details, the effective encryption key
        /// and reset flags. The diagnostic and license lookups fall back to false, empty or null on
        /// error. A failure in any of the other reads propagates. InitialiseLocations calls this
        /// when the job arrives without preloaded configuration.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, IConfigurationProvider configurationProvider, IDedupProvider dedupProvider, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
        {
            BackupPreloadedConfig preloadedConfig = new BackupPreloadedConfig();
            string methodName = MethodBase.GetCurrentMethod().Name;

            logProvider.Trace(methodName, "Getting configuration data in PreloadedConfig");
            
            BackupVersioningProvider.GetLastBackupVersionFormat(config, job);

            using (IConfigContext context = config.DbContext)
            {
                // Reads here open the unit of work with true and never save; the setters below
                // open it without the argument and call SaveChanges.
                using (IConfigUow uow = context.CreateUnitOfWork(true))
                {
                    // VM
                    preloadedConfig.VirtualMachine = uow.VirtualMachines.Get(job.VirtualMachineDbId);
                    
                    // Host
                    preloadedConfig.HostMachine = uow.Hosts.Get(job.HostId);

                    // Dedup service
                    preloadedConfig.DedupServiceDetails = dedupProvider.GetDedupServiceDetails(configurationProvider, profileFolderProvider, logProvider);

                    // Diagnostics globals
                    try
                    {
                        preloadedConfig.SubmitDiagnosticData = uow.Globals.GetState("CBT_GatherDiagnostics");
                        preloadedConfig.SendAutoErrorReport = uow.Globals.GetState("CBT_SendAutoErrorReport");
                        preloadedConfig.ContactDetails = uow.Globals.Get("CBT_DiagnosticsEmail").Value;
                    }
                    catch (Exception e)
                    {
                        preloadedConfig.SubmitDiagnosticData = false;
                        preloadedConfig.SendAutoErrorReport = false;
                        preloadedConfig.ContactDetails = "";

                        logProvider.Trace(methodName, "Failed to get SubmitDiagnosticData global.  We will default the setting to false.", e);
                    }

                    // License details
                    try
                    {
                        // A license with edition NotSet is kept as stored. Otherwise its signed
                        // key is verified, and the details derived from the key replace the stored
                        // record.
                        preloadedConfig.LicenseDetails = uow.Licenses.Get(preloadedConfig.HostMachine.LicenseKeyId);

                        if (preloadedConfig.LicenseDetails != null &&
                            preloadedConfig.LicenseDetails.Edition != LicenseKeyEdition.NotSet)
                        {
                            // Verify license key signature
                            LicenseDetails detailsFromKey;
                            CannotUseLicenseKeyReason reason;
                            licensingProvider.VerifyLicenseKey(preloadedConfig.LicenseDetails.SignedLicenseKey, preloadedConfig.LicenseDetails.Deactivated, preloadedConfig.LicenseDetails.DeactivationDate, out detailsFromKey, out reason);
                            preloadedConfig.LicenseDetails = detailsFromKey;
                        }
                    }
                    catch (Exception e)
                    {
                        preloadedConfig.LicenseDetails = null;

                        logProvider.Trace(methodName, "Failed to get license details.  For now we will NULL the key only.", e);
                    }

                    preloadedConfig.DownloadId = licensingProvider.DownloadId;

                    // Encryption key
                    preloadedConfig.EncryptionKey = preloadedConfig.VirtualMachine.EncryptionKeyOverride;
                    // The key is the first non-empty value among the VM override, the host
                    // override and the master key.
                    if (string.IsNullOrEmpty(preloadedConfig.EncryptionKey))
                    {
                        preloadedConfig.EncryptionKey = preloadedConfig.HostMachine.EncryptionKeyOverride;
                    }
                    if (string.IsNullOrEmpty(preloadedConfig.EncryptionKey))
                    {
                        preloadedConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                    }

                    // ResetFlags - We only return the primary locations in the preloaded config (not secondary)
                    List<ResetFlag> preloadedConfigurationResetFlags =
                        uow.ResetFlags.Get(
                            new ClusterVmIdentifier
                            {
                                ClusterId = preloadedConfig.HostMachine.ClusterId,
                                VirtualMachineSystemId = job.VirtualMachineSystemId
                            });
                    // Only primary-location flags in the HighLatencyAzureBackupHistory format are
                    // kept, and these are the flags CreateResetFlag produces.
                    preloadedConfig.ResetFlags = new List<ResetFlag>();

                    foreach (ResetFlag resetFlag in preloadedConfigurationResetFlags.Where(resetFlag => resetFlag.IsPrimaryLocation && resetFlag.LastBackupVersionFormat == BackupVersionFormat.HighLatencyAzureBackupHistory))
                    {
                        preloadedConfig.ResetFlags.Add(resetFlag);
                    }
                }
            }

            logProvider.Trace(methodName, "Configuration data retrieved to PreloadedConfig");
            
            return preloadedConfig;
        }

        /// <summary>
        /// Collects the local locations that the shareable location provider says must be shared
        /// for this host. The local backup location override comes first, then the local locations
        /// in the VM's primary pool. A location that is both the override and in the pool is listed
        /// twice.
        /// </summary>
        public static IEnumerable<LocalBackupLocation> GetShareableBackupLocations(Job job, IConfig config, IShareableLocationProvider shareableLocationProvider, ILogProvider logProvider)
        {
            List<LocalBackupLocation> shareableLocations = new List<LocalBackupLocation>(); 
            string methodName = MethodBase.GetCurrentMethod().Name;

            logProvider.Trace(methodName, "Getting local backup locations to check for required sharing");

            // Get host
            Host host;

            using (IConfigContext context = config.DbContext)
            {
                using (IConfigUow uow = context.CreateUnitOfWork(true))
                {
                    host = uow.Hosts.Get(job.HostId);
                }
            }
            // Get Backup loctaion for override if exists
            BackupParameters backupParameters = (BackupParameters)job.OperationParameters;
            
            if (backupParameters.BackupLocationOverride != null && backupParameters.BackupLocationOverride is LocalBackupLocation)
            {
                LocalBackupLocation localBackupLocation = (LocalBackupLocation)backupParameters.BackupLocationOverride;

                if (shareableLocationProvider.MustShare(host, localBackupLocation))
                {
                    shareableLocations.Add(localBackupLocation);
                }
            }
            
            // get VM primary backup locations
            using (IConfigContext context = config.DbContext)
            {
                using (IConfigUow uow = context.CreateUnitOfWork(true))
                {
                    VirtualMachine vm = uow.VirtualMachines.Get(job.VirtualMachineDbId);

                    List<LocalBackupLocation> vmLocations = vm.PrimaryRepositoryPool.BackupLocations.OfType<LocalBackupLocation>().ToList();

                    foreach (LocalBackupLocation vmLocation in vmLocations)
                    {
                        if (shareableLocationProvider.MustShare(host, vmLocation))
                        {
                            shareableLocations.Add(vmLocation);
                        }
                    }
                }
            }
            
            return shareableLocations;
        }

        /// <summary>
        /// For each updated location, replaces any location with the same ID, ignoring case, in the
        /// job's override and in the preloaded VM pool. Sharing details are saved only for those
        /// matches. An updated location that matches nothing is ignored, and one matching both the
        /// override and a pool entry is passed to SetSharingDetails twice. PreloadedConfig must
        /// already be set on the job.
        /// </summary>
        public static void SetShareableBackupLocations(Job job, IConfig config, IEnumerable<LocalBackupLocation> updatedBackupLocations, ILogProvider logProvider)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            logProvider.Trace(methodName, "Updating local locations with shared details and saving them to config");

            List<LocalBackupLocation> finalLocations = new List<LocalBackupLocation>();
            
            BackupParameters backupParameters = (BackupParameters)job.OperationParameters;
            BackupPreloadedConfig preloadedConfig = (BackupPreloadedConfig)job.PreloadedConfig;
            
            foreach (LocalBackupLocation updatedLocation in updatedBackupLocations)
            {
                // perform updates to preloaded config etc for all locations, but only save ones we need to to config
                // backup locaion override
                if (backupParameters.BackupLocationOverride != null && backupParameters.BackupLocationOverride.ID.Equals(updatedLocation.ID, StringComparison.OrdinalIgnoreCase))
                {
                    backupParameters.BackupLocationOverride = updatedLocation;
                    
                    finalLocations.Add(updatedLocation);

                }
                
                // vm primary locations
                for (int i = 0; i < preloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations.Count; i++)
                {
                    if (updatedLocation.ID.Equals(preloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations[i].ID, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the first pool entry with that ID is replaced.
                        preloadedConfig.VirtualMachine.PrimaryRepositoryPool.BackupLocations[i] = updatedLocation;
                        
                        finalLocations.Add(updatedLocation);

                        break;
                    }
                }
            }

            using (IConfigContext context = config.DbContext)
            {
                using (IConfigUow uow = context.CreateUnitOfWork())
                {
                    uow.BackupLocations.SetSharingDetails(finalLocations);

                    uow.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Upserts all given reset flags in one saved unit of work, then updates the VM's VSS agent
        /// status in a second one. A reset-flag failure propagates to the caller, while an
        /// agent-status failure is only logged. The status is skipped when the VM ID is empty or
        /// the status is Unknown.
        /// </summary>
        public static void SetConfigurationData(IConfig config, List<ResetFlag> resetFlags, string virtualMachineDbId, VssAgentStatus vssAgentStatus, ILogProvider logProvider)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            logProvider.Trace(methodName, "Setting configuration data");

            // Update reset flag
            using (IConfigContext context = config.DbContext)
            {
                using (IConfigUow uow = context.CreateUnitOfWork())
                {
                    foreach (ResetFlag resetFlag in resetFlags)
                    {
                        uow.ResetFlags.Upsert(resetFlag);
                    }
                    uow.SaveChanges();
                }
            }
            logProvider.Trace(methodName, "Updated Reset Flags");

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
                    // Update vss agent status
                    logProvider.Trace(methodName, $"Setting vssAgentStatus to {vssAgentStatus} for VM DB ID {virtualMachineDbId}");
                    using (IConfigContext uosp = config.DbContext)
                    {
                        using (IConfigUow uow = uosp.CreateUnitOfWork())
                        {
                            uow.VirtualMachines.UpdateVirtualMachineAgentStatus(virtualMachineDbId, vssAgentStatus);

                            uow.SaveChanges();
                        }
                    }

                    logProvider.Trace(methodName, "Updated VSS Agent Status");
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(methodName, "Failed to update VSS Agent Status", e);
            }

            logProvider.Trace(methodName, "Configuration data saved to Config");
        }

        public static void ShareLocations(ISmbProvider smbProvider, BasePreloadedConfig preloadedConfig, ILogProvider logProvider)
        {
        }

        /// <summary>
        /// Rebuilds BackupLocationsUnshared and, for remote runs only, swaps local locations for
        /// their shared network forms. The override is converted first, then every local location
        /// in the VM's primary pool. The pool list is cleared and refilled in place, so the
        /// preloaded config, which holds the same VirtualMachine object, also sees the network
        /// forms. A missing primary pool stops a remote job with ALTERR_BASEBACKUPCONTROLLER_026.
        /// </summary>
        private void ConvertLocalSharedLocationsToNetworkLocations()
        {
            this.BackupLocationsUnshared = new Dictionary<BackupLocation, BackupLocation>();

            if (!this.Remote)
            {
                this.Logger.Trace(MethodBase.GetCurrentMethod().Name, "Controller is not running remotely.  No need to use shared path");
                // we only share local locations when running remote, otherwise, do nothing
                return;
            }

            if (this.BackupParameters.BackupLocationOverride != null   // backup location override -- first so we use override where relevant
                && this.Remote
                && this.BackupParameters.BackupLocationOverride is LocalBackupLocation )
            {
                LocalBackupLocation originalOverride = (LocalBackupLocation) this.BackupParameters.BackupLocationOverride;

                BackupLocation newOverride = ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(
                    this.ProviderFactory.DriveProvider,
                    this.ProviderFactory.ShareableLocationProvider,
                    this.Logger,
                    originalOverride, this.HostMachine,
                    this.RemoteInvokerAddress);

                // track the non-unc paths for credential validation etc
                if (newOverride is NetworkBackupLocation && !this.BackupLocationsUnshared.ContainsKey(newOverride))
                {
                    // A location the pool manager returns unchanged as local gets no entry. When
                    // two locations yield an equal network location, the containment check keeps
                    // the first original.
                    this.BackupLocationsUnshared.Add(newOverride, originalOverride);
                }

                this.BackupParameters.BackupLocationOverride = newOverride;
            }

            if (this.VirtualMachine.PrimaryRepositoryPool == null)
            {                
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_026");
            }

            List<BackupLocation> newLocations = new List<BackupLocation>();

            foreach (BackupLocation location in this.VirtualMachine.PrimaryRepositoryPool.BackupLocations)
            {
                if (this.Remote    // Vm primary locations
                    && location is LocalBackupLocation)
                {
                    BackupLocation newLocation = ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(
                        this.ProviderFactory.DriveProvider,
                        this.ProviderFactory.ShareableLocationProvider,
                        this.Logger,
                        (LocalBackupLocation) location, this.HostMachine,
                        this.RemoteInvokerAddress);

                    // track the non-unc paths for credential validation etc
                    if (newLocation is NetworkBackupLocation && !this.BackupLocationsUnshared.ContainsKey(newLocation))
                    {
                        this.BackupLocationsUnshared.Add(newLocation, location);
                    }

                    newLocations.Add(newLocation);
                }
                else
                {
                    newLocations.Add(location);
                }
            }

            this.VirtualMachine.PrimaryRepositoryPool.BackupLocations.Clear();
            this.VirtualMachine.PrimaryRepositoryPool.BackupLocations.AddRange(newLocations);
        }

        /// <summary>
        /// Picks the location for this run: the override when one is present, otherwise the pool
        /// manager's active location from the VM's primary pool. Without an override, the pool must
        /// exist, be non-empty and contain no ServerBackupLocation. It runs after shared locations
        /// are converted, so a remote run's chosen location is already in network form.
        /// </summary>
        private void SetActiveBackupLocation()
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Getting active location from sub agent");
            
            if (this.BackupParameters.BackupLocationOverride == null)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "No backup location override - get active location from Config");

                if (this.VirtualMachine.PrimaryRepositoryPool == null || this.VirtualMachine.PrimaryRepositoryPool.BackupLocations == null || this.VirtualMachine.PrimaryRepositoryPool.BackupLocations.Count == 0)
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "No backup location set for this VM - primary backup must be aborted");
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_026");
                }

                // Get server-type backup locations in repository pool (if any)
                var serverLocations = this.VirtualMachine.PrimaryRepositoryPool.BackupLocations.OfType<ServerBackupLocation>().ToList();

                // Ensure no server-type backup locations are present
                if (serverLocations.Any())
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "ServerBackupLocation detected - this is not supported for primary backup");
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_015");
                }

                this.BackupLocation = this.ProviderFactory.BackupLocationPoolManager.GetActiveLocation(this.ProviderFactory.DriveProvider, this.Logger, this.VirtualMachine.PrimaryRepositoryPool);
            }
            else
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Backup location override - get active location from Paramaters");
                this.BackupLocation = this.BackupParameters.BackupLocationOverride;
            }
        }

        /// <summary>
        /// Skips the check when the parameters or the override file request it. Otherwise it
        /// estimates the space the source descriptors need, given the VM's dedup and encryption
        /// settings, and has the backup provider check that this much is free. It needs
        /// BackupProvider, so it can only run after InitialiseLocations.
        /// </summary>
        protected void CheckFreeSpace(SourceDescriptor[] sourceDescriptors)
        {
            if (this.BackupParameters.FreeSpaceOverride ||
                FileOp.Exists(Paths.Combine(this.ProviderFactory.ProfileFolderProvider.OverrideFolderParent,
                    FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping free space check due to override file");
                return;
            }

            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking free space on primary");

            long freeSpaceToAssure = Estimate.StorageSpaceRequired(
                sourceDescriptors, 
                this.VirtualMachine.BackupSettings.DedupEnabled, 
                this.VirtualMachine.BackupSettings.UseEncryption, 
                true,
                this.Logger);

            this.BackupProvider.CheckFreeSpace(freeSpaceToAssure);

            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Done free space on primary");
        }

        /// <summary>
        /// Does nothing without encryption. Otherwise it derives EncKey from the password using the
        /// fixed algorithm, pepper and numeric argument shown. InitialiseLocations has already
        /// rejected an empty password for an encrypted VM, so the exception below is a second
        /// guard.
        /// </summary>
        private void PrepareEncryption()
        {
            if (!this.VirtualMachine.BackupSettings.UseEncryption)
            {
                return;
            }

            if (string.IsNullOrEmpty(this.Password))
            {
                throw new InvalidOperationException("VM has encryption enabled but no password was supplied");
            }

            this.EncKey = EncryptionKey.Create(EncryptionAlgorithm.AesSha2System, this.Password, Constants.DedupPwdPepper, 100000);
        }

        /// <summary>
        /// Opens a repository provider on the active location with the given file mode and lock
        /// deadline. It works in the job's temporary folder, so TemporaryFolderProvider must
        /// already exist.
        /// </summary>
        protected RepositoryProvider CreateRepositoryProvider(FileMode fileMode, Deadline deadline)
        {
            var provider = new RepositoryProvider(this.BackupLocation, this.ConfigurationProvider, this.TemporaryFolderProvider.FolderPath, this.Logger, FileAndFolderNames.V7BasePath);
            provider.Open(fileMode, deadline);
            return provider;
        }

        /// <summary>
        /// Opens the repository (or creates it on a first backup or permitted reset), selects the
        /// realm for this dedup service, compression and key, and derives the VM and realm data
        /// folders. With dedup off, the selector also gets a partition built from the job's cluster
        /// and VM IDs. Presence is checked only when creation is not allowed, while health is
        /// checked on every run. The job retrospective must already be set, because the realm ID is
        /// written into it.
        /// </summary>
        private void SetVmBackupFolder()
        {
            var deadline = new Deadline(this.ConfigurationProvider.DedupFileLockShortTimeout);

            this.Log(MethodBase.GetCurrentMethod().Name, string.Format("{0} repo provider", this.FirstBackupOrPermissionGranted ? "Opening or creating" : "Opening"));

            var repositoryProvider = this.CreateRepositoryProvider(this.FirstBackupOrPermissionGranted ? FileMode.OpenOrCreate : FileMode.Open, deadline);

            // The realm selector carries the dedup service ID, so the details must be present
            // here.
            if (this.BackupPreloadedConfig.DedupServiceDetails == null)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Dedup Service Details are null");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_028");
            }

            RealmSelector selector = new RealmSelector
            {
                DedupServiceId = this.BackupPreloadedConfig.DedupServiceDetails.Id,
                Compression = this.ConfigurationProvider.CompressionAlgorithm,
                EncryptionKey = this.EncKey
            };
            
            if (!this.VirtualMachine.BackupSettings.DedupEnabled)
            {
                var partition = new Partition();
                partition.AddComponent(Partition.Component.ClusterId, this.Job.ClusterId);
                partition.AddComponent(Partition.Component.VmId, this.Job.VirtualMachineSystemId);
                selector.Partition = partition;
            }

            // The second argument allows the realm to be created under the same condition that
            // allowed the repository to be created.
            repositoryProvider.SelectRealm(selector, this.FirstBackupOrPermissionGranted, deadline);
            this.RealmId = repositoryProvider.SelectedRealmId;

            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Selected realm: " + this.RealmId);
            // Save this to job history
            ((BackupRetrospective)Job.OperationRetrospective).RealmId = this.RealmId;

            if (!this.FirstBackupOrPermissionGranted)
            {
                repositoryProvider.CheckVmExists(clusterId: this.HostMachine.ClusterId, vmId: this.VirtualMachine.VirtualMachineSystemId);
            }

            // Check VM health for all backup jobs
            repositoryProvider.CheckVmHealth(clusterId: this.HostMachine.ClusterId, vmId: this.VirtualMachine.VirtualMachineSystemId);

            this.VmBackupFolder = repositoryProvider.SelectedRealmPathProvider.GetVmFolder(clusterId: this.HostMachine.ClusterId, vmId: this.VirtualMachine.VirtualMachineSystemId);
            this.RealmDataFolder = repositoryProvider.SelectedRealmPathProvider.DataFolder;

            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Calculated VM backup folder as: " + this.VmBackupFolder);
        }

        /// <summary>
        /// Logs host and VM settings after shared paths are applied. Encryption overrides are
        /// logged only as whether they differ from an empty string, so the key text stays out of
        /// the log.
        /// </summary>
        private void LogConfigurationProperties()
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Host: " + this.HostMachine.HostName);

            this.Log(MethodBase.GetCurrentMethod().Name, "AutoBackupAllVms: " + this.HostMachine.AutoBackupAllVms.ToString());
            this.Log(MethodBase.GetCurrentMethod().Name, "EncryptionKeyOverride: " + (this.HostMachine.EncryptionKeyOverride != "").ToString());
            this.Log(MethodBase.GetCurrentMethod().Name, "HostAddress: " + this.HostMachine.HostAddress);
            this.Log(MethodBase.GetCurrentMethod().Name, "HostLabel: " + this.HostMachine.HostLabel);
            this.Log(MethodBase.GetCurrentMethod().Name, "HostName: " + this.HostMachine.HostName);
            this.Log(MethodBase.GetCurrentMethod().Name, "HostType: " + this.HostMachine.HostType);
            this.Log(MethodBase.GetCurrentMethod().Name, "HostPrimaryRepositoryPool: " + (this.HostMachine.PrimaryRepositoryPool == null ? "null" : this.HostMachine.PrimaryRepositoryPool.PoolLabel));
            this.Log(MethodBase.GetCurrentMethod().Name, "HostSecondaryRepositoryPool: " + (this.HostMachine.SecondaryRepositoryPool == null ? "null" : this.HostMachine.SecondaryRepositoryPool.PoolLabel));

            this.Log(MethodBase.GetCurrentMethod().Name, "");
            this.Log(MethodBase.GetCurrentMethod().Name, "Virtual machine: " + this.VirtualMachine.VirtualMachineName);
            this.Log(MethodBase.GetCurrentMethod().Name, "BackupSettings: " + this.VirtualMachine.BackupSettings);
            this.Log(MethodBase.GetCurrentMethod().Name, "EncryptionKeyOverride: " + (this.VirtualMachine.EncryptionKeyOverride != "").ToString());
            this.Log(MethodBase.GetCurrentMethod().Name, "Host: " + this.VirtualMachine.HostId);
            this.Log(MethodBase.GetCurrentMethod().Name, "LastKnowNodeCache: " + this.VirtualMachine.LastKnowNodeCache);
            this.Log(MethodBase.GetCurrentMethod().Name, "VmPrimaryRepositoryPool: " + (this.VirtualMachine.PrimaryRepositoryPool == null ? "null" : this.VirtualMachine.PrimaryRepositoryPool.PoolLabel));
            this.Log(MethodBase.GetCurrentMethod().Name, "VmSecondaryRepositoryPool: " + (this.VirtualMachine.SecondaryRepositoryPool == null ? "null" : this.VirtualMachine.SecondaryRepositoryPool.PoolLabel));
            this.Log(MethodBase.GetCurrentMethod().Name, "VirtualMachineName: " + this.VirtualMachine.VirtualMachineName);
            this.Log(MethodBase.GetCurrentMethod().Name, "VirtualMachineSystemId: " + this.VirtualMachine.VirtualMachineSystemId);
            this.Log(MethodBase.GetCurrentMethod().Name, "VirtualMachineType: " + this.VirtualMachine.VirtualMachineType);
        }

        /// <summary>
        /// Grouping number set on several filters below. ScanEventLog returns the count of matched
        /// events in this group.
        /// </summary>
        public const int DelayedWriteFailedGrouping = 1;

        /// <summary>
        /// Event filters used by ScanEventLog. Each selects one event ID from a provider, named by
        /// GUID or by name, at one level. Filters carrying DelayedWriteFailedGrouping are also
        /// counted together in that group, while the others count only toward the total. The same
        /// ID and provider can appear at two levels, as with 98 here.
        /// </summary>
        public static readonly EventLogQueryParameters.EventFilter[] SuspiciousEvents = new EventLogQueryParameters.EventFilter[]
        {
            new EventLogQueryParameters.EventFilter
            {
                EventId = 140,
                ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                Level = EventLogQueryParameters.Levels.Warning
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 52,
                ProviderName = "disk",
                Level = EventLogQueryParameters.Levels.Warning
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 50,
                ProviderName = "Ntfs",
                Level = EventLogQueryParameters.Levels.Warning,
                Grouping = DelayedWriteFailedGrouping
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 55,
                ProviderGuid = new Guid("{DD70BC80-EF44-421B-8AC3-CD31DA613A4E}"),
                Level = EventLogQueryParameters.Levels.Critical
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 98,
                ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                Level = EventLogQueryParameters.Levels.Critical
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 98,
                ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                Level = EventLogQueryParameters.Levels.Warning
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 7,
                ProviderName = "disk",
                Level = EventLogQueryParameters.Levels.Critical
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 154,
                ProviderName = "disk",
                Level = EventLogQueryParameters.Levels.Critical
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 50,
                ProviderName = "mrxsmb",
                Level = EventLogQueryParameters.Levels.Warning,
                Grouping = DelayedWriteFailedGrouping
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 50,
                ProviderName = "Mup",
                Level = EventLogQueryParameters.Levels.Warning,
                Grouping = DelayedWriteFailedGrouping
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 139,
                ProviderName = "Mup",
                Level = EventLogQueryParameters.Levels.Warning,
                Grouping = DelayedWriteFailedGrouping
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 140,
                ProviderName = "Mup",
                Level = EventLogQueryParameters.Levels.Warning,
                Grouping = DelayedWriteFailedGrouping
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 57,
                ProviderName = "Ntfs",
                Level = EventLogQueryParameters.Levels.Warning,
                Grouping = DelayedWriteFailedGrouping
            }
        };
    }
}
