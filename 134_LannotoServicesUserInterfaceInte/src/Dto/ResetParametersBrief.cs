/*
 * Carries the parameters of a reset for one virtual machine: system, cluster and job ids, machine
 * and host names, the BackupLocationBrief to reset, integer-coded reason, version format and
 * scope, and a primary flag.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
	[DataContract]
	public class ResetParametersBrief
	{
		[DataMember]
		public string VirtualMachineSystemId { get; set; }
		[DataMember]
		public string ClusterId { get; set; }
		[DataMember]
		public string JobId { get; set; }
		[DataMember]
		public string VmName { get; set; }
		[DataMember]
		public string HostName { get; set; }
		[DataMember]
		public BackupLocationBrief ResetLocation { get; set; }
		[DataMember]
		public int ResetBackupReason { get; set; }
		[DataMember]
		public int BackupVersionFormat { get; set; }
		[DataMember]
		public int ResetScope { get; set; }
		[DataMember]
		public bool IsPrimary { get; set; }
	}
}
