/*
 * Central constants for the upgrade tool: download URLs, executable and log names, and a chain of
 * folders under the common application data directory. Every folder property is recomputed on each
 * read by nesting: base directory, then Installers, then Upgrade, then Rollback. The status file,
 * logs and downloaded installer live in Upgrade, and the backup of the installed installer lives
 * in Rollback.
 */
using System;
using System.IO;

namespace Lannoto.EndPointBackup.Manager.Upgrade.Helpers
{
	public static class Globals
	{
		/// <summary>
		/// Values are written to the status file as integers (Failed=1, Installed=3, Rolledback=4),
		/// so reordering the members changes what an existing file means.
		/// </summary>
		public enum InstallationStatus
		{
			Unknown = 0,
			Failed,
			Installing,
			Installed,
			Rolledback,
			InstallationFailed,
		}

		/// <summary>
		/// Only Lannoto and LannotoEndpointManager are used, and their names are used as the folder
		/// names under common application data.
		/// </summary>
		public enum Directories
		{
			ProgramData,
			Lannoto,
			LannotoEndpointManager,
			Logs,
			OpControllers,
			Notifs,
			Config,
			Results,
			Overrides,
			Databases,
			Installers
		}

		public static string BaseDownloadUrl { get => "https://downloads.vendor.example/altaroendpointbackupmanagersetup.exe"; }

		/// <summary>
		/// Arguments.GetVersionUrl appends "_", the version with underscores, and ".exe" to this
		/// prefix.
		/// </summary>
		public static string VersionDownloadUrl { get => "https://downloads.vendor.example/altaroendpointbackupmanagersetup"; }

		public static string ProfileFolder { get => GetBaseDir(); }

		public static string InstallersFolder { get => Path.Combine(ProfileFolder, "Installers"); }

		public static string UpgradeFolder { get => Path.Combine(InstallersFolder, "Upgrade"); }

		public static string RollbackFolder { get => Path.Combine(UpgradeFolder, "Rollback"); }

		public static string ServiceName { get => "Lannoto.EndPointBackup.Manager.Service.exe"; }

		/// <summary>
		/// Serves both as the file name expected in the install directory and as the name the
		/// download is saved under.
		/// </summary>
		public static string OrigianlInstallerName { get => "altaroendpointbackupmanagersetup.exe"; }

		public static string OriginalInstallerPath { get => Path.Combine(UpgradeFolder, OrigianlInstallerName); }

		public static string InstallerPathBackup { get => Path.Combine(RollbackFolder, "backup_altaroendpointbackupmanagersetup.exe"); }

		public static string UpgradeLogFileName { get => "Upgrade.log"; }

		public static string LannotoInstallerLogFileName { get => "LannotoInstall.log"; }

		public static string LannotoUninstallerLogFileName { get => "LannotoUninstall.log"; }

		/// <summary>
		/// Logger.Dump writes the log into this folder, and Upgrade.Cleanup later moves it into the
		/// archive.
		/// </summary>
		public static string LannotoUpgradeToolLogPath { get => UpgradeFolder; }

		public static string LannotoInstallerLogPath { get => Path.Combine(UpgradeFolder, LannotoInstallerLogFileName); }

		public static string LannotoUninstallerLogPath { get => Path.Combine(UpgradeFolder, LannotoUninstallerLogFileName); }

		/// <summary>
		/// Its .dat extension keeps this file in place when Cleanup archives the upgrade folder.
		/// </summary>
		public static string UpgradeStatusFilepath { get => Path.Combine(UpgradeFolder, "UpgradeStatus.dat"); }

		public static string GetBaseDir()
		{
			// The two enum member names become the two folder levels under common application
			// data.
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Directories.Lannoto.ToString(), Directories.LannotoEndpointManager.ToString());
		}
	}
}
