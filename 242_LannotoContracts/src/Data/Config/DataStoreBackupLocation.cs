/*
 * Backup location of the DataStore type, which adds a name and a volume name to the base fields.
 */
using Lannoto.Contracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class DataStoreBackupLocation : BackupLocation
    {
        public DataStoreBackupLocation()
        {
            LocationType = Config.LocationType.DataStore;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string VolumeName { get; set; }

        /// <summary>
        /// Declared without override, so it runs only through a DataStoreBackupLocation reference;
        /// calls through BackupLocation or ICloneable reach the base Clone.
        /// </summary>
        public object Clone()
        {
            return new DataStoreBackupLocation()
            {
                Description = this.Description,
                BackupLocationPoolId = this.BackupLocationPoolId,
                Priority = this.Priority,
                Name = this.Name,
                LocationType = this.LocationType,
                VolumeName = this.VolumeName
            };
        }
    }
}
