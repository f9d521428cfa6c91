/*
 * Describes a restore run against a secondary target. It holds the point in time to restore, the
 * name for the restored VM, the target host, a sandbox switch, the realm, and extra details
 * already serialized to a string.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters
{
	[DataContract]
	public class SecondaryTargetRestoreParameters : BaseSecondaryTargetParameters
	{
		[DataMember]
		public DateTime RestoreTimestamp { get; set; }

		[DataMember]
		public string RestoredVmName { get; set; }

		[DataMember]
		public string RestoreToHostName { get; set; }

		[DataMember]
		public string RestoreToHostLabel { get; set; }

		[DataMember]
		public bool SandboxRestore { get; set; }

		[DataMember]
		public Guid RealmId { get; set; }

		[DataMember]
		public string SerializedExtraInformation { get; set; }
	}
}
