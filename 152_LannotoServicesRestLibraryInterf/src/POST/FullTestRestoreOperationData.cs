using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

namespace Lannoto.Services.Rest.Library.Interface.POST
{
	/// <summary>
	/// Same shape as RestoreOperationData, minus the restored machine name.
	/// </summary>
	[DataContract]
	public class FullTestRestoreOperationData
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
		/// Stays a data member although obsolete, so callers that still send it keep deserializing.
		/// </summary>
		[DataMember]
		[Obsolete]
		public bool RestoreBackupVersionIsUtc { get; set; }

		#region Original VM to be restored

		[DataMember]
		public string OriginalVirtualMachineName { get; set; }

		#endregion

		/// <summary>
		/// A missing value arrives as false, which leaves the network card enabled.
		/// </summary>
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

		/// <summary>
		/// Format of RestoreBackupVersion as a string. The reader decides how it is applied.
		/// </summary>
		[DataMember]
		public string BackupVersionFormat { get; set; }

		[DataMember]
		public string CustomerId { get; set; }

	}
}
