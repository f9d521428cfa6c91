/*
 * Describes the ConfigData file for a backup. The path comes from the constructor, while the name
 * is the constant ConfigDataFileName. AosConfigHelper joins that same constant to a folder path to
 * open the database. The file is unprotected.
 */
using System;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Providers.Config.Backup.TaskParams;

namespace Lannoto.Providers.Config.Backup.Files {
	public class ConfigDatFile : IConfigFile {
		private string FilePath;

		public ConfigDatFile( string filePath ) {
			FilePath = filePath;
			Protected = false;
			SecurityType = ConfigBackupFileSecurityTypes.None;
		}

		//Interface implementation
		public string FileName {
			get {
				return TaskParams.Constants.ConfigDataFileName;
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
