/*
 * Folder location for a network path, fixed to the Network type and the custom-file restore type.
 */
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Locations
{
    [DataContract]
    public class NetworkBackupLocation : FolderBackupLocation
    {
        public NetworkBackupLocation()
            : base(BackupLocationType.Network, RestoreTypes.UseCustomFileForRestoreableVersions)
        {
        }
    }
}
