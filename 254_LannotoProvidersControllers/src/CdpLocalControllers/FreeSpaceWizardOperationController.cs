/*
 * Runs a free-space job against a local backup location and returns a RetentionOperationResult.
 * DoWork starts active-time tracking and shows a PREPARING progress state. It gets a persistent
 * temporary folder, then runs FreeSpaceWizardOperation with the controller's cancellation token
 * and copies the passwords it used into the job's retrospective. After that it marks progress as
 * completing and builds a success result from the operation's deleted VMs and billing details.
 * Cancellation during an abort gives an Aborted result, and any other exception gives a Failed
 * one; either can add one error message stamped with the job's host and VM identity.
 */
using System;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Base.Errors;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    public partial class FreeSpaceWizardOperationController : BaseOperationController
    {
        #region Private variables

        /// <summary>
        /// Read when the operation is built. If the operation throws OperationCanceledException
        /// while IsAbortPending() holds, DoWork reports Aborted; otherwise the generic catch
        /// reports Failed.
        /// </summary>
        private CancellationToken Cancellation
        {
            get
            {
                return cancellationTokenSource.Token;
            }
        }

        /// <summary>
        /// Null until InitialiseParameters runs, so if that step throws first, the ?.Delete() in
        /// DoWork's cleanup does nothing.
        /// </summary>
        private IPersistentTemporaryFolderProvider persistentFolderProvider;

        private readonly FreeSpaceWizardParameters operationParameters;

        #endregion Private variables

        #region Constructor
        public FreeSpaceWizardOperationController(Job job, IProviderFactory providerFactory, ILogProvider logger) : base(job, providerFactory, logger)
        {
            // A direct cast, so a job carrying another parameter type throws InvalidCastException
            // here, at construction.
            operationParameters = (FreeSpaceWizardParameters)job.OperationParameters;
        }
        #endregion Constructor

        #region Protected methods

        protected override Vmb.SharedContracts.Data.Controllers.BaseOperationResult DoWork()
        {
            using (Tracer.Region(nameof(FreeSpaceWizardOperationController), this, nameof(DoWork)))
            {
                Lannoto.Contracts.Data.Messages.ErrorMessage errorMessageObject = null;
                Vmb.SharedContracts.Data.Controllers.BaseOperationResult opResult = null;
                try
                {
                    // Must come first: each BuildOperationResult call stops the timer and reads
                    // ActiveTime for ActiveDuration.
                    StartActiveTime();
                    // InitialiseParameters must run before the operation, because
                    // MainFreeSpaceOperations casts the retrospective it creates.
                    InitialiseParameters();
                    // The returned result's deleted VMs and billing details are carried into
                    // opResult through BuildOperationResult's third argument.
                    var result = MainFreeSpaceOperations();
                    PostFreeSpaceOperation();
                    // WarningIcon was set from result.HasWarnings, so opResult.HasWarnings mirrors
                    // the operation's own warnings.
                    opResult = BuildOperationResult(Vmb.SharedContracts.Data.Controllers.BaseResult.Success, WarningIcon, result);
                    if (opResult.HasWarnings)
                    {
                        // Success with warnings only records a Warning message; the result stays
                        // Success, and the message is added in the finally block.
                        errorMessageObject = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_FREESPACEWIZARDCONTROLLER_005"), Job.ID, ErrorMessageOperationType.FreeSpace, ErrorMessageSeverity.Warning, false);
                    }
                }
                catch (OperationCanceledException) when(IsAbortPending())
                {
                    errorMessageObject = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_FREESPACEWIZARDCONTROLLER_001"), Job.ID, ErrorMessageOperationType.FreeSpace, ErrorMessageSeverity.Warning);
                    // Aborted results carry hasWarnings true, no deleted VMs and an empty billing
                    // list.
                    opResult = BuildOperationResult(Vmb.SharedContracts.Data.Controllers.BaseResult.Aborted, true);
                }
                catch (Exception exception)
                {
                    Tracer.Error("MAIN EXCEPTION IN CONTROLLER:", exception, this, nameof(DoWork));
                    errorMessageObject = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_FREESPACEWIZARDCONTROLLER_003", exception), Job.ID, Contracts.Data.Messages.ErrorMessageOperationType.FreeSpace, ErrorMessageSeverity.Critical, false);
                    opResult = BuildOperationResult(Vmb.SharedContracts.Data.Controllers.BaseResult.Failed, false);
                }
                finally
                {
                    try
                    {
                        if (errorMessageObject != null)
                        {
                            // Missing job identity fields are stored as empty strings, not null.
                            errorMessageObject.HostGuid = Job.HostId ?? "";
                            errorMessageObject.HostName = Job.HostName ?? "";
                            errorMessageObject.VmGuid = Job.VirtualMachineSystemId ?? "";
                            errorMessageObject.VmName = Job.VmName ?? "";
                            Tracer.Info("MAIN EXCEPTION: Adding main error message object:", this, nameof(DoWork));
                            AddErrorMessage(errorMessageObject);
                        }

                        // The folder is deleted only after success, so after an abort or failure
                        // it is left in place.
                        if (opResult != null && opResult.JobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Success)
                        {
                            persistentFolderProvider?.Delete();
                        }

                        // Set whatever the outcome, unless an earlier step in this try throws, in
                        // which case the catch below runs instead.
                        ProgressObject.CurrentSubOperationCode = "COMPLETED";
                        SetProgressObject(ProgressObject, false);
                    }
                    catch (Exception e)
                    {
                        // Any failure in the cleanup adds a Critical message; only a Success
                        // result is downgraded, while Aborted and Failed results stay as they
                        // were.
                        Tracer.Error((opResult != null && opResult.JobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Success) ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:", this, nameof(DoWork));
                        var newErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_FREESPACEWIZARDCONTROLLER_002", e), Job.ID, Contracts.Data.Messages.ErrorMessageOperationType.FreeSpace, ErrorMessageSeverity.Critical, false);
                        AddErrorMessage(newErrorMessage);
                        if (opResult != null && opResult.JobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Success)
                        {
                            // The rebuilt result gets new end times and stops the timer again; no
                            // operation result is passed, so a success's deleted VMs are dropped
                            // and its billing list becomes empty.
                            opResult = BuildOperationResult(Vmb.SharedContracts.Data.Controllers.BaseResult.Failed, false);
                        }
                    }
                    finally
                    {
                        if (opResult != null)
                        {
                            Tracer.Info("CONTROLLER RESULT = " + opResult.JobResult.ToString(), this, nameof(DoWork));
                        }
                    }
                }
                Tracer.Info("Exiting DoWork", this, nameof(DoWork));
                return opResult;
            }
        }

        private void InitialiseParameters()
        {
            // Abort and pause are disabled, and the marquee shows indeterminate progress while
            // preparing.
            ProgressObject = new Vmb.SharedContracts.Data.Controllers.BaseProgressObject()
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                Visible = true,
                CurrentOperationCode = "FREESPACE",
                CurrentSubOperationCode = "PREPARING"
            };
            SetProgressObject(ProgressObject, false);
            persistentFolderProvider = ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp);
            Tracer.Info("Using persistent folder: " + persistentFolderProvider.FolderPath, this, nameof(InitialiseParameters));
            // A fresh retrospective replaces whatever the job held, and MainFreeSpaceOperations
            // later fills in its Passwords.
            Job.OperationRetrospective = new RetentionCleanupRetrospective();
        }

        private RetentionOperationResult MainFreeSpaceOperations()
        {
            Tracer.Info("Main free space operations", this, nameof(MainFreeSpaceOperations));
            // The using disposes the operation only after the finally below has read its used
            // passwords.
            using (var freeSpaceWizardOperation = GetFreeSpaceWizardOperation())
            {
                // The finally records the passwords even when FreeSpace throws, so an aborted or
                // failed job still reports them.
                try
                {
                    var result = freeSpaceWizardOperation.FreeSpace();
                    // WarningIcon later becomes the hasWarnings argument of the Success result in
                    // DoWork.
                    WarningIcon = result.HasWarnings;
                    return result;
                }
                finally
                {
                    ((RetentionCleanupRetrospective)Job.OperationRetrospective).Passwords = freeSpaceWizardOperation.GetUsedPasswords().ToList();
                }
            }
        }

        /// <summary>
        /// The operation on this job's location, with its store service and the controller's
        /// cancellation, so an abort stops the free-space work.
        /// </summary>
        private FreeSpaceWizardOperation GetFreeSpaceWizardOperation()
        {
            Tracer.Info("Reclaiming space from backup location...", this, nameof(GetFreeSpaceWizardOperation));
            // Progress moves to RUNNING before the operation is constructed, since FreeSpace
            // starts right after this returns.
            ProgressObject.CurrentSubOperationCode = "RUNNING";
            SetProgressObject(ProgressObject, false);

            return new FreeSpaceWizardOperation(Job, persistentFolderProvider.FolderPath,
                ProviderFactory.StoreServiceProvider.GetStoreServiceDetails(), ProviderFactory.GetIBackupHistoryManagerInstanceSbl,
                Cancellation);
        }

        /// <summary>
        /// Reached only when FreeSpace returned normally; it resets the file total and switches
        /// progress to the completing state.
        /// </summary>
        private void PostFreeSpaceOperation()
        {
            Tracer.Info("Post free space operations", this, nameof(PostFreeSpaceOperation));
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            ProgressObject.CurrentSubOperationCode = "FREESPACE";
            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            SetProgressObject(ProgressObject, false);
        }

        private RetentionOperationResult BuildOperationResult(Vmb.SharedContracts.Data.Controllers.BaseResult result, bool hasWarnings = false, RetentionOperationResult baseOperationResult = null)
        {
            // Every call stops the active timer, so the result built in DoWork's cleanup catch
            // records a later stop than the first one.
            StopActiveTime();
            DateTime timeEnded = DateTime.Now;
            // Durations are truncated to whole seconds; for example, if OperationTime is 10:00:00
            // and the end is 10:02:30.9, TotalDuration is 150.
            RetentionOperationResult opResult = new RetentionOperationResult()
            {
                TimeEnded = timeEnded,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                TotalDuration = (long)timeEnded.Subtract(Job.OperationTime).TotalSeconds,
                JobResult = result,
                HasWarnings = hasWarnings
            };
            // Without an operation result, as in the Aborted and Failed cases, DeletedVms stays
            // unset and the billing list becomes a new empty list.
            var deletedVms = baseOperationResult?.DeletedVms;
            var storageBillingVmDetailsList = baseOperationResult?.StorageBillingVmDetailsList ?? new List<Vmb.SharedContracts.Data.History.StorageBillingVmDetails>();

            // Deleted VMs are copied only when the list has entries; an empty list leaves
            // DeletedVms at its default.
            if (deletedVms != null && deletedVms.Any())
            {
                opResult.DeletedVms = deletedVms;
            }

            // This is assigned on every path, so the list is never null in the returned result.
            opResult.StorageBillingVmDetailsList = storageBillingVmDetailsList;

            return opResult;
        }
        #endregion Protected methods
    }
}
