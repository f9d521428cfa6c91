/*
 * Runs a job as a fixed sequence of abstract steps and records the outcome in a ResultEntry. Run
 * subscribes to the data transfer provider's progress event and stamps the start time. It then
 * calls PreOperations, repeats MainOperations while a subclass sets retryOperation, and calls
 * PostOperations. In its finally block it always unsubscribes and calls FinaliseOperations.
 * Transfer progress is rescaled either by bytes written or by disk position, and all reporting
 * paths share currentPercentage so that repeated values are dropped. Abort sets a flag that
 * CheckCancellationToken turns into OperationCanceledException and that HandleFinalResult uses to
 * pick Aborted over Error.
 */
using Lannoto.Common.Error;
using Lannoto.Store.Contracts;
using Lannoto.Store.Services.Contracts;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Providers.SkippedFiles;
using Lannoto.Common.Encryption;
using System;
using Lannoto.Common.Tracing.Sources;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lannoto.WindowsAgent.Providers.Controller
{
    public abstract class BaseController : Contracts.Interfaces.IController
    {
        #region Variables

        /// <summary>
        /// Run clears retryOperation before each MainOperations call; a subclass sets it to true to
        /// have MainOperations run again.
        /// </summary>
        protected bool retryOperation;
        protected bool isControllerAbortCalled;

        protected Guid realmId;

        protected ResultEntry resultEntry;

        /// <summary>
        /// These two fields scale per-disk progress. numOfDisksToProcess must be nonzero before a
        /// non-FLR progress event arrives, because the handler divides an int by it.
        /// </summary>
        protected int processedDisks;
        protected int numOfDisksToProcess;

        /// <summary>
        /// flrBytesWritten accumulates across every FLR event and is divided by flrTotalBytes to
        /// get the percentage.
        /// </summary>
        protected long flrBytesWritten;

        protected ulong flrTotalBytes;

        protected readonly Guid jobId;

        protected readonly IStore storeProvider;
        protected readonly IDataTransfer dataTransferProvider;
        protected readonly CancellationToken cancellationToken;

        /// <summary>
        /// Holds the last percentage sent. It starts at 0, so a first report of exactly 0 from the
        /// comparing paths is not forwarded.
        /// </summary>
        private int currentPercentage;

        public event ProgressEventHandler ProgressReport;

        #endregion


        #region Public & internal properties

        protected ITraceSource Logger { get; private set; }
        
        #endregion


        #region Constructors & Destructor

        internal BaseController(Guid jobId, IDataTransfer dataTransferProvider, IStore storeProvider, ITraceSource logger, CancellationToken cancellationToken)
        {
            this.storeProvider = storeProvider;
            this.cancellationToken = cancellationToken;
            this.dataTransferProvider = dataTransferProvider;


            // An empty id is replaced by a new one for this.jobId, and resultEntry below
            // receives the same id.
            this.jobId = (jobId == Guid.Empty) ? Guid.NewGuid() : jobId;

            this.Logger = logger;

            // Derived-class field initializers run before this constructor, so a subclass entry
            // created that way is kept; otherwise a plain ResultEntry is made.
            if (this.resultEntry == null)
            {
                this.resultEntry = new ResultEntry()
                {
                    JobId = this.jobId,
                    Result = ResultType.Unknown
                };
            }
        }
        #endregion

        #region Public & Internal functions
        protected abstract void PreOperations();
        protected abstract void MainOperations();
        protected abstract void PostOperations();

        /// <summary>
        /// Final operations. This function is always called.
        /// </summary>
        protected abstract void FinaliseOperations();

        protected void DataTransferProvider_ProgressReport(object sender, ProgressEventArgs e)
        {
            // This is an exact type test, so a type derived from ProgressEventArgsFlr takes the
            // per-disk branch instead. Example: flrTotalBytes 2000 with 500 bytes written so far
            // gives 25.
            if (e.GetType() == typeof(ProgressEventArgsFlr))
            {
                ProgressEventArgsFlr flr = e as ProgressEventArgsFlr;
                flrBytesWritten += flr.BytesWritten;
                int perc = (int)(((double)flrBytesWritten / (double)flrTotalBytes) * 100);
                if (perc > 100)
                {
                    perc = 100;
                }

                if (perc < 0)
                {
                    perc = 0;
                }

                if (currentPercentage != perc)
                {
                    // only report progress if it differs from the last one
                    e.Percentage = currentPercentage = perc;
                    ProgressReport?.Invoke(this, e);
                }
            }
            else
            {
                // Example with 3 disks: percPerDisk is 33. With processedDisks at 1, a 50% event
                // becomes 50/3 = 16, plus 33, giving 49. Because of integer division, the last
                // disk at 100% tops out at 33 + 66 = 99.
                var percPerDisk = 100 / numOfDisksToProcess;
                var processedPerc = percPerDisk * processedDisks;
                e.Percentage = (int)((double)e.Percentage / (double)numOfDisksToProcess) + processedPerc;

                if (e.Percentage != currentPercentage)
                {
                    // only report progress if it differs from the last one
                    currentPercentage = e.Percentage;
                    ProgressReport?.Invoke(this, e);
                }
            }

        }

        protected void UpdateProgress(JobCodes jobCode, bool abortable = true)
        {
            if (ProgressReport != null)
            {
                // Sends -1 as the percentage and leaves currentPercentage unchanged. Nothing is
                // raised when no handler is attached.
                ProgressEventArgs progress = new ProgressEventArgs(jobCode, "", -1, 0, abortable);
                ProgressReport(this, progress);
            }
        }

        protected void UpdateProgress(JobCodes jobCode, long currentProgress, long totalProgress, bool abortable = true)
        {
            // A zero total falls back to a status-only report, which avoids a division by zero. A
            // negative total keeps -1. Example: 250 of 1000 gives 25.
            if (totalProgress == 0)
            {
                UpdateProgress(jobCode, abortable);
                return;
            }

            int progressPerc = -1;
            if (totalProgress > 0)
            {
                progressPerc = (int)((double)currentProgress / (double)totalProgress * 100d);
            }

            if (progressPerc != currentPercentage)
            {
                ProgressEventArgs progress = new ProgressEventArgs(jobCode, "", progressPerc, 0, abortable);
                currentPercentage = progressPerc;
                ProgressReport?.Invoke(this, progress);
            }
        }

        /// <summary>
        /// Only the abort flag is checked here; the cancellationToken field is not consulted.
        /// </summary>
        protected void CheckCancellationToken()
        {
            if (isControllerAbortCalled)
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Aborts the current controller execution.
        /// </summary>
        public void Abort()
        {
            // Once set, the flag is never cleared in this class, so later Run calls also end as
            // Aborted if they fail.
            isControllerAbortCalled = true;
            dataTransferProvider?.StopTransfer();
        }

        /// <summary>
        /// Handles the specified exception. Translates it and based on the abort state, sets final result.
        /// </summary>
        protected void HandleFinalResult(Exception ex)
        {
            Logger.Error("Handling final result", ex, this);

            //It is called in case of an exception
            //It NEEDS to set a value to resultEntry.Result

            resultEntry.Exception = ex;

            // StartFromScratchException must match exactly, while ResetException also matches
            // derived types. The flag is only set when the entry is exactly a BackupResultEntry.
            if (ex.GetType() == typeof(StartFromScratchException) || ex is ResetException)
            {
                if (resultEntry.GetType() == typeof(BackupResultEntry))
                {
                    (resultEntry as BackupResultEntry).StartFromScratchDetected = true;
                }
            }

            // When aborted, the abort message replaces exception translation and no inner errors
            // are collected.
            if (isControllerAbortCalled)
            {
                resultEntry.DbErrorText = ErrorMessages.GetAbortedErrorMessage();
            }
            else
            {

                // The store provider may substitute a different exception before the message text
                // is generated from it.
                Exception translated = storeProvider.GetExceptionChangefRequired(ex);

                resultEntry.DbErrorText = ErrorMessages.GenerateErrorMessage(translated, Logger, this);

                //Check all inner exceptions for LannotoErrors
                Exception innerEx = ex.InnerException;
                // Every LannotoError-derived inner exception is added in order from outer to
                // inner; the outer exception itself is not added. A type exactly LannotoError
                // fails the IsSubclassOf test and is skipped.
                while (innerEx != null)
                {

                    //When ex.InnerException is an LannotoError
                    if (innerEx.GetType().IsSubclassOf(typeof(LannotoError)))
                    {
                        LannotoError innerLannotoEx = (LannotoError)innerEx;
                        string str = innerLannotoEx.ErrorInfo.ToJsonString();

                        resultEntry.ExtendedErrors.Add(str);
                    }

                    innerEx = innerEx.InnerException;
                }
            }

            // Result is always set here. It is Aborted whenever the flag is set, even if the
            // exception came from something other than the abort.
            resultEntry.Result = isControllerAbortCalled ? ResultType.Aborted : ResultType.Error;
        }

        /// <summary>
        /// This function contains the order of operations
        /// </summary>
        public ResultEntry Run()
        {
            string functionName = MethodBase.GetCurrentMethod().Name;
            try
            {
                if (dataTransferProvider != null)
                {
                    dataTransferProvider.progressReport += new ProgressEventHandler(DataTransferProvider_ProgressReport);
                }

                resultEntry.OperationTimeStamp = DateTime.UtcNow;
                // Truncates to whole seconds; for example, 12:00:05.734 becomes 12:00:05.
                resultEntry.OperationTimeStamp = resultEntry.OperationTimeStamp.AddTicks(-(resultEntry.OperationTimeStamp.Ticks % TimeSpan.TicksPerSecond));

                PreOperations();

                // The measured duration covers only MainOperations, including any retries, and not
                // Pre or Post operations. The cast keeps whole seconds.
                DateTime startTime = DateTime.UtcNow;
                do
                {
                    retryOperation = false;
                    MainOperations();
                }
                while (retryOperation == true);

                resultEntry.Duration = (int)DateTime.UtcNow.Subtract(startTime).TotalSeconds;

                PostOperations();

                // A subclass may set Result itself during the operations; only an untouched
                // Unknown becomes Success.
                if (resultEntry.Result == ResultType.Unknown)
                {
                    //This line is executed only if there was no exception thrown.
                    resultEntry.Result = ResultType.Success;
                }

                return resultEntry;
            }
            catch (Exception ex)
            {
                //Translate exception and set final resultEntry
                HandleFinalResult(ex);

                return resultEntry;
            }
            finally
            {
                if (dataTransferProvider != null)
                {
                    // Delegates compare by target and method, so this new instance removes the
                    // handler added at the start of Run.
                    dataTransferProvider.progressReport -= new ProgressEventHandler(DataTransferProvider_ProgressReport);
                }

                // Runs after both the normal return and the catch path. An exception thrown here
                // propagates out of Run.
                FinaliseOperations();
            }
        }
        #endregion

    }
}
