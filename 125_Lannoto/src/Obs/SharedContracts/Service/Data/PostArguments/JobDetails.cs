/*
 * Describes a job to run on the offsite server: the VM, host and cluster identifiers, the job
 * type, a store auth token, the entity and one set of secondary-target parameters. Only the
 * base-typed SecondaryTargetParameters is serialized. The typed wrappers read it back as the
 * subclass the caller expects.
 */
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Obs.SharedContracts.Service.Data.PostArguments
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
		public string StoreAuthToken { get; set; }

		[DataMember]
		public string ReplicationHostId { get; set; }

		[DataMember]
		public EntityIdentifier Entity { get; set; }

		/// <summary>
		/// Typed as the abstract base. The KnownType list on that base lets any of the listed
		/// subclasses cross the wire here.
		/// </summary>
		[DataMember]
		public BaseSecondaryTargetParameters SecondaryTargetParameters { get; set; }

		#region SecondaryTarget Wrappers

		/// <summary>
		/// Each wrapper is an explicit cast. It returns null when no parameters are set and throws
		/// InvalidCastException when they are another subclass, for example reading this wrapper on
		/// a job holding SecondaryTargetRestoreParameters. Read only the wrapper matching the
		/// parameters that were set.
		/// </summary>
		public SecondaryTargetBackupParameters SecondaryTargetBackupParameters => (SecondaryTargetBackupParameters) SecondaryTargetParameters;

		public SecondaryTargetRestoreParameters SecondaryTargetRestoreParameters => (SecondaryTargetRestoreParameters) SecondaryTargetParameters;

		public SecondaryTargetRetentionParameters SecondaryTargetRetentionParameters => (SecondaryTargetRetentionParameters) SecondaryTargetParameters;

		public SecondaryTargetReplicationImportParameters SecondaryTargetReplicationImportParameters => (SecondaryTargetReplicationImportParameters) SecondaryTargetParameters;

		public SecondaryTargetFreeSpaceWizardParameters SecondaryTargetFreeSpaceWizardParameters => (SecondaryTargetFreeSpaceWizardParameters) SecondaryTargetParameters;

		#endregion
	}
}
