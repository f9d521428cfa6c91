/*
 * Describes a file for backup named by the last segment of its path, marked protected with the
 * Default security type, which selects the default-entropy protector.
 */
using System.IO;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.ConfigBackup;

namespace Lannoto.Providers.Config.Backup.Files {
	public class ConnectionManagerFile : IConfigFile {
		public ConnectionManagerFile(string fullFileName) {
			FullFileName = fullFileName;
			FileName = Path.GetFileName(FullFileName);
            Protected = true;
			SecurityType = ConfigBackupFileSecurityTypes.Default;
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
