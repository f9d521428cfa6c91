/*
 * Carries what a config restore needs. The IConfigRestoreParams members are inputs from the
 * caller. The public fields hold working names, such as the backup file to restore, the unzip
 * folder, the decrypted zip and the renamed profile folders.
 */
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Config.Backup.TaskParams
{
	public class ConfigRestoreParameters : IConfigBackupTaskParams, IConfigRestoreParams
	{
		/// <summary>
		/// Only the name prefix, with no wildcard or extension, unlike the pattern in the backup
		/// parameters.
		/// </summary>
		public string FilePattern = "VellarelConfigBackup_";
		
		public string ProfileFolderParent;

		public string ProfileFolderDedupServiceParent;

		public string BackFilenameToRestore;
		public string UnzipFolder;
		public string DecryptedZipFile;
		public string RenamedProfileFolder;
		public string RenamedDedupProfileFolder;

		#region IConfigRestoreParams members
		public DateTime RestoreVersion { get; set; }
		public BackupLocation BackupLocation { get; set; }
		public string ArchiveFolder { get; set; }
		public string TempFolder { get; set; }
		public List<IConfigFile> SourceFiles { get; set; }
		public string NewUnzipFolder { get; set; }
		public string ConfigFileToRestore { get; set; }
		public string BakFullFileToRestore { get; set; }
		public bool SameHost { get; set; }
		public bool KeepDedupServiceFolderIntact { get; set; }
		public IDatabase Database { get; set; }
		public string AttachConfigRestorePassword { get; set; }
		#endregion 

	}
}
