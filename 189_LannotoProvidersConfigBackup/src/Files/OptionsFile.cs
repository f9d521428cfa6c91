/*
 * Describes one options file for a backup, unprotected, whose name is the last segment of its
 * path. It also exposes that path made relative to a parent folder given at construction.
 */
using System;
using System.IO;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Base.IO;

namespace Lannoto.Providers.Config.Backup.Files {
    public class OptionsFile : IConfigFile {

        public OptionsFile(string filePath, string parent) {
            FullFileName = filePath;
            Protected = false;
            SecurityType = ConfigBackupFileSecurityTypes.None;

            // The parent is stored unchecked and only used when RelavitePath is read.
            this.parent = parent;
        }

        private string parent;

        //Interface implementation
        public string FileName {
            get {
                return Path.GetFileName(FullFileName);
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

        /// <summary>
        /// Nothing in this class assigns ConfigFileType, so it stays null.
        /// </summary>
        public Type ConfigFileType {
            get; private set;
        }

        /// <summary>
        /// Recomputed on every read from the stored full path and parent, so the constructor does
        /// no path work.
        /// </summary>
        public string RelavitePath {
            get {
                return Paths.MakeRelative(FullFileName, parent);
            }
        }
    }
}
