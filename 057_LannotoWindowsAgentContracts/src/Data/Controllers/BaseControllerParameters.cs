/*
 * Parameter types for file-level backup: FileBackupParameters carries the core backup switches
 * plus warning toggles, and its FlrBackupInfoList names directories, each with excluded
 * subdirectories that can list file wildcards.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Controllers
{
	using System;
	using System.Collections.Generic;

	using Lannoto.Common.Encryption;
	using Lannoto.Store.Contracts;
	using Lannoto.WindowsAgent.Contracts.Interfaces;

	public class FileBackupParameters : ControllerParameters
	{
		public bool IsFirstBackup { get; set; }

		public bool EnforceFullScan { get; set; }

		public bool EnforceFullBackup { get; set; }

		public int RetentionDays;

		public int maxKiloBitsPerSecond;

		public EncryptionKey EncryptionKey;

		public bool WarnMissingDirectory { get; set; }

		public bool WarnSkippedCompOrEnc { get; set; }

		public bool WarnSkippedSparseFiles { get; set; }

		public Guid RealmId { get; set; }

		public Lannoto.Store.Contracts.EntityIdentifier Entity { get; set; }

		public List<FlrBackupInfo> FlrBackupInfoList { get; set; }

		public bool ConcurrentWrites { get; set; }
	}

	/// <summary>
	/// One excluded subdirectory and the file wildcard patterns listed for it.
	/// </summary>
	public class ExcludedDirectoryInfo
	{
		public string Directory { get; set; }

		public List<string> ExcludedFileWildcards { get; set; }
	}

	/// <summary>
	/// A directory entry with the subdirectories excluded beneath it.
	/// </summary>
	public class FlrBackupInfo
	{
		public string Directory { get; set; }
		public List<ExcludedDirectoryInfo> ExcludedSubDirectories { get; set; }
	}
}
