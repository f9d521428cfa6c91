/*
 * Data contract pairing a cluster, host and VM identifier with the host's operating system type,
 * both serialized as data members.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.VSS
{
	[DataContract]
	public class GroupItemIdentifier
	{
		[DataMember] public ClusterHostVmIdentifier ClusterHostVmIdentifier { get; set; }

		[DataMember] public HostOperatingSystemType HostOperatingSystemType { get; set; }
	}
}
