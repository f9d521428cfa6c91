/*
 * Describes a file for backup named by the last segment of its path. It is unprotected, with no
 * security type, and all values are fixed once constructed.
 */
using System.IO;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Interfaces.ConfigBackup;

namespace Lannoto.Providers.Config.Backup.Files {
	public class ReplicationServerIdFile : IConfigFile {
		public ReplicationServerIdFile( string fullFileName ) {
			FullFileName = fullFileName;
			FileName = Path.GetFileName( FullFileName );
			Protected = false;
			SecurityType = ConfigBackupFileSecurityTypes.None;
		}

		public string FileName { get; }

		public string FullFileName { get; }

		public bool Protected {
			get;
			private set;
		}

		public ConfigBackupFileSecurityTypes SecurityType {
			get;
			private set;
		}
	}
}
