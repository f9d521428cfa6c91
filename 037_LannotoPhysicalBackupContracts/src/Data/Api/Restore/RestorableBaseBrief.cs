/*
 * Common restore input shared by derived requests: the backup location, the server whose backups
 * are restored, and the chosen version.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    public class RestorableBaseBrief
    {
        public LocationBrief BackupLocation { get; set; }

        public RestorableServerDetailsBrief RestorableServerDetails { get; set; }

        public RestoreVersionBrief RestoreVersion { get; set; }
    }
}
