/*
 * Describes the tracked-blocks details file for a backup. The path is fixed at construction, and
 * the reported name is the constant TrackedBlocksDetailsFileName. The file is unprotected.
 */
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Providers.Config.Backup.TaskParams;

namespace Lannoto.Providers.Config.Backup.Files {
	public class TrackedBlocksDetailsFile : IConfigFile {        
        public TrackedBlocksDetailsFile(string filePath) {
            FullFileName = filePath;
            Protected = false;
			SecurityType = ConfigBackupFileSecurityTypes.None;
        }

        //Interface implementation
        public string FileName {
			get {
				// The name is not taken from FullFileName, so the two can name different files.
				return TaskParams.Constants.TrackedBlocksDetailsFileName;
			}
		}

		public string FullFileName {
			get;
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
