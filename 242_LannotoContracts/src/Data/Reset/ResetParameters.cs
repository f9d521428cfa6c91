/*
 * Data contract describing a backup reset: the virtual machine and cluster ids, the job being
 * reset, an optional retry job, the location to reset and a primary flag. BackupVersionFormat and
 * ResetScope are never set by either constructor, so they stay at their enum defaults until
 * assigned. DataContractSerializer does not run these constructors when deserializing, so only the
 * serialized members shape a received instance.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.Contracts.Data.Reset
{
    [DataContract]
    public class ResetParameters
    {
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public BackupVersionFormat BackupVersionFormat { get; set; }

        [DataMember]
        public ResetScope ResetScope { get; set; }

        [DataMember]
        public ResetBackupReason ResetBackupReason { get; set; }

		[DataMember]
		public bool IsPrimary { get; set; }

		[DataMember]
        public Job Job { get; set; }

        [DataMember]
        public Job RetryJob { get; set; }

        [DataMember]
        public BackupLocation ResetLocation { get; set; }

        /// <summary>
        /// Leaves RetryJob null and IsPrimary false; use the longer overload when either is needed.
        /// </summary>
        public ResetParameters(ResetBackupReason resetBackupReason, Job job,
            BackupLocation resetLocation,
            string virtualMachineSystemId, string clusterId)

        {
            ResetBackupReason = resetBackupReason;
            Job = job;
            ResetLocation = resetLocation;
            VirtualMachineSystemId = virtualMachineSystemId;
            ClusterId = clusterId;
        }

        /// <summary>
        /// The same assignments as the shorter constructor, plus RetryJob and IsPrimary.
        /// </summary>
        public ResetParameters(ResetBackupReason resetBackupReason, Job job, Job retryjob,
            BackupLocation resetLocation,
            string virtualMachineSystemId, string clusterId,
			bool isPrimary)
        {
            ResetBackupReason = resetBackupReason;
            Job = job;
            RetryJob = retryjob;
            ResetLocation = resetLocation;
            VirtualMachineSystemId = virtualMachineSystemId;
            ClusterId = clusterId;
			IsPrimary = isPrimary;
        }
    }
}
