/*
 * Restores one Hyper-V virtual machine's backed-up files from an offsite backup server onto local
 * restore paths. PlatformSpecificCalls must run first: it creates the shared Hyper-V operations,
 * the restore provider and the VSS restore provider, resolves the main and VHD restore paths, and
 * checks compatibility and free space. RestoreFiles then reads those fields and pulls each session
 * file through a data transfer provider, config files first, polling every transfer until it ends.
 * It records each destination path and deletes those files again if any file fails.
 * PostOffsiteRestoreOperations hands the restored list, the name substitutions, the VSS metadata
 * and the per-instance GUID to the shared Hyper-V operations and turns their failures into job
 * error messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Base.VirtualDisks;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Data;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.BackupServer.Data.Protocol.Response;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Helpers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Messages.Response;
using Lannoto.Contracts.Data.OffsiteServer.Messages;
using Lannoto.Contracts.Exceptions;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Authentication;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OffsiteServer;
using Lannoto.Contracts.Interfaces.OperationConfigurations;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.StateProviders;
using Lannoto.Contracts.License;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Controllers.V6OffsiteControllers
{
    /// <summary>
    /// Holds state shared by the three overrides below, so one instance serves a single job's
    /// restore and the overrides depend on each other's fields.
    /// </summary>
    [Obsolete("It is part of old V6 which is still supported. Should not be used in future code")]
    public class V6HyperVOffsiteRestoreController:V6BaseOffsiteRestoreController
    {

        /// <summary>
        /// Set in RestoreFiles from the VSS metadata provider and passed to GetDestFile together
        /// with newGuid for every file.
        /// </summary>
        private string defaultGuid;
        /// <summary>
        /// Stays null until RestoreFiles fills it by ref, and is then passed on to
        /// PostRestoreMethods.
        /// </summary>
        private string vssMetadata;
        /// <summary>
        /// Generated once per instance and upper-cased. The same value goes to the VSS restore
        /// provider, to every GetDestFile call and to PostRestoreMethods, so they all work with one
        /// identity.
        /// </summary>
        private readonly string newGuid = Guid.NewGuid().ToString().ToUpper();
        /// <summary>
        /// Kept ordered by key. The same instance is passed to every GetDestFile call and then to
        /// PostRestoreMethods, so whatever entries the file loop leaves here reach post-restore.
        /// </summary>
        private readonly SortedList<string, string> substitutions = new SortedList<string, string>();
        /// <summary>
        /// Holds destination paths of successful transfers only. It drives both the rollback
        /// deletion in RestoreFiles and the post-restore step.
        /// </summary>
        private readonly List<string> restoredFileList = new List<string>();
        /// <summary>
        /// Null until PlatformSpecificCalls creates it, so RestoreFiles and
        /// PostOffsiteRestoreOperations need that call to have run.
        /// </summary>
        private HyperVSharedRestoreOperations sharedRestoreOperations;
        /// <summary>
        /// Built in PlatformSpecificCalls only after the main restore path is final, then used for
        /// the free space check and post-restore.
        /// </summary>
        private Contracts.Interfaces.VSS.IVssRestoreProvider vssRestoreProvider;

        /// <summary>
        /// Obtained in PlatformSpecificCalls and used there for every validation; RestoreFiles also
        /// uses it to refresh the connection after each transfer.
        /// </summary>
        protected Contracts.Interfaces.Controllers.Helpers.IRestoreProvider RestoreProvider;


        /// <summary>
        /// Adds nothing beyond the base constructor; all further state comes from the field
        /// initializers and PlatformSpecificCalls.
        /// </summary>
        public V6HyperVOffsiteRestoreController(
            Contracts.Data.Jobs.Job job,
            IProviderFactory providerFactory,
            Contracts.BackupServer.IBackupServerProviderFactory serverProviderFactory,
            Contracts.Interfaces.PathBuilders.IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            Contracts.Interfaces.Logging.ILogProviderFactory logProviderFactory,
            Contracts.Interfaces.Logging.ILogProvider logProvider)
            : base(job, providerFactory, serverProviderFactory, controllerLoggerPathBuilder, logProviderFactory,
                  logProvider)
        {
        }


        /// <summary>
        /// Validates the target and prepares providers before any data moves. Only the OS lookup
        /// failure is caught here, so an exception from any of the later checks leaves the method
        /// and stops the restore.
        /// </summary>
        protected override void PlatformSpecificCalls()
        {
            // Created first because both later overrides use it.
            sharedRestoreOperations = new HyperVSharedRestoreOperations(Job.VirtualMachineSystemId,
                                                                         ProviderFactory.HyperVConfigParser,
                                                                         ProviderFactory.VhdUtilities,
                                                                         ProviderFactory.ProfileFolderProvider,
                                                                         Logger);
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Starting Platform Specific Calls");
            RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder,
                                                                   OffsiteRestoreParameters.RestoreFromLocation,
                                                                   Logger, TemporaryFolderProvider.FolderPath);
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                 $"RestoreProvider retrieved. VmBackupFolder: {VmBackupFolder}, RestoreFromLocation: {OffsiteRestoreParameters.RestoreFromLocation} ");

            // NotSet is kept if the lookup throws, and the compatibility check below still runs
            // with that value.
            var agentOperatingSystem = HostOperatingSystemType.NotSet;
            try
            {
                agentOperatingSystem = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so an unknown agent OS does not stop the
                // restore by itself.
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                     "Cannot get OS details - HostOperatingSystem in backup history will be empty",
                     ex);
            }

            RestoreProvider.CheckVersionCompatibility(agentOperatingSystem, SessionVm.HostOperatingSystem);
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Version Compatibility checked");

            Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                 $"MainRestorePath: {OffsiteRestoreParameters.MainRestorePath}");
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                 $"VhdRestorePath: {OffsiteRestoreParameters.VhdRestorePath}");

            // Compared before either path is rewritten by CheckRestoreLocation, so the test is
            // between the values given in the parameters. The comparison ignores case, so "D:\VMs"
            // and "d:\vms" count as the same.
            var sameMainAndVhdPaths =
                OffsiteRestoreParameters.MainRestorePath.Equals(OffsiteRestoreParameters.VhdRestorePath,
                                                                 StringComparison.OrdinalIgnoreCase);
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                 $"Path {(sameMainAndVhdPaths ? "matches" : "does not match")}");
            OffsiteRestoreParameters.MainRestorePath = RestoreProvider.CheckRestoreLocation(
                OffsiteRestoreParameters.MainRestorePath, OffsiteRestoreParameters.NewRestoreVmName);
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                 $"MainRestorePath set to: {OffsiteRestoreParameters.MainRestorePath}");

            // When both paths matched, the VHD path reuses the already-checked main path instead
            // of being checked again, so the two stay identical.
            OffsiteRestoreParameters.VhdRestorePath = sameMainAndVhdPaths == false
                                                       ? RestoreProvider.CheckRestoreLocation(
                                                            OffsiteRestoreParameters.VhdRestorePath, OffsiteRestoreParameters.NewRestoreVmName)
                                                       : OffsiteRestoreParameters.MainRestorePath;
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                 $"VhdRestorePath set to: {OffsiteRestoreParameters.VhdRestorePath}");

            // Original paths of every session file, passed with both resolved restore paths to the
            // child-location check.
            var restoreSourcePaths = SessionVm.Files.Select(sessionVmFile => sessionVmFile.OriginalFilePath).ToList();
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                 $"{restoreSourcePaths.Count} restore source paths found");

            RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(restoreSourcePaths,
                                                                            OffsiteRestoreParameters
                                                                                .MainRestorePath,
                                                                            OffsiteRestoreParameters
                                                                                .VhdRestorePath);
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                 "Restore Location Child of Original Restore Location Completed");

            var vssLogPath = ProviderFactory.GetVssLogPath("OFFRESTORE");
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                $"Vss log file to use = {vssLogPath}");

            // Receives newGuid and the resolved main restore path, so it must be created after the
            // path rewriting above.
            vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(newGuid,
                                                                               OffsiteRestoreParameters
                                                                                   .MainRestorePath,
                                                                               vssLogPath,
                                                                               Logger);
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "VSS Restore Provider Retrieved");

            // The free space check is skipped when either the parameter override is set or the
            // override file exists under the profile override folder.
            if (!OffsiteRestoreParameters.FreeSpaceOverride)
            {
                if (!FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent,
                                                  FileAndFolderNames.OverrideFreeSpaceFile)))
                {

                    Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                         "FreeSpaceOverride is false. Calculating Sum Original Size");
                    // A long total of OriginalSize across all session files. For example, files of
                    // 40 GB and 2 MB give one sum that is checked against both restore paths.
                    long sumOfOriginalSizes = 0;
                    foreach (SessionVmFile sessionVmFile in SessionVm.Files)
                    {
                        sumOfOriginalSizes += sessionVmFile.OriginalSize;
                    }

                    RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider,
                                                    vssRestoreProvider,
                                                    OffsiteRestoreParameters
                                                        .MainRestorePath,
                                                    OffsiteRestoreParameters
                                                        .VhdRestorePath,
                                                    sumOfOriginalSizes);
                    Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Check Free Space completed");
                }
            }
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Platform Specific Completed");
        }


        /// <summary>
        /// Runs the base post-restore work first, then the shared Hyper-V steps. Failures from the
        /// shared steps are recorded as messages rather than thrown.
        /// </summary>
        protected override void PostOffsiteRestoreOperations()
        {
            base.PostOffsiteRestoreOperations();

            string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Post restore operations...");

            Exception caughtException;
            Exception caughtExceptionFileTimeStamping;
            // Reports its failures through the two out parameters instead of throwing, so the
            // timestamping failure can be handled separately from the main one.
            sharedRestoreOperations.PostRestoreMethods(newGuid,
                                                        vssMetadata,
                                                        OffsiteRestoreParameters,
                                                        restoredFileList,
                                                        substitutions,
                                                        vssRestoreProvider,
                                                        out caughtException,
                                                        out caughtExceptionFileTimeStamping);
            if (caughtException != null)
            {
                // A general post-restore failure is added to the job as an error message built
                // from the exception.
                AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                                        caughtException,
                                                                        Job.ID,
                                                                        ErrorMessageOperationType.OffSiteRestore),
                                 false);
            }

            if (caughtExceptionFileTimeStamping != null)
            {
                // A timestamping failure is downgraded to a warning without stack trace details,
                // and it sets WarningIcon so the job shows a warning.
                var errorMessageFileTimeStamping =
                    ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                            caughtExceptionFileTimeStamping,
                                                            Job.ID,
                                                            ErrorMessageOperationType.OffSiteRestore,
                                                            withStackTraceDetails:false);
                errorMessageFileTimeStamping.Severity = ErrorMessageSeverity.Warning;
                WarningIcon = true;
                AddErrorMessage(errorMessageFileTimeStamping, false);
            }
        }


        /// <summary>
        /// Transfers every session file to its destination one at a time. Any failure, abort or
        /// unexpected result ends the loop, and the finally block then deletes the files already
        /// restored before the exception continues outward.
        /// </summary>
        protected override void RestoreFiles()
        {
            Exception silenceCaughtException = null;
            string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Entered RestoreFiles...");
            // Returns the default GUID and fills vssMetadata by ref; errors come back through the
            // ref exception instead of being thrown.
            defaultGuid = ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(
                SessionVm.GuestOsRestoreExtraInfo, Job.VirtualMachineSystemId,
                OffsiteRestoreParameters.MainRestorePath, ref vssMetadata, ref silenceCaughtException, Logger);

            // The returned error is wrapped with the code string as its message and thrown before
            // any file is touched.
            if (silenceCaughtException != null)
            {
                throw new Exception("ALTERR_HYPERVOFFSITERESTORECONTROLLER_002", silenceCaughtException);
            }

            // Checked before the loop so an abort requested during the metadata lookup stops the
            // restore with no files written.
            CheckControllerAbort();
            // Becomes true only after every file has succeeded; the finally block uses it to
            // choose between rollback and success logging.
            var wasKeyClear = false;
       
            try
            {
                Log(methodName, "Starting to process file list...");


                //Get the config files first and then sort them out
                var filesToRestore = SessionVm.Files.Where(backupFile => SourceFileTypes.IsConfigFile(backupFile.OriginalFilePath)).ToList();
                // Non-config files are appended after the config files in their original order.
                // The two predicates are complementary, so each file appears exactly once.
                filesToRestore.AddRange(SessionVm.Files.Where(backupFile => !SourceFileTypes.IsConfigFile(backupFile.OriginalFilePath)));

                // Progress is reset for this phase: the byte total starts at zero and FileTotal is
                // the number of files to restore.
                ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                ProgressObject.Total = 0;
                ProgressObject.FileTotal = filesToRestore.Count;

                SetProgressObject(ProgressObject);

                foreach (var backupFile in filesToRestore)
                {
                    CheckControllerAbort();

                    // The destination path is computed from the restore parameters, the
                    // substitutions and both GUIDs for this backup file.
                    var destFile = sharedRestoreOperations.GetDestFile(OffsiteRestoreParameters,
                                                                        substitutions,
                                                                        backupFile.LocalBackupFilePath,
                                                                        backupFile.OriginalFilePath,
                                                                        newGuid,
                                                                        defaultGuid);

                    // A log region is opened per file and closed in the finally block, so regions
                    // stay balanced even when a transfer throws.
                    var startRegionLabel = Logger.GetTypeMethodLabel(GetType().ToString(),
                                                                      System.Reflection.MethodBase.GetCurrentMethod().Name);
                    Logger.StartRegion(startRegionLabel, "Processing restore of file: " + backupFile.LocalBackupFilePath);
                    try
                    {
                        Log(methodName, "Backup location = " + backupFile.FileNameWithoutTimestamp);

                        //Sets Progress Info
                        ProgressObject.FileCurrent++;
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = true;
                        ProgressObject.CurrentFilePath = backupFile.LocalBackupFilePath;
                        ProgressObject.ShowingCurrentInBytes = false;
                        SetProgressObject(ProgressObject);

                        // Client-side WCF options identify the file to the server by session, VM
                        // and file IDs over the WAN connection details.
                        var wcfOptions = new DataTransferProperties.WcfOptions
                                         {
                                             ServerSide = false,
                                             ServerBackupLocation = ServerBackupLocation,
                                             PushToClient = null,
                                             WanConnectionDetails = ConnectionDetails,
                                             SessionId = SessionId,
                                             VmId = SessionVm.ID,
                                             FileId = backupFile.ID
                                         };

                        //For Deltas use a temp location...
                        IPersistentTemporaryFolderProvider temporaryFolderProvider = SourceFileTypes.IsFileDeltaType(
                           backupFile.OriginalFilePath)
                                                                                ? ProviderFactory
                                                                                    .GetIPersistentTempFolderProvider(
                                                                                         Logger,
                                                                                         FileAndFolderNames
                                                                                             .DataTransferTemp)
                                                                                : null;

                        //For Valid Backup Sets should also cant hurt VSS Restores
                        var treatment =
                            TreatmentType.XorCompression | TreatmentType.LzmaCompression |
                            TreatmentType.FileDelta;

                        // Delta files get the persistent temp folder path and other files get an
                        // empty string. Checksum verification follows the restore parameters.
                        var dtDescriptor = DataTransferDescriptor.GetRestoreDescriptor(String.Empty, destFile,
                                                                                        SourceFileTypes
                                                                                            .IsFileDeltaType(
                                                                                                 backupFile.OriginalFilePath),
                                                                                        SessionVm.VersionTimeStamp, treatment,
                                                                                        temporaryFolderProvider == null ? String.Empty : temporaryFolderProvider.FolderPath,
                                                                                        DecryptionKey, String.Empty, false,
                                                                                        OffsiteRestoreParameters
                                                                                           .RestoreWithChecksumVerifications,
                                                                                        wcfOptions,
                                                                                        ProviderFactory.PathTimestampProvider,
                                                                                        Logger);

                        // A new provider is created for each file from that file's descriptor.
                        IDataTransferProvider dtProvider =
                            ProviderFactory.GetDataTransferProviderInstance(dtDescriptor);

                        // The handler is subscribed before ProcessFile starts, so early progress
                        // events are not missed.
                        dtProvider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;
                        dtProvider.ProcessFile(methodName);

                        BaseResult result;
                        do
                        {
                            // Each pass sleeps one second, pushes progress, reads the result and
                            // checks for abort. Even a transfer that finishes at once costs one
                            // sleep; one taking 3.5 seconds takes four passes.
                            System.Threading.Thread.Sleep(1000);

                            var dtProgress = dtProvider.GetProgress();
                            CommonDtProgressHandler(dtProgress);
                            result = dtProvider.GetResult();

                            CheckControllerAbort();
                        } while (result == BaseResult.Processing);

                        // The handler is unsubscribed once the result is known, so this provider
                        // no longer drives progress.
                        dtProvider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;

                        // The connection is refreshed after every transfer, whatever its result,
                        // before the result is acted on.
                        RestoreProvider.RefreshConnection(ProviderFactory.DriveProvider, VmBackupFolder);

                        switch (result)
                        {
                            case BaseResult.Success:
                            {

                                // Only successful files are recorded, so rollback never deletes a
                                // destination this run did not write.
                                restoredFileList.Add(destFile);
                                if (temporaryFolderProvider != null)
                                {
                                    // The delta temp folder is removed only on success; on failure
                                    // the exception leaves the folder in place.
                                    temporaryFolderProvider.Delete();
                                }

                                break;
                            }
                            case BaseResult.Failed:
                            {
                                // Rethrows the provider's own exception, ending the loop and
                                // triggering rollback.
                                throw dtProvider.GetException();
                            }
                            case BaseResult.Aborted:
                            {
                                // An aborted transfer surfaces as a cancellation, which also
                                // triggers rollback.
                                throw new OperationCanceledException();
                            }
                            default:
                            {
                                // Any result other than the three handled ones is treated as an
                                // error.
                                throw new ArgumentOutOfRangeException();
                            }
                        }
                    }
                    finally
                    {
                        // Closes the region opened for this file, on both the success and the
                        // exception path.
                        var startLabel = Logger.GetTypeMethodLabel(GetType().ToString(), methodName);
                        Logger.EndRegion(startLabel, "");
                    }
                }
                //Set Controller finished because nothing failed
                wasKeyClear = true;
            
            }
            finally
            {
                // Rolls back by deleting every recorded file. Each delete failure is logged and
                // swallowed so the remaining files are still attempted, and the original exception
                // keeps propagating after this block.
                if (!wasKeyClear)
                {
                    Log(methodName, "Restore Failure, deleting Files");
                    foreach (var filePath in restoredFileList)
                    {
                        Log(methodName, "Deleting: " + filePath);
                        try
                        {
                            FileOp.SafeDelete(filePath);
                        }
                        catch (Exception ex)
                        {
                            Log(methodName, "Exception when deleting file", ex);
                            //Silence Any Exceptions
                        }
                    }
                }
                else
                {
                    // On success every restored path is logged, and the list is kept for
                    // post-restore.
                    Log(methodName, "RestoreDirectory Success");
                    foreach (string path in restoredFileList)
                    {
                        Log(methodName, $"Copied File: {path}");
                    }
                }
            }
        }

        /// <summary>
        /// Forwards non-null progress to the same handler the polling loop uses, so pushed and
        /// polled progress are treated alike.
        /// </summary>
        private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            if (e.DataTransferProgress != null)
            {
                CommonDtProgressHandler(e.DataTransferProgress);
            }
        }
    }
}
