/*
 * Performs the side effects of the upgrade: folder setup, version comparison, running installer
 * executables elevated, backing up the installed installer, polling and restarting the Windows
 * service, and archiving the upgrade folder afterwards. Install and Uninstall block until the
 * started process exits and treat exit code 0 as success. Cleanup and
 * RestartServiceIncaseOfFailure swallow their errors, so they can run on failure paths.
 */
using Lannoto.EndPointBackup.Manager.Upgrade.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Lannoto.EndPointBackup.Manager.Upgrade
{
	public static class Upgrade
	{
		public static void PrepareFolders()
		{
			if (!Directory.Exists(Globals.UpgradeFolder))
			{
				Directory.CreateDirectory(Globals.UpgradeFolder);
			}

			if (!Directory.Exists(Globals.RollbackFolder))
			{
				Directory.CreateDirectory(Globals.RollbackFolder);
			}
		}

		/// <summary>
		/// Parses both strings as System.Version, where a missing component counts as lower, so
		/// "2.1" is older than "2.1.0". Null or unparseable input leaves the result false.
		/// </summary>
		public static void IsVersionOneGreaterOrEqualToVersionTwo(string versionOne, string versionTwo, out bool isNewerOrEqual)
		{
			isNewerOrEqual = false;
			try
			{
				var version1 = new Version(versionOne);

				var version2 = new Version(versionTwo);

				var result = version1.CompareTo(version2);

				if (result > 0)
				{
					isNewerOrEqual = true;
				}
				else if (result >= 0)
				{
					isNewerOrEqual = true;
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Runs the backup installer elevated with the given path and uninstall switches on its
		/// command line. If no process is started, successful stays false.
		/// </summary>
		public static void Uninstall(string exeRollbackPath, out bool successful)
		{
			successful = false;
			ProcessStartInfo uninstallPSI = new ProcessStartInfo
			{
				Arguments = $"{exeRollbackPath} -uninstall -quiet -log {Globals.LannotoUninstallerLogPath}",
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				FileName = Globals.InstallerPathBackup,
				UseShellExecute = true,
				Verb = "runas"
			};

			var upgradeProc = Process.Start(uninstallPSI);

			if (upgradeProc == null)
			{
				return;
			}

			// No timeout, so the tool waits for as long as the uninstaller runs.
			upgradeProc.WaitForExit();

			successful = upgradeProc.ExitCode == 0;
		}

		/// <summary>
		/// The started executable is OriginalInstallerPath. filePath is passed as the first
		/// command-line argument, and the log goes to the installer log path.
		/// </summary>
		internal static void Install(string filePath, out bool successful)
		{
			successful = false;

			ProcessStartInfo psi = new ProcessStartInfo
			{
				Arguments = $"{filePath} -install -quiet -log {Globals.LannotoInstallerLogPath}",
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				FileName = Globals.OriginalInstallerPath,
				UseShellExecute = true,
				Verb = "runas"
			};

			var upgradeProc = Process.Start(psi);

			if (upgradeProc == null)
			{
				return;
			}

			upgradeProc.WaitForExit();

			successful = upgradeProc.ExitCode == 0;
		}

		/// <summary>
		/// The out path is assigned before copying, so a failed copy leaves it non-empty and throws
		/// to the caller. Any earlier backup is overwritten.
		/// </summary>
		public static void BackupInstallersForRollback(string installDirectory, out string exeRollbackPath)
		{
			exeRollbackPath = Globals.InstallerPathBackup;

			var installerPath = Path.Combine(installDirectory, Globals.OrigianlInstallerName);

			Logger.Info("Installed exe path: " + installerPath);
			Logger.Info("Exe rollback path: " + exeRollbackPath);
			File.Copy(installerPath, exeRollbackPath, true);
		}

		/// <summary>
		/// Polls up to 31 times, sleeping 20 seconds after each check that does not find Running,
		/// so it gives up after about 620 seconds. A missing service throws to the caller.
		/// </summary>
		public static void AwaitLannotoEndpointBackupServiceStartup(out bool servicesRunning)
		{
			var sc = new ServiceController(Helpers.Globals.ServiceName);
			servicesRunning = false;

			int tries = 0;
			do
			{
				sc.Refresh();
				if (sc.Status == ServiceControllerStatus.Running)
				{
					servicesRunning = true;
				}
				else
				{
					Thread.Sleep(20000);
				}

				tries++;
			}
			while (!servicesRunning && tries <= 30);
		}

		/// <summary>
		/// Stops and restarts a running or starting service, or waits for a stopping service to
		/// stop and then starts it. Other states, such as paused, are left alone, and the final
		/// start is not awaited.
		/// </summary>
		public static void RestartServiceIncaseOfFailure()
		{
			Logger.Info("Attempting to restart service");
			try
			{
				var sc = new ServiceController(Helpers.Globals.ServiceName);

				if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
				{
					Logger.Info("Service already running, attempting to stop");
					sc.Stop();
					sc.WaitForStatus(ServiceControllerStatus.Stopped);

					Logger.Info("Service stopped, starting service again");
					sc.Start();

					Logger.Info("Service started");

					Logger.Info("Restart successful");
				}
				else if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending)
				{
					sc.WaitForStatus(ServiceControllerStatus.Stopped);

					Logger.Info("Service stopped, starting service again");
					sc.Start();

					Logger.Info("Service started");

					Logger.Info("Restart successful");
				}
			}
			catch
			{
				Logger.Info("Restart could not be done");
			}
		}

		/// <summary>
		/// Clean up after an update; the upgrade directory is always archived.
		/// </summary>
		/// <param name="filePath">
		/// Optional file to delete. Will appropriately check
		/// if not null and if it exists.
		/// </param>
		public static void Cleanup(string filePath = null)
		{
			try
			{
				// Without an upgrade folder there is nothing to archive.
				if (!Directory.Exists(Helpers.Globals.UpgradeFolder))
				{
					return;
				}

				// Null, empty and absent paths are dropped, so the download and the backup
				// installer are deleted only when present.
				var files2Archive = new string[] { filePath, Helpers.Globals.InstallerPathBackup }
									.Where(file => !string.IsNullOrEmpty(file))
									.Where(File.Exists);

				foreach (var file in files2Archive)
				{
					File.Delete(file);
				}

				//Archive files
				var archiveFolderName = "Lannoto_" + FileHelper.GenerateTimestamp();

				var archiveFolderPath = Path.Combine(Helpers.Globals.UpgradeFolder, archiveFolderName);

				if (!Directory.Exists(archiveFolderPath))
				{
					Directory.CreateDirectory(archiveFolderPath);
				}

				if (Directory.Exists(Globals.RollbackFolder))
				{
					// Removed before archiving, so its contents are not kept.
					Directory.Delete(Globals.RollbackFolder, true);
				}

				//Move all files except .dat files
				FileHelper.MoveAllFiles(Helpers.Globals.UpgradeFolder, archiveFolderPath, ".dat");

				//Move installers folder files
				FileHelper.MoveAllFiles(Helpers.Globals.InstallersFolder, archiveFolderPath, string.Empty);
			}
			catch
			{
			}
		}
	}
}
