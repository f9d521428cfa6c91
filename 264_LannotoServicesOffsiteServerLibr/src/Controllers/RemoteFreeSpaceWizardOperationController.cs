/*
 * Runs a free-space cleanup job on the offsite server as an operation controller that a client
 * polls for progress and keeps alive. StartDoWork publishes progress, creates a temp folder, runs
 * a FreeSpaceWizardOperation and stores the outcome in returnResult before setting
 * doWorkCompleted. EndDoWork polls that flag for about four minutes and then returns the stored
 * result. ProcessInstruction answers status polls with the current progress object and the
 * completion flag. Start arms a timer that aborts and ends the operation once no keep-alive has
 * arrived within the deaf timeout; HandleKeepAliveFromClient refreshes the timestamp, and
 * ReadyEvent disposes the timer.
 */
using System;
using Lannoto.Base.Errors;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.EventHandling;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using System.Linq;
using System.ServiceModel;
using System.Reactive.Disposables;
using System.Threading;
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Common.Utils;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Store.Operation.Essential.Contracts;
using System.Reactive.Concurrency;
using Lannoto.Common.Castle;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Vss;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Providers.OffsiteServer.Client;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Newtonsoft.Json;
using Lannoto.Common.Error;
using ErrorMessage = Lannoto.Contracts.Data.Messages.ErrorMessage;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;

namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
    /// <summary>
    /// Serves as its own instruction controller and keep-alive controller, so the status poll and
    /// keep-alive handlers read the same fields that StartDoWork writes.
    /// </summary>
    internal class RemoteFreeSpaceWizardOperationController : BaseOperationController, IInstructionOperationController, IKeepAliveOperationController
    {
        /// <summary>
        /// Created in InitialiseParameters and disposed only when the job result is COMPLETED, so
        /// an aborted or failed run leaves its working folder in place.
        /// </summary>
        private IDisposableTemporaryFolderProvider tempFolderProvider;
        /// <summary>
        /// Created in Start, stopped when inactivity is detected and disposed when ReadyEvent
        /// triggers.
        /// </summary>
        private Timer keepAliveTimer;
        /// <summary>
        /// Set in the innermost finally of StartDoWork; EndDoWork waits on it and status replies
        /// report it as Completed.
        /// </summary>
        private bool doWorkCompleted;
        /// <summary>
        /// UTC time of the last keep-alive, compared against KeepAliveDeafTimeout by the timer
        /// callback.
        /// </summary>
        private DateTime lastKeepAliveReceived;
        /// <summary>
        /// UTC time of the last instruction passed to ProcessInstruction.
        /// </summary>
        private DateTime lastClientPoll;
        /// <summary>
        /// Stays null until StartDoWork builds a result, so EndDoWork returns null if it stops
        /// waiting before that happens.
        /// </summary>
        private BaseOperationResult returnResult;
        /// <summary>
        /// Fetched from optionsManager on every access rather than cached.
        /// </summary>
        private IOBSCommonOptions obsCommonOptions => optionsManager.GetOption<IOBSCommonOptions>();
        public RemoteFreeSpaceWizardOperationController(Job job, IOffsiteServerProviderFactory providerFactory, ILogProvider logger) : base(job, providerFactory, logger)
        {
        }
        /// <summary>
        /// Active time starts before any work because BuildOperationResult stops it. Each path ends
        /// with a result, COMPLETED, ABORTED or FAILED, and with the progress sub-operation set to
        /// COMPLETED.
        /// </summary>
        protected override void StartDoWork()
        {
            using (Tracer.Region(nameof(RemoteFreeSpaceWizardOperationController), this, nameof(StartDoWork)))
            {
                // Filled by whichever catch runs, so the finally block can attach host and VM
                // details in one place.
                ErrorMessage userErrorMessage = null;
                try
                {
                    StartActiveTime();
                    InitialiseParameters();
                    var retentionOperationResult = MainFreeSpaceOperations();
                    PostFreeSpaceOperations();
                    returnResult = BuildOperationResult(BaseResult.JOB_RESULT_COMPLETED, baseOperationResult: retentionOperationResult, hasWarnings: WarningIcon);
                }
                catch (OperationCanceledException) when (IsAbortPending())
                {
                    userErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_FREESPACEWIZARDCONTROLLER_001"), Job.ID, ErrorMessageOperationType.FreeSpace, ErrorMessageSeverity.SoftError, true);
                    returnResult = BuildOperationResult(BaseResult.JOB_RESULT_ABORTED, hasWarnings: true);
                }
                catch (Exception ex)
                {
                    Tracer.Error("MAIN EXCEPTION IN CONTROLLER:", ex, this, nameof(StartDoWork));
                    userErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_FREESPACEWIZARDCONTROLLER_003", ex), Job.ID, ErrorMessageOperationType.FreeSpace, ErrorMessageSeverity.HardError);
                    returnResult = BuildOperationResult(BaseResult.JOB_RESULT_FAILED);
                }
                finally
                {
                    try
                    {
                        // Null host and VM values from the job are stored as empty strings.
                        if (userErrorMessage != null)
                        {
                            userErrorMessage.HostGuid = Job.HostId ?? "";
                            userErrorMessage.HostName = Job.HostName ?? "";
                            userErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                            userErrorMessage.VmName = Job.VmName ?? "";
                            Tracer.Info("MAIN EXCEPTION: Adding main error message object:", this, nameof(StartDoWork));
                            AddErrorMessage(userErrorMessage);
                        }

                        if (returnResult != null && returnResult.JobResult == BaseResult.JOB_RESULT_COMPLETED)
                        {
                            tempFolderProvider?.Dispose(); //If full operation was successful then delete temp folder

                        }

                        // Published on every outcome so a polling client sees the job reach its
                        // final state.
                        ProgressObject.CurrentSubOperationCode = "COMPLETED";
                        SetProgressObject(ProgressObject);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(returnResult != null && returnResult.JobResult == BaseResult.JOB_RESULT_COMPLETED
                            ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                            : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:", this, nameof(StartDoWork));
                        ErrorMessage internalErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_FREESPACEWIZARDCONTROLLER_002", ex), Job.ID, ErrorMessageOperationType.FreeSpace, ErrorMessageSeverity.HardError);
                        AddErrorMessage(internalErrorMessage);
                        if (returnResult != null && returnResult.JobResult == BaseResult.JOB_RESULT_COMPLETED)
                        {
                            returnResult = BuildOperationResult(BaseResult.JOB_RESULT_FAILED);
                        }
                    }
                    finally
                    {
                        if (returnResult != null)
                        {
                            Tracer.Info("CONTROLLER RESULT = " + returnResult.JobResult, this, nameof(StartDoWork));
                        }
                        // Set in the innermost finally so EndDoWork stops waiting even when the
                        // error handling above fails.
                        doWorkCompleted = true;
                    }
                }
                Tracer.Info("Exiting StartDoWork", this, nameof(StartDoWork));
            }
        }
        /// <summary>
        /// Publishes a marquee-style progress object with abort and pause disabled, then obtains
        /// the temp folder that later steps need. It must run before GetFreeSpaceWizardOperation,
        /// which reads tempFolderProvider.FolderPath.
        /// </summary>
        private void InitialiseParameters()
        {
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                Visible = true,
                CurrentOperationCode = "FREESPACE",
                CurrentSubOperationCode = "PREPARING",
            };
            SetProgressObject(ProgressObject);
            //Create a temp folder to work with - will use this to put file caches and working files
            tempFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider();

            Tracer.Info("Using temp folder: " + tempFolderProvider.FolderPath, this, nameof(InitialiseParameters));
            Job.OperationRetrospective = new RetentionCleanupRetrospective();

        }
        /// <summary>
        /// The operation object is disposed as soon as FreeSpace returns. Its HasWarnings flag is
        /// copied to WarningIcon, which StartDoWork passes on as the result's warning flag.
        /// </summary>
        private RetentionOperationResult MainFreeSpaceOperations()
        {

            Tracer.Info("Main free space operations", this, nameof(MainFreeSpaceOperations));
            using (var freeSpaceOperation = GetFreeSpaceWizardOperation())
            {
                var retentionResult = freeSpaceOperation.FreeSpace();
                WarningIcon = retentionResult.HasWarnings;
                return retentionResult;
            }
        }
        /// <summary>
        /// FREESPACE is overwritten by COMPLETING before SetProgressObject is called, so only
        /// COMPLETING is published.
        /// </summary>
        private void PostFreeSpaceOperations()
        {
            Tracer.Info("Post free space operations", this, nameof(PostFreeSpaceOperations));
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            ProgressObject.CurrentSubOperationCode = "FREESPACE";

            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Publishes the RUNNING sub-operation first, then passes the job, the temp folder path,
        /// store service details, the backup history manager member and Cancellation to the new
        /// operation.
        /// </summary>
        private IFreeSpaceWizardOperation GetFreeSpaceWizardOperation()
        {
            Tracer.Info("Reclaiming space from backup location...", this, nameof(GetFreeSpaceWizardOperation));
            ProgressObject.CurrentSubOperationCode = "RUNNING";
            SetProgressObject(ProgressObject);

            return new FreeSpaceWizardOperation(Job, tempFolderProvider.FolderPath, ProviderFactory.StoreServiceProvider.GetStoreServiceDetails(), ProviderFactory.GetIBackupHistoryManagerInstanceSbl, Cancellation);
        }
        /// <summary>
        /// Sleeps in one-second steps. With seconds at 240, the check seconds-- &lt; 1 first
        /// succeeds on the 241st pass, when seconds is 0 before the decrement, so it waits about
        /// 241 seconds before giving up and returning whatever returnResult holds.
        /// </summary>
        protected override BaseOperationResult EndDoWork()
        {
            Tracer.Info("EndDoWork started. Waiting for operation to finish", this, nameof(EndDoWork));
            int seconds = 240;
            while (!doWorkCompleted)
            {
                Thread.Sleep(TimeSpan.FromSeconds(1));
                if (seconds-- < 1)
                {
                    Tracer.Warn("** TIMED OUT WAITING FOR MAIN OPERATION TO COMPLETE **", this, nameof(EndDoWork));
                    break;
                }
            }
            Tracer.Info("DoWork completed - EndDoWork can return", this, nameof(EndDoWork));
            return returnResult;
        }

        public override IInstructionOperationController GetInstructionOperationController()
        {
            return this;
        }
        /// <summary>
        /// Handles only synchronous requests. Only GetRemoteSecondaryRetentionState is answered,
        /// with a JSON payload of the live progress object and the completion flag; any other type
        /// throws NotSupportedException.
        /// </summary>
        public InstructionResponse ProcessInstruction(Instruction instruction, bool async)
        {
            if (async)
            {
                throw new NotSupportedException("async");
            }
            lastClientPoll = DateTime.UtcNow;

            if(instruction.InstructionType == InstructionType.GetRemoteSecondaryRetentionState)
            {
                return new InstructionResponse
                {
                    InstructionResponseType = InstructionType.GetRemoteSecondaryRetentionState,
                    InstructionResponseJsonPayload = JsonSerializerHelper.SerializeToString(
                        new RemoteSecondaryRetentionStateReturn()
                        {
                            Progress = ProgressObject,
                            Completed = doWorkCompleted
                        })
                };
            }
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Each call stops active time. TotalDuration runs from Job.OperationTime to now and is
        /// truncated to whole seconds: a start at 10:00:00 and an end at 10:02:30.9 give 150. The
        /// local returnResult hides the field of the same name.
        /// </summary>
        private RetentionOperationResult BuildOperationResult(BaseResult result, bool hasWarnings = false, RetentionOperationResult baseOperationResult = null)
        {
            StopActiveTime();
            DateTime timeEnded = DateTime.Now;

            var returnResult = new RetentionOperationResult
            {
                TimeEnded = timeEnded,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long) ActiveTime.TotalSeconds,
                TotalDuration = (long)timeEnded.Subtract(Job.OperationTime).TotalSeconds,
                JobResult = result,
                HasWarnings = hasWarnings,
                StorageBillingVmDetailsList = baseOperationResult?.StorageBillingVmDetailsList,
            };
            // DeletedVms is copied only when the list is non-empty; otherwise the new result keeps
            // its default value.
            var deletedVms = baseOperationResult?.DeletedVms;
            if (deletedVms != null && deletedVms.Any())
            {
                returnResult.DeletedVms = deletedVms;
            }
            return returnResult;
        }
        /// <summary>
        /// Resets lastKeepAliveReceived first, so the first check measures from startup rather than
        /// from the default DateTime. The timer first fires after KeepAliveDeafTimeout and then
        /// every CheckKeepAliveInterval.
        /// </summary>
        public void Start(IOffsiteServerOperationController operationController)
        {
            Tracer.Info("Starting keep alive module", this, nameof(Start));

            lastKeepAliveReceived = DateTime.UtcNow;

            keepAliveTimer = new Timer(KeepAliveTimerElapsedEvent, null, obsCommonOptions.KeepAliveDeafTimeout, obsCommonOptions.CheckKeepAliveInterval);

            // Disposes the timer once ReadyEvent triggers, so the inactivity checks stop.
            ReadyEvent.Triggered.Subscribe(eventTrigger =>
            {
                keepAliveTimer?.Dispose();
            });

            Tracer.Info("Keep alive module started", this, nameof(Start));
        }

        /// <summary>
        /// Only refreshes the timestamp and returns an empty response.
        /// </summary>
        public InstructionResponse HandleKeepAliveFromClient()
        {
            Tracer.Info("Keep alive received", this, nameof(HandleKeepAliveFromClient));
            lastKeepAliveReceived = DateTime.UtcNow;
            return new InstructionResponse()
            {
                
            };
        }
        /// <summary>
        /// Runs on a timer thread. Exceptions are logged as warnings rather than allowed to escape
        /// the callback.
        /// </summary>
        private void KeepAliveTimerElapsedEvent(object state)
        {
            using (new ScopedTraceSource(OperationTracer))
            {
                try
                {
                    DateTime nowUtc = DateTime.UtcNow;
                    // Read once into a local so the comparison and the log message use the same
                    // value.
                    DateTime lastReceivedUtc = lastKeepAliveReceived;

                    Tracer.Info("Checking for operation inactivity", this, nameof(KeepAliveTimerElapsedEvent));

                    bool shouldCancelOperation = false;

                    // For example, with a five-minute deaf timeout and a last keep-alive at 10:00,
                    // a check at 10:05:30 sees 5:30 of silence and cancels.
                    if (nowUtc - lastReceivedUtc > obsCommonOptions.KeepAliveDeafTimeout)
                    {
                        Tracer.Info($"Operation has been inactive since {lastReceivedUtc.ToLocalTime():yyyy'-'MM'-'dd'T'HH':'mm':'ssK}", this, nameof(KeepAliveTimerElapsedEvent));

                        shouldCancelOperation = true;
                    }

                    if (shouldCancelOperation)
                    {
                        // The timer is stopped before aborting so later ticks cannot start the
                        // abort sequence a second time.
                        keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);

                        Tracer.Info("Killing inactive operation", this, nameof(KeepAliveTimerElapsedEvent));
                        Abort();

                        Tracer.Info("Waiting before ending controller", this, nameof(KeepAliveTimerElapsedEvent));
                        // Waits one check interval after Abort before calling End(false).
                        Thread.Sleep(obsCommonOptions.CheckKeepAliveInterval);

                        Tracer.Info("Ending controller", this, nameof(KeepAliveTimerElapsedEvent));
                        End(false);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Keep alive timer event handling failed", ex, this, nameof(KeepAliveTimerElapsedEvent));
                }
            }
        }
    }
}
