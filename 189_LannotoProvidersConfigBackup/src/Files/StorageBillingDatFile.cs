/*
 * Describes the storage billing file for a backup. It keeps the caller's full path but always
 * reports the constant StorageBillingFileName as its name, whatever the path ends with. The file
 * is unprotected, with no security type.
 */
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Providers.Config.Backup.TaskParams;

namespace Lannoto.Providers.Config.Backup.Files {
    public class StorageBillingDatFile : IConfigFile {
        private string FilePath;

        public StorageBillingDatFile( string filePath ) {
            FilePath = filePath;
            Protected = false;
            SecurityType = ConfigBackupFileSecurityTypes.None;
        }

        //Interface implementation
        public string FileName {
            get {
                // Two instances built with different paths still report the same FileName.
                return TaskParams.Constants.StorageBillingFileName;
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
