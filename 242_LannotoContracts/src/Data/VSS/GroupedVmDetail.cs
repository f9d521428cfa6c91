/*
 * Data contract for one VM in a group: its identifier plus IsCsv, a nullable bool that may be
 * true, false or left null.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.VSS
{
	[DataContract]
	public class GroupedVmDetail
	{
		[DataMember] public ClusterHostVmIdentifier ClusterHostVmIdentifier { get; set; }

		[DataMember] public bool? IsCsv { get; set; }
	}
}
