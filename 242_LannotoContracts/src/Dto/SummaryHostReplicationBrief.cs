/*
 * Groups a host's identity fields with its virtual machines' replication briefs, and the
 * constructor starts VirtualMachines empty. Unlike its neighbouring briefs, it carries no
 * data-contract attributes.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.Dto
{
	public class SummaryHostReplicationBrief
	{
		//Host Level
		public string Id { get; set; }
		public string ClusterId { get; set; }
		public string ClusterName { get; set; }
		public int ClusterType { get; set; }
		public int HostType { get; set; }
		/// <summary>
		/// The name matches the field of the same name in SummaryVirtualMachineReplicationBrief.
		/// </summary>
		public int HostOperatingSystemType { get; set; }
		public string HostName { get; set; }
		public string HostLabel { get; set; }
		public List<SummaryVirtualMachineReplicationBrief> VirtualMachines { get; set; }

		public SummaryHostReplicationBrief()
		{
			VirtualMachines = new List<SummaryVirtualMachineReplicationBrief>();
		}
	}
}
