/*
 * Folder location for a local drive, fixed to the Local type and the custom-file restore type.
 */
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Locations
{
    [DataContract]
    public class DriveBackupLocation : FolderBackupLocation
    {
        public DriveBackupLocation() 
            : base(BackupLocationType.Local, RestoreTypes.UseCustomFileForRestoreableVersions)
        {
        }
    }
}
