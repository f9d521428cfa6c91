/*
 * Restores a Hyper-V virtual machine's backed-up files into the chosen folders by overriding three
 * stages of BaseRestoreController: pre-restore checks, the main data transfer and post-restore
 * fix-ups. The pre-restore stage creates sharedRestoreOperations and vssRestoreProvider, which the
 * later stages use, so it has to run before them. The main stage puts config files first, works
 * out a destination for each file, builds one TargetDescriptor per file and passes them all to a
 * single PrimaryRestore run. If that run fails, every file it wrote is deleted. Backups from
 * Windows Server 2016 hosts follow their own route through restoreMappings2016, while other hosts
 * use the substitutions table, newGuid and the VSS metadata; the post-restore stage applies
 * whichever mapping was built and records the restored VM's id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.ControllersV5;
using Lannoto.Providers.ControllersV7.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Resources.Strings;

//This is a cut-down version of the local Hyper-V restore controller - files are just copied over to
//      the destination folder - there is no rename or final move, thus you wont get the same VSS behaviour as the 
//      simple Restore Controller

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    public class HyperVRestoreController : BaseRestoreController
    {
        private const bool skipCorrupted = true;
        /// <summary>
        /// Set in MainRestoreOperations only for hosts other than Windows Server 2016 and passed to
        /// GetDestFile; on the 2016 route it stays null.
        /// </summary>
        private string defaultGuid;
        /// <summary>
        /// Filled by reference from GetAutorecoverSnapshotDefaultGuid and handed to
        /// PostRestoreMethods later, so both stages work from the same metadata text.
        /// </summary>
        private string vssMetadata;
        /// <summary>
        /// Created once per controller in upper case. It is given to the VSS restore provider and
        /// to destination naming, and is recorded as the restored VM id on the non-2016 route.
        /// </summary>
        private readonly string newGuid;
        /// <summary>
        /// The same table is passed to GetDestFile for every file and then to PostRestoreMethods,
        /// so whatever the per-file calls leave in it carries over into the post-restore stage.
        /// </summary>
        private readonly SortedList<string, string> substitutions;
        /// <summary>
        /// Shared in the same way between GetDestFile2016 and PostRestoreOperations2016 on the
        /// Windows Server 2016 route.
        /// </summary>
        private readonly SortedList<string, string> restoreMappings2016;
        /// <summary>
        /// Filled during RestoreVm. Afterwards it decides which files are deleted on failure or
        /// logged on success, and it is passed to PostRestoreMethods.
        /// </summary>
        private readonly List<string> restoredFileList;
        private SharedRestoreOperations sharedRestoreOperations;
        private IVssRestoreProvider vssRestoreProvider;

        public HyperVRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            newGuid = Guid.NewGuid().ToString().ToUpper();
            substitutions = new SortedList<string, string>();
            restoreMappings2016 = new SortedList<string, string>();
            restoredFileList = new List<string>();
        }

        protected override void PlatformSpecificPreRestoreOperations()
        {
            HostOperatingSystemType osType = HostOperatingSystemType.Unknown;
            try
            {
                // If this lookup throws, osType stays Unknown. The error is logged and the
                // compatibility check below still runs with Unknown.
                osType = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", ex);
            }
            RestoreProvider.CheckVersionCompatibility(osType, BackupHistoryEntry.HostOperatingSystem);
            sharedRestoreOperations = new SharedRestoreOperations(Job, ProviderFactory, Logger);
            //Check whether restore locations unsafe
            bool vhdsAndVmOnSameDirectory = RestoreParameters.MainRestorePath.Equals(RestoreParameters.VhdRestorePath, StringComparison.OrdinalIgnoreCase);
            // The equality test is made before either path is rewritten. When both paths pointed
            // at the same folder, the VHD path is set to the checked main path instead of being
            // checked again, so the two stay identical.
            RestoreParameters.MainRestorePath = RestoreProvider.CheckRestoreLocation(RestoreParameters.MainRestorePath, RestoreParameters.NewRestoreVmName);
            RestoreParameters.VhdRestorePath = !vhdsAndVmOnSameDirectory ? RestoreProvider.CheckRestoreLocation(RestoreParameters.VhdRestorePath, RestoreParameters.NewRestoreVmName) : RestoreParameters.MainRestorePath;
            //Check whether restore locations are children of original locations
            List<string> sourcePaths = RestoreFileList.Select(backupFile => backupFile.SourceFilePath).ToList();
            // Compares every backed-up file's source path against both new locations.
            RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(sourcePaths, RestoreParameters.MainRestorePath, RestoreParameters.VhdRestorePath);
            //NOTE: at this point the destination folders are empty!
            var vssLogPath = ProviderFactory.GetVssLogPath("RESTORE");
            Log(MethodBase.GetCurrentMethod().Name, "Vss log file to use = " + vssLogPath);
            // The provider is bound to newGuid and the already checked main path, so it must be
            // created after the path checks above.
            vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(newGuid, RestoreParameters.MainRestorePath, vssLogPath, Logger);

            // The free-space check is skipped when the restore parameters ask for an override or
            // when the override file exists under the profile's override folder parent.
            if (!RestoreParameters.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                //calculate overall size of all files
                Int64 totalFileSize = 0;
                // Only files that are not excluded are counted, at their original size; for
                // example, included files of 10 GB and 2 GB plus an excluded 5 GB file give a
                // total of 12 GB.
                foreach (BackupFile @file in RestoreFileList.Where(@file => !@file.Excluded))
                {
                    totalFileSize += @file.OriginalSize;
                }
                RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider, RestoreParameters.MainRestorePath, RestoreParameters.VhdRestorePath, totalFileSize);
            }
        }

        protected override void MainRestoreOperations()
        {
            // Stays null unless the metadata provider sets it through its ref parameter.
            Exception ex = null;

            string name = MethodBase.GetCurrentMethod().Name;
            Log(name, "Main restore operations...");


            //Get default vss snapshot guid by:
            //  getting backup vss metadatafile and 
            //  adding alterations from the restore xml 
            if (BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.WindowsServer2016)
            {
                // Only hosts other than Windows Server 2016 take this step; on those hosts
                // defaultGuid and vssMetadata are left unset.
                defaultGuid = ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(
                                        BackupHistoryEntry.GuestOsRestoreExtraInfo,
                                        Job.VirtualMachineSystemId,
                                        RestoreParameters.MainRestorePath,
                                        ref vssMetadata,
                                        ref ex,
                                        Logger);
                if (ex != null)
                {
                    // Wraps the provider's error under a resource code, so the restore stops
                    // before any file is transferred.
                    throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_001", ex);
                }
            }
            CheckControllerAbort();

            // Set true only at the very end of the try block; the finally block below reads it to
            // decide between cleanup and success logging.
            bool success = false;
            try
            {
                Log(name, "Starting to process file list...");
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Total = 0;
                SetProgressObject(ProgressObject);
                //Move config files to the start of the list, as all HyperV specific substitutions are only done to the config files
                //therefore this is more efficient 
                List<BackupFile> newList = RestoreFileList.Where(backupFile => SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)).ToList();
                // Where keeps the original order inside each group: for [a, b, c] where only b is
                // a config file, the new list is [b, a, c].
                newList.AddRange(RestoreFileList.Where(backupFile => !SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)));
                RestoreFileList = newList;
                RestoreDescriptor descriptior = new RestoreDescriptor(RestoreParameters.VersionTime, CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath, EncKey,
                    Logger);
                List<TargetDescriptor> descriptors = new List<TargetDescriptor>();

                ProgressObject.Current = 0;
                ProgressObject.Total = 0;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);

                if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016)
                {
                    //we have a special case when in 2016 to dedup only the file that has more than 1.8 GB size, or the second one (first one might be snapshot!)
                    //but this func does not do that!
                    int countGte18GB = RestoreFileList.Count(x => SourceFileTypes.IsHyperV2016VmFile(x.PlatformFilePath));
                    // Exactly one or two files matching IsHyperV2016VmFile are accepted; any other
                    // count aborts, with the count added after the "|^|" separator of the error
                    // code.
                    if (countGte18GB < 1 || countGte18GB > 2)
                    {
                        throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_004|^|" + countGte18GB);
                    }
                }

                foreach (BackupFile restoreFile in RestoreFileList)
                {

                    CheckControllerAbort();
                    string dest;

                    //2016 ?
                    if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016)
                    {
                        // The destination is looked up through restoreMappings2016 using the
                        // platform path, so the same table must reach PostRestoreOperations2016.
                        dest = sharedRestoreOperations.GetDestFile2016(RestoreParameters,
                                                                       restoreMappings2016,
                                                                       restoreFile.SourceFilePath, //no need to MapLocalPaths here
                                   restoreFile.PlatformFilePath);
                    }
                    else
                    {
                        // The source path is passed for both path arguments, together with newGuid
                        // and defaultGuid.
                        dest = sharedRestoreOperations.GetDestFile(RestoreParameters,
                                                                   substitutions,
                                                                   restoreFile.SourceFilePath,  //no need to MapLocalPaths here
                                                                   restoreFile.SourceFilePath,  //no need to MapLocalPaths here
                                                                   newGuid,
                                                                   defaultGuid);
                    }

                    //10003 sometimes also open and split and exclude
                    if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016 && SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))
                    {
                        // The stored sector size number is cast straight to the VirtualDiskStream
                        // enum.
                        VirtualDiskStream.VhdSectorSize sectorSize = (VirtualDiskStream.VhdSectorSize)restoreFile.VHDSectorSize;

                        // Disk files on the 2016 route get a stream factory built from the file's
                        // block size, sector size and identifier. Each lambda captures its own
                        // restoreFile because the foreach variable is fresh on every pass.
                        descriptors.Add(new TargetDescriptor(
                            restoreFile.SourceFilePath,
                            dest,
                            restoreFile.FinalSize,
                            p => sharedRestoreOperations.Get2016Stream(p,
                                                                       restoreFile.FinalSize,
                                                                       restoreFile.VHDBlockSize,
                                                                       sectorSize,
                                                                       restoreFile.VHDIdentifier)
                            ));
                    }
                    //10004 - add classic disks directly
                    else
                    {
                        // Every other file is read from its platform path and written to the
                        // computed destination at its final size.
                        descriptors.Add(new TargetDescriptor(
                            restoreFile.PlatformFilePath, //...does MapLocalPaths on ConfigFile restoreFiles but not on vmrs files
                            dest,
                            restoreFile.FinalSize));
                    }
                }

                // Taken before the transfer starts; it is stored in the retrospective only when
                // the whole restore succeeds.
                List<string> destFileList = descriptors.Select(x => x.DestinationPath).ToList();

                PrimaryRestore restore = new PrimaryRestore();
                restore.Progress = ProgressObject;
                // Progress reported during the transfer replaces the controller's progress object
                // through OnProgressEvent.
                restore.ProgressEvent += OnProgressEvent;
                ProgressObject.AllowAbort = true;
                SetProgressObject(ProgressObject);


                // The corruption-warning callback is attached only for non-sandbox restores;
                // sandbox runs pass null.
                RestoreContext restoreContext = new RestoreContext(ConfigurationProvider.MaximumCorruptedBlocks, !RestoreParameters.SandboxRestore ? new Action(AddCorruptionWarning) : null);
                ControlEvents events = null;
                try
                {
                    // Created inside the try so that the finally block can unsubscribe and dispose
                    // it even if RestoreVm throws.
                    events = new ControlEvents(this, Logger);
                    events.StateChange += DataTransferProgressEvent;
                    restore.RestoreVm(RepoProvider,
                                      descriptior,
                                      descriptors.ToArray(),
                                      restoredFileList,
                                      events, //*must* be tied-up/closed in the above try-finally manner before we use the pipe client events below or will deadlock
                                      RestoreParameters.SandboxRestore,
                                      false,
                                      restoreContext,
                                      ProviderFactory.GetDataVerificationProvider(null, ConfigurationProvider, descriptior.SessionFolder, Logger),
                                      BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.WindowsServer2016,
                                      true
                        );
                }
                finally
                {
                    if (events != null)
                    {
                        events.StateChange -= DataTransferProgressEvent;
                        events.Dispose();
                    }
                }

                // Abort is switched off once the transfer has finished, and the marquee is shown
                // again for the remaining steps.
                ProgressObject.AllowAbort = false;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);

                ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = newGuid;
                ((RestoreRetrospective)Job.OperationRetrospective).RestoreDestinationFiles = destFileList;
                // Only reached if RestoreVm and everything before it completed without throwing.
                success = true;
            }
            finally
            {
                // On failure, every file listed in restoredFileList is deleted. Each delete has
                // its own try, so one failure is logged without stopping the rest, and the
                // original exception keeps propagating after this block.
                if (!success)
                {
                    Log(name, "Restore Failure, deleting Files");
                    //If restore failed - delete all files, no point in keeping some.
                    foreach (string file in restoredFileList)
                    {
                        Log(name, "Deleting: " + file);
                        try
                        {
                            FileOp.SafeDelete(file);
                        }
                        catch (Exception deleteEx)
                        {
                            Log(name, "Exception when deleting file", deleteEx);
                        }
                    }
                }
                else
                {
                    Log(name, "RestoreDirectory Success");
                    foreach (string file in restoredFileList)
                    {
                        Log(name, "Copied File: " + file);
                    }
                }
            }
        }

        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            // Forwards the dedup engine's progress object unchanged to the controller's progress
            // display.
            SetProgressObject(args.Progress);
        }

        protected override void PostRestoreOperations()
        {
            // The base stage runs first, before any Hyper-V specific fix-ups.
            base.PostRestoreOperations();

            string name = MethodBase.GetCurrentMethod().Name;
            Log(name, "Post restore operations...");

            if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016)
            {
                // The first out value is discarded. The returned id replaces anything set earlier
                // as the restored VM id.
                sharedRestoreOperations.PostRestoreOperations2016(restoreMappings2016, RestoreParameters, out string _, out string newGuid2016);
                ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = newGuid2016;
            }
            else
            {
                // On this route the restored VM id stays the newGuid recorded in
                // MainRestoreOperations; the method reports a fatal error and a warning through
                // two separate out values.
                sharedRestoreOperations.PostRestoreMethods(
                    newGuid,
                    vssMetadata,
                    RestoreParameters,
                    restoredFileList,
                    substitutions,
                    vssRestoreProvider,
                    out Exception errMetadata,
                    out Exception warnMetadata);
                if (errMetadata != null)
                {
                    // A fatal error is added as an error message rather than thrown.
                    AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, errMetadata, Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Fatal, false));
                }
                if (warnMetadata != null)
                {
                    // The message is built with Fatal severity and then lowered to Warning, and
                    // WarningIcon is set before it is added.
                    ErrorMessage msg = ErrorMessageHandler.BuildFromException(DateTime.Now, warnMetadata, Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Fatal, false);
                    msg.Severity = ErrorMessageSeverity.Warning;
                    //this will decide the icon color the restorecomplete page uses
                    WarningIcon = true;
                    AddErrorMessage(msg);
                }
            }
        }
    }
}
