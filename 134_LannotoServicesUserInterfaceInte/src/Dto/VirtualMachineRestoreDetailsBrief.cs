/*
 * Carries one virtual machine's restore state between the service and the user interface as a data
 * contract, so only members marked DataMember are serialized. Identity and backup facts (ids,
 * host, repository, hash, lock, versions, status codes) sit beside the choices made for a restore:
 * selection, chosen version and decryption key, destination host, path and datastore, and the name
 * to restore as. Status and reason values travel as plain integers.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto {
	[DataContract]
	public class VirtualMachineRestoreDetailsBrief {
		[DataMember]
		public string VirtualMachineDbId { get; set; }

		[DataMember]
		public string VirtualMachineSystemId { get; set; }

		[DataMember]
		public string UserId { get; set; }

		[DataMember]
		public string ClusterId { get; set; }

		[DataMember]
		public string HostId { get; set; }

		[DataMember]
		public string HostLabel { get; set; }

		[DataMember]
		public int HostType { get; set; }

		[DataMember]
		public string RepositoryId { get; set; }

		[DataMember]
		public string VirtualMachineName { get; set; }

		[DataMember]
		public string EcHash { get; set; }

		[DataMember]
		public string SourcePath { get; set; }

		[DataMember]
		public bool IsLocked { get; set; }

		/// <summary>
		/// No initializer, so this list, like AvailableDatastores, stays null on a new instance
		/// until it is set or filled by deserialization.
		/// </summary>
		[DataMember]
		public List<BackupVersionBrief> Versions { get; set; }

		[DataMember]
		public int RestoreStatus { get; set; }

		[DataMember]
		public int LatestBackupResult { get; set; }

		[DataMember]
		public bool AllowRestoreOverwrite { get; set; }
		
		[DataMember]
		public int VmDisallowRestoreReason { get; set; }

		[DataMember]
		public bool Selected { get; set; }

		[DataMember]
		public bool FilteredOut { get; set; }

		[DataMember]
		public bool LoadDecryptionKeyFromConfig { get; set; }

		[DataMember]
		public bool ShowDecryptionKeyPrompt { get; set; }

		/// <summary>
		/// The chosen version is carried both as a key string and as a full BackupVersionBrief, and
		/// nothing here keeps the two in step.
		/// </summary>
		[DataMember]
		public string SelectedRestoreVersionKey { get; set; }

		[DataMember]
		public BackupVersionBrief SelectedRestoreVersion { get; set; }

		[DataMember]
		public string SelectedRestoreVersionDecrytionKey { get; set; }

		[DataMember]
		public string SelectedDestinationHostId { get; set; }

		[DataMember]
		public string SelectedDestinationPath { get; set; }

		[DataMember]
		public List<string> AvailableDatastores { get; set; }

		[DataMember]
		public string SelectedDestinationDatastore { get; set; }

		[DataMember]
		public string RestoreAs { get; set; }

		[DataMember]
		public bool DisableNicCard { get; set; }

		[DataMember]
		public bool UnconfiguredSource { get; set; }
	}
}
