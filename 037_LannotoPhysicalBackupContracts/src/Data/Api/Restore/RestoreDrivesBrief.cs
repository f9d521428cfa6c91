/*
 * Target location and list of disks for a drive restore.
 */
using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    public class RestoreDrivesBrief
    {
        public LocationBrief Location { get; set; }

        public List<RestorableDiskResultBrief> RestoreDrives { get; set; }

        /// <summary>
        /// Requires a valid location and at least one disk. An empty list fails, and the disks
        /// themselves are not checked.
        /// </summary>
        public bool IsValid()
        {
            return Location != null && Location.IsValid()
                && RestoreDrives != null
                && RestoreDrives.Count > 0;
        }
    }
}
