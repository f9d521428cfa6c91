/*
 * Runs a migration step that opens a logging region, records a start time and returns a result
 * carrying the end time and the elapsed seconds. DoWork sets the start time that FinalizeResult
 * reads, so FinalizeResult is only called once that field has been set. An exception is wrapped
 * under a fixed error code and reported as a failed result, and the logging region is closed
 * whichever way DoWork exits.
 */
namespace Lannoto.Providers.ControllersV5.MiscellaneousControllers
{
    using System;
    using System.Reflection;

    using Lannoto.Contracts;
    using Lannoto.Contracts.Backup.SchedulingTypes;
    using Lannoto.Contracts.BackupServer;
    using Lannoto.Contracts.Data.ApplicationStates;
    using Lannoto.Contracts.Data.BackupServer;
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.Device;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Data.OperationResults;
    using Lannoto.Contracts.Data.OperationSettings.Backup;
    using Lannoto.Contracts.Data.Virtual;
    using Lannoto.Contracts.Interfaces.Controllers.Helpers;
    using Lannoto.Contracts.Interfaces.Device;

    public class MigrateController : BaseOperationController
    {
        /// <summary>
        /// Set near the start of DoWork and read by FinalizeResult to compute both durations; until
        /// DoWork runs it holds the default DateTime value.
        /// </summary>
        private DateTime startTime;

        public MigrateController(Job job, IProviderFactory providerFactory, bool remote,
           Lannoto.Contracts.Interfaces.Logging.ILogProvider logger)
            : base(job, providerFactory, logger, remote, "")
        {
        }

        /// <summary>
        /// Durations are whole seconds, truncated: a start at 10:00:00.0 and an end at 10:00:05.7
        /// give an active and a total duration of 5. A non-null error message is added to the
        /// controller's error list rather than stored on the returned result.
        /// </summary>
        private BaseOperationResult FinalizeResult(BaseResult jobResult, ErrorMessage errorMessage = null)
        {
            var operationResult = new BaseOperationResult();
            DateTime finalTime = DateTime.Now;
            operationResult.TimeEnded = finalTime;
            operationResult.ActiveDuration = (long)finalTime.Subtract(startTime).TotalSeconds;
            operationResult.TotalDuration = operationResult.ActiveDuration;
            operationResult.JobResult = jobResult;

            if (errorMessage != null)
            {
                AddErrorMessage(errorMessage);
            }

            return operationResult;
        }

        protected override BaseOperationResult DoWork()
        {
            SetProgressObject(new BaseProgressObject(), false);
            AddErrorMessage(new ErrorMessage());

            CheckControllerAbort();

            Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                "Migrate Controller");
            // Recorded after the progress setup, the abort check and the region start, so none of
            // these count toward the reported durations.
            startTime = DateTime.Now;

            try
            {
                return FinalizeResult(BaseResult.Succeeded);
            }
            catch (Exception ex)
            {
                var errorBuilder = new ErrorMessage();
                // The caught exception becomes the inner exception of one whose message is the
                // ALTERR_MIGRATECONTROLLER_001 code, so the original cause is kept under a fixed
                // code.
                errorBuilder.BuildFromException(DateTime.Now, new Exception("ALTERR_MIGRATECONTROLLER_001", ex), string.Empty);
                return FinalizeResult(BaseResult.Failed, errorBuilder);
            }
            finally
            {
                Logger.EndRegion(
                    Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Migrate Controller");
            }
        }
    }
}
