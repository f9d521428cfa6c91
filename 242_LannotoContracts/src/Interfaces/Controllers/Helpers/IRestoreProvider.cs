/*
 * Groups checks made around a restore. They cover the restore location for a VM name, free space
 * across the main and VHD restore paths, whether the restore paths lie under the original source
 * paths, and host operating system compatibility.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Interfaces.Controllers.Helpers
{
    public interface IRestoreProvider
    {
        string CheckRestoreLocation(string path, string vmName);
        /// <summary>
        /// Takes both a drive provider and a VSS restore provider, with the main and VHD paths and
        /// a single total size.
        /// </summary>
        void CheckFreeSpace(IDriveProvider driveProvider, IVssRestoreProvider vssRestoreProvider, string mainRestorePath, string vhdRestorePath, long totalSizeRequired);
        void CheckForRestoreLocationChildOfOriginalLocation(List<string> restoreFileSourcePathList, string mainRestorePath, string vhdRestorePath);
        void CheckVersionCompatibility(HostOperatingSystemType currentOsType, HostOperatingSystemType hostOperatingSystemType);
        /// <summary>
        /// This overload takes a BackupHistory in place of the backed-up host operating system
        /// type.
        /// </summary>
        void CheckVersionCompatibility(HostOperatingSystemType currentOsType, BackupHistory backupHistory);
        void RefreshConnection(IDriveProvider driveProvider, string backupFolderPath);
    }
}
