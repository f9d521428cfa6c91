/*
 * BackupLocation subtype that names a data store and a volume. Its constructor replaces the base
 * Unknown type with DataStore.
 */
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class DataStoreBackupLocation : BackupLocation
    {
        public DataStoreBackupLocation() : base()
        {
            LocationType = LocationType.DataStore;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string VolumeName { get; set; }
    }
}
