/*
 * Data-contract serializable carrier of two strings: a default GUID kept as text, and VSS
 * metadata.
 */
using System.Runtime.Serialization;

namespace Lannoto.Providers.Replication.Data
{
    [DataContract]
    public class ReplicationAutorecoverSnapshotDetails
    {
        [DataMember]
        public string Defaultguid { get; set; }

        [DataMember]
        public string VssMetaData { get; set; }
    }
}
