/*
 * Holds the state of one config backup task as settable paths, file names, counters and service
 * handles behind IConfigBackupTaskParams. It has no behavior of its own: callers fill in and read
 * these members between the steps of the task.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Config.Backup.TaskParams
{
	public class ConfigBackupParameters : IConfigBackupTaskParams
	{
		/// <summary>
		/// Set once when the object is created, from local time, so the name ends in
		/// year_month_day_hour_minute_second. Two instances made in the same second get the same
		/// name.
		/// </summary>
		public string FolderName = "VellarelConfigBackup_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
		/// <summary>
		/// Wildcard pattern that matches any file starting with the FolderName prefix and ending in
		/// .bak.
		/// </summary>
		public string FilePattern = "VellarelConfigBackup_*.bak";

		public string TempFolder { get; set; }  // local temp folder, where y first copy and compress the files
		public List<IConfigFile> SourceFiles { get; set; }  // files to backup
		public string DestinationFolder { get; set; } // remote (backup target) folder

		public string ZipFileName { get; set; } // while zipping a temp path to some folder
		public string ZipFullFile { get; set; } // zip
		public string DestinationTempFolder { get; set; }
		public string EncryptedZipFullFileName { get; set; }

		public string EncryptedZipFileName { get; set; }
		public string ZipFullFileName { get; set; }
		public string BakFullFileName { get; set; }
		public string BakFileName { get; set; }
		public byte[] BakChecksum { get; set; }
		
		public string ArchiveFolder { get; set; }
		public int RolloverCount { get; set; }
		public int FilesDeleted { get; set; }

		public BackupLocation BackupLocation { get; set; }
		public IConfigBackupFileDownload FileTrasfer { get; set; }

		public IDatabase Database { get; set; }

		public IBackupLocationPoolManager BackupLocationPoolManager { get; set; }
	}
}
