/*
 * Per-volume record within a snapshot request: the request id, current and previous snapshot ids,
 * the volume identifier and a CSV flag.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS.Repo
{
	[DataContract]
	public class VolumeDetail
	{
		[DataMember] public string SnapshotRequestId { get; set; }

		[DataMember] public string PreviousSnapshotId { get; set; }

		[DataMember] public string SnapshotId { get; set; }

		[DataMember] public string VolumeIdentifier { get; set; }

		[DataMember] public bool IsCsv { get; set; }
	}
}
