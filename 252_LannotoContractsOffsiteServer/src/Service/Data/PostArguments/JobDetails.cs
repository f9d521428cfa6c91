/*
 * Serializable description of a job sent to the server. It holds identifiers and names for the
 * virtual machine, host and cluster, the job and host types, a service authentication token, the
 * replication host id, the entity and one set of secondary target parameters.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
    [DataContract]
    public class JobDetails
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string VmName { get; set; }
        [DataMember]
        public string VirtualMachineDbId { get; set; }
        [DataMember]
        public string VmSystemId { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public HostType HostType { get; set; }
        [DataMember]
        public JobType JobType { get; set; }
        [DataMember]
        public string DedupServiceAuthenticationToken { get; set; }
        [DataMember]
        public string ReplicationHostId { get; set; }
        [DataMember]
        public EntityIdentifier Entity { get; set; }

        /// <summary>
        /// Declared as the base type. The four typed properties below read this same object through
        /// casts, so a caller must use the one matching the stored type. A mismatched one throws
        /// InvalidCastException, and a null value yields null from any of them.
        /// </summary>
        [DataMember]
        public BaseSecondaryTargetParameters SecondaryTargetParameters { get; set; }

        /// <summary>
        /// These read-only views are not data members, so they are not serialized. Only
        /// SecondaryTargetParameters travels.
        /// </summary>
        public SecondaryTargetBackupParameters SecondaryTargetBackupParameters => (SecondaryTargetBackupParameters)SecondaryTargetParameters;
        public SecondaryTargetRestoreParameters SecondaryTargetRestoreParameters => (SecondaryTargetRestoreParameters)SecondaryTargetParameters;
        public SecondaryTargetRetentionParameters SecondaryTargetRetentionParameters => (SecondaryTargetRetentionParameters)SecondaryTargetParameters;
        public SecondaryTargetReplicationImportParameters SecondaryTargetReplicationImportParameters => (SecondaryTargetReplicationImportParameters)SecondaryTargetParameters;
    }
}
