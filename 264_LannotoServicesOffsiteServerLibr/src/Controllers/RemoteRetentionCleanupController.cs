/*
 * Runs a retention cleanup job and reports its outcome to the job framework. StartDoWork chains
 * the steps in order: check for cancellation, create a temporary folder, InitialiseParameters, the
 * pre-retention step, the RetentionCleanupOperation run and the post-retention step. Each outcome
 * is mapped to a result object stored in returnResult. For server backup locations the job ends at
 * once. Otherwise a timer keeps it alive while the client polls progress through
 * ProcessInstruction. EndDoWork stops that timer and waits for doWorkCompleted before handing back
 * returnResult, so doWorkCompleted, lastClientPoll, ProgressObject and returnResult are shared
 * between the worker, the timer callback and the instruction calls.
 */
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using System;
using System.Collections.Generic;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Base.Errors;
using Lannoto.Vmb.SharedContracts;
using Lannoto.Common.Tracing;
using WelleRix.Contracts.Dto;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Utilities.DataSerializers;
using System.Threading;
using System.Timers;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;


namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
    /// <summary>
    /// Also serves as its own instruction controller, so clients can query retention progress while
    /// the job runs or after it has finished.
    /// </summary>
    internal class RemoteRetentionCleanupController : BaseOperationController, Lannoto.Contracts.OffsiteServer.Interfaces.Controllers.IInstructionOperationController
    {
        /// <summary>
        /// Created per run in StartDoWork; its FolderPath is handed to the retention operation, and
        /// it is disposed only after a successful run.
        /// </summary>
        private IDisposableTemporaryFolderProvider temporaryFolderProvider;
        /// <summary>
        /// Set by InitialiseParameters from the job's operation parameters; read with
        /// null-conditional access later because an early exception can leave it null.
        /// </summary>
        private RetentionCleanupParameters retentionCleanupParameters;
        /// <summary>
        /// May be null when the store service provider returns no details; it is passed on to the
        /// retention operation as is.
        /// </summary>
        private SblStoreServiceDetails storeServiceDetails;
        /// <summary>
        /// Written by StartDoWork's success path or by one of its catch blocks, and returned by
        /// EndDoWork.
        /// </summary>
        private BaseOperationResult returnResult;
        /// <summary>
        /// Raised by Abort and by InvokeOperationAbortIfPending when an abort is pending.
        /// </summary>
        private event EventHandler OperationAbortedEventHandler;
        /// <summary>
        /// Starts at construction time, so the five-minute idle check in TimerElapsedEvent also
        /// counts from construction if the client never polls.
        /// </summary>
        private DateTime lastClientPoll = DateTime.UtcNow;
        /// <summary>
        /// Serializes the progress payload returned by ProcessInstruction.
        /// </summary>
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();
        /// <summary>
        /// Set only in StartDoWork's innermost finally; EndDoWork loops until it is true, and
        /// ProcessInstruction reports it as Completed.
        /// </summary>
        private bool doWorkCompleted = false;
        /// <summary>
        /// Created only when the cleanup location is not a ServerBackupLocation; ticks every 30
        /// seconds and is stopped and released in EndDoWork.
        /// </summary>
        private System.Timers.Timer timer;


        //this is used so we can tell the owner object what to add for the destination
        private IList<AffectedEntity> affectedEntities;
        public RemoteRetentionCleanupController(Job job, IOffsiteServerProviderFactory providerFactory, ILogProvider logProvider)
                    : base(job, providerFactory, logProvider)
        {            
        }

        /// <summary>
        /// Returns this instance, so instruction calls for the job are served by ProcessInstruction
        /// below.
        /// </summary>
        public override IInstructionOperationController GetInstructionOperationController()
        {
            return this;
        }

        /// <summary>
        /// Must run before the pre-, main and post-retention steps, because they rely on the fields
        /// and ProgressObject it sets. Throws when the parameters are missing or of another type,
        /// and StartDoWork's general catch turns that into a Failure result.
        /// </summary>
        private void InitialiseParameters()
        {
            if(Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not set to an instance");
            }

            // An "as" cast, so parameters of the wrong type give null and the InvalidCastException
            // below rather than a cast failure.
            retentionCleanupParameters = this.Job.OperationParameters as RetentionCleanupParameters;
            if(retentionCleanupParameters == null)
            {
                throw new InvalidCastException("OperationParameters");
            }                       
                                                
            // Replaces any retrospective already on the job with a fresh RetentionV7Retrospective.
            Job.OperationRetrospective = new RetentionV7Retrospective();

            storeServiceDetails = this.ProviderFactory.StoreServiceProvider.GetStoreServiceDetails();
            if (storeServiceDetails != null)
            {
                Tracer.Info("dedup service details provided", this, "InitialiseParameters");
                Tracer.Info("ID:      " + storeServiceDetails.InstallationId, this, "InitialiseParameters");
                Tracer.Info("Address: " + storeServiceDetails.Address, this, "InitialiseParameters");
                Tracer.Info("Port:    " + storeServiceDetails.Port, this, "InitialiseParameters");
            }
            else
            {
                Tracer.Info("No dedup service details provided", this, "InitialiseParameters");
            }

            Tracer.Info("Job OperationRetrospective set", this, "InitialiseParameters");
            Tracer.Info("RetentionCleanupParameters CleanupLocation: " + retentionCleanupParameters.CleanupLocation, this, "InitialiseParameters");

            // Indeterminate progress (marquee) with abort and pause disabled while the location is
            // being prepared.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "RETAIN",
                CurrentSubOperationCode = "PREPARING"
            };
            this.SetProgressObject(ProgressObject,false);

            Tracer.Info("Preparing backup location...", this, "InitialiseParameters");

            // The backup location is prepared before any retention work runs against it; a failure
            // here propagates to StartDoWork's catch blocks.
            this.ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(retentionCleanupParameters.CleanupLocation);
          
            Tracer.Info("Prepared backup location...", this, "InitialiseParameters");


            Tracer.Info("Exiting ", this, "InitialiseParameters");
        }
        
        /// <summary>
        /// ActiveTime is stopped here, so this is called once the work is over. TotalDuration is
        /// wall-clock time since Job.OperationTime: a job started at 10:00:00 and finished at
        /// 10:02:30 gives 150 seconds. File and size counters are always reported as zero.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Tracer.Info(String.Format("Building retention result: {0}",result), this, "BuildOperationResult");

            StopActiveTime();

            var now = DateTime.Now;

            return new RetentionCleanupOperationResult
            {
                TimeEnded = now,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)now.Subtract(Job.OperationTime).TotalSeconds,
                FilesProcessedCount = 0,
                OriginalSizeProcessed = 0,
                TreatedSizeProcessed = 0,
                HasWarnings = warningIcon,

                //Set the return data
                BackupLocation = retentionCleanupParameters?.CleanupLocation,
                AffectedEntities = affectedEntities,
            };
        }

        /// <summary>
        /// Clears all progress counters so the display shows the marquee rather than leftover
        /// totals.
        /// </summary>
        private void PreRetentionOperations()
        {
            Tracer.Info("Pre-retention operations...", this, "PreRetentionOperations");

            ProgressObject.FileTotal = 0;
            ProgressObject.Total = 0;
            ProgressObject.Current = 0;
            ProgressObject.FileCurrent = 0;

            ProgressObject.ShowMarquee = true;

            this.SetProgressObject(ProgressObject,false);
        }

        /// <summary>
        /// Switches the progress display to the completing stage with abort disabled.
        /// </summary>
        protected void PostRetentionOperations()
        {
            Tracer.Info("Post retention operations...", this, "PostRetentionOperations");

            ProgressObject.CurrentSubOperationCode = "RETAIN";            
            ProgressObject.CurrentSubOperationCode = "COMPLETING";                                    

            ProgressObject.ShowMarquee = true;

            ProgressObject.AllowAbort = false;

            ProgressObject.FileTotal = 0;  
            
            this.SetProgressObject(ProgressObject,false);                       
        }

        /// <summary>
        /// Passed to the retention operation as a callback, so it can raise the abort event
        /// whenever the base class reports a pending abort.
        /// </summary>
        private void InvokeOperationAbortIfPending()
        {
            if (IsAbortPending())
            {
                if (OperationAbortedEventHandler != null)
                    OperationAbortedEventHandler(this, null);
            }
        }

        /// <summary>
        /// jobComplete becomes true only when StartRetention returns without throwing, and the
        /// finally block logs success or failure from it. Exceptions are rethrown to StartDoWork,
        /// which maps them to result codes.
        /// </summary>
        protected void MainRetentionOperations()
        {
            Tracer.Info("Main retention operations...", this, "MainRetentionOperations");

            bool jobComplete = false; 
            try
            {
                Tracer.Info("Starting to process file list...", this, "MainRetentionOperations");

                ProgressObject.CurrentOperationCode = "RETAIN";
                ProgressObject.CurrentSubOperationCode = "PREPARING";
                ProgressObject.Total = 0L;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject,false);

                // The operation gets the store details, parameters, controller options, provider
                // getters, temporary folder path, the AddErrorMessage callback and the
                // cancellation source, and is disposed when the block ends.
                using (var retentionOperation = new RetentionCleanupOperation(Job, storeServiceDetails, retentionCleanupParameters, optionsManager.GetOption<IRetentionCleanupControllerOptions>(), ProviderFactory.GetStartFromScratchProvider, ProviderFactory.GetIBackupHistoryManagerInstanceSbl, temporaryFolderProvider.FolderPath, AddErrorMessage, this.Cancellation))
                {
                    try
                    {
                        // The returned flag becomes WarningIcon, which StartDoWork passes to
                        // BuildOperationResult as the HasWarnings value.
                        WarningIcon = retentionOperation.StartRetention(new Action(InvokeOperationAbortIfPending));
                    }
                    finally
                    {
                        // Read in finally so that entities touched before an exception still reach
                        // the result built in StartDoWork's catch blocks.
                        affectedEntities = retentionOperation.GetAffectedEntities();
                    }
                    
                }

                jobComplete = true;

                return;
            }
            catch (OperationCanceledException cex)
            {
                // Progress is switched to ABORTING before rethrowing; StartDoWork then records the
                // run as Skipped with warnings.
                Tracer.Error("Retention has been aborted", cex, this, "MainRetentionOperations");
                ProgressObject.CurrentSubOperationCode = "ABORTING";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                SetProgressObject(ProgressObject,false);
                throw;
            }
            finally
            {
                if (!jobComplete)
                    Tracer.Error("Retention Failure", this, "MainRetentionOperations");
                else
                    Tracer.Info("Retention Success", this, "MainRetentionOperations");
            }
        }

        /// <summary>
        /// Besides the base abort handling, notifies any attached handler directly rather than
        /// waiting for the operation to poll InvokeOperationAbortIfPending.
        /// </summary>
        public override void Abort()
        {
            base.Abort();
         
            if (OperationAbortedEventHandler != null)
                OperationAbortedEventHandler(this, null);
        }

        protected override void StartDoWork()
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            ErrorMessage errorMessage = null;

            // Cleared first so the finally block's null check does not dispose a folder left over
            // from an earlier run when an exception occurs before a new one is created.
            temporaryFolderProvider = null;

            using (Tracer.Region("Retention Controller ", this, "StartDoWork"))
            {
                try
                {
                    StartActiveTime();

                    // A job that is already cancelled goes straight to the
                    // OperationCanceledException handler and ends as Skipped, without touching the
                    // backup location.
                    if (Job.Cancelled)
                    {
                        ProgressObject = new BaseProgressObject
                        {
                            AllowAbort = false,
                            AllowPause = false,
                            ShowMarquee = true,
                            CurrentOperationCode = "RETAIN",
                            CurrentSubOperationCode = "CANCELLING"
                        };
                        
                        // Control passes to the catch below, which builds the Skipped result.
                        throw new OperationCanceledException();                    
                    }

                    // Created before InitialiseParameters so its path is available to
                    // MainRetentionOperations.
                    temporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp, "");
                    Tracer.Info("Using temporary folder: " + temporaryFolderProvider.FolderPath, this, "StartDoWork");

                    // Steps run in a fixed order; any exception skips the rest and falls to the
                    // matching catch.
                    InitialiseParameters();

                    //preparation work for any reason
                    PreRetentionOperations();

                    MainRetentionOperations();

                    PostRetentionOperations();

                    // Only reached when every step succeeded; WarningIcon carries the flag
                    // returned by StartRetention.
                    returnResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }

                catch (Lannoto.Contracts.Data.Controllers.ControllerException cex)
                {
                    errorMessage = cex.ErrorMessage;
                    errorMessage.AddTopLevelItem("ALTERR_BASERETENTIONCONTROLLER_006", ErrorMessageOperationType.Backup);
                    // A ControllerException carries its own error message and result code, which
                    // are used instead of a generic failure.
                    returnResult = BuildOperationResult((BaseResult)cex.BaseResult);
                }
                catch (OperationCanceledException ocex)
                {
                    // Cancellation is logged at Info severity and the job is reported as Skipped
                    // with the warning flag set.
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERETENTIONCONTROLLER_007"), Job.ID, ErrorMessageOperationType.Retention, ErrorMessageSeverity.Info, true);
                    returnResult = BuildOperationResult(BaseResult.Skipped, true);
                }
                catch (Exception ex)
                {
                    Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", ex);

                    // Any other exception is wrapped and reported at Error severity, and the job
                    // result becomes Failure.
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERETENTIONCONTROLLER_008", ex), Job.ID, ErrorMessageOperationType.Retention, ErrorMessageSeverity.Error, false);
                    returnResult = BuildOperationResult(BaseResult.Failure);

                }
                finally
                {

                    try
                    {
                        #region ADD ERROR MESSAGE

                        // errorMessage is null only on the success path, so no error record is
                        // added then.
                        if (errorMessage != null)
                        {
                            // Missing job identifiers are stored as empty strings rather than
                            // null.
                            errorMessage.HostGuid = Job.HostId != null ? Job.HostId : "";
                            errorMessage.HostName = Job.HostName != null ? Job.HostName : "";
                            errorMessage.VmGuid = Job.VirtualMachineSystemId != null ? Job.VirtualMachineSystemId : "";
                            errorMessage.VmName = Job.VmName != null ? Job.VmName : "";

                            Tracer.Error("MAIN EXCEPTION: Adding main error message object:", this, "StartDoWork");
                            AddErrorMessage(errorMessage);
                        }


                        #endregion
                         

                        // The temporary folder is disposed only when the final result is Success;
                        // after a failure or skip it is left in place.
                        if(temporaryFolderProvider != null && returnResult != null && returnResult.JobResult == BaseResult.Success)
                        {
                            temporaryFolderProvider.Dispose();
                        }

                        ProgressObject.CurrentSubOperationCode = "COMPLETED";
                        SetProgressObject(ProgressObject,false);
                    }
                    catch (Exception aex)
                    {
                        // If the run had succeeded, an exception here is the main error; otherwise
                        // it comes on top of the error already recorded.
                        Tracer.Error(returnResult != null && returnResult.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:", aex, this, "StartDoWork");
                        ErrorMessage errorMessageAddEx = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERETENTIONCONTROLLER_009", aex), Job.ID, ErrorMessageOperationType.Retention, ErrorMessageSeverity.Error, false);
                        AddErrorMessage(errorMessageAddEx);
                        // A successful result is downgraded to Failure when this cleanup throws;
                        // failed or skipped results keep their code.
                        if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                        {
                            returnResult = BuildOperationResult(BaseResult.Failure);
                        }

                    }
                    finally
                    {
                        if (returnResult != null)
                        {
                            Tracer.Info("CONTROLLER RESULT = " + returnResult.JobResult, this, "StartDoWork");
                        }

                        // Set in the innermost finally so that EndDoWork's wait loop ends even
                        // when the error handling above throws.
                        doWorkCompleted = true;
                        
                    }
                }
                
                // ServerBackupLocation ends the job at once; any other location, including a null
                // location after an early failure, starts the poll timer instead.
                if (retentionCleanupParameters?.CleanupLocation is ServerBackupLocation)
                {
                    End(false);
                } 
                else
                {
                    // backup location is Offsite-Server and async plugin -> need to poll from client site before we can cleanup job domain
                    this.timer = new System.Timers.Timer(30000.0) { Enabled = false };
                    // TimerElapsedEvent runs on every 30-second tick until EndDoWork stops the
                    // timer.
                    this.timer.Elapsed += new ElapsedEventHandler(this.TimerElapsedEvent);
                    this.timer.Start();

                }

                Tracer.Info("Exiting DoWork", this, "StartDoWork"); 
            }
        }

        /// <summary>
        /// Stops the timer first so no further tick can call End, then waits in 10-second steps
        /// until StartDoWork has finished, so the returned result is final.
        /// </summary>
        protected override BaseOperationResult EndDoWork()
        {            
            Tracer.Info("EndDoWork called", this, "EndDoWork");

            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
                Tracer.Info("Timer stopped", this, "EndDoWork");
            }

            while (!doWorkCompleted)
            {
                //waiting for DoWork to complete (which sends final progress messages and sets doWorkCompleted to true)                
                Thread.Sleep(10000);
            }           

            Tracer.Info("DoWork completed - EndDoWork can return", this, "EndDoWork");

            return returnResult;
        }         

        /// <summary>
        /// Each call counts as a client poll, even for unsupported instruction types, because
        /// lastClientPoll is updated before the type check. Only synchronous RetentionProgress
        /// instructions are answered.
        /// </summary>
        public InstructionResponse ProcessInstruction(Instruction instruction, bool async)
        {

            if (async)
                throw new NotSupportedException("async");


            lastClientPoll = DateTime.UtcNow;

            if (instruction.InstructionType == InstructionType.RetentionProgress)
            {
                // The payload holds the current ProgressObject and whether StartDoWork has
                // finished, letting the client tell when to stop polling.
                return new InstructionResponse
                {
                    InstructionResponseType = InstructionType.RetentionProgress,
                    InstructionResponseJsonPayload = jsonSerializer.Serialize(
                                new Contracts.Data.Controllers.RemoteSecondaryRetentionStateReturn
                                {
                                    Progress = this.ProgressObject,
                                    Completed = doWorkCompleted
                                }
                            )
                };
            }

            // Any instruction type other than RetentionProgress is rejected.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Ends the job only when the work has finished and the client has not polled for at least
        /// five minutes. With the last poll at 12:00:00 and a tick every 30 seconds, the first tick
        /// at or after 12:05:00 calls End.
        /// </summary>
        private void TimerElapsedEvent(object sender, ElapsedEventArgs args)
        {

            try
            {
                //if the destination hasn't checked in after a few minutes
                if (DateTime.UtcNow.Subtract(lastClientPoll).TotalMinutes >= 5 && doWorkCompleted)
                {
                    Tracer.Info("Retention is ready and client is not polling anymore. Ending retention manually", this, "TimerElapsedEvent");

                    End(false);
                }
            }
            catch(Exception ex)
            {
                // Exceptions are logged as warnings and not rethrown, so the timer continues to
                // tick and a later tick can retry.
                Tracer.Warn("Retention Progress timer exception", ex, this, "TimerElapsedEvent");
            }
        }
    }

    
}
