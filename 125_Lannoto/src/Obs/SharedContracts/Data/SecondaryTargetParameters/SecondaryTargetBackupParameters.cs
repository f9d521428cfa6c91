/*
 * Carries what a backup job to a secondary target needs: the backup location, realm selector,
 * reset state, latest backup history, dedup store details and retention settings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Backup;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Store.Contracts;

namespace Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters
{
	// The entry in LatestCustomFileEntry travels as the server's contract knows it.
	[DataContract]
	[KnownType(typeof(PhysicalMachineFileEntry))]
	public class SecondaryTargetBackupParameters : BaseSecondaryTargetParameters
	{
		[DataMember]
		public BackupLocation BackupLocation { get; set; }

		[DataMember]
		public RealmSelector PartialTargetRealmSelector { get; set; }

		[DataMember]
		public ResetFlag ResetFlag { get; set; }

		[DataMember]
		public List<ResetFlag> ResetFlags { get; set; }

		[DataMember]
		public BackupHistory LatestBackupHistory { get; set; }

		[DataMember]
		public string EcHash { get; set; }

		[DataMember]
		public ICustomFileEntry LatestCustomFileEntry { get; set; }

		[DataMember]
		public SblStoreServiceDetails DedupServiceDetails { get; set; }

		/// <summary>
		/// Not serialized but computed from ResetFlag, which must be non-null or this throws. It is
		/// true when no backup has been taken yet or reset permission was granted. For example,
		/// BackupTaken=true with ResetPermissionGranted=false gives false.
		/// </summary>
		public bool CreateNewRealm => !ResetFlag.BackupTaken || ResetFlag.ResetPermissionGranted;

		/// <summary>
		/// True only before the first backup is taken, so a first backup always also makes
		/// CreateNewRealm true.
		/// </summary>
		public bool FirstBackup => !ResetFlag.BackupTaken;

		[DataMember]
		public bool? DedupEnabled { get; set; }

		[DataMember]
		public int SeedingThreshold { get; set; }

		[DataMember]
		public ResetCorruptionDetail ResetCorruptionDetail { get; set; }

		[DataMember]
		public RetentionSettings RetentionPolicySettings { get; set; }
	}
}
