/*
 * Links a disk identifier to a volume and a snapshot id; BackupResultEntry keeps a list of these.
 */
using System.Runtime.Serialization;

namespace Lannoto.WindowsAgent.Providers.Common.Contracts.Data
{
    [DataContract]
    public class SnapshotDetails
    {
        [DataMember]
        public string DiskIdentifier;
        [DataMember]
        public string Volume;
        [DataMember]
        public string SnapshotId;
    }
}
