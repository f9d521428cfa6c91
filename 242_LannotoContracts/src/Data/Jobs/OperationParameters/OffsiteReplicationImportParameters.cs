/*
 * Input for importing an offsite replication: source and target backup locations, a partial realm
 * selector, the target customer's id, account and display names, a hash string, a key, and a dedup
 * flag where null means unspecified. With no constructor, every member starts at its type default.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class OffsiteReplicationImportParameters : BaseOperationParameters
    {
        [DataMember]
        public RealmSelector PartialTargetRealmSelector { get; set; }
        [DataMember]
        public BackupLocation SourceBackupLocation { get; set; }
        [DataMember]
        public string ReplicationTargetCustomerId { get; set; }
        [DataMember]
        public string ReplicationTargetCustomerAccountName { get; set; }
        [DataMember]
        public string ReplicationTargetCustomerDisplayName { get; set; }
        [DataMember]
        public BackupLocation TargetBackupLocation { get; set; }
        [DataMember]
        public string EcHash { get; set; }
        [DataMember]
        public bool? DedupEnabled { get; set; }
        [DataMember]
        public string Key { get; set; }
    }
}
