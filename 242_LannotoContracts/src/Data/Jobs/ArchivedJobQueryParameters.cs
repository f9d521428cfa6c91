/*
 * Filter criteria sent as a data contract to select archived jobs by host IDs, by host, cluster or
 * location VM identifiers, by job type, by result types and by server-only locations.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.Jobs
{
	[DataContract]
	public class ArchivedJobQueryParameters
	{
		[DataMember]
		public IEnumerable<string> HostIdentifiers { get; set; }

		[DataMember]
		public IEnumerable<HostVmIdentifier> HostVmIdentifiers { get; set; }

		[DataMember]
		public IEnumerable<ClusterVmIdentifier> ClusterVmIdentifiers { get; set; }

		[DataMember]
		public IEnumerable<HostVmBackupLocationIdentifier> HostVmLocationIdentifiers { get; set; }

		/// <summary>
		/// Not nullable, so every query carries a job type, which is the enum's zero value when
		/// unset.
		/// </summary>
		[DataMember]
		public JobType JobType { get; set; }

		[DataMember]
		public bool OnlyServerBackupLocations { get; set; }

		/// <summary>
		/// Null until assigned, since there is no constructor that creates the list.
		/// </summary>
		[DataMember]
		public List<BaseResult> ResultTypes { get; set; }
	}
}
