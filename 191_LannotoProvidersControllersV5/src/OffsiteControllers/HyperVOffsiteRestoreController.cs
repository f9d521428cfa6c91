/*
 * Restores a Hyper-V virtual machine's backed-up files from an offsite source onto a host.
 * PlatformSpecificCalls prepares the restore: it creates the shared restore helper and restore
 * provider, checks version compatibility, settles the main and VHD restore paths, rejects targets
 * under the original file locations, creates a VSS restore provider, and checks free space unless
 * overridden. RestoreFiles reads the VSS metadata and a default GUID, then transfers each file
 * (config files first) through a data transfer provider that it polls once a second. Each written
 * destination is recorded, and all of them are deleted if any step fails.
 * PostOffsiteRestoreOperations passes the GUIDs, metadata, file list and substitutions to the
 * shared helper, which relies on fields set during the earlier two steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.BackupServer.HyperV;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.VirtualMachines;
using Lannoto.Contracts.Data.VirtualMachines.Enums;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.ProviderStates;
using Lannoto.Contracts.ProviderStates.Common.VSS;
using Lannoto.Contracts.ProviderStates.RemoteClient;
using Lannoto.Contracts.ProviderStates.VmManager;
using Lannoto.Providers.DataTransfer;

namespace Lannoto.Providers.ControllersV5.OffsiteControllers
{
    public class HyperVOffsiteRestoreController : BaseOffsiteRestoreController
    {
        /// <summary>
        /// Set in RestoreFiles from the VSS metadata provider and passed with newGuid to
        /// GetDestFile for every file.
        /// </summary>
        private string defaultGuid;
        /// <summary>
        /// Filled by reference while defaultGuid is read, then handed to PostRestoreMethods.
        /// </summary>
        private string vssMetadata;
        /// <summary>
        /// Generated once per controller. The same value goes to the VSS restore provider, to
        /// GetDestFile for each file and to PostRestoreMethods.
        /// </summary>
        private readonly string newGuid;
        /// <summary>
        /// The same instance is passed to GetDestFile for every file and then to
        /// PostRestoreMethods, so both steps share it.
        /// </summary>
        private readonly SortedList<string, string> substitutions;
        /// <summary>
        /// Holds only destinations whose transfer returned Success. It serves as the cleanup list
        /// when RestoreFiles fails and as input to the post-restore step.
        /// </summary>
        private readonly List<string> restoredFileList;
        private SharedRestoreOperations sharedRestoreOperations;
        private IVssRestoreProvider vssRestoreProvider;
        protected IRestoreProvider RestoreProvider;



        public HyperVOffsiteRestoreController(Job job, IProviderFactory providerFactory, IBackupServerProviderFactory serverProviderFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "") : base(job, providerFactory, serverProviderFactory, logProvider, remote, remoteInvokerAddress)
        {
            // Hex letters are upper case, so every consumer receives the same upper-case form.
            newGuid = Guid.NewGuid().ToString().ToUpper();
            substitutions = new SortedList<string, string>();
            restoredFileList = new List<string>();
        }


        #region BaseOperationController implementation

        protected override void PlatformSpecificCalls()
        {
            sharedRestoreOperations = new SharedRestoreOperations(Job, ProviderFactory, Logger);

            Log(MethodBase.GetCurrentMethod().Name, "Starting Platform Specific Calls");

            RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder, OffsiteRestoreParameters.RestoreFromLocation, Logger, TemporaryFolderProvider.FolderPath);

            Log(MethodBase.GetCurrentMethod().Name, string.Format("RestoreProvider retrieved. VmBackupFolder: {0}, RestoreFromLocation: {1} ", VmBackupFolder, OffsiteRestoreParameters.RestoreFromLocation));

            // Starts at 0 so the compatibility check still runs with a default value if the OS
            // lookup below throws.
            HostOperatingSystemType backupServerOs = 0;

            try
            {
                backupServerOs = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", ex);
            }

            RestoreProvider.CheckVersionCompatibility(backupServerOs, SessionVm.HostOperatingSystem);

            Log(MethodBase.GetCurrentMethod().Name, "Version Compatibility checked");

            Log(MethodBase.GetCurrentMethod().Name, string.Format("MainRestorePath: {0}", OffsiteRestoreParameters.MainRestorePath));
            Log(MethodBase.GetCurrentMethod().Name, string.Format("VhdRestorePath: {0}", OffsiteRestoreParameters.VhdRestorePath));

            // Compared before CheckRestoreLocation rewrites MainRestorePath. Comparing afterwards
            // would test the adjusted path against the raw one. The test ignores case, so "D:\VMs"
            // and "d:\vms" match.
            var paths_match = OffsiteRestoreParameters.MainRestorePath.Equals(OffsiteRestoreParameters.VhdRestorePath, StringComparison.OrdinalIgnoreCase);

            Log(MethodBase.GetCurrentMethod().Name, "Path " + (paths_match ? "matches" : "does not match"));

            OffsiteRestoreParameters.MainRestorePath = RestoreProvider.CheckRestoreLocation(OffsiteRestoreParameters.MainRestorePath, OffsiteRestoreParameters.NewRestoreVmName);

            Log(MethodBase.GetCurrentMethod().Name, string.Format("MainRestorePath set to: {0}", OffsiteRestoreParameters.MainRestorePath));

            // When the paths matched, the VHD path reuses the already checked main path instead of
            // being checked again, so both stay identical.
            OffsiteRestoreParameters.VhdRestorePath = !paths_match ? RestoreProvider.CheckRestoreLocation(OffsiteRestoreParameters.VhdRestorePath, OffsiteRestoreParameters.NewRestoreVmName) : OffsiteRestoreParameters.MainRestorePath;

            Log(MethodBase.GetCurrentMethod().Name, string.Format("VhdRestorePath set to: {0}", OffsiteRestoreParameters.VhdRestorePath));

            // Original locations of every session file, used to refuse a restore target that sits
            // inside them.
            var restoreSourcePaths = SessionVm.Files.Select(sessionVmFile => sessionVmFile.OriginalFilePath).ToList();

            Log(MethodBase.GetCurrentMethod().Name, string.Format("{0} restore source paths found", restoreSourcePaths.Count));

            RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(restoreSourcePaths, OffsiteRestoreParameters.MainRestorePath, OffsiteRestoreParameters.VhdRestorePath);

            Log(MethodBase.GetCurrentMethod().Name, "Restore Location Child of Original Restore Location Completed");

            string vssLogPath = ProviderFactory.GetVssLogPath("OFFRESTORE");

            Log(MethodBase.GetCurrentMethod().Name, "Vss log file to use = " + vssLogPath);

            // Created only after both paths are final, so it receives the adjusted main path.
            this.vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(newGuid, OffsiteRestoreParameters.MainRestorePath, vssLogPath, Logger);

            Log(MethodBase.GetCurrentMethod().Name, "VSS Restore Provider Retrieved");

            // The free space check is skipped when either the parameter flag is set or the
            // override marker file exists in the profile's override folder parent.
            if (!OffsiteRestoreParameters.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, Lannoto.Resources.Strings.FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                Log(MethodBase.GetCurrentMethod().Name, "FreeSpaceOverride is false. Calculating Sum Original Size");

                // Check for Free Space on drives
                long sum_orig_size = 0;

                // Total original size of all files, e.g. files of 40 and 60 bytes give 100, which
                // is checked against both restore paths.
                foreach (SessionVmFile file in SessionVm.Files)
                {
                    sum_orig_size += file.OriginalSize;
                }

                // Check the disk space for both paths
                RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider, OffsiteRestoreParameters.MainRestorePath, OffsiteRestoreParameters.VhdRestorePath, sum_orig_size);

                Log(MethodBase.GetCurrentMethod().Name, "Check Free Space completed");
            }


            Log(MethodBase.GetCurrentMethod().Name, "Platform Specific Completed");

        }

        protected override void PostOffsiteRestoreOperations()
        {
            // The base class steps run before the Hyper-V post-restore work.
            base.PostOffsiteRestoreOperations();
            var methodLabel = MethodBase.GetCurrentMethod().Name;

            Log(methodLabel, "Post restore operations...");

            Exception result;
            Exception warning;

            // An error and a warning come back separately, and both can be reported. The error
            // becomes an error message. The warning becomes a Warning-severity message and also
            // sets WarningIcon.
            sharedRestoreOperations.PostRestoreMethods(newGuid, vssMetadata, OffsiteRestoreParameters, restoredFileList, substitutions, vssRestoreProvider, out result, out warning);
            if (result != null)
            {
                AddErrorMessage(Lannoto.Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now, result, Job.ID, Contracts.Data.Messages.ErrorMessageOperationType.Offsite));
            }
            if (warning != null)
            {
                var warningErrorMessage = Lannoto.Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now, warning, Job.ID, Contracts.Data.Messages.ErrorMessageOperationType.Offsite);
                warningErrorMessage.Severity = Contracts.Data.Messages.ErrorMessageSeverity.Warning;

                WarningIcon = true;
                AddErrorMessage(warningErrorMessage);
            }
        }

        #endregion
        #region OperationController implementation

        protected override void RestoreFiles()
        {
            Exception ex;
            var methodLabel = MethodBase.GetCurrentMethod().Name;

            Log(methodLabel, "Entered RestoreFiles...");


            // This runs before the try block. A failure here throws before any file is written, so
            // the cleanup below is never entered.
            defaultGuid = ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(SessionVm.GuestOsRestoreExtraInfo, Job.VirtualMachineSystemId, OffsiteRestoreParameters.MainRestorePath, ref vssMetadata, out ex, Logger);

            if (ex != null)
            {
                throw new Exception("ALTERR_HYPERVOFFSITERESTORECONTROLLER_002", ex);
            }

            CheckControllerAbort();

            bool success = false;

            try
            {
                Log(methodLabel, "Starting to process file list...");

                // Config files first, then all the rest. Each file appears exactly once, and files
                // keep their original order within each group.
                var backupFiles = SessionVm.Files.Where(backupFile => SourceFileTypes.IsConfigFile(backupFile.OriginalFilePath)).ToList();
                backupFiles.AddRange(SessionVm.Files.Where(backupFile => !SourceFileTypes.IsConfigFile(backupFile.OriginalFilePath)));

                ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                // Byte totals are not tracked here. FileTotal counts files, and FileCurrent
                // advances by one per file.
                ProgressObject.Total = 0;
                ProgressObject.FileTotal = backupFiles.Count;
                SetProgressObject(ProgressObject, false);

                foreach (SessionVmFile backupFile in backupFiles)
                {
                    CheckControllerAbort();

                    // The destination is derived from the backup and original paths plus both
                    // GUIDs and the shared substitutions.
                    var destFile = sharedRestoreOperations.GetDestFile(OffsiteRestoreParameters, substitutions, backupFile.LocalBackupFilePath, backupFile.OriginalFilePath, newGuid, defaultGuid);

                    Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing restore of file: " + backupFile.LocalBackupFilePath);

                    try
                    {
                        Log(methodLabel, "Backup location = " + backupFile.FileNameWithoutTimestamp);

                        ProgressObject.FileCurrent++;
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = true;
                        ProgressObject.CurrentFilePath = backupFile.LocalBackupFilePath;
                        ProgressObject.ShowingCurrentInBytes = false;
                        SetProgressObject(ProgressObject, false);

                        DataTransferProperties.WcfOptions wcfOptions = new DataTransferProperties.WcfOptions()
                        {
                            ServerSide = false,
                            ServerBackupLocation = this.ServerBackupLocation,
                            PushToClient = null,
                            WanConnectionDetails = this.ConnectionDetails,
                            SessionId = this.SessionId,
                            VmId = SessionVm.ID,
                            FileId = backupFile.ID
                        };

                        // A persistent temp folder is created only for delta-type files. Other
                        // files pass an empty temp path to the descriptor.
                        IPersistentTemporaryFolderProvider tempFolder = SourceFileTypes.IsFileDeltaType(backupFile.OriginalFilePath) ? ProviderFactory.GetIPersistentTempFolderProvider(Logger, Lannoto.Resources.Strings.FileAndFolderNames.DataTransferTemp, "") : null;
                        DataTransferDescriptor dataTransferDescriptor = DataTransferDescriptor.GetRestoreDescriptor(
                          "", // path not required here
                          destFile,
                          SourceFileTypes.IsFileDeltaType(backupFile.OriginalFilePath),
                          SessionVm.VersionTimeStamp,
                          Lannoto.Contracts.Data.DataTransfer.Treatment.TreatmentType.WriteFile,
                          tempFolder == null ? "" : tempFolder.FolderPath,
                          DecryptionKey,
                          "",
                          false,
                          OffsiteRestoreParameters.RestoreWithChecksumVerifications,
                          wcfOptions,
                          ProviderFactory.PathTimestampProvider,
                          Logger
                        );

                        IDataTransferProvider dataTransferProvider = ProviderFactory.GetDataTransferProviderInstance(dataTransferDescriptor);

                        // Pushed progress and the polling loop both feed CommonDtProgressHandler.
                        dataTransferProvider.DataTransferProgressEvent += DtProvider_DataTransferProgressEvent;
                        dataTransferProvider.ProcessFile(methodLabel);
                        BaseResult result;

                        // Sleeps before each check, so every file takes at least one second.
                        // Abort, pause and throttle are checked on every pass until the result is
                        // no longer Pending.
                        do
                        {
                            Thread.Sleep(1000);
                            CommonDtProgressHandler(dataTransferProvider.GetProgress());

                            result = dataTransferProvider.GetResult();
                            CheckAbortPauseThrottle(dataTransferProvider);
                        } while (result == BaseResult.Pending);

                        dataTransferProvider.DataTransferProgressEvent -= DtProvider_DataTransferProgressEvent;

                        // Runs after every file, whatever the result, before the result is acted
                        // on.
                        RestoreProvider.RefreshConnection(ProviderFactory.DriveProvider, VmBackupFolder);


                        switch (result)
                        {
                            case BaseResult.Success:
                                // Only successful files join the cleanup list. The delta temp
                                // folder is removed only in this case.
                                restoredFileList.Add(destFile);

                                // delete temp file
                                if (tempFolder != null)
                                {
                                    tempFolder.Delete();
                                }
                                break;

                            case BaseResult.ThrewException:
                                // The transfer's own exception is rethrown. Aborted becomes
                                // OperationCanceledException, and any other result throws
                                // ArgumentOutOfRangeException.
                                throw dataTransferProvider.GetException();


                            case BaseResult.Aborted:
                                throw new OperationCanceledException();

                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    finally
                    {
                        // Closes the region opened for this file even when the transfer throws.
                        Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodLabel), "");
                    }

                }

                // Reached only if every file succeeded. Any exception leaves success false, which
                // triggers the cleanup below.
                success = true;
            }
            finally
            {
                // Deletes every file restored so far. Each delete error is logged and swallowed,
                // so one failure does not stop the others, and the original exception still
                // propagates.
                if (!success)
                {
                    // delete anything restored
                    Log(methodLabel, "Restore Failure, deleting Files");

                    foreach (var file in restoredFileList)
                    {
                        Log(methodLabel, "Deleting: " + file);

                        try
                        {
                            FileOp.SafeDelete(file);
                        }
                        catch (Exception deleteEx)
                        {
                            Log(methodLabel, "Exception when deleting file", deleteEx);
                        }
                    }
                }
                else
                {
                    Log(methodLabel, "RestoreDirectory Success");

                    foreach (var file in restoredFileList)
                    {
                        Log(methodLabel, "Copied File: " + file);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Events without a progress payload are ignored.
        /// </summary>
        private void DtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            if(e.DataTransferProgress != null)
                CommonDtProgressHandler(e.DataTransferProgress);
        }
    }
}
