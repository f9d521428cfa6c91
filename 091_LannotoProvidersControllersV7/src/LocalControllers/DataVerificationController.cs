 /*
  * Runs a data verification job against one backup location by analysing the raw data file blocks
  * of each dedup realm through a dedup service and a verification provider, then reporting
  * progress, failed-block counts and a job result. DoWork is the entry point: it checks for
  * cancellation, creates a temporary folder, calls InitialiseParameters, and then runs the pre,
  * main and post steps in that order. InitialiseParameters must come first, because it sets
  * DataVerificationParameters, DedupServiceDetails, ProgressObject and the skip flag that the
  * later steps read. The shared ProgressObject is updated by almost every method, and
  * resumeProvider holds per-realm resume state and the final verification results.
  * TotalAnalyzedFailedBlocks and CurrentRealmStartProgress carry counts across realms. Two cases
  * skip verification and still end in success: a drive-rotation location that cannot be prepared,
  * and some local repositories with a missing realm database.
  */
 #region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.Events;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ControllersV5;
using Lannoto.Providers.ControllersV7.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Providers;

using Dedup = Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

// ReSharper disable ConditionIsAlwaysTrueOrFalse
// ReSharper disable ExpressionIsAlwaysNull
// ReSharper disable UnusedParameter.Local

#endregion

