using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// This class has no DataContract attribute, so the DataContractSerializer ignores its
    /// DataMember marks and treats it as a plain type, serializing every public read/write
    /// property. It bundles the host, VM and both destinations for one job.
    /// </summary>
    public class TransientConfigurationDetails
    {
        /// <summary>
        /// Host where job is being processed
        /// </summary>
        [DataMember]
        public Host Host { get; set; }

        /// <summary>
        /// VM being processed
        /// </summary>
        [DataMember]
        public VirtualMachine VirtualMachine { get; set; }

        /// <summary>
        /// Destination of job's primary operation
        /// </summary>
        [DataMember]
        public BackupLocation BackupLocation { get; set; }

        /// <summary>
        /// Destination of job's offsite replication.
        /// </summary>
        [DataMember]
        public BackupLocation SecondaryBackupLocation { get; set; }
    }
}
