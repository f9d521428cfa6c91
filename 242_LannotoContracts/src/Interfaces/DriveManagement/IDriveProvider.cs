/*
 * Declares the drive and file-system operations a provider supplies. These cover listing drives,
 * directories and files, and converting between drive letter and volume serial number. They also
 * cover checking a drive's kind and connection, and reporting free space.
 */
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.Hardware;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.DriveManagement
{
    public interface IDriveProvider
    {
        /// <summary>
        /// Besides the bool result, it hands back the new path and two separate flags, one for a
        /// rejected name and one for an existing folder.
        /// </summary>
        bool CreateNewDirectory(string parentPath, string folderName, out string newFolderPath, out bool invalidFolderName,
            out bool folderAlreadyExists);
        LannotoDriveInfo GetDriveInfo(string drivePath, string driveLetter, bool ignoreHiddenOrSystem = true);
        List<LannotoDriveInfo> GetDrivesInfo(bool ignoreHiddenOrSystem = true);
        List<LannotoDirectoryInfo> ListDirectory(string directoryPath, bool ignoreHiddenOrSystem = true);
        List<LannotoFileInfo> ListFiles(string directoryPath, IEnumerable<string> allowedFileExtensions);
        List<LogicalDrive> ListLogicalDrives(bool refreshCache, int refreshTimeout);
        /// <summary>
        /// One lookup serves both keys: the bool chooses whether the string is read as a volume
        /// serial number instead of a drive letter, and it defaults to drive letter.
        /// </summary>
        LogicalDrive GetSingleDrive(string driveLetterOrVolumeSerialNumber, bool volumeSerialNumber = false);
        bool IsDriveUsb(string volumeSerialNumber);
        bool IsDriveRdx(string volumeSerialNumber);
        string GetDriveLetter(string volumeSerialNumber);
        string GetVolumeSerialNumber(string driveLetter);
        bool IsDriveConnected(string volumeSerialNumber);
        string PreparePath(string path);
        bool FolderExists(string path);
        bool FileExists(string path);
        void DeleteFile(string path);
        long GetFreeSpace(BackupLocation backupLocation, out long totalSpace);
        long GetFreeSpace(string backupLocation, out long totalSpace);
    }
}
