/*
 * Describes a host and the virtual machines on it as serializable data contracts, in two shapes.
 * SummaryHostBrief nests SummaryVirtualMachineBrief items and adds operating-system and discovery
 * fields. SummaryHostBaseBrief nests SummaryVMBaseBrief items and types HostType as an enum rather
 * than an int. Both constructors start VirtualMachines as an empty list, so a host created with
 * new can take machines at once.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
	[DataContractAttribute]
	public class SummaryHostBrief
	{
		[DataMemberAttribute]
		public string Id { get; set; }
		[DataMemberAttribute]
		public string ClusterId { get; set; }
		[DataMemberAttribute]
		public string ClusterName { get; set; }
		[DataMemberAttribute]
		public int ClusterType { get; set; }
		[DataMemberAttribute]
		public int HostType { get; set; }
		[DataMemberAttribute]
		public int HostOs { get; set; }
		[DataMemberAttribute]
		public string HostName { get; set; }
		[DataMemberAttribute]
		public string HostLabel { get; set; }
		[DataMemberAttribute]
		public string HostAddress { get; set; }
		[DataMemberAttribute]
		public List<SummaryVirtualMachineBrief> VirtualMachines { get; set; }
		[DataMemberAttribute]
		public bool FilteredOut { get; set; }
		[DataMemberAttribute]
		public bool Selected { get; set; }
		[DataMemberAttribute]
		public bool DiscoveryInProgress { get; set; }

		/// <summary>
		/// A deserializer that skips constructors, as DataContractSerializer does, leaves
		/// VirtualMachines null when the payload omits it, so readers should not rely on this
		/// initialization alone.
		/// </summary>
		public SummaryHostBrief()
		{
			VirtualMachines = new List<SummaryVirtualMachineBrief>();
		}
	}

	/// <summary>
	/// Class used in the new Summary API that excludes some properties that are no longer relevant in the context
	/// of the new Summary API
	/// </summary>
	[DataContractAttribute]
	public class SummaryHostBaseBrief
	{
		[DataMemberAttribute]
		public string Id { get; set; }
		[DataMemberAttribute]
		public string ClusterId { get; set; }
		[DataMemberAttribute]
		public string ClusterName { get; set; }
		[DataMemberAttribute]
		public int ClusterType { get; set; }
		/// <summary>
		/// HostType is an enum here, while SummaryHostBrief carries the same field as a plain int.
		/// </summary>
		[DataMemberAttribute]
		public Vmb.SharedContracts.Data.Config.HostType HostType { get; set; }
		[DataMemberAttribute]
		public string HostName { get; set; }
		[DataMemberAttribute]
		public string HostLabel { get; set; }
		[DataMemberAttribute]
		public string HostAddress { get; set; }
		[DataMemberAttribute]
		public List<SummaryVMBaseBrief> VirtualMachines { get; set; }
		[DataMemberAttribute]
		public bool FilteredOut { get; set; }
		[DataMemberAttribute]
		public bool Selected { get; set; }

		public SummaryHostBaseBrief()
		{
			VirtualMachines = new List<SummaryVMBaseBrief>();
		}
	}
}
