/*
 * Data contract describing one job: identifiers for the VM, cluster and host, the job type, dedup
 * connection details and one polymorphic parameters object. The parameters travel as the abstract
 * base type, and four non-serialized getters cast it to a concrete parameter class. The caller
 * must pick the getter that matches the job; the casts are direct, so a mismatch throws
 * InvalidCastException, while a null parameters object makes every getter return null.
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

        /// <summary>
        /// Used to connect to the dedup service if required
        /// </summary>
        [DataMember]
        public string DedupServiceAuthenticationToken { get; set; }

        /// <summary>
        /// Populated only in replication import jobs
        /// </summary>
        [DataMember]
        public string ReplicationHostId { get; set; }

        /// <summary>
        /// For dedup store interaction, if present
        /// </summary>
        [DataMember]
        public EntityIdentifier Entity { get; set; }

        /// <summary>
        /// Declared as the base type; the base class's KnownType list is what lets the concrete
        /// subclasses round-trip through serialization.
        /// </summary>
        [DataMember]
        public BaseSecondaryTargetParameters SecondaryTargetParameters { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so it is computed from SecondaryTargetParameters on each
        /// read and never serialized itself.
        /// </summary>
        public SecondaryTargetBackupParameters SecondaryTargetBackupParameters
        {
            get
            {
                return (SecondaryTargetBackupParameters) SecondaryTargetParameters;
            }
        }

        public SecondaryTargetRestoreParameters SecondaryTargetRestoreParameters
        {
            get
            {
                return (SecondaryTargetRestoreParameters) SecondaryTargetParameters;
            }
        }

        public SecondaryTargetRetentionParameters SecondaryTargetRetentionParameters
        {
            get
            {
                return (SecondaryTargetRetentionParameters) SecondaryTargetParameters;
            }
        }

        public SecondaryTargetReplicationImportParameters SecondaryTargetReplicationImportParameters
        {
            get
            {
                return (SecondaryTargetReplicationImportParameters) SecondaryTargetParameters;
            }
        }

    }
}
