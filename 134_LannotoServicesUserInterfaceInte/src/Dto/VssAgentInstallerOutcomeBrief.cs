/*
 * Reports, per host and virtual machine, whether installing the VSS agent succeeded, with detail
 * text, a suggested solution and a structured error brief.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.Services.UserInterface.Interface.Dto {
	[DataContract]
	public class VssAgentInstallerOutcomeBrief {
		[DataMember]
		public string HostId { get; set; }
		[DataMember]
		public string VirtualMachineSystemId { get; set; }
		[DataMember]
		public bool Success { get; set; }
		[DataMember]
		public string Details { get; set; }
		[DataMember]
		public string Solution { get; set; }
		[DataMember]
		public ErrorNotificationBrief Error { get; set; }
	}
}
