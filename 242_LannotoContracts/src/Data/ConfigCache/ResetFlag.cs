/*
 * Identifies one virtual machine's backup location within a cluster, either primary or not, by
 * location type and local, network or server details. It also holds that location's reset state:
 * whether a reset is required and why, whether permission was granted, whether it is forced,
 * whether a backup was taken, and the last backup's version format.
 */
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ConfigCache
{
	[DataContract]
	public class ResetFlag
	{
		[DataMember]
		public string ClusterId { get; set; }

		[DataMember]
		public string VirtualMachineSystemId { get; set; }

		[DataMember]
		public LocationType LocationType { get; set; }

		[DataMember]
		public bool IsPrimaryLocation { get; set; }

		/// <summary>
		/// A local location is given as a volume serial number plus a directory, not as one path.
		/// </summary>
		[DataMember]
		public string LocalLocationVolumeSerialNumber { get; set; }

		[DataMember]
		public string LocalLocationDirectory { get; set; }

		[DataMember]
		public string NetworkLocationUncPath { get; set; }

		[DataMember]
		public string ServerLocationAddress { get; set; }

		[DataMember]
		public string ServerLocationUserName { get; set; }

		[DataMember]
		public bool ResetRequired { get; set; }

		[DataMember]
		public ResetBackupReason ResetRequiredReason { get; set; }

		[DataMember]
		public bool ResetPermissionGranted { get; set; }

		[DataMember]
		public bool ForceReset { get; set; }

		[DataMember]
		public bool BackupTaken { get; set; }

		[DataMember]
		public BackupVersionFormat LastBackupVersionFormat { get; set; }
	}
}
