using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

namespace Lannoto.Services.Rest.Library.Interface.POST
{
	/// <summary>
	/// Restore request. Together with BackupVersionFormat, RestoreBackupVersion picks the version
	/// to restore.
	/// </summary>
	[DataContract]
	public class RestoreOperationData
	{
		/// <summary>
		/// Varchar(36) - Nullable
		/// Example: 1e3c146a-8437-4c82-ad1f-8d818a1105a6
		/// Used to specify that you want to restore the backup from a specific backup location
		/// </summary>
		[DataMember]
		public string RestoreFromLocationId { get; set; }

		[DataMember]
		public string RestoreBackupVersion { get; set; }
		/// <summary>
		/// Tells whether RestoreBackupVersion is UTC. A missing value arrives as false.
		/// </summary>
		[DataMember]
		public bool RestoreBackupVersionIsUtc { get; set; }

		#region Original VM to be restored

		[DataMember]
		public string OriginalVirtualMachineName { get; set; }

		#endregion

		/// <summary>
		/// Name given to the machine created by the restore.
		/// </summary>
		[DataMember]
		public string RestoredVirtualMachineName { get; set; }

		[DataMember]
		public bool DisableNicOnRestoredVirtualMachine { get; set; }

		#region New VM creation

		[DataMember]
		public string RestoreToLannotoHostId { get; set; }

		[DataMember]
		public string RestoreToLocation { get; set; }

		[DataMember]
		public string BackupFolderPath { get; set; }

		[DataMember]
		public string HypervisorVirtualMachineUuid { get; set; }

		#endregion

		//The following properties decide in what context the restore is done for

		[DataMember]
		public string DecryptionKey { get; set; }

		[DataMember]
		public string BackupVersionFormat { get; set; }

		[DataMember]
		public string CustomerId { get; set; }

	}
}
