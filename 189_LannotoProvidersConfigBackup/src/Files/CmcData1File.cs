/*
 * Describes a file for backup named by the last segment of its path, marked unprotected with no
 * security type.
 */
using System.IO;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Interfaces.ConfigBackup;

namespace Lannoto.Providers.Config.Backup.Files {
    public class CmcData1File : IConfigFile {
        public CmcData1File(string fullFileName) {
            FullFileName = fullFileName;
            FileName = Path.GetFileName(FullFileName);
            Protected = false;
	        SecurityType = ConfigBackupFileSecurityTypes.None;
        }

        public string FileName { get; }

        public string FullFileName { get; }

        /// <summary>
        /// Protected is get-only and never assigned, so it keeps the default false.
        /// </summary>
        public bool Protected { get; }

        public ConfigBackupFileSecurityTypes SecurityType {
            get;
            private set;
        }
    }
}
