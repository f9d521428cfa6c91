/*
 * Runs an instant-boot job as an abstract restore controller. DoWork validates and loads the job's
 * InstantBootParameters and preloaded config, opens a realm-management session and a store query
 * operation on one shared Inception, and checks AllowOperation. It then runs the pre-restore step,
 * the platform hook, the subclass's MainRestoreOperations and the post-restore step.
 * Initialisation order matters: the realm id and backup location are set before the history entry
 * is loaded, and the encryption key is derived from that entry before the descriptors that carry
 * it are built. Boot progress is reported both through the progress object and through status
 * calls on the instant boot session provider (Booting, Booted, Error, Aborted).
 */
using Lannoto.Contracts.Data;
using ControllerException = Lannoto.Contracts.Data.Controllers.ControllerException;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Lannoto.Vmb.SharedContracts.Data.Vss;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities;
using Lannoto.Base.VirtualDisks;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Constants;
using Lannoto.Providers.OffsiteServer.Client;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Common.Castle;
using Lannoto.Resources.Strings;
using Lannoto.Store.Operation.Essential.Contracts;
using Lannoto.Store.Operation.Genesis;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Base class for instant boot controllers
    /// </summary>
    public abstract class CdpBaseInstantBootController : BaseOperationController
    {
        #region "Forward declarations"

        /// <summary>
        /// Tunes restore to the method used, to use different methods (standard, IndividialFiles, etc...)
        /// </summary>
        protected abstract void MainRestoreOperations();

        #endregion "Forward declarations"

        #region Attributes

        /// <summary>
        /// List of BackupFiles associated with the current history entry to restore
        /// </summary>
        protected List<BackupFile> RestoreFileList;

        /// <summary>
        /// Backup History entry from which the backup is to be restored
        /// </summary>
        protected BackupHistory BackupHistoryEntry;

        /// <summary>
        /// Processor to provide a safe disposable temp folder with cleanup
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;

        /// <summary>
        /// Restore provider
        /// </summary>
        protected IRestoreProvider RestoreProvider;

        /// <summary>
        /// Reference to the arguments sent to the operation when initialized
        /// </summary>
        protected InstantBootParameters InstantBootParams;

        /// <summary>
        /// A backup history manager
        /// </summary>
        protected IBackupHistoryManager BackupHistoryManager;

        /// <summary>
        /// Decryption key
        /// </summary>
        protected string Password;

        /// <summary>
        /// PreloadedConfig for Backup/Instant Boot operations
        /// </summary>
        protected InstantBootPreloadedConfig InstantBootPreloadedConfig;

        /// <summary>
        /// the encryption key object
        /// </summary>
        protected EncryptionKey EncKey = null;

        /// <summary>
        /// Instant boot session provider
        /// </summary>
        protected IInstantBootSessionProvider InstantBootSessionProvider;

        /// <summary>
        /// Backup location used in the instant boot operation
        /// </summary>
        protected BackupLocation BackupLocation;

        /// <summary>
        /// Realm management session which is open for the entire restore operation
        /// </summary>
        protected readonly Inception Inception;

        /// <summary>
        /// Identifier of the virtual machine that will be restored
        /// </summary>
        protected VirtualMachineIdentifier VirtualMachineIdentifier;

        /// <summary>
        /// Operation descriptor to establish a realm management session
        /// </summary>
        protected RestoreOperationDescriptor RestoreOperationDescriptor;

        /// <summary>
        /// Operation descriptor to establish an entity management session
        /// </summary>
        protected EntitySessionOperationDescriptor EntitySessionOperationDescriptor;

        /// <summary>
        /// Wrapper for the realm-management session.
        /// </summary>
        protected IComponentWrapper<ISession> RealmSessionWrapper;

        /// <summary>
        /// Wrapper for the store query operation
        /// </summary>
        protected IComponentWrapper<IStoreQueryOperation> StoreQueryOperationWrapper;

        /// <summary>
        /// ID of the realm in which data is to be restored
        /// </summary>
        protected Guid RealmId;

        #endregion Attributes

        #region Properties

        /// <summary>
        /// Gets the advanced options for the concurrency of the restore controller
        /// </summary>
        protected IConcurrencyOptionsResolver ConcurrencyOptionsResolver
        {
            get
            {
                // Fetched from optionsManager each time the property is read; this class keeps no
                // cached copy.
                return this.optionsManager.GetOption<IConcurrencyOptionsResolver>();
            }
        }

        /// <summary>
        /// Gets the advanced options for the tube controller
        /// </summary>
        protected ITubeControllerOptions TubeControllerOptions
        {
            get
            {
                // Same per-read lookup as ConcurrencyOptionsResolver, keyed by
                // ITubeControllerOptions.
                return this.optionsManager.GetOption<ITubeControllerOptions>();
            }
        }

        /// <summary>
        /// Gets the advanced options for restore
        /// </summary>
        protected IRestoreControllerOptions RestoreControllerOptions
        {
            get
            {
                // Read by PreRestoreOperations for GenerateNewVhdIdentifier and looked up again on
                // every access.
                return this.optionsManager.GetOption<IRestoreControllerOptions>();
            }
        }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Main constructor, passing Job object, provider factory for simplicity, and the Verification Session Provider for CDP operations
        /// </summary>
        /// <param name="job"></param>
        /// <param name="providerFactory"></param>
        /// <param name="instantBootSessionProvider"></param>
        /// <param name="logProvider"></param>
        protected CdpBaseInstantBootController(Job job,
            IProviderFactory providerFactory, IInstantBootSessionProvider instantBootSessionProvider, ILogProvider logProvider) : base(job, providerFactory, logProvider)
        {
            Tracer.Info("Instantiating BaseInstantBootController", this, ".ctor");
            // Stored before DoWork runs because InitialiseParameters, InitBackupHistoryManager and
            // the catch handlers all report through this provider.
            InstantBootSessionProvider = instantBootSessionProvider;
            // The Inception is fetched once here and kept readonly. DoWork uses this same instance
            // to start the realm-management session and to create the store query operation.
            Inception = Lannoto.Providers.SblStore.SblStoreHelper.GetInception();
        }

        #endregion Constructor

        #region Initialise

        /// <summary>
        /// Does some basic adding of an error message to prevent dozens of lines of code
        /// </summary>
        protected void AddCorruptionWarning()
        {
            // Wraps the fixed corruption text in an exception so ErrorMessageHandler can build a
            // Warning-severity message of the instant boot error type for this job.
            this.AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoErrorsGlobal.ALTERR_RESTORECORRUPTION_001), this.Job.ID, ErrorMessageOperationType.InstantBootError, ErrorMessageSeverity.Warning, false));
            // DoWork passes WarningIcon into BuildOperationResult on the success path, so calling
            // this makes a successful result report HasWarnings as true.
            this.WarningIcon = true;
        }

        /// <summary>
        /// Initialising the variables for backup
        /// </summary>
        private void InitialiseParameters()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            // A soft cast is used, so a config of another type becomes null and is reported as an
            // ArgumentNullException rather than an InvalidCastException.
            this.InstantBootPreloadedConfig = this.Job.PreloadedConfig as InstantBootPreloadedConfig;
            if (this.InstantBootPreloadedConfig == null)
            {
                throw new ArgumentNullException(this.Job.GetType().ToString(), "InstantBootPreloadedConfig are not set to an instance");
            }
            Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to InstantBootPreloadedConfig");
            if (this.Job.OperationParameters == null)
            {
                throw new ArgumentNullException(this.Job.GetType().ToString(), "BaseOperationParameters are not set to an instance");
            }
            // Requires the exact runtime type InstantBootParameters; a subclass of it fails this
            // check even though the later as-cast would accept it.
            if (this.Job.OperationParameters.GetType() != typeof(InstantBootParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type InstantBootParameters");
            }
            this.InstantBootParams = this.Job.OperationParameters as InstantBootParameters;
            if (this.InstantBootParams == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type InstantBootParameters");
            }
            // The location supplied in the job parameters must be present because the
            // server-location check and the retrospective below read it, even though it is
            // replaced later from the session details.
            if (this.InstantBootParams.RestoreFromLocation == null)
            {
                throw new NullReferenceException("InstantBootParameters.RestoreFromLocation");
            }
            // A ServerBackupLocation is rejected with a traced error before any session status has
            // been changed.
            if (this.InstantBootParams.RestoreFromLocation is Vmb.SharedContracts.Data.Config.ServerBackupLocation)
            {
                Tracer.Error("Cannot boot from a Server Backup Location.", this, "InitialiseParameters");
                throw new Exception(LannotoErrorsGlobal.ALTERR_BASERESTORECONTROLLER_001);
            }
            // SpecifyKind relabels the time as UTC without converting it. For example, an
            // unspecified 10:00 stays 10:00 but is now marked Utc. The history lookup and the
            // restore descriptor both use this value.
            this.InstantBootParams.VersionTime = DateTime.SpecifyKind(this.InstantBootParams.VersionTime, DateTimeKind.Utc);
            // The retrospective is created only after every parameter check has passed. DoWork's
            // finally block depends on its presence to decide whether to record the restored VM
            // details. RestoredFromLocation holds the location as passed in, before the session's
            // location replaces it.
            this.Job.OperationRetrospective = new InstantBootRetrospective
            {
                OriginalHost = new Vmb.SharedContracts.Data.Config.HostBase
                {
                    ID = this.Job.HostId,
                    HostName = this.Job.HostName,
                    HostLabel = this.Job.HostLabel,
                    HostType = this.Job.HostType
                },
                RestoreToHost = this.InstantBootParams.RestoreToHost,
                OriginalVirtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine
                {
                    ID = this.Job.VirtualMachineDbId,
                    VirtualMachineSystemId = this.Job.VirtualMachineSystemId
                },
                RestoredAsVirtualMachine = new Vmb.SharedContracts.Data.Config.VirtualMachine
                {
                    VirtualMachineName = this.InstantBootParams.NewRestoreVmName,
                },
                RestoredFromLocation = this.InstantBootParams.RestoreFromLocation
            };
            Tracer.Info("Job OperationRetrospective set", this, "InitialiseParameters");
            Tracer.Info("InstantBootParameters ", this.InstantBootParams, this, "InitialiseParameters");
            //Loading Encyrption Key from Config first
            if (!this.InstantBootParams.LoadDecryptionKeyFromConfig)
            {
                // With LoadDecryptionKeyFromConfig false, the key comes straight from the job
                // parameters and may be null or empty. InitEncKey rejects that only when the
                // chosen history entry carries a key hash.
                this.Password = this.InstantBootParams.DecryptionKey;
                Tracer.Info("Password set from parameters", this, "InitialiseParameters");
            }
            else if (this.InstantBootPreloadedConfig != null)
            {
                // Otherwise the key stored in the preloaded config is used.
                this.Password = this.InstantBootPreloadedConfig.EncryptionKey;
                Tracer.Info("Password loaded from config", this, "InitialiseParameters");
            }
            else
            {
                Tracer.Error("Cannot set password from config with a null PreloadedConfig", this, "InitialiseParameters");
                throw new Exception(LannotoErrorsGlobal.ALTERR_BASERESTORECONTROLLER_002);
            }
            // The session is marked Booting before progress is shown or any store work starts.
            // Because InstantBootParams is already assigned, DoWork's catch handlers can move the
            // session on to Error or Aborted if a later step fails.
            this.InstantBootSessionProvider.SetStatus(this.InstantBootParams.InstantBootSessionId, InstantBootStatus.Booting, null);
            // A fresh progress object replaces any earlier one, with abort and pause disabled and
            // an indeterminate marquee during preparation.
            this.ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = ProgressComponentCodes.INSTANTBOOT,
                CurrentSubOperationCode = ProgressComponentCodes.PREPARING
            };
            this.SetProgressObject(this.ProgressObject, false);
            Tracer.Info("Preparing backup location...", this, "InitialiseParameters");
            // The location is overwritten with the one held by the instant boot session. Every
            // step from here on, including the pool preparation and the mapping in SetSblRealmId,
            // uses the session's location rather than the job's.
            this.InstantBootParams.RestoreFromLocation = this.InstantBootSessionProvider.GetSessionDetails(this.InstantBootParams.InstantBootSessionId).BackupLocation;
            this.ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(this.InstantBootParams.RestoreFromLocation);
            // Combines the old VM system GUID, the cluster id and the job's customer id. The
            // identifier feeds both operation descriptors, the realm session and the
            // AllowOperation check.
            this.VirtualMachineIdentifier = new VirtualMachineIdentifier(InstantBootParams.OldVmSystemGuid, InstantBootParams.ClusterId, Job.CustomerId);
            // Must run before the descriptors below are built, since they read RealmId and
            // BackupLocation.
            SetSblRealmId();
            Tracer.Info("Loading backup history...", this, "InitialiseParameters");

            // The history entry is loaded before InitEncKey because the key check compares against
            // the entry's ECHash.
            InitBackupHistoryManager();
            InitEncKey();
            this.RestoreOperationDescriptor = new RestoreOperationDescriptor(this.JobId, this.Job.StoreAuthToken, this.Job.OperationTimeUtc, this.VirtualMachineIdentifier, this.InstantBootParams.VersionTime, true, this.InstantBootPreloadedConfig.StoreServiceDetails.Address);
            // EncKey is passed as it stands after InitEncKey, which is null when the history entry
            // has no key hash.
            this.EntitySessionOperationDescriptor = new EntitySessionOperationDescriptor(
                this.JobId,
                this.Job.StoreAuthToken,
                this.Job.OperationTimeUtc,
                this.BackupLocation,
                this.RealmId,
                this.VirtualMachineIdentifier,
                "VMB9",
                SessionType.Restore,
                this.EncKey,
                false,
                true,
                this.InstantBootPreloadedConfig.StoreServiceDetails.Address);
            this.RestoreProvider = this.ProviderFactory.GetIRestoreProvider();

            Tracer.Info($"Exiting {methodName}", this, "InitialiseParameters");
        }

        /// <summary>
        /// Set the realm and location ids
        /// </summary>
        private void SetSblRealmId()
        {
            // RealmId comes from RestoreAdditionalInformation; if that object is null, a
            // NullReferenceException is raised here.
            this.RealmId = InstantBootParams.RestoreAdditionalInformation.RealmId;
            // Maps the platform location into the SBL store's BackupLocation. The mapped value is
            // what the entity and realm session descriptors receive.
            this.BackupLocation = BackupLocationMapper.ToSblBackupLocation(InstantBootParams.RestoreFromLocation);
        }

        /// <summary>
        /// Initialize BackupHistoryManager and BackupHistoryEntry
        /// </summary>
        private void InitBackupHistoryManager()
        {
            // The manager comes from the same session details that supplied the backup location,
            // not from the job.
            this.BackupHistoryManager = this.InstantBootSessionProvider
                .GetSessionDetails(this.InstantBootParams.InstantBootSessionId).BackupHistoryManager;
            // Selects the entry whose version timestamp matches VersionTime, already marked UTC.
            // The entry drives the encryption check, the V4MIGRATED rule and the restore file
            // list.
            this.BackupHistoryEntry =
                this.BackupHistoryManager.GetHistoryEntry(this.InstantBootParams.VersionTime, Lannoto.Contracts.Data.DataTransfer.TimestampType.VersionTimestamp, true);
        }

        /// <summary>
        /// Initialize the encyrption key
        /// </summary>
        private void InitEncKey()
        {
            // Only entries with a non-empty ECHash need a key; otherwise EncKey stays null and no
            // password is checked.
            if (!string.IsNullOrEmpty(this.BackupHistoryEntry.ECHash))
            {
                if (String.IsNullOrEmpty(this.Password))
                {
                    // A hashed entry with no password fails here, before any key derivation.
                    throw new Exception(LannotoErrorsGlobal.ALTERR_BASERESTORECONTROLLER_004);
                }
                // Derives an AES-256 key from the password and the shared pepper constant.
                this.EncKey = EncryptionKey.Create(EncryptionAlgorithm.Aes256,
                    this.Password, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
                // The derived key's check value, compared as a string, must equal the stored hash.
                // A mismatch means the password does not yield the key that hash was taken from,
                // and the job fails.
                if (this.BackupHistoryEntry.ECHash != EncKey.GenerateKeyCheckValue().ToString())
                {
                    throw new Exception(LannotoErrorsGlobal.ALTERR_BASERESTORECONTROLLER_011);
                }
            }
        }
        #endregion Initialise



        #region Cleanup

        /// <summary>
        /// Builds the operation result with all the information that needs to be passed back so that the about restores can be produced
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            // Called on each exit path of DoWork, including the error handler in its finally
            // block. It stops the active-time clock on every call.
            Tracer.Info("Building restore result: " + result.ToString(), this, "BuildOperationResult");
            this.StopActiveTime();
            // The end time is taken as DateTime.Now and measured against Job.OperationTime. For
            // example, a start at 10:00:00 and an end at 10:02:30.9 give a TotalDuration of 150,
            // because the long cast drops the fraction.
            DateTime endTime = DateTime.Now;
            // FilesProcessedCount counts only files flagged Updated whose key is not the config
            // path. A null list, as when setup fails before PreRestoreOperations, gives zero for
            // all three counters.
            return new BaseOperationResult()
            {
                TimeEnded = endTime,
                TimeStarted = this.Job.OperationTime,
                ActiveDuration = (long)this.ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)endTime.Subtract(this.Job.OperationTime).TotalSeconds,
                FilesProcessedCount = (long)(this.RestoreFileList == null ? 0 : RestoreFileList.Count(file => file.Updated && file.Key != FileAndFolderNames.ConfigPath)),
                OriginalSizeProcessed = this.RestoreFileList == null ? 0 : this.RestoreFileList.Sum(file => file.OriginalSize),
                TreatedSizeProcessed = this.RestoreFileList == null ? 0 : this.RestoreFileList.Sum(file => file.OriginalSize),
                HasWarnings = warningIcon
            };
        }

        #endregion Cleanup

        #region Main Logic

        /// <summary>
        /// Pre-restore operations, this function does the prep work for whatever type of restore operation is necessary
        /// </summary>
        protected void PreRestoreOperations()
        {
            Tracer.Info("Pre-restore operations...", this, "PreRestoreOperations");
            // A history entry labelled V4MIGRATED cannot be restored with checksum verification,
            // and this is rejected before the file list is fetched.
            if (this.BackupHistoryEntry.Label == "V4MIGRATED" && InstantBootParams.RestoreWithChecksumVerifications)
            {
                throw new Exception(LannotoErrorsGlobal.ALTERR_VERIFICATION_BACKCOMP_001);
            }
            // ToList materialises the list once, so the VHD renaming, the progress total and
            // BuildOperationResult all work on the same BackupFile objects.
            this.RestoreFileList = this.BackupHistoryManager.GetRestoreFileList(this.BackupHistoryEntry).ToList();
            if (this.RestoreControllerOptions.GenerateNewVhdIdentifier)
            {
                // Each file gets its own new GUID as VHDIdentifier, replacing whatever value the
                // list held.
                this.RestoreFileList.ForEach(f => f.VHDIdentifier = Guid.NewGuid().ToString());
            }
            // The total is the summed OriginalSize of updated files only. For example, updated
            // files of 100 and 30 plus a non-updated file of 50 give 130.
            this.ProgressObject.Total = this.RestoreFileList.Where(file => file.Updated).Sum(file => file.OriginalSize);
            this.ProgressObject.Current = 0;
            this.SetProgressObject(this.ProgressObject, false);
        }

        /// <summary>
        /// Post restore operations
        /// </summary>
        protected virtual void PostRestoreOperations()
        {
            // Switches progress to the completing stage with the marquee on and abort off, and
            // resets FileTotal to zero; being virtual, it can be extended by subclasses.
            Tracer.Info("Post instant boot operations...", this, "PostRestoreOperations");
            this.ProgressObject.CurrentSubOperationCode = ProgressComponentCodes.COMPLETINGRESTORE;
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            this.ProgressObject.FileTotal = 0;
            this.SetProgressObject(this.ProgressObject, false);
        }
        /// <summary>
        /// Performs Platform specific actions depending on operating system
        /// </summary>
        protected virtual void PlatformSpecificPreRestoreOperations()
        {
        }

        /// <summary>
        /// Main Restore logic working for all restore cases
        /// </summary>
        /// <returns></returns>
        protected override BaseOperationResult DoWork()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            ErrorMessage errorMsg = null;
            BaseOperationResult result = null;

            // Cleared first so the finally block only disposes a folder obtained during this run.
            TemporaryFolderProvider = null;
            try
            {
                // The log region opened here is closed in the innermost finally block, so it ends
                // whichever path DoWork takes.
                this.Logger.StartRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), "Restore Controller: Virtual Machine = " + this.Job.VirtualMachineSystemId + " (" + this.Job.VmName + ")");
                // Active time starts before the cancellation check, and BuildOperationResult stops
                // it.
                this.StartActiveTime();
                // A job that is already cancelled gets a CANCELLING progress object and is turned
                // into an exception, so it goes through the normal catch handling.
                // InstantBootParams has not been assigned in this run at that point, so no session
                // status is sent.
                if (this.Job.Cancelled)
                {
                    this.ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = ProgressComponentCodes.INSTANTBOOT,
                        CurrentSubOperationCode = ProgressComponentCodes.CANCELLING
                    };
                    throw new OperationCanceledException();
                }
                //Get temp folder
                this.TemporaryFolderProvider = this.ProviderFactory.GetIDisposableTempFolderProvider(this.Logger);
                Tracer.Info("Using temporary folder: " + this.TemporaryFolderProvider.FolderPath, this, "DoWork");
                // Parameters must be loaded first, since the realm session below uses the
                // BackupLocation, RealmId, VirtualMachineIdentifier and EncKey set during this
                // call.
                this.InitialiseParameters();
                this.InitialiseRealmManagment();
                // Created from the same Inception and handed to AllowOperation for its store
                // lookup; it is disposed in the finally block.
                StoreQueryOperationWrapper = Inception.CreateStoreQueryOperation();
                // AllowOperation can refuse the run and fill errorMsg. That case gives a Failed
                // result without an exception, and the message is still attached to the job in the
                // finally block.
                if (!AllowOperation(InstantBootParams.RestoreToHost, null, VirtualMachineIdentifier, InstantBootParams.RestoreFromLocation, null, StoreQueryOperationWrapper.Component, out errorMsg))
                {
                    // Send a InstantBootSessionFailure | Failed to attach due to skipped or missing backup
                    InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Error, errorMsg);
                    result = BuildOperationResult(BaseResult.Failed);
                }
                else
                {
                    // Step order: first the file list and progress total, then the platform hook,
                    // the subclass's restore, and finally the completing-stage progress.
                    this.PreRestoreOperations();
                    this.PlatformSpecificPreRestoreOperations();
                    this.MainRestoreOperations();
                    this.PostRestoreOperations();

                    // Send a Running status
                    InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Booted, null);
                    // WarningIcon lets a success still report warnings, for example after
                    // AddCorruptionWarning.
                    result = BuildOperationResult(BaseResult.Success, this.WarningIcon);
                }
            }
            catch (Exception e1)
            {
                Exception unwrappedException = WrappedException.Unwrap(e1); //Log the unwrapped exception for more accurate diagnosis of unexpected errors, DT01113
                Tracer.Error("MAIN EXCEPTION IN CONTROLLER", unwrappedException, this, "DoWork");
                // A pending abort takes precedence over the exception type: the result is Aborted
                // with warnings and the message has Warning severity, whatever was thrown.
                if (this.IsAbortPending())
                {
                    if (InstantBootParams != null)
                    {
                        // Send a SessionKilled status
                        InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Aborted, null);
                    }
                    errorMsg = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoErrorsGlobal.ALTERR_BASERESTORECONTROLLER_007), this.Job.ID, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning, true);
                    result = BuildOperationResult(BaseResult.Aborted, true);
                }
                else
                {
                    // A ControllerException carries its own ErrorMessage and result code. A
                    // top-level item is added to that message, and the code is cast to BaseResult
                    // for the result.
                    ControllerException castedException = unwrappedException as ControllerException;
                    if (castedException != null)
                    {
                        errorMsg = castedException.ErrorMessage;
                        errorMsg.AddTopLevelItem(LannotoErrorsGlobal.ALTERR_BASERESTORECONTROLLER_006, ErrorMessageOperationType.Default, null);
                        if (InstantBootParams != null)
                        {
                            // Send a InstantBootSessionFailure
                            InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Error, errorMsg);
                        }

                        result = BuildOperationResult((BaseResult)castedException.BaseResult);
                    }
                    else
                    {
                        // Any other exception becomes a generic Error-severity message with the
                        // unwrapped exception as its inner exception, and the job fails.
                        errorMsg = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoErrorsGlobal.ALTERR_BASERESTORECONTROLLER_008, unwrappedException), this.Job.ID, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Error);
                        if (InstantBootParams != null)
                        {
                            // Send a InstantBootSessionFailure
                            InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Error, errorMsg);
                        }
                        result = BuildOperationResult(BaseResult.Failed);
                    }
                }
            }
            finally
            {
                try
                {
                    // The key is cleared first in cleanup, before the disposals and status calls
                    // that follow it.
                    if (this.EncKey != null)
                    {
                        this.EncKey.Clear();
                        this.EncKey = null;
                    }
                    // dispose the store query operation
                    if (StoreQueryOperationWrapper != null)
                    {
                        // The store query operation is released before the realm session. Both
                        // fields are set to null so a repeated cleanup skips them.
                        StoreQueryOperationWrapper.Dispose();
                        StoreQueryOperationWrapper = null;
                    }
                    // dispose realm session
                    if (RealmSessionWrapper != null)
                    {
                        RealmSessionWrapper.Dispose();
                        RealmSessionWrapper = null;
                    }

                    // set the restored vm details in the Instant Boot Session table.
                    // This is to ensure that even while the agent is closed,
                    // we will have the restored VM details ready .
                    InstantBootRetrospective instantBootRetrospective = Job.OperationRetrospective as InstantBootRetrospective;
                    if (InstantBootParams != null && instantBootRetrospective != null)
                    {
                        // OperationRetrospective is set in InitialiseParameters after the parameter
                        // checks, so it may be missing when setup failed before that point.
                        InstantBootSessionProvider.SetRestoredVirtualMachineDetails(InstantBootParams.InstantBootSessionId, instantBootRetrospective.RestoredVirtualMachineSystemId, InstantBootParams.NewRestoreVmName);
                        Tracer.Info("Restored VM Details set in Instant Boot Session", this, "DoWork");
                    }

                    if (errorMsg != null)
                    {
                        // Missing host and VM values are replaced with empty strings, so these
                        // four fields of the stored message are never null.
                        errorMsg.HostGuid = this.Job.HostId ?? "";
                        errorMsg.HostName = this.Job.HostName ?? "";
                        errorMsg.VmGuid = this.Job.VirtualMachineSystemId ?? "";
                        errorMsg.VmName = this.Job.VmName ?? "";
                        Tracer.Error("MAIN EXCEPTION: Adding main error message object:", this, "DoWork");
                        // Messages from AllowOperation and from the catch handlers are attached
                        // here, after the session and key have been released.
                        AddErrorMessage(errorMsg);
                    }

                    // Only dispose the temporary folder if the restore completed cleanly
                    // Do this before tracing the result so that the temporary folder can be easily found by the user for analysis if the operations completed with a fail
                    if (TemporaryFolderProvider != null && result != null && result.JobResult == BaseResult.Success)
                    {
                        TemporaryFolderProvider.Dispose();
                    }

                    // COMPLETED is shown whatever the result was.
                    this.ProgressObject.CurrentSubOperationCode = ProgressComponentCodes.COMPLETED;
                    this.SetProgressObject(this.ProgressObject, false);
                }
                catch (Exception e2)
                {
                    // The trace label shows whether this cleanup error is the only failure or
                    // follows one that was already recorded.
                    Tracer.Error(result != null && result.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block", e2, this, "DoWork");
                    ErrorMessage errorMsg2 = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(LannotoErrorsGlobal.ALTERR_BASERESTORECONTROLLER_009, e2), this.Job.ID, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Error);
                    AddErrorMessage(errorMsg2);
                    // Only a result that was Success is downgraded to Failed, with the session
                    // moved to Error. An existing failure or abort keeps its result, and the new
                    // message is simply added.
                    if (result != null && result.JobResult == BaseResult.Success)
                    {
                        if (InstantBootParams != null)
                        {
                            InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Error, errorMsg2);
                        }
                        result = this.BuildOperationResult(BaseResult.Failed);
                    }
                }
                finally
                {
                    // Runs even if the error handling above throws, so the log region opened at
                    // the start of DoWork is closed on every path.
                    this.Logger.EndRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), "Restore Controller");
                    if (result != null)
                    {
                        Tracer.Info("CONTROLLER RESULT = " + result.JobResult.ToString(), this, "DoWork");
                    }
                }
            }
            Tracer.Info("Exiting DoWork", this, "DoWork");
            return result;
        }

        /// <summary>
        /// Setting up realm management for cleanup
        /// </summary>
        private void InitialiseRealmManagment()
        {
            // A Maintenance-type session, unlike the Restore-type entity descriptor. It takes
            // EncKey, which InitialiseParameters has already set before DoWork calls this method.
            var realmSessionOperationDescriptor = new RealmSessionOperationDescriptor(this.JobId, Job.StoreAuthToken, Job.OperationTimeUtc, SessionType.Maintenance, this.BackupLocation, RealmId, this.VirtualMachineIdentifier.EntityType, "VMB9", this.EncKey, false, true, this.InstantBootPreloadedConfig.StoreServiceDetails.Address);
            // Opened with the controller's cancellation token; the wrapper is disposed in DoWork's
            // finally block.
            RealmSessionWrapper = Inception.StartRealmManagementSession(realmSessionOperationDescriptor, this.cancellationTokenSource.Token);
        }
        #endregion Main Logic
    }
}
