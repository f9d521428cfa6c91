/*
 * Data contract describing a backup location by its BackupLocationIdentifier, a connection string
 * and a description, all of them serialized members.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.BackupLocations
{
    [DataContract]
    public class AzureBackupLocation
    {
        [DataMember]
        public BackupLocationIdentifier BackupLocationIdentifier { get; set; }

        [DataMember]
        public string ConnectionString { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
