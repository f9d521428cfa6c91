/*
 * Describes a drive by name and path, with its subdirectories as LannotoDirectoryInfo entries.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Data.DriveManagement
{
    public class LannotoDriveInfo
    {
        public string DriveName { get; set; }
        public string DrivePath { get; set; }
        public IEnumerable<LannotoDirectoryInfo> SubDirectories { get; set; }
    }
}
