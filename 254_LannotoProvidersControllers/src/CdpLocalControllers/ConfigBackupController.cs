/*
 * Runs one configuration backup job and turns its outcome into a ConfigBackupOperationResult.
 * DoWork first reads and checks the job's parameters and prepares the backup location. It then
 * gets a persistent temporary folder and passes the location, downloader, folder path, file name
 * and checksum to the config backup provider. The shared ProgressObject moves through PREPARING,
 * RUNNING, COMPLETING and COMPLETED, and each change is published with SetProgressObject.
 * InitialiseParameters must run before the other steps, because it sets configBackupParameters and
 * ProgressObject, which they read. Any failure becomes an error message and a Failed, Aborted or
 * exception-supplied result instead of an escaping exception.
 */
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using static Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using System;
using Lannoto.Common.Tracing;
using ControllerException = Lannoto.Contracts.Data.Controllers.ControllerException;
using Lannoto.Base.Errors;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Data.Messages;
using System.Reflection;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Controller for a single config backup job; the base class drives it through DoWork, which
    /// returns the operation result.
    /// </summary>
    public class ConfigBackupController : BaseOperationController
    {
        #region Private Members
        /// <summary>
        /// Must not be null, as the constructor enforces. It is passed unchanged to the config
        /// backup provider in MainConfigBackupOperations.
        /// </summary>
        private readonly IConfigBackupFileDownload configBackupFileDownloader;
        /// <summary>
        /// Stays null until DoWork asks the factory for it. DoWork deletes the folder only after a
        /// Success result, so files from a failed run are left in place.
        /// </summary>
        private IPersistentTemporaryFolderProvider persistentFolderProvider = null;
        /// <summary>
        /// Set by InitialiseParameters. MainConfigBackupOperations reads it, so it must not run
        /// before initialisation.
        /// </summary>
        private ConfigBackupParameters configBackupParameters;
        #endregion
        public ConfigBackupController(Job job, IProviderFactory providerFactory, IConfigBackupFileDownload configBackupFileDownloader, Contracts.Interfaces.Logging.ILogProvider logger) : base(job, providerFactory, logger)
        {
            this.configBackupFileDownloader = configBackupFileDownloader ?? throw new ArgumentNullException(nameof(configBackupFileDownloader));
        }
        
        /// <summary>
        /// Hides the base member of the same name. Only InitialiseParameters assigns it.
        /// </summary>
        private new ConfigBackupPreloadedConfig configBackupPreloadedConfig;

        private void InitialiseParameters()
        {
            // The cast still enforces the type: a job whose PreloadedConfig is missing or of
            // another type fails here with ArgumentException.
            this.configBackupPreloadedConfig = this.Job.PreloadedConfig as ConfigBackupPreloadedConfig ?? throw new ArgumentException(nameof(this.Job.PreloadedConfig)); // We don't actually use PreloadedConfig
            
            // A missing parameter object and one of the wrong type are reported as different
            // exceptions: ArgumentNullException here, InvalidCastException below.
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException("Job", "BaseOperationParameters are not not set to an instance");
            }

            configBackupParameters = Job.OperationParameters as ConfigBackupParameters ?? throw new System.InvalidCastException("BaseOperationParameters are not of type ConfigBackupParameters");
            // A fresh retrospective is attached to the job on each run, replacing any earlier one.
            Job.OperationRetrospective = new ConfigBackupRetrospective();

            // BitConverter.ToString writes the checksum as hyphen-separated hex pairs, for example
            // "0A-1B". It throws ArgumentNullException if FileChecksum is null.
            Tracer.Trace("Configuration details", new Dictionary<string, object>
            {
                {"ConfigBackupParameters ConfigBackupLocation", configBackupParameters.ConfigBackupLocation },
                {"ConfigBackupParameters RootFolderName", configBackupParameters.RootFolderName },
                {"ConfigBackupParameters FileName", configBackupParameters.FileName },
                {"ConfigBackupParameters FileChecksum", BitConverter.ToString(configBackupParameters.FileChecksum) }
            }, this);

            // The progress object is hidden and cannot be aborted or paused, and the marquee shows
            // that progress is not measured.
            ProgressObject = new BaseProgressObject()
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                Visible = false,
                CurrentOperationCode = "CONFIGBACKUP",
                CurrentSubOperationCode = "PREPARING"
            };
            SetProgressObject(ProgressObject);

            Tracer.Debug("Preparing backup location", this);

            // Only Offsite, Local and Cloud locations go further. Any other type fails before the
            // backup location pool is touched.
            if (configBackupParameters.ConfigBackupLocation.LocationType != LocationType.Offsite &&
                configBackupParameters.ConfigBackupLocation.LocationType != LocationType.Local && 
                configBackupParameters.ConfigBackupLocation.LocationType != LocationType.Cloud)
            {
                throw new NotSupportedException($"LocationType {configBackupParameters.ConfigBackupLocation.LocationType} is not supported");
            }

            try
            {
                ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(configBackupParameters.ConfigBackupLocation);
            }
            catch (Exception e)
            {
                Tracer.Error("Failed to prepare backup location", e, this);
                // Rethrows the exception unchanged, so DoWork's catch blocks choose the result: a
                // ControllerException keeps its own BaseResult, and anything else becomes Failed.
                throw;
            }
        }
        /// <summary>
        /// Zeroes every counter because the backup reports no byte or file totals. Only the marquee
        /// is shown.
        /// </summary>
        private void PreConfigBackupOperations()
        {
            ProgressObject.FileTotal = 0;
            ProgressObject.Total = 0;
            ProgressObject.Current = 0;
            ProgressObject.FileCurrent = 0;
            ProgressObject.ShowMarquee = true;
            SetProgressObject(ProgressObject);
        }
        /// <summary>
        /// Moves the progress object to the COMPLETING phase with abort still disabled.
        /// </summary>
        protected void PostConfigBackupOperations()
        {
            ProgressObject.CurrentSubOperationCode = "CONFIGBACKUP";

            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }
        /// <summary>
        /// Calls StopActiveTime before reading ActiveTime, so the active duration covers the whole
        /// run. Durations are cut to whole seconds: a job started at 10:00:00 and ended at
        /// 10:01:30.9 gets TotalDuration 90. The file and size counters are always zero.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Tracer.Debug("Building config backup result", result, this);
            StopActiveTime();
            DateTime timeended = DateTime.Now;

            var RetVal = new ConfigBackupOperationResult()
            {
                TimeEnded = timeended,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)(timeended.Subtract(Job.OperationTime).TotalSeconds),
                FilesProcessedCount = 0,
                OriginalSizeProcessed = 0,
                TreatedSizeProcessed = 0,
                HasWarnings = warningIcon
            };

            return RetVal;
        }

        /// <summary>
        /// Returns a result on every path: Success, the ControllerException's own result, Aborted,
        /// or Failed. The nested finally blocks publish a final COMPLETED progress state and close
        /// the logging region even when cleanup itself throws.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            ErrorMessage errormessage = null;
            BaseOperationResult retval = null;

            // if we get to the end of the controller, value will have been initialized anyway
            persistentFolderProvider = null;

            try
            {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Config Backup Controller");
                StartActiveTime();

                // A job cancelled before it starts sets a CANCELLING progress object and throws.
                // The OperationCanceledException handler below then records an Info message and an
                // Aborted result.
                if (Job.Cancelled)
                {
                    ProgressObject = new BaseProgressObject()
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "CONFIGBACKUP",
                        CurrentSubOperationCode = "CANCELLING"
                    };
                    throw new OperationCanceledException();
                }

                // Must come first, because it sets configBackupParameters and ProgressObject for
                // every later step.
                InitialiseParameters();
                persistentFolderProvider = ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp);
                Tracer.Debug("Using persistent folder", persistentFolderProvider.FolderPath, this);
                PreConfigBackupOperations();

                MainConfigBackupOperations();

                PostConfigBackupOperations();

                // WarningIcon comes from the base class, so a successful run can still be flagged
                // with warnings.
                retval = BuildOperationResult(Success, WarningIcon);
            }
            catch (Contracts.Data.Controllers.ControllerException ex)
            {
                // Reuses the message carried by the exception and adds this controller's top-level
                // item to it, instead of building a new message.
                errormessage = ex.ErrorMessage;
                errormessage.AddTopLevelItem("ALTERR_CONFIGBACKUPCONTROLLER_006", default(ErrorMessageOperationType));
                retval = BuildOperationResult((BaseResult)ex.BaseResult, false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported at Info severity and gives an Aborted result with the
                // warning flag set.
                errormessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_CONFIGBACKUPCONTROLLER_007"), Job.ID, ErrorMessageOperationType.ConfigBackupError, ErrorMessageSeverity.Info, true);
                retval = BuildOperationResult(Aborted, true);
            }
            catch (Exception ex)
            {
                Tracer.Error("MAIN EXCEPTION IN CONTROLLER:", ex, this);
                errormessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_CONFIGBACKUPCONTROLLER_008"), Job.ID, ErrorMessageOperationType.ConfigBackupError);
                retval = BuildOperationResult(Failed, false);
            }
            finally
            {
                try
                {
                    if (errormessage != null)
                    {
                        // Host and VM fields fall back to empty strings, so a message always
                        // carries non-null identity fields.
                        errormessage.HostGuid = Job.HostId ?? "";
                        errormessage.HostName = Job.HostName ?? "";
                        errormessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        errormessage.VmName = Job.VmName ?? "";
                        Tracer.Error(
                            "MAIN EXCEPTION: Adding main error message object:",
                            this);
                        AddErrorMessage(errormessage);
                    }

                    if (retval != null && retval.JobResult == Success)
                    {
                        // The null-conditional call covers failures that happen before the folder
                        // provider was assigned.
                        persistentFolderProvider?.Delete();
                    }

                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject); // Ensure that there is a final update
                }
                catch (Exception ex)
                {
                    // Any exception during cleanup is reported as its own message. A Success
                    // result is then downgraded to Failed, while a result that had already failed
                    // is kept.
                    Tracer.Error(retval != null && retval.JobResult == Success ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:", this);

                    var finallyErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_CONFIGBACKUPCONTROLLER_009", ex), Job.ID, ErrorMessageOperationType.ConfigBackupError);
                    AddErrorMessage(finallyErrorMessage);
                    if (retval != null && retval.JobResult == Success)
                    {
                        retval = BuildOperationResult(Failed, false);
                    }
                }
                finally
                {
                    // Runs even if the cleanup's catch block throws, so the region opened at the
                    // start of DoWork is always closed.
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Config Backup Controller");
                    if (retval != null)
                    {
                        Tracer.Info($"CONTROLLER RESULT = {retval.JobResult}", this);
                    }
                }
            }

            return retval;
        }
        private void MainConfigBackupOperations()
        {
            ProgressObject.CurrentSubOperationCode = "RUNNING";
            SetProgressObject(ProgressObject);

            // The abort check happens once, before the provider call. The call uses
            // persistentFolderProvider.FolderPath, so DoWork must have assigned the folder first.
            CheckControllerAbort();
            ProviderFactory.ConfigBackupProvider.BackupDestinationConfig(
                configBackupParameters.ConfigBackupLocation,
                configBackupFileDownloader,
                Logger,
                persistentFolderProvider.FolderPath,
                configBackupParameters.FileName,
                configBackupParameters.FileChecksum
            );
        }
    }
}
