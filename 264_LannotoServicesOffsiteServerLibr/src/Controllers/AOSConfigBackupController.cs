/*
 * Runs one configuration backup job to a Local, Network or SAN backup location and records how it
 * ended as an operation result. StartDoWork drives the sequence. It checks for cancellation, then
 * InitialiseParameters validates and caches the job's parameters, attaches a new retrospective,
 * creates the progress object and prepares the location. After that the pre, main and post steps
 * update that shared ProgressObject, and the main step hands the transfer to the provider
 * factory's config backup provider. The try and catch paths store a result in returnResult, which
 * EndDoWork returns later, and errors become error messages attached to the job.
 */
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using System;
using System.Reflection;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;

namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
    public class AOSConfigBackupController : BaseOperationController
    {
        /// <summary>
        /// Passed as is to the config backup provider in MainConfigBackupOperations; the
        /// constructor rejects null and this readonly field is set nowhere else.
        /// </summary>
        private readonly IConfigBackupFileDownload configBackupFileDownloader;
        /// <summary>
        /// Filled by InitialiseParameters and read by MainConfigBackupOperations, so initialisation
        /// has to run before the main step.
        /// </summary>
        private AOSConfigBackupParameters aosConfigBackupParameters;
        /// <summary>
        /// Assigned on the success path and in each catch of StartDoWork, and possibly replaced in
        /// its finally; stays null until StartDoWork assigns it, and EndDoWork returns it as it is.
        /// </summary>
        private BaseOperationResult returnResult;

        public AOSConfigBackupController(Job job, IOffsiteServerProviderFactory providerFactory, IConfigBackupFileDownload configBackupFileDownloader, ILogProvider logProvider) : base(job, providerFactory, logProvider)
        {
            // A missing downloader fails at construction, before any job work or logging starts.
            if (configBackupFileDownloader == null)
            {
                throw new ArgumentNullException(nameof(configBackupFileDownloader));
            }

            this.configBackupFileDownloader = configBackupFileDownloader;
        }


        /// <summary>
        /// Validates the job's parameters, caches them, creates the retrospective and the initial
        /// progress object, and prepares the backup location. Every failed check throws, and
        /// StartDoWork's catch blocks turn that into a failed result. The value it returns is the
        /// local usingLocalCacheByDefault, which nothing in this method sets to true.
        /// </summary>
        private bool InitialiseParameters()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            if (this.Job.OperationParameters == null)
            {
                throw new ArgumentNullException("Job", @"BaseOperationParameters are not not set to an instance");
            }

            if (this.Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(), @"BaseOperationParameters are not not set to an instance");
            }

            // Exact type comparison: a subclass of AOSConfigBackupParameters is rejected here even
            // though the 'as' cast below would accept it.
            if (Job.OperationParameters.GetType() != typeof(AOSConfigBackupParameters))
            {
                throw new InvalidCastException(@"BaseOperationParameters are not of type ConfigBackupParameters");
            }

            aosConfigBackupParameters = this.Job.OperationParameters as AOSConfigBackupParameters;

            if (aosConfigBackupParameters == null)
            {
                throw new InvalidCastException(@"BaseOperationParameters are not of type ConfigBackupParameters");
            }

            //Create the relevant job operation retrospective object
            //which will hold the result of a successful backup operation
            Job.OperationRetrospective = new AOSConfigBackupRetrospective();

            Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

            // The parameter dump runs only when a logger exists. BitConverter writes the checksum
            // as hyphen-separated hex pairs, so bytes 0x0A and 0xFF give "0A-FF", and a null
            // checksum throws ArgumentNullException here.
            if (Logger != null)
            {
                Log(methodName, @"AOSConfigBackupParameters AOSConfigBackupLocation:             " + (aosConfigBackupParameters.AOSConfigBackupLocation)?.ToString());
                Log(methodName, @"AOSConfigBackupParameters RootFolderName:                      " + aosConfigBackupParameters.RootFolderName);
                Log(methodName, @"AOSConfigBackupParameters FileName:                            " + aosConfigBackupParameters.FileName);
                Log(methodName, @"AOSConfigBackupParameters FileChecksum:                        " + BitConverter.ToString(aosConfigBackupParameters.FileChecksum));
            }

            // The initial state is hidden, shown as a marquee, with no abort and no pause; the
            // later steps change this same instance and push it again with SetProgressObject.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                Visible = false,
                CurrentOperationCode = "AOSCONFIGBACKUP",
                CurrentSubOperationCode = "PREPARING"
            };

            SetProgressObject(this.ProgressObject);

            Log(methodName, @"Preparing backup location...");

            // Only Local / Network / SAN drives are supported for config backup
            if (aosConfigBackupParameters.AOSConfigBackupLocation.LocationType != Lannoto.Vmb.SharedContracts.Data.Config.LocationType.Local &&
                aosConfigBackupParameters.AOSConfigBackupLocation.LocationType != Lannoto.Vmb.SharedContracts.Data.Config.LocationType.Network &&
                aosConfigBackupParameters.AOSConfigBackupLocation.LocationType != Lannoto.Vmb.SharedContracts.Data.Config.LocationType.San)
            {
                // Any other location type, such as Server, stops the job before the location is
                // prepared.
                throw new NotSupportedException(String.Format("LocationType {0} is not supported", aosConfigBackupParameters.AOSConfigBackupLocation.LocationType));
            }
            var usingLocalCacheByDefault = false;
            // A preparation error is logged with its exception and rethrown unchanged, so
            // StartDoWork still sorts it as a ControllerException, a cancellation or a general
            // failure.
            try
            {
                ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(aosConfigBackupParameters.AOSConfigBackupLocation);
            }
            catch (Exception ex)
            {
                Log(methodName, "Failed to prepare backup location", ex);
                throw;
            }

            // This check comes after the location has been prepared, so an empty RootFolderName
            // still runs PrepareBackupLocation before the job fails.
            if (string.IsNullOrEmpty(aosConfigBackupParameters.RootFolderName))
            {
                throw new ArgumentNullException(nameof(aosConfigBackupParameters));
            }

            Log(methodName, @"Exiting " + methodName);

            return usingLocalCacheByDefault;
        }

        /// <summary>
        /// Zeroes the file and byte counters and keeps the marquee on before the main step; it
        /// relies on the ProgressObject that InitialiseParameters created.
        /// </summary>
        private void PreConfigBackupOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, @"Pre OBS config backup operations...");

            ProgressObject.FileTotal = 0;
            ProgressObject.Total = 0;
            ProgressObject.Current = 0;
            ProgressObject.FileCurrent = 0;
            ProgressObject.ShowMarquee = true;

            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// The sub-operation code ends as COMPLETING because the second assignment replaces the
        /// first; abort stays off and the file total is zeroed before the push.
        /// </summary>
        protected void PostConfigBackupOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, @"Post OBS config backup operations...");

            ProgressObject.CurrentSubOperationCode = "CONFIGBACKUP";
            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;

            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Takes Job.OperationTime as the start and stops the active timer. TotalDuration is the
        /// whole seconds from that start to now, and ActiveDuration is the timer's whole seconds.
        /// For example, 150.9 elapsed seconds gives 150 because the cast truncates. The file and
        /// size counters are always zero.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, @"Building OBS config backup result: " + result);

            StopActiveTime();
            DateTime endTime = DateTime.Now;

            return new AOSConfigBackupOperationResult()
            {
                TimeEnded = endTime,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)endTime.Subtract(Job.OperationTime).TotalSeconds,
                FilesProcessedCount = 0,
                OriginalSizeProcessed = 0,
                TreatedSizeProcessed = 0,
                HasWarnings = warningIcon
            };
        }

        /// <summary>
        /// Catches exceptions raised by the job steps and maps each outcome to a BaseResult and,
        /// except on success, an error message. In finally it adds the host and VM identity to the
        /// message, attaches it and marks progress COMPLETED. End() is called after the whole
        /// block.
        /// </summary>
        protected override void StartDoWork()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            ErrorMessage errorMessage = null;
            try
            {
                // The region opened here is closed in the innermost finally, so it is closed
                // whatever the outcome.
                Logger.StartRegion(Logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), "OBS Config Backup Controller");

                // Starts the timer that BuildOperationResult stops to compute ActiveDuration.
                StartActiveTime();


                // A job already cancelled swaps in a CANCELLING progress object and throws
                // straight to the cancellation catch, so its parameters are never initialised.
                if (Job.Cancelled)
                {
                    this.ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "AOSCONFIGBACKUP",
                        CurrentSubOperationCode = "CANCELLING"
                    };

                    throw new OperationCanceledException();
                }
                // The steps run when the negated result is true. InitialiseParameters returns a
                // flag that stays false, so pre, main and post run whenever initialisation
                // completes without throwing.
                if (!InitialiseParameters())
                {
                    PreConfigBackupOperations();

                    MainConfigBackupOperations();
                    PostConfigBackupOperations();
                }

                // Success still carries the warning flag kept by the base controller.
                returnResult = BuildOperationResult(BaseResult.Successful, WarningIcon);
            }
            catch (ControllerException exc)
            {
                // A ControllerException already carries its error message and result; this
                // controller's code is added as the top-level item, and its BaseResult is cast to
                // the shared result type.
                errorMessage = exc.ErrorMessage;
                errorMessage.AddTopLevelItem("ALTERR_AOSCONFIGBACKUPCONTROLLER_006", default(ErrorMessageOperationType));
                returnResult = BuildOperationResult((BaseResult)exc.BaseResult);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported with Warning severity, the result Cancelled and the
                // warning icon set.
                errorMessage = Lannoto.Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now,
                    new Exception("ALTERR_AOSCONFIGBACKUPCONTROLLER_007"), Job.ID, ErrorMessageOperationType.ConfigBackup,
                    ErrorMessageSeverity.Warning, true);

                returnResult = BuildOperationResult(BaseResult.Cancelled, true);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, @"MAIN EXCEPTION IN CONTROLLER:", ex);

                // Any other exception becomes a Critical message and a Failed result; the caught
                // exception is only logged above, not wrapped into the message.
                errorMessage = Lannoto.Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_AOSCONFIGBACKUPCONTROLLER_008"), Job.ID, ErrorMessageOperationType.ConfigBackup,
                        ErrorMessageSeverity.Critical, false);

                returnResult = BuildOperationResult(BaseResult.Failed);

            }
            finally
            {
                // If attaching the message or updating progress throws, that failure becomes an
                // error message of its own instead of escaping.
                try
                {
                    //MAIN EXCEPTION  -  if set, add error message object to the jobs object's error message collection
                    if (errorMessage != null)
                    {
                        // Null host or VM values become empty strings on the message.
                        errorMessage.HostGuid = Job.HostId ?? "";
                        errorMessage.HostName = Job.HostName ?? "";
                        errorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        errorMessage.VmName = Job.VmName ?? "";
                        Log(methodName, @"MAIN EXCEPTION: Adding main error message object:");

                        AddErrorMessage(errorMessage);
                    }

                    //Progress cleanup
                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);
                }
                catch (Exception ex)
                {
                    // The log label depends on the current result: Successful means this cleanup
                    // error is the only error, anything else means another error came first.
                    string errorMessageText = returnResult != null && returnResult.JobResult == BaseResult.Successful
                        ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                        : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:";
                    Log(MethodBase.GetCurrentMethod().Name, errorMessageText);

                    ErrorMessage errorMessageObject = Lannoto.Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_AOSCONFIGBACKUPCONTROLLER_009", ex), Job.ID, ErrorMessageOperationType.BareMetalBackup,
                        ErrorMessageSeverity.Critical, false);

                    AddErrorMessage(errorMessageObject);

                    // Only a Successful result is replaced by Failed; Cancelled or Failed results
                    // stay. Building it again recomputes the end time and durations.
                    if (returnResult != null && returnResult.JobResult == BaseResult.Successful)
                    {
                        returnResult = BuildOperationResult(BaseResult.Failed);
                    }
                }
                finally
                {
                    // Closes the region opened at the start of the method.
                    Logger.EndRegion(Logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), "OBS Config Backup Controller"
                    );

                    //Log before completing
                    if (returnResult != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, @"CONTROLLER RESULT = " + returnResult.JobResult);
                    }
                }
            }

            Log(methodName, @"Exiting DoWork");

            End();
        }
        

        /// <summary>
        /// Sets progress to RUNNING and hands the transfer to the config backup provider with the
        /// location, downloader, logger, the profile's config backup path, the file name and
        /// checksum, and the literal arguments true and 10.
        /// </summary>
        private void MainConfigBackupOperations()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, @"Main OBS config backup operations...");

            ProgressObject.CurrentSubOperationCode = "RUNNING";

            SetProgressObject(ProgressObject);

            ProviderFactory.ConfigBackupProvider.BackupDestinationConfig
                (aosConfigBackupParameters.AOSConfigBackupLocation, configBackupFileDownloader,
                Logger, ProviderFactory.ProfileFolderProvider.ConfigBackupPath,
                aosConfigBackupParameters.FileName, aosConfigBackupParameters.FileChecksum,
                true, 10);
        }

        /// <summary>
        /// Returns what StartDoWork stored, which is null if no result has been assigned yet.
        /// </summary>
        protected override BaseOperationResult EndDoWork()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "EndDoWork called");
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "DoWork completed - EndDoWork can return");

            return returnResult;
        }
    }
}
