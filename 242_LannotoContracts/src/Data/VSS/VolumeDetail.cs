/*
 * Volume record that exposes numeric id, system id and cluster label as public fields.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS
{
	[DataContract]
	public class VolumeDetail
	{
		[DataMember] public long Id;

		[DataMember] public string SystemId;

		[DataMember] public string ClusterLabel;
	}
}
