/*
 * Describes a file for backup whose name is the last segment of the given path. It is marked
 * protected with the CloudSdk security type, which AosConfigHelper maps to the cloud entropy key.
 */
using System.IO;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Providers.Config.Backup.TaskParams;

namespace Lannoto.Providers.Config.Backup.Files {
	public class CloudData1File : IConfigFile {
		public CloudData1File( string fullFileName ) {
			FullFileName = fullFileName;
			// For a path such as C:\data\a.dat, FileName becomes a.dat. Both names are fixed once
			// constructed.
			FileName = Path.GetFileName( FullFileName );
			Protected = true;
			SecurityType = ConfigBackupFileSecurityTypes.CloudSdk;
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
