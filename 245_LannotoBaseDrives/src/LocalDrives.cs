using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Lannoto.Contracts.Data.Hardware;

namespace Lannoto.Base.Drives
{
    /// <summary>
    /// The drives of this machine as LogicalDrive records. The volume serial number is read from
    /// Windows; elsewhere it is the mount's device number.
    /// </summary>
    public static class LocalDrives
    {
        public static List<LogicalDrive> GetLogicalDrivesSync()
        {
            return DriveInfo.GetDrives().Select(ToLogicalDrive).ToList();
        }

        /// <summary>
        /// Finds a drive by its letter ("C", "C:" or "C:\"), or by its volume serial number when
        /// volumeSerialNumber is set; null when no drive matches.
        /// </summary>
        public static LogicalDrive GetSingleDrive(string driveLetterOrVolumeSerialNumber, bool volumeSerialNumber = false)
        {
            if (string.IsNullOrEmpty(driveLetterOrVolumeSerialNumber)) return null;

            var key = driveLetterOrVolumeSerialNumber.TrimEnd('\\', '/').TrimEnd(':');
            return GetLogicalDrivesSync().FirstOrDefault(d => volumeSerialNumber
                ? string.Equals(d.VolumeSerialNumber, driveLetterOrVolumeSerialNumber, StringComparison.OrdinalIgnoreCase)
                : string.Equals(d.Name.TrimEnd('\\', '/').TrimEnd(':'), key, StringComparison.OrdinalIgnoreCase));
        }

        private static LogicalDrive ToLogicalDrive(DriveInfo info)
        {
            var drive = new LogicalDrive
            {
                Name = info.Name,
                DeviceId = info.Name.TrimEnd('\\'),
                DriveTypeId = (Lannoto.Vmb.SharedContracts.Data.Hardware.DriveType)(int)info.DriveType,
                VolumeSerialNumber = ReadVolumeSerialNumber(info.RootDirectory.FullName)
            };
            if (info.IsReady)
            {
                drive.FileSystem = info.DriveFormat;
                drive.VolumeName = info.VolumeLabel;
                drive.Size = info.TotalSize.ToString();
                drive.FreeSpace = info.AvailableFreeSpace.ToString();
            }

            return drive;
        }

        private static string ReadVolumeSerialNumber(string root)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return ReadMountDeviceNumber(root);

            return GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0)
                ? serial.ToString("X8")
                : string.Empty;
        }

        /// <summary>
        /// Outside Windows a volume is told apart by the device number ("major:minor") of its
        /// mount in /proc/self/mountinfo; empty when the mount is not listed there.
        /// </summary>
        private static string ReadMountDeviceNumber(string root)
        {
            const string mountInfo = "/proc/self/mountinfo";
            if (!File.Exists(mountInfo)) return string.Empty;

            var mountPoint = root.Length > 1 ? root.TrimEnd('/') : root;
            var fields = File.ReadLines(mountInfo)
                .Select(line => line.Split(' '))
                .LastOrDefault(f => f.Length > 4 && f[4] == mountPoint);
            return fields?[2] ?? string.Empty;
        }

        /// <summary>
        /// Volume GUID paths ("\\?\Volume{...}\") of the lettered drives, each to its drive letter
        /// ("C:"); keys compare without case when ignoreCase is set. Empty outside Windows, which
        /// has no volume GUIDs.
        /// </summary>
        public static Dictionary<string, string> GetVolumeDriveLetterMapping(bool ignoreCase)
        {
            var result = new Dictionary<string, string>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return result;

            foreach (var drive in DriveInfo.GetDrives())
            {
                var volumeName = GetVolumeGuidPath(drive.RootDirectory.FullName);
                if (volumeName != null && !result.ContainsKey(volumeName))
                {
                    result.Add(volumeName, drive.Name.TrimEnd('\\'));
                }
            }

            return result;
        }

        /// <summary>
        /// The volume GUID path of a mount point ("C:\" or a folder a volume is mounted on); null
        /// when it is not a mount point.
        /// </summary>
        internal static string GetVolumeGuidPath(string mountPoint)
        {
            var buffer = new StringBuilder(64);
            var path = mountPoint.EndsWith("\\") ? mountPoint : mountPoint + "\\";
            return GetVolumeNameForVolumeMountPoint(path, buffer, buffer.Capacity) ? buffer.ToString() : null;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string volumeMountPoint, StringBuilder volumeName, int bufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer,
            int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength,
            out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);
    }
}
