/*
 * Runs an instant boot job: it checks and prepares the job's parameters and backup data, hands the
 * actual restore to a subclass, and reports the outcome to the instant boot session and to the job
 * result. DoWork drives the sequence: it creates a temporary folder, then calls
 * InitialiseParameters, the AllowOperation gate, PreRestoreOperations, the
 * PlatformSpecificPreRestoreOperations hook, the abstract MainRestoreOperations and
 * PostRestoreOperations, in that order. The steps share state through the protected fields at the
 * end of the class, so each step relies on the fields set by the steps before it.
 * GetConfigurationData is static and reads the encryption key and host licence details from the
 * config database when the job has no preloaded config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.SubAgent;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Controllers.Restore;
using Lannoto.Contracts.Interfaces.HealthCheck.Verification;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Streams;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV5.InstantBootControllers
{
    /// <summary>
    /// Subclasses must implement MainRestoreOperations and may override PostRestoreOperations and
    /// PlatformSpecificPreRestoreOperations; DoWork handles the surrounding flow, session status
    /// and error reporting.
    /// </summary>
    public abstract class BaseInstantBootController : BaseOperationController
    {
        /// <summary>
        /// All setup is left to the base constructor; logProvider may be null here, so the trace
        /// call is guarded.
        /// </summary>
        protected BaseInstantBootController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "") : 
            base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            if (logProvider != null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating BaseInstantBootController");
            }
        }

        /// <summary>
        /// Fills InstantBootPreloadedConfig, InstantBootParams, Password, VmBackupFolder and
        /// RestoreProvider, and sets the session status to Prepare. It reads
        /// TemporaryFolderProvider.FolderPath, so DoWork must create the temporary folder before
        /// calling it.
        /// </summary>
        private void InitialiseParameters()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            // The as cast gives null when no config was preloaded or when the preloaded config is
            // of another type; either way the config is read from the database and stored on the
            // job, so later readers of Job.PreloadedConfig get the same object.
            InstantBootPreloadedConfig = (Job.PreloadedConfig as InstantBootPreloadedConfig);
            if (InstantBootPreloadedConfig == null)
            {
                //Not Loaded
                Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
                //Asssign config to job object
                InstantBootPreloadedConfig = (InstantBootPreloadedConfig)GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider, Logger);
                Job.PreloadedConfig = InstantBootPreloadedConfig;
            }

            Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to InstantBootPreloadedConfig");

            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");
            }
            // The exact type comparison rejects a subclass of InstantBootParameters as well as any
            // other parameter type.
            if (Job.OperationParameters.GetType() != typeof(InstantBootParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type InstantBootParameters");
            }
            InstantBootParams = Job.OperationParameters as InstantBootParameters;
            if (InstantBootParams == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type InstantBootParameters");
            }
            if (InstantBootParams.RestoreFromLocation == null)
            {
                throw new NullReferenceException("InstantBootParameters.RestoreFromLocation");
            }
            // Only non-server backup locations are accepted; a ServerBackupLocation fails with an
            // error code before any session status or progress is touched.
            if (InstantBootParams.RestoreFromLocation is ServerBackupLocation)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot boot from a Server Backup Location.");
                throw new Exception("ALTERR_BASERESTORECONTROLLER_001");
            }

            // The retrospective records the source host and VM from the job and the target name
            // and location from the parameters. The restored VM's system ID is not filled here;
            // DoWork's finally block later reads it from this object.
            Job.OperationRetrospective = new InstantBootRetrospective
            {
                OriginalHost = new Contracts.Data.Config.Host { ID = Job.HostId, HostName = Job.HostName, HostLabel = Job.HostLabel, HostType = Job.HostType },
                RestoreToHost = InstantBootParams.RestoreToHost,
                OriginalVirtualMachine = new Contracts.Data.Config.VirtualMachine
                {
                    ID = Job.VirtualMachineDbId,
                    VirtualMachineSystemId = Job.VirtualMachineSystemId
                },
                RestoredAsVirtualMachine = new Contracts.Data.Config.VirtualMachine
                {
                    VirtualMachineName = InstantBootParams.NewRestoreVmName
                },
                RestoredFromLocation = InstantBootParams.RestoreFromLocation
            };
            Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

            // Only whether a decryption key is present is logged, never the key itself.
            if (Logger != null)
            {
                Log(methodName, "InstantBootParameters VM Name: " + InstantBootParams.OldRestoreVmName);
                Log(methodName, "InstantBootParameters NewRestoreVmName: " + InstantBootParams.NewRestoreVmName);
                Log(methodName, "InstantBootParameters Version: " + InstantBootParams.VersionTime.ToLongDateString() + " " + InstantBootParams.VersionTime.ToLongTimeString());
                Log(methodName, "InstantBootParameters Overwrite: " + InstantBootParams.Overwrite.ToString());
                Log(methodName, "InstantBootParameters DataStoreName: " + InstantBootParams.DataStoreName);
                Log(methodName, "InstantBootParameters DecryptionKey populated: " + (!string.IsNullOrEmpty(InstantBootParams.DecryptionKey)).ToString());
                Log(methodName, "InstantBootParameters DisableNicCard: " + InstantBootParams.DisableNicCard.ToString());
                Log(methodName, "InstantBootParameters FreeSpaceOverride: " + InstantBootParams.FreeSpaceOverride.ToString());
                Log(methodName, "InstantBootParameters LoadDecryptionKeyFromConfig: " + InstantBootParams.LoadDecryptionKeyFromConfig.ToString());
                Log(methodName, "InstantBootParameters MainRestorePath: " + InstantBootParams.MainRestorePath);
                Log(methodName, "InstantBootParameters VhdRestorePath: " + InstantBootParams.VhdRestorePath);
                Log(methodName, "InstantBootParameters Overwrite: " + InstantBootParams.Overwrite.ToString());
                Log(methodName, "InstantBootParameters RestoreFromLocation: " + InstantBootParams.RestoreFromLocation);
                Log(methodName, "InstantBootParameters RestoreToHost: " + InstantBootParams.RestoreToHost);
                Log(methodName, "InstantBootParameters SandboxRestore: " + InstantBootParams.SandboxRestore.ToString());
            }
            // LoadDecryptionKeyFromConfig picks the password source: false uses the key from the
            // parameters, true uses the encryption key from the preloaded config, which
            // GetConfigurationData fills only in that case.
            if (!InstantBootParams.LoadDecryptionKeyFromConfig)
            {
                Password = InstantBootParams.DecryptionKey;
                Log(methodName, "Password set from parameters");
            }
            else
            {
                if (InstantBootPreloadedConfig != null)
                {
                    Password = InstantBootPreloadedConfig.EncryptionKey;
                    Log(methodName, "Password loaded from config");
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                    throw new Exception("ALTERR_BASERESTORECONTROLLER_002");
                }
            }

            //Mark instant boot session in progress
            ProviderFactory.InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Prepare);

            // The progress object starts in a marquee state with abort and pause disabled; the
            // later steps reuse and update this same object.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "INSTANTBOOT",
                CurrentSubOperationCode = "PREPARING"
            };
            SetProgressObject(ProgressObject);

            Log(methodName, "Preparing backup location...");
            // The restore location is replaced with the one held by the instant boot session, so
            // every later step, including the folder path and the restore provider, uses the
            // session's location rather than the one first passed in.
            InstantBootParams.RestoreFromLocation = ProviderFactory.InstantBootSessionProvider.GetSessionDetails(InstantBootParams.InstantBootSessionId).BackupLocation;
            ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger, InstantBootParams.RestoreFromLocation);
            
            // The backup folder path is simply the location's string form.
            VmBackupFolder = InstantBootParams.RestoreFromLocation.ToString();
            Log(methodName, "Calculated VM backup folder as: " + VmBackupFolder);

            // The restore provider is tied to this folder, the location and the temporary folder
            // path created in DoWork.
            RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder, InstantBootParams.RestoreFromLocation, Logger, TemporaryFolderProvider.FolderPath);

            Log(methodName, "Exiting " + methodName);
        }

        /// <summary>
        /// Stops the active timer and builds the job result. TotalDuration counts whole seconds
        /// from Job.OperationTime to now, cut down by the cast: a start at 10:00:00 and an end at
        /// 10:02:30.7 give 150. The file count includes only updated files that are not the config
        /// path, while both size totals add up OriginalSize over every file in the list. A null
        /// RestoreFileList, as when the job fails before PreRestoreOperations, gives zeros.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Building restore result: " + result);
            StopActiveTime();
            var end = DateTime.Now;
            return new BaseOperationResult()
            {
                TimeEnded = end,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)end.Subtract(Job.OperationTime).TotalSeconds,
                FilesProcessedCount = RestoreFileList == null ? 0 : RestoreFileList.Count(file => file.Updated && file.Key != FileAndFolderNames.ConfigPath),
                OriginalSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
                TreatedSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
                HasWarnings = warningIcon
            };
        }

        /// <summary>
        /// Needs InitialiseParameters to have run, since it uses InstantBootParams, VmBackupFolder
        /// and ProgressObject. It rolls back if needed, picks the history entry for the requested
        /// version, loads its file list, sets the progress totals and checks the decryption key
        /// against the backup.
        /// </summary>
        protected void PreRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Pre-restore operations...");

            // The history manager comes from the instant boot session, not from the restore
            // provider built earlier.
            BackupHistoryManager = ProviderFactory.InstantBootSessionProvider.GetSessionDetails(InstantBootParams.InstantBootSessionId).BackupHistoryManager;
            
            var rollbackProvider = ProviderFactory.GetIRollbackProvider(BackupHistoryManager, VmBackupFolder, Logger);
            // When the backup data needs a rollback, it is carried out before any history entry is
            // read, and the progress shows a ROLLBACK phase while it runs.
            if (rollbackProvider.IsRollbackRequired())
            {
                Log(MethodBase.GetCurrentMethod().Name, "ROLLBACK REQUIRED");
                ProgressObject.CurrentSubOperationCode = "ROLLBACK";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                SetProgressObject(ProgressObject);
                Log(MethodBase.GetCurrentMethod().Name, "Starting rollback now...");
                rollbackProvider.PerformRollback();
                Log(MethodBase.GetCurrentMethod().Name, "Rollback completed successfully");
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, "Rollback not required");
            }

            Log(MethodBase.GetCurrentMethod().Name, "Preparing restore data...");
            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject);
            

            // The entry is looked up by the exact VersionTime from the parameters.
            BackupHistoryEntry = BackupHistoryManager.GetHistoryEntry(InstantBootParams.VersionTime);

			// Entries labelled V4MIGRATED cannot be restored with checksum verification; that
			// combination fails before the file list is loaded.
			if (BackupHistoryEntry.Label == "V4MIGRATED"
                    && InstantBootParams.RestoreWithChecksumVerifications)
			{
				throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");
			}

			// ToList makes the file list concrete, so the counts below and BuildOperationResult
			// all enumerate the same snapshot.
			RestoreFileList = BackupHistoryManager.GetRestoreFileList(BackupHistoryEntry).ToList();
            

            // For example, files A (updated, 100 bytes), the config path (updated, 10) and B (not
            // updated, 50) give FileTotal 1 and Total 110, because the byte total keeps the config
            // file while the file count drops it.
            ProgressObject.FileTotal = RestoreFileList.Count(file => file.Updated && file.Key != FileAndFolderNames.ConfigPath);
            ProgressObject.Total = RestoreFileList.Where(file => file.Updated).Sum(file => file.OriginalSize);
            ProgressObject.Current = 0;
            ProgressObject.FileCurrent = 0;
            SetProgressObject(ProgressObject);

            var hashTools = new Base.Utilities.Hashes.HashTools();
            // The key check runs only when the parameters carry a decryption key and the entry has
            // a stored hash. The key, hashed together with the upper-cased VM system ID, must
            // equal that hash, or the job fails. When the key comes from config and the parameter
            // key is empty, the check is skipped.
            if (!String.IsNullOrEmpty(InstantBootParams.DecryptionKey) && !String.IsNullOrEmpty(BackupHistoryEntry.ECHash) && BackupHistoryEntry.ECHash != hashTools.HashPassword(Job.VirtualMachineSystemId.ToUpper(), InstantBootParams.DecryptionKey))
            {
                throw new Exception("ALTERR_BASERESTORECONTROLLER_004");
            }
        }

        /// <summary>
        /// The base version only moves the progress to COMPLETINGRESTORE and clears FileTotal;
        /// overrides can add platform work after the main restore.
        /// </summary>
        protected virtual void PostRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post instant boot operations...");
            ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Empty by default; it runs after PreRestoreOperations and before MainRestoreOperations,
        /// so the file list and history entry are already available to overrides.
        /// </summary>
        protected virtual void PlatformSpecificPreRestoreOperations()
        {

        }

        /// <summary>
        /// Returns the job result; each handled failure becomes a result instead of an exception.
        /// The session status ends up Complete, Error or Cancelled to match the result, whenever
        /// the parameters were loaded.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            ErrorMessage result = null;
            BaseOperationResult returnResult = null;
            // Cleared at the start so the finally block only deals with a folder created by this
            // run.
            TemporaryFolderProvider = null;

            try
            {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Restore Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");
                StartActiveTime();

                // A cancelled job stops before any folder or parameter work. On a fresh controller
                // InstantBootParams is still null here, so the cancel handler skips the session
                // status update, while the progress object set here is what the finally block
                // marks COMPLETED.
                if (Job.Cancelled)
                {
                    ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "INSTANTBOOT",
                        CurrentSubOperationCode = "CANCELLING"
                    };
                    throw new OperationCanceledException();
                }

                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger, "");
                Log(methodName, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

                InitialiseParameters();

                Logger.DebugLogFileList(VmBackupFolder, "Pre-local restore file list");

                // When the operation is not allowed, the session gets an Error status with the
                // reason, and the same message is later attached to the job in the finally block,
                // because result is no longer null.
                if (!AllowOperation(InstantBootParams.RestoreToHost, null, InstantBootParams.RestoreFromLocation, null, VmBackupFolder, out result))
                {
                    ProviderFactory.InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Error, result);
                    returnResult = BuildOperationResult(BaseResult.Fail);
                }
                else
                {
                    // The order matters: pre-restore fills the file list and history entry that
                    // the platform hook and the main restore use.
                    PreRestoreOperations();

                    PlatformSpecificPreRestoreOperations();
                
                    MainRestoreOperations();

                    PostRestoreOperations();

                    // Complete is set only after PostRestoreOperations returns; an exception in
                    // any earlier step goes to a handler below instead.
                    ProviderFactory.InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Complete);
                    returnResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }
            catch (ControllerException ex)
            {
                // A ControllerException carries its own error message and result code; a top-level
                // item is added to that message and the exception's result is kept instead of a
                // plain Fail.
                result = ex.ErrorMessage;
                result.AddTopLevelItem("ALTERR_BASERESTORECONTROLLER_006");
                if (InstantBootParams != null)
                {
                    ProviderFactory.InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Error, result);
                }
                returnResult = BuildOperationResult(ex.BaseResult);
            }
            catch (OperationCanceledException)
            {
                // The null check covers cancellations raised before InitialiseParameters set the
                // parameters.
                if (InstantBootParams != null)
                {
                    ProviderFactory.InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Cancelled);
                }
                result = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_007"), Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.JobCanceled, true);
                // A cancelled job is reported with the warning flag set.
                returnResult = BuildOperationResult(BaseResult.Cancelled, true);
            }
            catch (Exception e)
            {
                Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", e);
                // Any other exception is wrapped under a general error code, so the original
                // exception stays as the inner exception.
                result = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_008", e), Job.ID, ErrorMessageOperationType.Restore);
                if (InstantBootParams != null)
                {
                    ProviderFactory.InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Error, result);
                }
                returnResult = BuildOperationResult(BaseResult.Fail);
            }
            finally
            {
                try
                {
                    //Assoicate restored virtual machine details with instant boot session
                    if (InstantBootParams != null && Job.OperationRetrospective is InstantBootRetrospective)
                    {
                        ProviderFactory.InstantBootSessionProvider.SetRestoredVirtualMachineDetails(
                            InstantBootParams.InstantBootSessionId, 
                            ((InstantBootRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId, 
                            InstantBootParams.NewRestoreVmName);
                        Log(methodName, "Restored VM Details set in Instant Boot Session");
                    }

                    if (result != null)
                    {
                        // Host and VM identity default to empty strings so the error message never
                        // carries nulls.
                        result.HostGuid = Job.HostId ?? "";
                        result.HostName = Job.HostName ?? "";
                        result.VmGuid = Job.VirtualMachineSystemId ?? "";
                        result.VmName = Job.VmName ?? "";
                        Log(methodName, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(result);
                    }
                    // in instant recovery we need to keep the folder until the session ends
                    if (TemporaryFolderProvider != null && returnResult != null && returnResult.JobResult == BaseResult.Success)
                    {
                        TemporaryFolderProvider.Dispose();
                    }

                    // COMPLETED is set for every outcome, including failures and cancellations.
                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);
                }
                catch (Exception e)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "" + ((returnResult != null) && (returnResult.JobResult == BaseResult.Success) ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:"));
                    
                    //adding error message received
                    ErrorMessage resultOfError = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEINSTANTBOOTCONTROLLER_001", e), Job.ID, ErrorMessageOperationType.Restore);
                    AddErrorMessage(resultOfError);

                    if ((returnResult != null) && (returnResult.JobResult == BaseResult.Success))
                    {
                        if (InstantBootParams != null)
                        {
                            ProviderFactory.InstantBootSessionProvider.SetStatus(InstantBootParams.InstantBootSessionId, InstantBootStatus.Error, resultOfError);
                        }
                        returnResult = BuildOperationResult(BaseResult.Fail);
                    }
                }
                finally
                {
                    // Closes the log region opened at the start of the try block, even when the
                    // cleanup itself failed.
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Restore Controller");
                    if (returnResult != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + returnResult.JobResult);
                    }
                }
            }

            Log(methodName, "Exiting DoWork");
            return returnResult;
        }

        /// <summary>
        /// Static, so it can run before a controller holds any preloaded config;
        /// InitialiseParameters calls it when the job has none. It opens a config database context
        /// and a unit of work, both disposed when the method ends.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, ILogProvider logProvider)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            var returnConfig = new InstantBootPreloadedConfig();

            using (var configContext = config.DbContext)
            {
                using (var uow = configContext.CreateUnitOfWork(true))
                {
                    // The master encryption key is read only when the parameters ask for the key
                    // from config. This step sits outside the try blocks, so a failure here
                    // reaches the caller.
                    if ((job.OperationParameters as InstantBootParameters).LoadDecryptionKeyFromConfig)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config db");
                        returnConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                    }

                    try
                    {
                        //Get the right host ID to get the license key from
                        var host = uow.Hosts.Get(job.HostId, false);
                        returnConfig.LicenseDetailsOfSourceHost = uow.Licenses.Get(host.LicenseKeyId);
                        // Discovery-edition licences are kept as stored; others are checked
                        // through the licensing provider, and the verified details returned in the
                        // out value replace the stored ones. The out reason value is not used.
                        if (returnConfig.LicenseDetailsOfSourceHost != null && returnConfig.LicenseDetailsOfSourceHost.Edition != Contracts.Data.Licensing.LicenseKeyEdition.Discovery)
                        {
						    Contracts.Data.Licensing.LicenseDetails bla;
						    Contracts.Data.Licensing.CannotUseLicenseKeyReason ble;
						    licensingProvider.VerifyLicenseKey(returnConfig.LicenseDetailsOfSourceHost.SignedLicenseKey,
													  returnConfig.LicenseDetailsOfSourceHost.Deactivated,
                          returnConfig.LicenseDetailsOfSourceHost.DeactivationDate,
                          out bla,
                          out ble);
						    returnConfig.LicenseDetailsOfSourceHost = bla;
                        }
                    }
                    catch (Exception)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get source host license details.  For now we will NULL the key only.");
                    }

                    try
                    {
                        if(job.OperationParameters != null && job.OperationParameters is InstantBootParameters)
                        {
                            var restoreParams = job.OperationParameters as InstantBootParameters;
                            // The target host licence is loaded only when the target host has an
                            // ID; otherwise LicenseDetailsOfDestHost stays unset. The verification
                            // and error handling follow the same pattern as for the source host.
                            if (!String.IsNullOrEmpty(restoreParams.RestoreToHost.ID))
                            {
                                //Get the right host ID to get the license key from
                                var restoreToHost = uow.Hosts.Get(restoreParams.RestoreToHost.ID, false);
                                returnConfig.LicenseDetailsOfDestHost = uow.Licenses.Get(restoreToHost.LicenseKeyId);
                                if (returnConfig.LicenseDetailsOfDestHost != null && returnConfig.LicenseDetailsOfDestHost.Edition != Contracts.Data.Licensing.LicenseKeyEdition.Discovery)
                                {
                                    Contracts.Data.Licensing.LicenseDetails bla;
                                    Contracts.Data.Licensing.CannotUseLicenseKeyReason ble;
                                    licensingProvider.VerifyLicenseKey(returnConfig.LicenseDetailsOfDestHost.SignedLicenseKey,
                              returnConfig.LicenseDetailsOfDestHost.Deactivated,
                              returnConfig.LicenseDetailsOfDestHost.DeactivationDate,
                              out bla,
                              out ble);
                                    returnConfig.LicenseDetailsOfDestHost = bla;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get dest host license details.  For now we will NULL the key only.");
                    }


                }
            }

            return returnConfig;
        }

        #region Properties

        /// <summary>
        /// Set in InitialiseParameters from the restore location's string form; pre-restore and the
        /// rollback provider use it.
        /// </summary>
        protected string VmBackupFolder;
        /// <summary>
        /// Null until PreRestoreOperations runs; BuildOperationResult treats null as an empty list.
        /// </summary>
        protected List<BackupFile> RestoreFileList;
        /// <summary>
        /// The history entry for the requested version time, chosen in PreRestoreOperations.
        /// </summary>
        protected BackupHistory BackupHistoryEntry;
        /// <summary>
        /// Created in DoWork before InitialiseParameters and disposed only when the job succeeds.
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        protected IRestoreProvider RestoreProvider;
        protected InstantBootParameters InstantBootParams;
        protected IBackupHistoryManager BackupHistoryManager;
        /// <summary>
        /// Taken from either the parameters' decryption key or the configured master key, depending
        /// on LoadDecryptionKeyFromConfig.
        /// </summary>
        protected string Password;
        protected InstantBootPreloadedConfig InstantBootPreloadedConfig;
        #endregion

        /// <summary>
        /// Does the platform-specific restore. It runs after the pre-restore steps, and any
        /// exception it throws is turned into a result by DoWork, with a ControllerException
        /// keeping its own result code.
        /// </summary>
        protected abstract void MainRestoreOperations();

        
    }

}
