/*
 * Carries parameters for importing a replication into a secondary target: user names for the
 * offsite source and replication backup locations, the realm selector, dedup settings and a key.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Store.Contracts;

namespace Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters
{
	[DataContract]
	public class SecondaryTargetReplicationImportParameters : BaseSecondaryTargetParameters
	{
		[DataMember]
		public string OffisteSourceBackupLocationUser { get; set; }

		[DataMember]
		public string ReplicationBackupLocationUser { get; set; }

		[DataMember]
		public RealmSelector PartialTargetRealmSelector { get; set; }

		[DataMember]
		public string EcHash { get; set; }

		[DataMember]
		public SblStoreServiceDetails DedupServiceDetails { get; set; }

		/// <summary>
		/// Nullable, so a missing value stays distinct from false.
		/// </summary>
		[DataMember]
		public bool? DedupEnabled { get; set; }

		[DataMember]
		public string Key { get; set; }
	}
}
