/*
 * Data contract holding the parameters of a replication import: the user names for the offsite
 * source and replication backup locations, a partial target realm selector, a hash, dedup service
 * details and an optional key.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters
{
    [DataContract]
    public class SecondaryTargetReplicationImportParameters : BaseSecondaryTargetParameters
    {
        [DataMember]
        public String OffisteSourceBackupLocationUser { get; set; }

        [DataMember]
        public String ReplicationBackupLocationUser { get; set; }

        [DataMember]
        public RealmSelector PartialTargetRealmSelector { get; set; }

        [DataMember]
        public String EcHash { get; set; }

        [DataMember]
        public DedupService DedupServiceDetails { get; set; }

        /// <summary>
        /// Nullable, so an unset value stays distinct from an explicit false after serialization.
        /// </summary>
        [DataMember]
        public Boolean? DedupEnabled { get; set; }

        // Only needed for encrypted VMs to be able to import at the remote machine
        [DataMember]
        public String Key { get; set; }
    }
}
