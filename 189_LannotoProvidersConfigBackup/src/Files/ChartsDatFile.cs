/*
 * Describes the charts data file for a backup. The path comes from the constructor, but the
 * reported file name is a fixed constant. The file is marked unprotected, with no security type.
 */
using System;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Providers.Config.Backup.TaskParams;

namespace Lannoto.Providers.Config.Backup.Files {
    public class ChartsDatFile : IConfigFile {
        private string FilePath;

        public ChartsDatFile(string filePath) {
            FilePath = filePath;
            Protected = false;
            SecurityType = ConfigBackupFileSecurityTypes.None;
        }

        //Interface implementation
        public string FileName {
            get {
                // The name ignores FilePath, so a path whose last segment differs still reports
                // the constant name.
                return TaskParams.Constants.ChartsFileName;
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

        /// <summary>
        /// Nothing in this class assigns ConfigFileType, so it stays null.
        /// </summary>
        public Type ConfigFileType {
            get;
            private set;
        }
    }
}
