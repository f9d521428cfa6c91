using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Parameters for importing a replication seed pack into a target location. There is no
    /// RenderTo override, so Key and the customer fields are not rendered.
    /// </summary>
    [DataContract]
    public class OffsiteReplicationImportParameters : BaseOperationParameters
    {
        /// <summary>
        /// This field is nullable, so clients that are not upgraded will still be able to work.
        /// It is used to select the target realm in the target backup location.
        /// </summary>
        [DataMember]
        public RealmSelector PartialTargetRealmSelector { get; set; }
        
        /// <summary>
        /// This field contains the details of backup location and realm where the seed pack is located
        /// </summary>
        [DataMember]
        public BackupLocation SourceBackupLocation { get; set; }
        
        /// <summary>
        /// This field contains the OSS-CloudId of the customer to which the replication is imported
        /// it is only used when seeding a HDR target
        /// </summary>
        [DataMember]
        public string ReplicationTargetCustomerId { get; set; }
        
        /// <summary>
        /// This field contains the account name of the customer to which the replication is imported
        /// it is only used when seeding a SDR target
        /// </summary>
        [DataMember]
        public string ReplicationTargetCustomerAccountName { get; set; }
        
        /// <summary>
        /// This field contains the display name of the customer to which the replication is imported
        /// it is only used when seeding a SDR target
        /// </summary>
        [DataMember]
        public string ReplicationTargetCustomerDisplayName { get; set; }
        
        /// <summary>
        /// The offsite location's configuration
        /// Used for initial seed as well when the target location is resolved by the Dfs Service
        /// </summary>
        [DataMember]
        public BackupLocation TargetBackupLocation { get; set; }

        /// <summary>
        /// This field is populated by the replication seed import operation in order to support optimization,encryption,
        /// large object support. This field contains several bits which tells us the encrypted state of the target container(payload) 
        /// </summary>
        [DataMember]
        public string EcHash { get; set; }

        /// <summary>
        /// Used for seeding purposes
        /// This field is populated by the replication service in order for the reverse seed engines to be able to determine the
        /// dedup state of a given target container containing the customer name, address and port of the source seed container
        /// </summary>
        [DataMember]
        public Boolean? DedupEnabled { get; set; }
        
        /// <summary>
        /// This field is to be populated by a mechanism on whoever is responsible for importing go seed
        /// is to be used for internally, for two root reasons:
        /// 1. On multi org environments we would like to separate the transfer mechanism from the CLient handling implementation
        ///     to be able to provide those services online/offline interchangeably.
        /// 2. The target seed backup location must be relatively small in size to be more handy and portable.
        /// 
        /// Since we always share the same realm id for the root of the seeding, we dont hold the source realm id as it's meaningless for our current implementation,
        /// and we let the importer to resolve them by himself.
        /// 
        /// This key is used to decrypt sdr and hdr connection params
        /// </summary>
        [DataMember]
        public string Key { get; set; }
    }
}
