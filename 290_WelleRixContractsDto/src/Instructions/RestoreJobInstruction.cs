/*
 * Serializable restore job instruction, tagged Restore, extending JobInstruction with the restore
 * target host, source backup location, version, decryption data and VM or path options. It
 * implements IEncryption through CipherText, which reads and writes the same value as
 * DecryptionKey, so encryption helpers working on the interface update the serialized key.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
	public class RestoreJobInstruction : JobInstruction, IEncryption
	{
		public RestoreJobInstruction()
		{
			InstructionType = InstructionType.Restore;
		}

		[DataMember]
		public string RestoreToHostId { get; set;  }

		[DataMember]
		public BackupLocationBrief RestoreFromBackupLocation { get; set; }

		[DataMember]
		public string BackupFolderPath { get; set; }

		[DataMember]
		public string VersionTime { get; set; }

		[DataMember]
		public string DecryptionKey { get; set; }

		/// <summary>
		/// CipherText has no DataMember attribute, so only DecryptionKey goes on the wire; both
		/// names read and write one value, e.g. setting CipherText to a string makes DecryptionKey
		/// return that same string.
		/// </summary>
		public string CipherText
		{
			get { return DecryptionKey; }
			set { DecryptionKey = value; }
		}

		[DataMember]
		public EncryptionMethod EncryptionUsed { get; set; }

		[DataMember]
		public bool DisableNicCard { get; set; }

		[DataMember]
		public bool SandboxRestore { get; set; }

		[DataMember]
		public bool LoadDecryptionKeyFromConfig { get; set; }

		[DataMember]
		public bool Overwrite { get; set; }

		[DataMember]
		public string OriginalVirtualMachineName { get; set; }

		[DataMember]
		public string RestoredVirtualMachineName { get; set; }

		[DataMember]
		public string DatastoreName { get; set; }

		[DataMember]
		public string VhdRestorePath { get; set; }

		[DataMember]
		public string MainRestorePath { get; set; }

		[DataMember]
		public int VersionFormat { get; set; }

		[DataMember]
		public Guid RealmId { get; set; }

		[DataMember]
		public string CustomerId { get; set; }

		[DataMember]
		public string RootFolderName { get; set; }

		[DataMember]
		public string SerializedBackupVersionExtraInfo { get; set; }
	}
}
