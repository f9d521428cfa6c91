/*
 * Pre-restore checks for a VM restore. They pick a fresh target folder, verify free space, reject
 * a target inside a source folder, and decide whether a backup's host OS or Hyper-V configuration
 * version can be restored on the current host. Each check either returns normally or throws an
 * Exception whose message is an ALTERR code, in one case followed by |^|-separated arguments. The
 * config-version overload queries the supported versions. When that list is unavailable or the
 * backup's version is below 5, it falls back to the private OS compatibility matrix. The class
 * keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using Lannoto.Base.IO;
using static Lannoto.Base.IO.Paths;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Providers.Controllers.Helpers
{
    public class RestoreProvider : IRestoreProvider
    {
        /// <summary>
        /// Checks the restore location and if it does not exist, then it duly create it
        /// </summary>
        /// <returns>Generated folder path</returns>
        public string CheckRestoreLocation(string path, string vmName)
        {
            const string METHODNAME = "CheckRestoreLocation";
            // The VM name is encoded before use, so the folder name and the trace both show the
            // encoded form.
            string encodedVmName = FilenameHelper.EncodeStringIfSpecialCharExists(vmName);
            string folder = Paths.Combine(path, encodedVmName);

            Tracer.Info("Checking restore location: " + path + " for VM: " + encodedVmName, this, METHODNAME);

            // When the plain folder name is free, it is created and returned without any suffix.
            if (!FolderOp.Exists(folder))
            {
                Tracer.Info("Folder does not exist, creating...", this, METHODNAME);
                FolderOp.Create(folder);
                return folder;
            }
            int i = 0;
            string folderWithNPostfix;

            // find if there is an existing counter
            do
            {
                // Counts up from 1 until a free name is found. For example, if VM and VM (1) both
                // exist, VM (2) is created. The counter is formatted with invariant culture.
                folderWithNPostfix = folder + " (" + (++i).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            } while (FolderOp.Exists(folderWithNPostfix));
            Tracer.Info("Creating folder: " + folderWithNPostfix, this, METHODNAME);
            FolderOp.Create(folderWithNPostfix);
            return folderWithNPostfix;
        }

        /// <summary>
        /// Check free space on machine
        /// </summary>
        /// <param name="mainRestorePath">main path for restore</param>
        /// <param name="vhdRestorePath">vhd path for restore</param>
        /// <param name="totalSizeRequired">total file size required</param>
        public void CheckFreeSpace(IDriveProvider driveProvider, IVssRestoreProvider vssRestoreProvider, string mainRestorePath, string vhdRestorePath, long totalSizeRequired)
        {
            const string METHODNAME = "CheckFreeSpace";
            Tracer.Info("Checking free space...", this, METHODNAME);
            // Get available free space in the drive we'll be putting the
            // restored files
            long freeSpace = 0;

            // Add some space for overheads
            totalSizeRequired += (15L * 1024L * 1024L * 1024L);

            // The required total already includes the fixed 15 GiB (16,106,127,360 bytes) overhead
            // added above.
            Tracer.Info("Total space required = " + totalSizeRequired.ToString(), this, METHODNAME);

            long clusterFreeSpace;

            // A true result means the cluster or mount point provider handled the path. A value of
            // -1 means it could not measure, and then both values are set to zero so the
            // comparison below cannot fail. On a false result, the path is treated as a local
            // drive or share and the drive provider supplies the free space.
            if (vssRestoreProvider.GetClusterOrMountPointFreeSpace(vhdRestorePath, out clusterFreeSpace))
            {
                if (clusterFreeSpace != -1)
                {
                    freeSpace = clusterFreeSpace;
                }
                else
                {
                    Tracer.Info("Cannot calculate free space - skipping free space check...", this, METHODNAME);
                    totalSizeRequired = 0;
                    freeSpace = 0;
                }
            }
            else // local drive or share 
            {
                long volumeSize;

                freeSpace = driveProvider.GetFreeSpace(vhdRestorePath, out volumeSize);
            }

            Tracer.Info("Free space available = " + freeSpace.ToString(), this, METHODNAME);


            // Both sizes are converted only to build the error message. Each goes to the largest
            // unit it exceeds, using integer division, so values are truncated. For example,
            // 5,000,000,000 free bytes exceeds 1,073,741,824 and is reported as 4GB. A requirement
            // of exactly the 15 GiB overhead is reported as 15GB.
            if (freeSpace < totalSizeRequired)
            {
                string freeSpaceSize = "bytes";
                string spaceRequiredSize = "bytes";

                if (freeSpace > (1024))
                    freeSpaceSize = "KB";

                if (freeSpace > (1024 * 1024))
                    freeSpaceSize = "MB";

                if (freeSpace > (1024 * 1024 * 1024))
                    freeSpaceSize = "GB";

                switch (freeSpaceSize)
                {
                    case "KB": freeSpace = freeSpace / 1024; break;
                    case "MB": freeSpace = freeSpace / (1024 * 1024); break;
                    case "GB": freeSpace = freeSpace / (1024 * 1024 * 1024); break;
                }

                if (totalSizeRequired > (1024))
                    spaceRequiredSize = "KB";

                if (totalSizeRequired > (1024 * 1024))
                    spaceRequiredSize = "MB";

                if (totalSizeRequired > (1024 * 1024 * 1024))
                    spaceRequiredSize = "GB";

                switch (spaceRequiredSize)
                {
                    case "KB": totalSizeRequired = totalSizeRequired / 1024; break;
                    case "MB": ; totalSizeRequired = totalSizeRequired / (1024 * 1024); break;
                    case "GB": ; totalSizeRequired = totalSizeRequired / (1024 * 1024 * 1024); break;
                }


                freeSpaceSize = freeSpace.ToString() + freeSpaceSize;
                spaceRequiredSize = totalSizeRequired.ToString() + spaceRequiredSize;

                // After the code, the message carries the required size and then the free size,
                // separated by |^|.
                throw new Exception("ALTERR_RESTOREPROVIDER_001|^|" + spaceRequiredSize + "|^|" + freeSpaceSize);
            }
        }

        public void CheckForRestoreLocationChildOfOriginalLocation(List<string> restoreFileSourcePathList, string mainRestorePath, string vhdRestorePath)
        {
            const string METHODNAME = "CheckForRestoreLocationChildOfOriginalLocation";
            Tracer.Info("Checking if restore location is child of original location...", this, METHODNAME);

            foreach (string srcPath in restoreFileSourcePathList)
            {
                // A trailing separator is added so that a folder matches only paths inside it.
                // Without it, a source folder named VMs would also match a restore path under
                // VMsRestore.
                string directory = BasicPathOps.AddSlash(Paths.GetDirectoryName(srcPath));

                // If either restore path lies inside the folder of any source file, the whole
                // check fails.
                if (mainRestorePath.StartsWith(directory) || vhdRestorePath.StartsWith(directory))
                    throw new Exception("ALTERR_RESTOREPROVIDER_002");
            }
        }

        public void CheckVersionCompatibility(HostOperatingSystemType currentOperatingSystem, HostOperatingSystemType hostOperatingSystemType)
        {
            // The public overload never applies the 2016 limit. Only the configuration-version
            // overload can turn it on.
            CheckVersionCompatibility(currentOperatingSystem, hostOperatingSystemType, false);
        }

        private void CheckVersionCompatibility(HostOperatingSystemType currentOperatingSystem, HostOperatingSystemType hostOperatingSystemType, bool limitToWin2016Build1607)
        {
            const string METHODNAME = "CheckVersionCompatibility";
            Tracer.Info($"Checking compatibility of restoring from: {hostOperatingSystemType} to {currentOperatingSystem} limiting to Win2016 build 1607: {limitToWin2016Build1607}", this, METHODNAME);

            // If either side is Unknown, no check is made and only a warning is traced.
            if (currentOperatingSystem != HostOperatingSystemType.Unknown && hostOperatingSystemType != HostOperatingSystemType.Unknown)
            {
                // Restoring onto a Nano Server host is refused, whatever host the backup came
                // from.
                if (currentOperatingSystem == HostOperatingSystemType.WindowsNanoServer ||
                    currentOperatingSystem == HostOperatingSystemType.WindowsNanoServer2016)
                {
                    throw new Exception("ALTERR_RESTOREPROVIDER_403");
                }

                switch (hostOperatingSystemType)
                {
                    case HostOperatingSystemType.WindowsServer2008:
                    case HostOperatingSystemType.WindowsServer2008R2:
                    case HostOperatingSystemType.WindowsServer2012:
                    case HostOperatingSystemType.WindowsServer2012R2:
                    case HostOperatingSystemType.WindowsServer2016:
                        // With the limit on, a backup from these hosts cannot be restored onto a
                        // current host whose enum value is WindowsServer2016 or higher.
                        if (limitToWin2016Build1607 && (int)currentOperatingSystem >= (int)HostOperatingSystemType.WindowsServer2016) //align with InstallerV2 logic
                        {
                            throw new Exception("ALTERR_RESTOREPROVIDER_408");
                        }

                        // Otherwise, the current host's value must be below 50 and no lower than
                        // the backup host's value. A restore may therefore move only to the same
                        // or a later value in this range, and anything else gets 404.
                        if ((int)currentOperatingSystem < 50 && (int)currentOperatingSystem >= (int)hostOperatingSystemType)
                        {
                            break;
                        }

                        throw new Exception("ALTERR_RESTOREPROVIDER_404");
                    case HostOperatingSystemType.UltimateCore:
                    case HostOperatingSystemType.Unbuntu:
                    case HostOperatingSystemType.CentOs:
                    case HostOperatingSystemType.RedHat:
                        // Backups from these hosts need a current host whose enum value is 50 or
                        // more.
                        if ((int)currentOperatingSystem < 50)
                            throw new Exception("ALTERR_RESTOREPROVIDER_405");
                        break;
                    default:
                        // Any other backup host type is accepted after a warning, without further
                        // checks.
                        Tracer.Warn("Ignoring host operating system of: " + hostOperatingSystemType, this, METHODNAME);
                        return;
                }
            }
            else
            {
                Tracer.Warn("One of the operating systems is unknown. Cannot check version compatibility...", this, METHODNAME);
            }
        }


        /// <summary>
        /// Checks the configuration version stored in a backup against those of supported system versions. 
        /// This is not applicable for older backup jobs.
        /// </summary>
        /// <param name="currentOperatingSystem">Operating system that the currently restore is performed.</param>
        /// <param name="backupHistory"><see cref="BackupHistory"/> object containing the configuration version of the backup being restored.</param>
        public void CheckVersionCompatibility(HostOperatingSystemType currentOperatingSystem, BackupHistory backupHistory)
        {
            // The method name is read through reflection for use in the trace calls.
            string method = System.Reflection.MethodBase.GetCurrentMethod().Name;

            var supportedConfigVersions = new List<string>();

            try
            {
                // A ManagementException from the query leaves the list empty, which later forces
                // the old matrix.
                supportedConfigVersions = Lannoto.Providers.HyperV.VirtualMachineSettings.GetHyperVSupportedVmConfigVersions();
            }
            catch (System.Management.ManagementException ex)
            {
                Tracer.Warn("Windows 2008R2 doesn't support V2 calls " + ex.Message + ". Will revert to old compatibility matrix.", this, method);
            }
            Tracer.Info("Checking compatibility Hyper-visor configuration version. \nSupported Versions: \n" + string.Join("\n", supportedConfigVersions), this, method);

            decimal configVersion = new decimal(0);

            // A blank version stays at 0 without a message. An unparsable one is traced and also
            // treated as 0, so both take the old-matrix path below.
            if (!String.IsNullOrWhiteSpace(backupHistory.ConfigurationVersion) &&
                !decimal.TryParse(backupHistory.ConfigurationVersion, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out configVersion))
            {
                Tracer.Info("Couldn't parse " + backupHistory.ConfigurationVersion + ". Defaulting to hyper-v config version 0.", this, method);
                configVersion = new decimal(0);
            }

            //If the query is not supported or the version is older than 5.0(server 2012) than run the old compatiblity check
            if (supportedConfigVersions.Count == 0 || configVersion < new decimal(5))
            {
                Tracer.Info("Configuration version " + backupHistory.ConfigurationVersion + " is being checked using old compatibility matrix", this, method);
                HostOperatingSystemType backupOperatingSystem = backupHistory.HostOperatingSystem;
                // The 2016 limit is applied only when the backup came from WindowsServer2008 or
                // WindowsServer2008R2.
                CheckVersionCompatibility(currentOperatingSystem, backupOperatingSystem, backupOperatingSystem == HostOperatingSystemType.WindowsServer2008 || backupOperatingSystem == HostOperatingSystemType.WindowsServer2008R2);
            }
            else if (supportedConfigVersions.Contains(backupHistory.ConfigurationVersion))
            {
                // The match is on the raw version string, not the parsed number. A version written
                // as 8.0 is accepted only if the list holds that exact text.
                Tracer.Info("Configuration version " + backupHistory.ConfigurationVersion + " is supported.", this, method);
            }
            else
            {
                // A version of 5 or more that the host does not list is refused.
                throw new Exception("ALTERR_RESTOREPROVIDER_407");
            }
        }

        public void RefreshConnection(IDriveProvider driveProvider, string backupFolderPath)
        {
            Tracer.Info("Refreshing connection to: " + backupFolderPath, this, "RefreshConnection");
        }
    }
}
