/*
 * Validates and prepares the target of a restore, then gives the Hyper-V steps that build a
 * virtual machine from the restored disks. The checks run first: the host OS against UEFI support,
 * the restore folder (which gets a unique name and is created), and free space for a disk,
 * file-level or offsite restore. Several path helpers map the local RestoreLocation.Path to the
 * folder and .vhdx paths a restore writes to. For a VM restore on a remote host, these paths go
 * through that host's admin share. The remaining methods repair a restored Server 2008 R2 image
 * offline or pass VM creation, network adapters and disk attachment to the IHyperOperations
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.IO;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Resources.Strings;

#nullable enable
namespace Lannoto.WindowsAgent.Providers.Controller
{
    public class RestoreHelpers
    {
        /// <summary>
        /// Receives Info and Error calls from the checks and from the 2008 R2 boot fix.
        /// </summary>
        private readonly ITraceSource logger;
        /// <summary>
        /// Turns the version timestamp into the text part of the restore folder name.
        /// </summary>
        private readonly ITimeStamps timeStamps;
        /// <summary>
        /// Supplies MountsFolder, under which the 2008 R2 boot fix mounts the restored image.
        /// </summary>
        private readonly IFolderPaths folderPaths;
        /// <summary>
        /// Receives every virtual disk and VM operation; the last four methods only delegate to it.
        /// </summary>
        private readonly IHyperOperations hyperOperations;

        public RestoreHelpers(IHyperOperations hyperOperations, ITimeStamps timeStamps, IFolderPaths folderPaths, ITraceSource? logger)
        {
            this.timeStamps = timeStamps;
            this.folderPaths = folderPaths;
            this.hyperOperations = hyperOperations;
            this.logger = logger;
        }

        /// <summary>
        /// Server 2008 R2 passes only for non-UEFI machines; 2012, 2012 R2 and 2016 always pass.
        /// Any other OS type throws TargetHostOsNotSupported.
        /// </summary>
        internal void CheckVersionCompatibility(HostOperatingSystemTypes targetOsType, bool machineRequiresUefi)
        {
            if (targetOsType == HostOperatingSystemTypes.WindowsServer2008R2)
            {
                if (machineRequiresUefi)
                {
                    throw new LannotoError("CannotRestoreUefiBasedMachine", typeof(WindowsAgentStrings));
                }

            }
            else if (targetOsType != HostOperatingSystemTypes.WindowsServer2012 && targetOsType != HostOperatingSystemTypes.WindowsServer2012R2 && targetOsType != HostOperatingSystemTypes.WindowsServer2016)
            {
                throw new LannotoError("TargetHostOsNotSupported", typeof(WindowsAgentStrings));
            }
        }

        /// <summary>
        /// Mutates restoreParameters.RestoreLocation.Path so it points at a new, unique folder
        /// ending in a backslash, and creates that folder. Call it before the path helpers below,
        /// which build on the updated Path.
        /// </summary>
        internal void CheckRestoreLocation(RestoreParameters restoreParameters, string restoreMachineName)
        {
            // The trailing backslash makes later Path.Combine calls and the Substring(3) in
            // GetRestoreBasePath see a consistent form.
            if (!restoreParameters.RestoreLocation.Path.EndsWith(@"\"))
            {
                restoreParameters.RestoreLocation.Path = restoreParameters.RestoreLocation.Path + @"\";
            }

            var locationDetails = restoreParameters.RestoreLocation;

            if (locationDetails.LocationType == LocationType.NetworkShare)
            {
                NetworkHelpers.OpenNetworkShare(locationDetails);
            }
            else
            {
                var restoreRootDrive = GetRestoreRootDrive(restoreParameters);

                // Only a VM restore can resolve to a UNC root. On a local host GetNetworkShare
                // returns an empty root, and for a plain disk restore the root is a drive such as
                // "E:\", so no share is opened in those cases.
                if (!string.IsNullOrEmpty(restoreParameters.RestoreVmName) && restoreRootDrive.IsNetworkLocation())
                {
                    var hostConnectionDetails = restoreParameters.RestoreToHost.HostConnectionDetails;
                    if (hostConnectionDetails != null)
                    {
                        NetworkHelpers.OpenNetworkShare(restoreRootDrive, hostConnectionDetails.Domain, hostConnectionDetails.Username, hostConnectionDetails.Password);
                    }
                }
            }

            var versionTimestamp = restoreParameters.VersionTimestamp.ToLocalTime();

            // Make sure no file conflicts between restores
            var restoreFolderName = restoreMachineName + @"-" + timeStamps.GetPlainTimestampString(versionTimestamp);
            // For a VM restore to a remote host this is the admin-share form of the path, so the
            // existence test below checks the host's disk and not the agent's.
            var restoreBasePath = Path.Combine(GetRestoreBasePath(restoreParameters), restoreFolderName);

            logger.Info(@"Restore folder = " + restoreBasePath.MaskEveryTwoCharacters(), this, nameof(CheckRestoreLocation));

            // Finds the first free suffix. If "E:\R\SRV1-T" and "E:\R\SRV1-T (1)" both exist, the
            // loop stops at counter 2 with "E:\R\SRV1-T (2)".
            int counter = 0;
            string testBasePath = restoreBasePath;
            while (Directory.Exists(testBasePath.Fix()))
            {
                testBasePath = string.Format("{0} ({1})", restoreBasePath, ++counter);
            }

            // Appends the same folder name to the unmapped local path, so Path stays in
            // drive-letter form while the directory test above may have used the share form.
            restoreParameters.RestoreLocation.Path = Path.Combine(restoreParameters.RestoreLocation.Path, restoreFolderName);

            if (counter > 0)
            // A folder already exists at this path, so we defined the folder name above
            {
                restoreParameters.RestoreLocation.Path += string.Format(@" ({0})", counter);
            }
            if (!restoreParameters.RestoreLocation.Path.EndsWith(@"\"))
            {
                restoreParameters.RestoreLocation.Path += @"\";
            }
            logger.Info(@"Final restore folder = " + restoreParameters.RestoreLocation.Path.MaskFilePaths(), this, nameof(CheckRestoreLocation));
            // GetRestoreBasePath is re-evaluated on the updated Path, so the folder it creates
            // matches the free candidate found above.
            Directory.CreateDirectory(GetRestoreBasePath(restoreParameters).Fix());
        }

        /// <summary>
        /// Strips every "Disk " occurrence and parses the rest. For example, "Disk 3" gives 3.
        /// int.Parse throws FormatException when the remainder is not an integer.
        /// </summary>
        public int GetDiskIndexFromDiskIdentifier(string diskIdentifier)
        {
            diskIdentifier = diskIdentifier.Replace(@"Disk ", @"");
            return int.Parse(diskIdentifier);
        }

        /// <summary>
        /// Adds up the used space (capacity minus free space) of each volume on the disks chosen by
        /// restoreParameters.DiskIndexes, skipping volumes named in ExcludedVolumes. Then it adds
        /// freeSpaceLeeway and checks that RestoreLocation.Path has room. Example: used space of
        /// 100 and 50 on two selected volumes, with the default leeway, requires 150 + 2147483648.
        /// </summary>
        internal void CheckFreeSpace(BackupResultEntry resultToRestore, Guid realmId, RestoreParameters restoreParameters, IStore storeProvider, CancellationToken cancellationToken, ulong freeSpaceLeeway = 2147483648L)
        {
            var requiredSpace = 0UL;
            foreach (DiskResult diskToRestore in resultToRestore.DiskResults)
            {
                var diskIndex = GetDiskIndexFromDiskIdentifier(diskToRestore.DiskIdentifier);
                // Disks in the backup result whose index was not selected add nothing and their
                // metadata is not downloaded.
                if (restoreParameters.DiskIndexes.Contains(diskIndex))
                {
                    string downloadedMetadataPath = storeProvider.GetMetadataFilePath(realmId, diskToRestore.DiskIdentifier, resultToRestore.VersionTimestamp);
                    // Each selected disk's metadata file is downloaded to the store's local path,
                    // because the volume figures are read from that file. A false return stops the
                    // check with an exception.
                    if (!storeProvider.DownloadMetadataFile(diskToRestore.DiskIdentifier, realmId, resultToRestore.VersionTimestamp, downloadedMetadataPath, restoreParameters.DecryptionKey, cancellationToken, true))
                    {
                        throw new Exception("Failed to download metadata file for " + diskToRestore.DiskIdentifier + ".");
                    }

                    var volumesAvailableForRestore = storeProvider.MetadataOperations.GetVolumesAvailableForRestore(downloadedMetadataPath, false);
                    foreach (var volume in volumesAvailableForRestore)
                    {
                        // The exclusion match ignores case, so "c:" excludes a volume named "C:".
                        if (!restoreParameters.ExcludedVolumes.Contains(volume.VolumeName, StringComparer.OrdinalIgnoreCase))
                        {
                            requiredSpace += (ulong)(volume.ActualVolumeCapacity - volume.FreeSpace);
                        }
                    }
                }
            }

            requiredSpace += freeSpaceLeeway;
            FreeSpaceHelpers.CheckFreeSpace(restoreParameters.RestoreLocation.Path, requiredSpace, logger, this);
        }

        /// <summary>
        /// For a file-level restore the caller supplies the total size, and only the leeway is
        /// added before the check.
        /// </summary>
        internal void CheckFreeSpaceFlr(ulong totalFileSize, FileRestoreParameters restoreParameters, ulong freeSpaceLeeway = 2147483648L)
        {
            totalFileSize += freeSpaceLeeway;
            FreeSpaceHelpers.CheckFreeSpace(restoreParameters.RestoreLocation.Path, totalFileSize, logger, this);
        }

        /// <summary>
        /// Unlike CheckFreeSpace, this counts every volume in every offsite metadata file, with no
        /// disk selection or volume exclusion, and locates the files by jobId.
        /// </summary>
        internal void CheckFreeSpaceAos(Guid jobId, OffsiteRestoreParameters offsiteRestoreParams, IStore storeProvider, ulong freeSpaceLeeway = 2147483648L)
        {
            var requiredSpace = 0UL;
            var fileIds = storeProvider.GetMetadataFileIdsAos();
            foreach (string fileId in fileIds)
            {
                string downloadedMetadataPath = storeProvider.GetMetadataFilePath(jobId, fileId, offsiteRestoreParams.VersionTimestamp);
                if (!storeProvider.DownloadMetadataFileAos(fileId, downloadedMetadataPath))
                {
                    throw new Exception("Failed to download metadata file for " + fileId + ".");
                }

                var volumesAvailableForRestore = storeProvider.MetadataOperations.GetVolumesAvailableForRestore(downloadedMetadataPath, false);
                foreach (var volume in volumesAvailableForRestore)
                {
                    requiredSpace += (ulong)(volume.ActualVolumeCapacity - volume.FreeSpace);
                }
            }

            requiredSpace += freeSpaceLeeway;
            FreeSpaceHelpers.CheckFreeSpace(offsiteRestoreParams.RestoreLocation.Path, requiredSpace, logger, this);
        }

        /// <summary>
        /// Builds the admin share of the restore drive on the target host, for example "\\hv01\E$"
        /// when the drive letter of Path is E. A local host gets an empty string.
        /// </summary>
        internal string GetNetworkShare(RestoreParameters restoreParameters)
        {
            // Do nothing if it's a local machine because PowerShell doesn't like local admin shares.
            if (NetworkHelpers.IsLocalMachine(restoreParameters.RestoreToHost.HostAddress))
            {
                return "";
            }
            return string.Format(@"\\{0}\{1}$", restoreParameters.RestoreToHost.HostAddress, BasicPathOps.GetDriveLetter(restoreParameters.RestoreLocation.Path));

        }

        /// <summary>
        /// Always uses the local drive-letter path, never the share form. A VM restore adds a
        /// subfolder named after the escaped VM name, for example "E:\R\SRV1-T\web-01\Disk 0.vhdx".
        /// </summary>
        internal string GetLocalVhdPath(RestoreParameters restoreParameters, string diskIdentifier)
        {
            string basePath = restoreParameters.RestoreLocation.Path;
            if (string.IsNullOrEmpty(restoreParameters.RestoreVmName))
            {
                return Path.Combine(basePath, diskIdentifier + @".vhdx");
            }
            string escapedVmName = GetEscapedVmName(restoreParameters.RestoreVmName);
            return Path.Combine(basePath, escapedVmName, diskIdentifier + @".vhdx"); // VM restore
        }

        /// <summary>
        /// Gives "X:\" for a plain disk restore. For a VM restore it gives the host's admin share,
        /// or an empty string when the host is local.
        /// </summary>
        internal string GetRestoreRootDrive(RestoreParameters restoreParameters)
        {
            var locationDetails = restoreParameters.RestoreLocation;

            var root = string.Format(@"{0}:\", BasicPathOps.GetDriveLetter(locationDetails.Path));
            if (!string.IsNullOrEmpty(restoreParameters.RestoreVmName))
            {
                root = GetNetworkShare(restoreParameters);
            }
            return root;
        }

        /// <summary>
        /// For a remote VM restore, the first three characters ("E:\") are replaced by the share.
        /// So "E:\R\" becomes "\\hv01\E$\R\". This expects Path to begin with a drive root.
        /// </summary>
        internal string GetRestoreBasePath(RestoreParameters restoreParameters)
        {
            var basePath = restoreParameters.RestoreLocation.Path;

            if (!string.IsNullOrEmpty(restoreParameters.RestoreVmName))
            {
                string networkShare = GetNetworkShare(restoreParameters);
                if (!string.IsNullOrEmpty(networkShare))
                {
                    basePath = System.IO.Path.Combine(networkShare, basePath.Substring(3));
                }
            }
            return basePath;
        }

        /// <summary>
        /// Replaces each of these nine characters with "-", so "web:01/a" becomes "web-01-a". The
        /// result is used as a single folder name.
        /// </summary>
        internal string GetEscapedVmName(string vmName)
        {
            var replacers = new List<string>
            {
                ":",
                "?",
                "/",
                @"\",
                "<",
                ">",
                "*",
                "|",
                "\""
            };

            string escapedVmName = vmName;
            foreach (string replacer in replacers)
            {
                escapedVmName = escapedVmName.Replace(replacer, "-");
            }
            return escapedVmName;
        }

        /// <summary>
        /// Unlike GetLocalVhdPath, this starts from GetRestoreBasePath, so a remote VM restore gets
        /// a share path the agent can reach.
        /// </summary>
        internal string GetRestoreFolder(RestoreParameters restoreParameters)
        {
            var restorePath = GetRestoreBasePath(restoreParameters);
            if (!string.IsNullOrEmpty(restoreParameters.RestoreVmName))
            {
                // For VM restore we need to use the VM name as part of the path
                string escapedVmName = GetEscapedVmName(restoreParameters.RestoreVmName);
                restorePath = Path.Combine(restorePath, escapedVmName);
            }

            return restorePath;
        }

        /// <summary>
        /// Adds "&lt;diskIdentifier&gt;.vhdx" to GetRestoreFolder, for example
        /// "\\hv01\E$\R\SRV1-T\web-01\Disk 0.vhdx".
        /// </summary>
        internal string GetRestorePath(RestoreParameters restoreParameters, string diskIdentifier)
        {
            var restorePath = GetRestoreFolder(restoreParameters);

            restorePath = Path.Combine(restorePath, diskIdentifier + ".vhdx");

            return restorePath;
        }

        /// <summary>
        /// Mounts the restored image, loads its SYSTEM hive as HKLM\OFFLINE and edits it, then
        /// unloads the hive and dismounts with Save. Any exception is logged and not rethrown, so
        /// the restore goes on without the fix. The mount folder is removed at the end in every
        /// case.
        /// </summary>
        internal void DoWindowsServer2008R2BootFix(RestoreParameters restoreParameters, DiskSpecificRestoreDetails diskSpecificRestoreDetails)
        {
            // The raw VM name is used here, not GetEscapedVmName.
            var mountDirPath = Path.Combine(folderPaths.MountsFolder, restoreParameters.RestoreVmName);
            Directory.CreateDirectory(mountDirPath);
            try
            {
                using (PowerShell powershell = PowerShellHelpers.CreateSession(logger))
                {
                    // Index 1 selects the first image in the file named by RestorePath.
                    PowerShellHelpers.RunPsCommand(powershell, "Mount-WindowsImage", new Dictionary<string, string>()
                {
                    {"ImagePath", diskSpecificRestoreDetails.RestorePath ?? ""},
                    {"Path", mountDirPath},
                    {"Index", "1"}
                }, logger, this);

                    try
                    {
                        // Single quotes are doubled because the hive path is put inside a
                        // single-quoted argument in the shell command.
                        var systemHivePath = (mountDirPath + @"\Windows\System32\Config\SYSTEM").Replace("'", "''");
                        PowerShellHelpers.RunShellCommand(powershell, @"reg load HKLM\OFFLINE '" + systemHivePath + "'", logger, this);
                        try
                        {
                            // In ControlSet001, intelide's Start is set to 0 and pciide's Start to
                            // 3. Renaming bootstat.dat leaves the original file out of the way on
                            // the next boot.
                            PowerShellHelpers.RunShellCommand(powershell, @"reg add HKLM\OFFLINE\ControlSet001\services\intelide /v Start /t REG_DWORD /d 0 /f", logger, this);
                            PowerShellHelpers.RunShellCommand(powershell, @"reg add HKLM\OFFLINE\ControlSet001\services\pciide /v Start /t REG_DWORD /d 3 /f", logger, this);
                            PowerShellHelpers.RunPsCommand(powershell, "Rename-Item", new Dictionary<string, string>()
                {
                    {@"Path", mountDirPath+@"\Windows\bootstat.dat"},
                    {"NewName", @"bootstat_.dat"}
                }, logger, this);
                        }
                        finally
                        {
                            // The hive has to be unloaded before dismounting, or the hive file stays in
                            // use and the image cannot be saved. A failed shell command leaves its
                            // script in the session, so the session is emptied first.
                            powershell.Commands.Clear();
                            PowerShellHelpers.RunShellCommand(powershell, @"reg unload HKLM\OFFLINE", logger, this);
                        }
                    }
                    finally
                    {
                        // Cleared for the same reason as before the unload, so leftover commands
                        // don't run with Dismount-WindowsImage.
                        powershell.Commands.Clear();
                        PowerShellHelpers.RunPsCommand(powershell, "Dismount-WindowsImage", new Dictionary<string, string>()
                {
                    {"Path", mountDirPath},
                    {"Save", ""}
                }, logger, this);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("", ex, this, nameof(DoWindowsServer2008R2BootFix));
            }
            finally
            {
                // This delete is not recursive, so it only succeeds once the dismount has left the
                // folder empty.
                Directory.Delete(mountDirPath);
            }
        }

        /// <summary>
        /// Passes straight through to hyperOperations. The fixedDisk flag defaults to false.
        /// </summary>
        internal Stream OpenVirtualDisk(string restorePath, long streamLength, int blockSize, int sectorSize, bool fixedDisk = false)
        {
            return hyperOperations.OpenVirtualDisk(restorePath, streamLength, blockSize, sectorSize, fixedDisk);
        }

        /// <summary>
        /// RestoreLocation.Path here is the unique folder set by CheckRestoreLocation, in
        /// drive-letter form. The string returned by hyperOperations.CreateVirtualMachine is passed
        /// back unchanged.
        /// </summary>
        internal string CreateVm(RestoreParameters restoreParameters, bool gen2Vm)
        {
            var restorePath = restoreParameters.RestoreLocation.Path;
            return hyperOperations.CreateVirtualMachine(restoreParameters.RestoreVmName, restorePath, restoreParameters.RestoreVmMemory, gen2Vm, restoreParameters.RestoreToHost);
        }

        internal void CreateNetworkAdapter(string vmGuid, Host host)
        {
            hyperOperations.CreateNetworkAdapter(vmGuid, host);
        }

        /// <summary>
        /// The whole list of per-disk restore details goes to hyperOperations in one
        /// ManageVirtualDisks call, together with the generation flag.
        /// </summary>
        internal void AttachDisks(string vmGuid, bool gen2Vm, Host host, List<DiskSpecificRestoreDetails> diskSpecificRestoreDetails)
        {
            this.hyperOperations.ManageVirtualDisks(vmGuid, gen2Vm, host, diskSpecificRestoreDetails);
        }
    }
}
