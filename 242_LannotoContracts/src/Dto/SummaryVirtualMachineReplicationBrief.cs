/*
 * Flattens one virtual machine's replication state, replication configuration and host fields into
 * a single serializable data contract. Nothing here derives one field from another. The times are
 * nullable DateTime values, unlike the string times of SummaryVirtualMachineBrief.
 */
using Lannoto.Contracts.Data.Config;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
	[DataContractAttribute]
	public class SummaryVirtualMachineReplicationBrief
	{
		//VM Level
		[DataMemberAttribute]
		public string Id { get; set; }
		[DataMemberAttribute]
		public string LastReplicationJobId { get; set; }
		/// <summary>
		/// Nullable, so null stands for no recorded time, and readers must handle that case before
		/// using the value.
		/// </summary>
		[DataMemberAttribute]
		public DateTime? LastReplicationTime { get; set; }
		[DataMemberAttribute]
		public DateTime? LastSuccessfulReplicationTime { get; set; }
		[DataMemberAttribute]
		public int LastReplicationResult { get; set; }
		[DataMemberAttribute]
		public int BootStatus { get; set; }
		[DataMemberAttribute]
		public string BootedVmId { get; set; }
		[DataMemberAttribute]
		public bool ReplicationPaused { get; set; }
		//Config
		[DataMemberAttribute]
		public bool HasReplication { get; set; }
		[DataMemberAttribute]
		public string ReplicationTargetHostId { get; set; }
		[DataMemberAttribute]
		public string ReplicationAosAccountId { get; set; }
		[DataMemberAttribute]
		public string ReplicationAosUsername { get; set; }
		/// <summary>
		/// Kept separately from ReplicationTargetHostId; the class does not require the two to
		/// agree.
		/// </summary>
		[DataMemberAttribute]
		public string BackupSettingsReplicationTargetHostId { get; set; }

		//Host Level
		[DataMemberAttribute]
		public string ClusterId { get; set; }
		[DataMemberAttribute]
		public string HostId { get; set; }
		[DataMemberAttribute]
		public int HostType { get; set; }
		[DataMemberAttribute]
		public int HostOperatingSystemType { get; set; }
		[DataMemberAttribute]
		public string HostName { get; set; }
		[DataMemberAttribute]
		public string HostLabel { get; set; }

		//VM Level
		[DataMemberAttribute]
		public string VirtualMachineName { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineFullyQualifiedName { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineId { get; set; }
		[DataMemberAttribute]
		public string VirtualMachineSystemId { get; set; }
		/// <summary>
		/// Three states: true, false, or null when no value was supplied.
		/// </summary>
		[DataMemberAttribute]
		public bool? CdpEnabled { get; set; }
		/// <summary>
		/// Two separate int frequency fields; this class neither converts between them nor checks
		/// them.
		/// </summary>
		[DataMemberAttribute]
		public int CdpFrequencyMinutes { get; set; }
		[DataMemberAttribute]
		public int CdpFrequency { get; set; }
	}
}
