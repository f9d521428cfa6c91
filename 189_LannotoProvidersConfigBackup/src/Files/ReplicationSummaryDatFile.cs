/*
 * Describes the replication summary file for a backup. It keeps the given path but reports the
 * constant ReplicationSummaryFileName as its name. The file is unprotected, with no security type.
 */
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Providers.Config.Backup.TaskParams;

namespace Lannoto.Providers.Config.Backup.Files {
	public class ReplicationSummaryDatFile : IConfigFile {
		private string FilePath;

		public ReplicationSummaryDatFile(string filePath) {
			FilePath = filePath;
			Protected = false;
			SecurityType = ConfigBackupFileSecurityTypes.None;
		}

		//Interface implementation
		public string FileName {
			get {
				return TaskParams.Constants.ReplicationSummaryFileName;
			}
		}

		public string FullFileName {
			get {
				return FilePath;
			}
		}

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
