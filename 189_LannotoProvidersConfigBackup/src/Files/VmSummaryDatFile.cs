/*
 * Describes the virtual machine summary file for a backup. It keeps the caller's full path but
 * always reports the constant VirtualMachineSummaryFileName as its name. The file is unprotected,
 * with no security type.
 */
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Providers.Config.Backup.TaskParams;

namespace Lannoto.Providers.Config.Backup.Files {
    public class VmSummaryDatFile : IConfigFile {
        private string FilePath;

        public VmSummaryDatFile( string filePath ) {
            FilePath = filePath;
            Protected = false;
            SecurityType = ConfigBackupFileSecurityTypes.None;
        }

        //Interface implementation
        public string FileName {
            get {
                // Two instances built with different paths still report the same FileName.
                return TaskParams.Constants.VirtualMachineSummaryFileName;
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