namespace Lannoto.Providers.ControllersV7.LocalControllers
  {
  public partial class DataVerificationController : BaseOperationController
    {
    #region Protected values

    /// <summary>
    /// Created in the constructor. It stores per-realm resume positions and the
    /// FinalVerificationResults that BuildOperationResult copies into the job result.
    /// </summary>
    private readonly IHealthMonResumeProvider resumeProvider;

    /// <summary>
    /// Assigned in DoWork, and its folder path is passed to the RepositoryProvider. It is disposed
    /// only when the job ends in success or cancellation.
    /// </summary>
    protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
    protected DataVerificationParameters DataVerificationParameters;
    protected DataVerificationPreloadedConfig DataVerificationPreloadedConfig;
    protected DedupService DedupServiceDetails;
    protected readonly Dedup.IConfigurationProvider ConfigurationProvider;
    protected List<ClusterVmIdentifier> ArchivedClusterVmIdentifiers;
    /// <summary>
    /// Set only by PrepareBackupLocation. DoWork reads it straight after InitialiseParameters to
    /// choose between the skip path and the full verification path.
    /// </summary>
    protected bool SkipDataVerificationOnRotationDrive;
    /// <summary>
    /// Running sum of the new failed blocks that AnalyzeRdfBlocks reports for each realm. It is
    /// reported as TotalFailedBlocks.
    /// </summary>
    protected int TotalAnalyzedFailedBlocks;
    /// <summary>
    /// Overall progress value at the moment the current realm started. OnProgressEvent adds
    /// realm-relative units to it.
    /// </summary>
    protected long CurrentRealmStartProgress;
    /// <summary>
    /// Written through the out parameter of AnalyzeRdfBlocks. LocalDataVerification hands it to the
    /// resume provider when a realm is cancelled.
    /// </summary>
    private DataVerificationResume resumeResult;
    private readonly JsonSerializer jsonSerializer = new JsonSerializer();

    #endregion

    #region Setup
    public DataVerificationController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
      : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
      {
      if (logProvider != null)
        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating DataVerificationController");

      this.ConfigurationProvider = this.ProviderFactory.DedupProvider.CreateConfigurationProvider(this.ProviderFactory.ProfileFolderProvider, this.Logger);

      // The callback forwards every progress object the resume provider produces to
      // SetProgressObject, so its updates reach the same reporting path as the controller's own.
      this.resumeProvider = new HealthMonResumeProvider(x =>
        {
        this.SetProgressObject(x, false);
        }, logProvider);
      }

    private void InitialiseParameters()
      {
      string methodLabel = MethodBase.GetCurrentMethod().Name;

      // The "as" cast yields null when no preloaded config exists or when it has another type. In
      // either case the config is fetched through GetConfigurationData and stored back on the job
      // so later readers see it.
      this.DataVerificationPreloadedConfig = this.Job.PreloadedConfig as DataVerificationPreloadedConfig;
      if (this.DataVerificationPreloadedConfig == null)
        {
        Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
        this.DataVerificationPreloadedConfig =
            (DataVerificationPreloadedConfig)GetConfigurationData(this.Job, this.ProviderFactory.Config,
                                                                  this.ProviderFactory.LicensingProvider,
                                                                  this.ConfigurationProvider,
                                                                  this.ProviderFactory.DedupProvider,
                                                                  this.ProviderFactory.ProfileFolderProvider,
                                                                  this.Logger);
        this.Job.PreloadedConfig = this.DataVerificationPreloadedConfig;
        }
      Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to DataVerificationPreloadedConfig");

      if (this.Job.OperationParameters == null)
        throw new ArgumentNullException(this.Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");

      // The exact type comparison rejects subclasses of DataVerificationParameters as well as
      // unrelated types.
      if (this.Job.OperationParameters.GetType() != typeof (DataVerificationParameters))
        throw new InvalidCastException("BaseOperationParameters are not of type DataVerificationParameters");

      this.DataVerificationParameters = this.Job.OperationParameters as DataVerificationParameters;

      if (this.DataVerificationParameters == null)
        throw new InvalidCastException("BaseOperationParameters are not of type DataVerificationParameters");

      Log(methodLabel, string.Format("DataVerificationType Type: {0}", this.DataVerificationParameters.DataVerificationType));
      // Creates the resume provider's verification result for the selected backup location before
      // the selector is validated and any realm is processed.
      this.resumeProvider.CreateVerificationResult(this.DataVerificationParameters.DataVerificationSelector.BackupLocation);

      CheckDataVerificationSelector(this.DataVerificationParameters);

      // A fresh retrospective replaces whatever the job carried.
      this.Job.OperationRetrospective = new DataVerificationRetrospective();
      // The dedup service details come only from the preloaded config. Without them no dedup
      // service can be created per realm, so the job stops here.
      this.DedupServiceDetails = DataVerificationPreloadedConfig.DedupServiceDetails;
      if (this.DedupServiceDetails == null)
        {
        Log(MethodBase.GetCurrentMethod().Name, "No dedup service details provided");
        throw new ArgumentNullException("DedupServiceDetails");
        }
      Log(MethodBase.GetCurrentMethod().Name, "dedup service details provided");
      Log(MethodBase.GetCurrentMethod().Name, "ID:      " + this.DedupServiceDetails.Id);
      Log(MethodBase.GetCurrentMethod().Name, "Address: " + this.DedupServiceDetails.Address);
      Log(MethodBase.GetCurrentMethod().Name, "Port:    " + this.DedupServiceDetails.Port);

      Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

      if (this.DataVerificationPreloadedConfig == null)
        {
        Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
        throw new Exception("ALTERR_DATAVERIFICATIONCONTROLLER_002");
        }

      // The initial progress object disallows abort and pause and shows a marquee. AllowAbort only
      // becomes true once OnProgressEvent receives Progress events.
      this.ProgressObject = new BaseProgressObject()
      {
        AllowAbort = false,
        AllowPause = false,
        ShowMarquee = true,
        CurrentOperationCode = "VERIFICATION",
        CurrentSubOperationCode = "PREPARING"
      };

      SetProgressObject(this.ProgressObject, false);
      // Must run last: it can set SkipDataVerificationOnRotationDrive, which DoWork reads as soon
      // as this method returns.
      PrepareBackupLocation(this.DataVerificationParameters.DataVerificationSelector.BackupLocation);
      
      Log(methodLabel, "Exiting " + methodLabel);
      }

    private bool PrepareBackupLocation(BackupLocation location)
      {
      string label = MethodBase.GetCurrentMethod().Name;
      Log(label, "Preparing backup location...");

      if (this.Logger != null)
        Log(label,
          string.Concat("DataVerificationParameters RestoreFromLocation: ",
                        this.DataVerificationParameters.DataVerificationSelector.BackupLocation));

      bool locationPrepared = false;
      try
        {
        // locationMayBeRemoved is false, so the location is prepared as one that is expected to
        // stay available for the job.
        locationPrepared = this.ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(
            this.ProviderFactory.DriveProvider, this.Logger,
            this.DataVerificationParameters.DataVerificationSelector.BackupLocation, locationMayBeRemoved: false);
        }
      catch (Exception ex)
        {
        // Exception should be handled if the restore location is a drive rotation.
        if (!this.DataVerificationPreloadedConfig.BackupLocationPool.IsDriveRotation())
          {
          // For pools that are not drive rotation the failure is logged and rethrown. Rotation
          // pools fall through with locationPrepared still false.
          Log(label, "Failed to prepare backup location", ex);
          throw;
          }
        }

      // A false result leads either to the rotation skip flag or, for other pools, to
      // ALTERR_DRIVELOCATION_001. For rotation pools this also covers an exception swallowed
      // above.
      if (!locationPrepared)
        {
        if (this.DataVerificationPreloadedConfig.BackupLocationPool.IsDriveRotation())
          {
          this.SkipDataVerificationOnRotationDrive = true;
          Log(label, "Drive rotation location could not be prepared - Skipping data verification");
          }
        else
          {
          Log(label, "Location could not be prepared");
          throw new Exception("ALTERR_DRIVELOCATION_001");
          }
        }
      Log(label, "Location prepared");
      return locationPrepared;
      }

    private void CheckDataVerificationSelector(DataVerificationParameters parms)
      {
      Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRootFolderName:       " + parms.RootFolderName);
      Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tDataVerificationType: " + parms.DataVerificationType);
      Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tRemote:               " + parms.Remote);

      Logger.Trace(this, MethodBase.GetCurrentMethod(), parms.DataVerificationSelector, "DataVerificationSelector Values:");

      // BackupLocation is checked after the selector itself, since it is read from the selector.
      if (parms.DataVerificationSelector == null)
        {
        throw new ArgumentNullException("DataVerificationSelector");
        }

      DataVerificationSelector sel = parms.DataVerificationSelector;

      if (sel.BackupLocation == null)
        {
        throw new ArgumentNullException("BackupLocation");
        }

      // A null VmDetails skips all VM checks, and later no VM filter is passed to the analysis. An
      // empty list is accepted here and returns early, but PerformDataVerificationForRealm then
      // skips every realm.
      if (sel.VmDetails != null)
        {
        if (!sel.VmDetails.Any())
          {
          Logger.Trace(this, MethodBase.GetCurrentMethod(), "VmDetails is an empty list");
          return;
          }
        foreach (VmSelector vmSelector in sel.VmDetails)
          {
          // Every supplied VM selector needs both a non-empty ClusterId and a non-empty VmId. The
          // first incomplete one is traced and ends validation with ArgumentException.
          if (string.IsNullOrEmpty(vmSelector.ClusterId) || string.IsNullOrEmpty(vmSelector.VmId))
            {
            Logger.Trace(this, MethodBase.GetCurrentMethod(),
              string.Format("Missing ClusterID: {0} or VmId {1}", vmSelector.ClusterId,
                vmSelector.VmId));
            throw new ArgumentException("VmDetails");
            }
          }
        }
      }
    #endregion

    #region Overrides

    private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
      {
      Log(MethodBase.GetCurrentMethod().Name, string.Concat("Building data verification result: ", result));

      // Active time is stopped before ActiveTime is read, so the reported active duration is
      // final.
      this.StopActiveTime();
      // The time is captured once so that TimeEnded and TotalDuration agree. For example, an
      // OperationTime 330.9 seconds earlier gives TotalDuration 330, because the cast truncates.
      DateTime now = DateTime.Now;

      // File counts and sizes are always zero for this job type. The verification details come
      // from the resume provider's FinalVerificationResults.
      return new DataVerificationOperationResult
        {
        TimeEnded = now,
        TimeStarted = this.Job.OperationTime,
        ActiveDuration = (long)this.ActiveTime.TotalSeconds,
        JobResult = result,
        TotalDuration = (long)now.Subtract(this.Job.OperationTime).TotalSeconds,
        TotalFailedBlocks = this.TotalAnalyzedFailedBlocks,
        DataVerificationResults = this.resumeProvider.FinalVerificationResults,
        FilesProcessedCount = 0L,
        OriginalSizeProcessed = 0L,
        TreatedSizeProcessed = 0L,
        HasWarnings = warningIcon
        };
      }

   
    private void PreDataVerificationOperations()
      {
      Log(MethodBase.GetCurrentMethod().Name, "Pre-Data Verification operations...");
      // Clears the file and byte counters so the UI starts from zero. LocalDataVerification later
      // sets the real byte Total from the realm sizes.
      this.ProgressObject.FileTotal = 0;
      this.ProgressObject.Total = 0L;
      this.ProgressObject.Current = 0L;
      this.ProgressObject.FileCurrent = 0;
      this.ProgressObject.ShowMarquee = true;
      this.SetProgressObject(this.ProgressObject, false);
      }

    protected void PostDataVerificationOperations()
      {
      Log(MethodBase.GetCurrentMethod().Name, "Post Data Verification operations...");

      this.ProgressObject.CurrentSubOperationCode = "VERIFICATIONOP";

      // The sub-operation code that takes effect is COMPLETING, with abort disabled while the job
      // winds down.
      this.ProgressObject.CurrentSubOperationCode = "COMPLETING";
      this.ProgressObject.ShowMarquee = true;
      this.ProgressObject.AllowAbort = false;
      this.ProgressObject.FileTotal = 0;
      this.SetProgressObject(this.ProgressObject, false);
      }


    protected override BaseOperationResult DoWork()
      {
      string label = MethodBase.GetCurrentMethod().Name;

      ErrorMessage errorMsg = null;
      BaseOperationResult operationResult = null;

      // Reset to null so the finally block can tell whether a temporary folder was ever created.
      this.TemporaryFolderProvider = null;

      try
        {
        this.Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(),
                                                          label),
                                "Data Verification Controller: Virtual Machine = " +
                                this.Job.VirtualMachineSystemId + " (" + this.Job.VmName + ")");
        this.StartActiveTime();

        // A job that is already cancelled throws before any folder or repository work. The catch
        // block below turns this into a JobCancelled result.
        if (this.Job.Cancelled)
          {
          this.ProgressObject = new BaseProgressObject()
          {
            AllowAbort = false,
            AllowPause = false,
            ShowMarquee = true,
            CurrentOperationCode = "VERIFICATION",
            CurrentSubOperationCode = "CANCELLING"
          };
          throw new OperationCanceledException();
          }

        this.TemporaryFolderProvider = this.ProviderFactory.GetIDisposableTempFolderProvider(Logger,
                                                                                                "", "");

        Log(label, "Using temporary folder: " + this.TemporaryFolderProvider.FolderPath);

        InitialiseParameters();

        if (this.SkipDataVerificationOnRotationDrive)
          {
          Log(label, "Skipping Verification on Rotation Drive");
          operationResult = BuildOperationResult(BaseResult.JobSuccess, true);
          this.resumeProvider.FinalVerificationResults.FullScanComplete = true;
          }
        else
          {
          PreDataVerificationOperations();
          MainDataVerificationOperations();
          PostDataVerificationOperations();

          operationResult = BuildOperationResult(BaseResult.JobSuccess, this.WarningIcon);
          }
        }
      catch (Exception exception)
        {
        // The exception is unwrapped first so the type checks below see the inner exception, not a
        // wrapper.
        Exception unwrappedException = WrappedException.Unwrap(exception);

        Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", unwrappedException);

        var cancelledException = unwrappedException as OperationCanceledException;
        var controllerException = unwrappedException as ControllerException;

        // Cancellation is reported with Info severity, and the result is JobCancelled with the
        // warning flag set.
        if (cancelledException != null)
          {
          Log(label, "WrappedException: Operation was cancelled ");
          errorMsg = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                            new Exception(
                                                              "ALTERR_DATAVERIFICATIONCONTROLLER_007"),
                                                            this.Job.ID,
                                                            ErrorMessageOperationType.DataVerificationJob,
                                                            ErrorMessageSeverity.Info,
                                                            true);
          operationResult = BuildOperationResult(BaseResult.JobCancelled, true);
          }
        else if (controllerException != null)
          {
          // A ControllerException carries its own error message and BaseResult. Code
          // ALTERR_DATAVERIFICATIONCONTROLLER_006 is added on top as the outer item.
          errorMsg = controllerException.ErrorMessage;
          errorMsg.AddTopLevelItem("ALTERR_DATAVERIFICATIONCONTROLLER_006");
          operationResult = BuildOperationResult(controllerException.BaseResult);
          }
        else
          {
          // Any other exception is wrapped in ALTERR_DATAVERIFICATIONCONTROLLER_008 with Error
          // severity and produces JobFail.
          errorMsg = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                            new Exception(
                                                              "ALTERR_DATAVERIFICATIONCONTROLLER_008",
                                                              unwrappedException),
                                                            this.Job.ID,
                                                            ErrorMessageOperationType.DataVerificationJob,
                                                            ErrorMessageSeverity.Error,
                                                            false);
          operationResult = BuildOperationResult(BaseResult.JobFail);
          }
        }
      finally
        {
        try
          {
          // Before the error message is stored, it is stamped with host and VM identity, using
          // empty strings in place of nulls.
          if (errorMsg != null)
            {
            errorMsg.HostGuid = this.Job.HostId ?? "";
            errorMsg.HostName = this.Job.HostName ?? "";

            errorMsg.VmGuid = this.Job.VirtualMachineSystemId ?? "";
            errorMsg.VmName = this.Job.VmName ?? "";

            Log(label, "MAIN EXCEPTION: Adding main error message object:");
            AddErrorMessage(errorMsg);
            }

          // Folders are purged and destroyed if: 
          // Controller DOWORK exited with Success result OR Job Cancellation
          if (this.TemporaryFolderProvider != null && operationResult != null)
            {
            if (operationResult.JobResult == BaseResult.JobSuccess ||
                operationResult.JobResult == BaseResult.JobCancelled)
              this.TemporaryFolderProvider.Dispose();
            }

          // The sub-operation code is set to COMPLETED for every outcome, including failure and
          // cancellation.
          if (this.ProgressObject != null)
            {
            this.ProgressObject.CurrentSubOperationCode = "COMPLETED";
            SetProgressObject(this.ProgressObject, false);
            }
          }
        catch (Exception exception)
          {
          // If the clean-up above throws, an extra error message with code
          // ALTERR_DATAVERIFICATIONCONTROLLER_009 is added. A success result is then downgraded to
          // JobFail, while cancelled and failed results keep their value.
          Log(label,
              operationResult != null && operationResult.JobResult == BaseResult.JobSuccess
                  ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                  : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
          ErrorMessage finallyBlockErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                                                         new Exception(
                                                                                           "ALTERR_DATAVERIFICATIONCONTROLLER_009",
                                                                                           exception),
                                                                                         this.Job.ID,
                                                                                         ErrorMessageOperationType.DataVerificationJob,
                                                                                         ErrorMessageSeverity.Error,
                                                                                         false);
          AddErrorMessage(finallyBlockErrorMessage);

          if (operationResult != null && operationResult.JobResult == BaseResult.JobSuccess)
            {
            operationResult = BuildOperationResult(BaseResult.JobFail);
            }
          }
        finally
          {
          // Closes the log region opened at the start of DoWork, whether or not the clean-up step
          // failed.
          this.Logger.EndRegion(this.Logger.GetTypeMethodLabel(GetType().ToString(), label),
                                "DataVerification Controller");

          if (operationResult != null)
            Log(MethodBase.GetCurrentMethod().Name, string.Concat("CONTROLLER RESULT = ", operationResult.JobResult));
          }
        }

      Log(label, "Exiting DoWork");
      return operationResult;
      }


    public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, Dedup.IConfigurationProvider configurationProvider, IDedupProvider dedupProvider, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
      {
      logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

      // A direct cast, so parameters of another type throw InvalidCastException here.
      var dataVerificationJob = (DataVerificationParameters)job.OperationParameters;

      BackupLocationPool locationPool;
      bool oneBackupTaken;
      using (IConfigContext ctx = config.DbContext)
        {
        using (IConfigUow uow = ctx.CreateUnitOfWork(readOnly: true))
          {
          // Both reads share one read-only unit of work. OneBackupTaken is true when any reset
          // flag for this location and the pool's primary setting has BackupTaken set.
          locationPool = uow.BackupLocationPools.Get(dataVerificationJob.DataVerificationSelector.BackupLocation.BackupLocationPoolId);
          oneBackupTaken = uow.ResetFlags.Get(dataVerificationJob.DataVerificationSelector.BackupLocation, locationPool.IsPrimary).Any(flag => flag.BackupTaken);
          }
        }

      // The dedup service details are resolved outside the database context and returned together
      // with the pool data.
      var dedupServiceDetails = dedupProvider.GetDedupServiceDetails(configurationProvider, profileFolderProvider, logProvider);
      return new DataVerificationPreloadedConfig()
        {
        DedupServiceDetails = dedupServiceDetails,
        BackupLocationPool = locationPool,
        OneBackupTaken = oneBackupTaken
        };
      }


    #endregion

    private void OnProgressEvent(object sender, DataVerificationEventArgs args)
      {
      // Maps provider events to sub-operation codes. Only Progress events allow abort and move the
      // counter, and any other operation type throws NotSupportedException.
      switch (args.Operation)
        {
        case DataVerificationEventArgs.OperationType.Start:
          this.ProgressObject.AllowAbort = false;
          this.ProgressObject.ShowMarquee = false;
          this.ProgressObject.CurrentSubOperationCode = "PREPARING";
          break;
        case DataVerificationEventArgs.OperationType.Complete:
          this.ProgressObject.AllowAbort = false;
          this.ProgressObject.ShowMarquee = false;
          this.ProgressObject.CurrentSubOperationCode = "VERFIYAFFECTEDVM";

          break;
        case DataVerificationEventArgs.OperationType.Progress:
          this.ProgressObject.AllowAbort = true;
          this.ProgressObject.ShowMarquee = false;
          this.ProgressObject.CurrentSubOperationCode = "VERIFYINGDATA";
          // Event units are relative to the realm, so they are added to the realm's starting
          // point. For example, a realm starting at 400 with 150 units processed shows 550.
          this.ProgressObject.Current =  CurrentRealmStartProgress + args.ProcessedUnits;
          break;
        default:
          throw new NotSupportedException("Invalid operation: " + args.Operation);
        }
      this.SetProgressObject(this.ProgressObject, false);
      }

    private int PerformDataVerificationForRealm(Guid realmId, RepositoryProvider repo, Dedup.IControlEvents controlEvents, int startFromRawDataFileId, long startfromRawDataFileOffset, long totalRealmRdfSizeInBytes)
      {
      bool success = false;
      string methodLabel = MethodBase.GetCurrentMethod().Name;
      using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), string.Concat("Performing Data Verification for realm: ", realmId)))
        {
        Log(methodLabel, string.Concat("Opening realm: ", realmId));
        // The realm is opened and its health checked before any VM lookup, so a broken realm fails
        // before the dedup service is started.
        repo.SelectRealm(realmId, FileMode.Open);

        repo.CheckRealmHealth();

        Log(methodLabel, string.Concat("Getting list of VMs to analyse for realm: ", realmId));
        var vmSelectors = this.resumeProvider.GetRealmVms(repo, this.DataVerificationParameters.DataVerificationSelector.VmDetails);



        Log(methodLabel, string.Format("Got {0} VMs", vmSelectors.Count));
        // Because && binds tighter than ||, the realm is skipped when no VMs are found, or when a
        // VM list was supplied but is empty.
        if (!vmSelectors.Any() || this.DataVerificationParameters.DataVerificationSelector.VmDetails != null && !this.DataVerificationParameters.DataVerificationSelector.VmDetails.Any())
          {
          Log(methodLabel, string.Format("SKIPPING as no VMs to verify were found or supplied for realm {0}", realmId));
          // The realm's total RDF size is passed in a Progress event, so the overall progress
          // still moves past a skipped realm.
          OnProgressEvent(this, new DataVerificationEventArgs(DataVerificationEventArgs.OperationType.Progress, totalRealmRdfSizeInBytes, totalRealmRdfSizeInBytes));
          return 0;
          }


        // FileCurrent accumulates VM counts across realms. LocalDataVerification resets it to zero
        // before the first realm.
        this.ProgressObject.FileCurrent += vmSelectors.Count;
        this.SetProgressObject(this.ProgressObject, false);


        string realmFolder = repo.SelectedRealmPathProvider.RealmBasePath;
        Log(methodLabel, "Got Realm Folder: " + realmFolder);

        Log(methodLabel, "Creating new TempoaryFolderProvider");
        // Each realm gets its own persistent temporary folder for the verification provider. The
        // folder is deleted below only after success or cancellation.
        IPersistentTemporaryFolderProvider tempFolder = this.ProviderFactory.GetIPersistentTempFolderProvider(Logger,
                                                                                                                   "", "");

        Log(methodLabel, "Using TempFolder: " + tempFolder.FolderPath);

        IDedupService dedupService = this.ProviderFactory.DedupProvider.CreateDedupService(this.DedupServiceDetails, true,
                                                                                       this.Job.ID,
                                                                                       this.DataVerificationParameters
                                                                                           .DedupServiceAuthenticationToken, 
                                                                                           realmId,
                                                                                       this.ConfigurationProvider, 
                                                                                       this.Logger);

        Log(methodLabel, "Got Dedup Service");

        bool cancelled = false;
        IDataVerificationProvider dataVerificationProvider = null;
        try
          {
          // The dedup service is started for this realm only. The finally block stops it, whatever
          // the outcome.
          dedupService.Start(realmId);

          Log(methodLabel, "Dedup Service Started");

          dataVerificationProvider = ProviderFactory.GetDataVerificationProvider(dedupService, this.ConfigurationProvider, 
                                                                                 tempFolder.FolderPath, this.Logger);

          // Subscribed here and unsubscribed in the finally block, so events from this realm's
          // provider stop reaching the controller once the realm ends.
          dataVerificationProvider.ProgressEvent += OnProgressEvent;

          // A negative DaysWorthOfBackups means no cutoff (TimeSpan.MaxValue). Otherwise it is
          // taken as days, so 7 gives a 7-day interval and 0 a zero interval.
          var cutoff = this.DataVerificationParameters.DataVerificationSelector.DaysWorthOfBackups < 0
                           ? TimeSpan.MaxValue
                           : TimeSpan.FromDays(this.DataVerificationParameters.DataVerificationSelector.DaysWorthOfBackups);

          // The VM filter is passed only when VmDetails was supplied, and null means no filter.
          // The start file id and offset let the analysis resume inside the realm.
          var dataVerificationParameters = new AnalyzeRdfParameters
            {
            RealmFolder = realmFolder,
            Mode = this.DataVerificationParameters.DataVerificationType,
            CutoffInterval = cutoff,
            VmSelectors = this.DataVerificationParameters.DataVerificationSelector.VmDetails != null  ? vmSelectors : null,
            StartFromRawDataFileId = startFromRawDataFileId,
            StartFromRawDataFileOffset = startfromRawDataFileOffset,
            TotalRealmRdfSizeInBytes = totalRealmRdfSizeInBytes
            };

          Log(methodLabel, "Starting Analyse Blocks");
          // resumeResult is written through the out parameter. The failed-block count of this
          // realm is added to the job-wide total.
          int failedBlockCount = dataVerificationProvider.AnalyzeRdfBlocks(dataVerificationParameters, controlEvents, out resumeResult);
          TotalAnalyzedFailedBlocks += failedBlockCount;

          Log(methodLabel, string.Format("Realm {0} Blocks Analysed.  New Black Blocks: ", realmId) + failedBlockCount);

          // The return value is the realm's whole blacklist size, read after analysis, not just
          // the blocks newly found in this run.
          int totalBlacklistedBlocks = dataVerificationProvider.GetBlackBlockCount(repo.SelectedRealmPathProvider.RealmBasePath);

          Log(methodLabel, string.Format("Data verification for {0} Success.  Total items in blacklist: {1}", realmId, totalBlacklistedBlocks));
          success = true;

          return totalBlacklistedBlocks;
          }
        catch (Exception exception)
          {
          // Only cancellation is recorded here, so the temp folder is also cleared for a cancelled
          // realm. Every exception is rethrown unchanged.
          if (WrappedException.Unwrap(exception) is OperationCanceledException)
            cancelled = true;
          throw;
          }
        finally
          {
          // The affected VMs are filled from the provider even when the analysis failed, as long
          // as the provider was created.
          if (dataVerificationProvider != null)
            {
            dataVerificationProvider.ProgressEvent -= OnProgressEvent;
            resumeProvider.FillRealmsAffectedVMs(dataVerificationProvider, repo);
            }

          if (success || cancelled)
            {
            // Clear out the temp folder
            tempFolder.Delete();
            Log(methodLabel, "Temp folder cleared");
            }

          // A failure to stop the dedup service is only logged. Otherwise an exception thrown in
          // this finally block would replace the exception already propagating.
          try
            {
            if (dedupService != null)
              dedupService.Stop();
            }
          catch (Exception exception)
            {
            Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to stop dedup service", exception);
            }

          Log(methodLabel, "Dedup Service stopped");

          Log(methodLabel, string.Format("Data verification for {0} Complete", realmId));
          }
        }
      }

    protected void MainDataVerificationOperations()
      {
      string label = MethodBase.GetCurrentMethod().Name;
      Log(label, "Main data verification operations...");

      // Aborts before any repository is opened if the controller was asked to stop.
      CheckControllerAbort();


      // Remote location types go to RemoteDataVerification, and every other location type goes to
      // LocalDataVerification.
      if (this.DataVerificationParameters.DataVerificationSelector.BackupLocation.LocationType == Lannoto.Contracts.Data.Config.LocationType.RemoteLocationType)
        RemoteDataVerification();
      else
        LocalDataVerification();
      }

    private void LocalDataVerification()
      {
      string label = MethodBase.GetCurrentMethod().Name;
      Log(label, "Starting to process file list...");

      this.ProgressObject.CurrentOperationCode = "VERIFICATION";
      this.ProgressObject.CurrentSubOperationCode = "PREPARING";
      // Counters are reset before the realm loop. The byte Total stays zero until the realm sizes
      // are known.
      this.ProgressObject.FileCurrent = 0;
      this.ProgressObject.Total = 0L;
      this.ProgressObject.ShowMarquee = true;
      this.SetProgressObject(this.ProgressObject, false);

      // The repository works out of the DoWork temporary folder, so that folder must exist before
      // this method runs.
      var repo = new RepositoryProvider(this.DataVerificationParameters.DataVerificationSelector.BackupLocation, this.ConfigurationProvider, this.TemporaryFolderProvider.FolderPath, this.Logger, this.DataVerificationParameters.RootFolderName);
      try
        {
        repo.Open(FileMode.Open);
        }
      catch (ResetException re)
        {
        this.Log(label, "An error occurred while opening repository", re);

        // A missing realm database is tolerated only for drive-rotation pools, or when no backup
        // has yet been taken. The scan then counts as complete and the job continues to success,
        // while all other reset reasons are rethrown.
        if (re.Detail.Reason == ResetBackupReason.ResetBackupRealmDatabaseNotExist)
          {
          if (this.DataVerificationPreloadedConfig.BackupLocationPool.IsDriveRotation() || !this.DataVerificationPreloadedConfig.OneBackupTaken)
            {
            this.Log(label, "reason was a missing realm db. data verification is SKIPPED");
            this.resumeProvider.FinalVerificationResults.FullScanComplete = true;
            return;
            }
          }

        throw;
        }

      // Only realms in the client backup partition that belong to this job's dedup service id are
      // verified.
      IList<RealmDetails> repoAllRealms = repo.GetAllRealms(RepositoryProvider.BackupPartitionType.ClientBackup,
                                                       this.DedupServiceDetails.Id);
      using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Found Realms"))
        {
        foreach (RealmDetails rd in repoAllRealms)
          Log(label, "Realm ID: " + rd.RealmId);
        }


      ControlEvents controlEvents = null;

      try
        {
        // Control events link the controller to the dedup work, and state changes go to
        // DataTransferProgressEvent. The finally block unsubscribes and disposes them.
        controlEvents = new ControlEvents(this, Logger);
        controlEvents.StateChange += this.DataTransferProgressEvent;


        int timesRealmInfoRetrieved;
        long totalRdfSizing;

        // The realms come back in resume order as realm id keys with
        // DataVerificationRealmAttributes values. totalRdfSizing becomes the progress Total, and
        // timesRealmInfoRetrieved decides how many leading realms are skipped.
        OrderedDictionary realmsToVerify = this.resumeProvider.SortRealmsForResume(repoAllRealms.Select(x => x.RealmId).ToList(), repo, out timesRealmInfoRetrieved, out totalRdfSizing);
        this.ProgressObject.Current = 0;
        this.ProgressObject.Total = totalRdfSizing;
        this.ProgressObject.ShowMarquee = false;
        this.SetProgressObject(this.ProgressObject, false);

        // Starts at -1 so the first entry gets index 0. With timesRealmInfoRetrieved equal to 2,
        // entries 0 and 1 go to HandleSkipRealm and entry 2 is verified.
        int realmCount = -1;
        foreach (DictionaryEntry item in realmsToVerify)
          {
          realmCount++;
          var realmId = (Guid)item.Key;
          var realmAttributes = (DataVerificationRealmAttributes)item.Value;
          // With no saved resume details, the realm starts at raw data file id 1, offset 0.
          DataVerificationResume realmResumeDetails = realmAttributes.ResumeDetails ?? new DataVerificationResume(1, 0L, DateTime.UtcNow);

          // Runs before every realm, including skipped ones, with that realm's resume position. It
          // gives the abort check a point at which to save state.
          this.resumeProvider.CheckControllerAbortAndSaveState(realmId, repo, realmResumeDetails.RawDataFileId, realmResumeDetails.RawDataFileOffset, this.CheckControllerAbort);

          if (realmCount < timesRealmInfoRetrieved)
            {
            this.resumeProvider.HandleSkipRealm(realmId, realmAttributes.TotalRdfsSize, this.ProgressObject);
            continue;
            }

          try
            {
            // Records where this realm starts, so OnProgressEvent can add realm-relative units on
            // top.
            this.CurrentRealmStartProgress = this.ProgressObject.Current;
            PerformDataVerificationForRealm(realmId, repo, controlEvents, realmResumeDetails.RawDataFileId,
                                            realmResumeDetails.RawDataFileOffset, realmAttributes.TotalRdfsSize);
            // The percentage is Current over Total. For example, 250 of 1000 gives 25.0, and a
            // zero Total gives 0.
            this.resumeProvider.FinalVerificationResults.Percentage = this.ProgressObject.Total > 0 ?
                                                                 (float)this.ProgressObject.Current / this.ProgressObject.Total * 100.0f : 0F;
            Log(label, string.Format("Percentage Updated: {0}", this.resumeProvider.FinalVerificationResults.Percentage));


            // After a successful realm its resume file is cleared, so a later run does not resume
            // inside it.
            this.resumeProvider.ClearResumeFileForRealm(repo, realmId);
            }
          catch (Exception ex)
            {
            var exception = WrappedException.Unwrap(ex);
            Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), string.Format("Exception while processing realm {0}", realmId), exception);
            // On cancellation the realm's resume details, including resumeResult, are handed to
            // the resume provider before rethrowing, so DoWork reports JobCancelled.
            if (exception is OperationCanceledException)
              {
              this.resumeProvider.HandleAbortDuringRealmDataVerification(repo, realmId, this.ProgressObject, resumeResult);
              Log(label, "Operation cancelled Handling done. Rethrowing.");
              throw;
              }

            // For any other failure the resume file is cleared, the scan is marked complete, and
            // the error is wrapped with code ALTERR_DATAVERIFICATIONCONTROLLER_011, followed by
            // "|^|" and the backup location.
            this.resumeProvider.ClearResumeFileForRealm(repo, realmId);
            this.resumeProvider.FinalVerificationResults.FullScanComplete = true;
            throw new Exception("ALTERR_DATAVERIFICATIONCONTROLLER_011|^|" + this.DataVerificationParameters.DataVerificationSelector.BackupLocation, exception);
            }
          }
        // Reached only when every realm was handled without an exception.
        this.resumeProvider.FinalVerificationResults.FullScanComplete = true;
        }
      finally
        {
        // controlEvents may still be null if creating it threw, hence the check before
        // unsubscribing and disposing.
        if (controlEvents != null)
          {
          controlEvents.StateChange -= this.DataTransferProgressEvent;
          controlEvents.Dispose();
          }
        }

      Log(label, string.Concat("All realms Analysed. Total Failed Blocks: "
                               , this.TotalAnalyzedFailedBlocks.ToString(CultureInfo.InvariantCulture)));
      Log(label, "Data verification Success");

      }
    }
  }
