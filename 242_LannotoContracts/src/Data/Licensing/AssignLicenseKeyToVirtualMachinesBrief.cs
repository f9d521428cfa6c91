/*
 * Request body for a license assignment, listing the virtual machines and the hosts that should
 * receive it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Contracts.Data.Licensing
{
	[DataContract]
	public class AssignLicenseKeyToVirtualMachinesBrief
	{
		/// <summary>
		/// No constructor creates these lists, so either one can be null.
		/// </summary>
		[DataMember]
		public List<VirtualMachineDetailsForLicenseAssignment> VirtualMachinesForAssign { get; set; }
		[DataMember]
		public List<HostDetailsForLicenseAssignment> HostsForAssign { get; set; }
	}
}
