/*
 * Describes a file for backup named by the last segment of its path, marked protected with the
 * Default security type.
 */
using System.IO;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Providers.Config.Backup.TaskParams;

namespace Lannoto.Providers.Config.Backup.Files {
	public class CmcData2File : IConfigFile {
		public CmcData2File( string fullFileName ) {
			FullFileName = fullFileName;
			FileName = Path.GetFileName( FullFileName );
			Protected = true;
			// In AosConfigHelper, Default selects the protector built with the default entropy
			// key.
			SecurityType = ConfigBackupFileSecurityTypes.Default;
		}

		public string FileName { get; }

		public string FullFileName { get; }

		public bool Protected { get; }

		public ConfigBackupFileSecurityTypes SecurityType {
			get;
			private set;
		}
	}
}
