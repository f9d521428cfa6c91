using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Config;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;

namespace Lannoto.Contracts.Data.Reset
{
	/// <summary>
	/// Everything a reset of a damaged backup needs: which machine, cluster and location, and the
	/// job that prompted it.
	/// </summary>
	[DataContract]
	public class ResetParameters
	{
		[DataMember]
		public string VirtualMachineSystemId { get; set; }

		[DataMember]
		public string ClusterId { get; set; }

		[DataMember]
		public BackupVersionFormat BackupVersionFormat { get; set; }

		/// <summary>
		/// if the virtual machine had been deleted, we can reset only metadata 
		/// </summary>
		[DataMember]
		public ResetScope ResetScope { get; set; }

		/// <summary>
		/// In case the cause of resetting a backup, is a previously unresolved failure 
		/// we need to restart the backup right after the reset approval. 
		/// </summary>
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
		/// Leaves RetryJob null and IsPrimary false, so the caller must set them when they matter.
		/// </summary>
		public ResetParameters(
			ResetBackupReason resetBackupReason,
			Job job,
			BackupLocation resetLocation,
			string virtualMachineSystemId,
			string clusterId)
		{
			ResetBackupReason = resetBackupReason;
			Job = job;
			ResetLocation = resetLocation;
			VirtualMachineSystemId = virtualMachineSystemId;
			ClusterId = clusterId;
		}

		/// <summary>
		/// Full form that also carries the job to run again and whether the reset location is the
		/// primary one.
		/// </summary>
		public ResetParameters(
			ResetBackupReason resetBackupReason,
			Job job,
			Job retryjob,
			BackupLocation resetLocation,
			string virtualMachineSystemId,
			string clusterId,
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
