/*
 * Drives the upgrade as a fixed sequence: prepare folders and the status file, back up the current
 * installer, check versions, download, verify checksum and signature, uninstall, install, then
 * wait for the service. Each step reports through an out bool, and a failed check calls
 * HandleFailure, which records Failed, restarts the service, dumps the log and cleans up. A failed
 * install, or a service that never starts, triggers a reinstall from the backup. The static
 * arguments field is filled by HandlePrerequisites and read by later steps, so that step must run
 * first.
 */
using Lannoto.EndPointBackup.Manager.Upgrade.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lannoto.EndPointBackup.Manager.Upgrade
{
	internal class Program
	{
		/*
         * args[0] should be the version string
         * args[1] should be the SHA1 checksum of the target .exe.
         * args[2] should be the thumbprint associated to the signature of the target .exe.
		 * args[3] should be the install directory
         */
		static Arguments arguments = null;

		private static void Main(string[] args)
		{
			// Declared outside the try so the final Cleanup can still delete the downloaded
			// installer after an exception.
			var installationFilePath = (string)null;

			try
			{
				var now = DateTimeOffset.Now;

				Logger.Info("----------------");
				Logger.Info("Logger info");
				Logger.Info(string.Format("Local time {0}", now));
				Logger.Info(string.Format("UTC time {0}", now.UtcDateTime));
				Logger.Info("----------------");

				Logger.Info("Starting upgrade");

				HandlePrerequisites(args, out string exeRollbackPath, out bool successful);

				// exeRollbackPath is both the backup to reinstall from and the source of the
				// installed version in the checks below.
				if (arguments == null || !successful || string.IsNullOrEmpty(exeRollbackPath))
				{
					HandleFailure();
					return;
				}

				CompareCMCArgumentVersionWithInstalled(arguments.Version, exeRollbackPath, out bool isCMCGreaterOrEqual);

				if (!isCMCGreaterOrEqual)
				{
					HandleFailure();
					return;
				}

				DownloadExecutable(out installationFilePath);

				if (string.IsNullOrEmpty(installationFilePath))
				{
					HandleFailure();
					return;
				}

				CompareDownloadedVersionWithInstalled(installationFilePath, exeRollbackPath, out bool isDownloadedisGreaterOrEqual);

				if (!isDownloadedisGreaterOrEqual)
				{
					HandleFailure();
					return;
				}

				// From here on a failure passes the downloaded path, so HandleFailure's Cleanup
				// also deletes that file.
				PerformVerification(installationFilePath, out successful);

				if (!successful)
				{
					HandleFailure(installationFilePath);
					return;
				}

				// Uninstall runs only after verification has passed, so an unverified download
				// never replaces the installed product.
				UninstallExistingProduct(exeRollbackPath, out bool isUninstallSuccessful);

				if (!isUninstallSuccessful)
				{
					HandleFailure(installationFilePath);
					return;
				}

				ExecuteInstallation(installationFilePath, out bool upgradeSuccessful);

				if (!upgradeSuccessful)
				{
					ExecuteRollback(exeRollbackPath, out bool rollbackSuccessful);

					if (!rollbackSuccessful)
					{
						HandleFailure(installationFilePath);
						return;
					}

					// After a successful rollback the flow still goes on to wait for the service
					// below.
					UpdateInstallationStatus(Globals.InstallationStatus.Rolledback);
				}

				// Runs after either a successful install or a successful rollback. If the service
				// does not reach Running, the backup is reinstalled.
				HandleServiceWait(out bool servicesRunning);

				if (!servicesRunning)
				{
					ExecuteRollback(exeRollbackPath, out bool rollbackSuccessful);

					if (!rollbackSuccessful)
					{
						HandleFailure(installationFilePath);
						return;
					}

					UpdateInstallationStatus(Globals.InstallationStatus.Rolledback);
				}
			}
			catch (Exception e)
			{
				// An exception from any step ends up here; the status becomes Failed but, unlike
				// in HandleFailure, the service is not restarted.
				UpdateInstallationStatus(Globals.InstallationStatus.Failed);

				Logger.Info("Error in upgrade tool" + e.ToString());
			}

			// Reached on success, after a rollback, or after an exception. The returns after
			// HandleFailure skip this because HandleFailure has already dumped the log and cleaned
			// up.
			Logger.Dump();

			Upgrade.Cleanup(installationFilePath);
		}

		/// <summary>
		/// Any failure sets successful false and returns early; exeRollbackPath stays null unless
		/// the backup step had already assigned it.
		/// </summary>
		private static void HandlePrerequisites(IList<string> args, out string exeRollbackPath, out bool successful)
		{
			successful = true;
			exeRollbackPath = null;

			// Built before folder preparation so Main can test it even when later steps fail.
			arguments = new Arguments(args);

			#region prepare folders

			Logger.Info("Preparing Folders... ");
			try
			{
				Upgrade.PrepareFolders();

				FileHelper.CreateFile(Globals.UpgradeStatusFilepath);
			}
			catch (Exception e)
			{
				Logger.Info("Preparing folders: " + e.ToString());
				successful = false;
				return;
			}

			Logger.Info("[Complete]");

			#endregion prepare folders

			#region parse arguments

			Logger.Info("Parsing Arguments... ");

			Logger.Info("Version: " + arguments.Version);
			Logger.Info("Install directory: " + arguments.InstallDirectory);
			if (!arguments.MinimumArgumentsProvided())
			{
				successful = false;
				return;
			}

			Logger.Info("[Complete]");

			#endregion parse arguments

			Helpers.TlsHandler.EnableTlsSettings();

			#region initial status creation

			Logger.Info("Creating status file.");

			try
			{
				// The status starts as Installed (3); later failures overwrite it with Failed or
				// Rolledback.
				UpdateInstallationStatus(Globals.InstallationStatus.Installed);
			}
			catch (Exception e)
			{
				Logger.Info("Creating status file: " + e.ToString());
				successful = false;
				return;
			}

			Logger.Info("[Complete]");

			#endregion initial status creation

			#region backup exe

			Logger.Info("Backing Up Installer...");

			try
			{
				Upgrade.BackupInstallersForRollback(arguments.InstallDirectory, out exeRollbackPath);

				if (string.IsNullOrEmpty(exeRollbackPath))
				{
					successful = false;
					return;
				}
			}
			catch (Exception e)
			{
				Logger.Info("Backing up installer: " + e.ToString());
				successful = false;
				return;
			}

			Logger.Info("[Complete]");

			#endregion backup exe
		}

		/// <summary>
		/// Compares the command-line version with the ProductVersion of the backed-up installer. A
		/// version that cannot be parsed counts as older and stops the upgrade.
		/// </summary>
		private static void CompareCMCArgumentVersionWithInstalled(string cmcVersion, string exeRollBackFilePath, out bool isCMCGreaterOrEqual)
		{
			Logger.Info("[Checking CMC version argument against currently installed version]");

			isCMCGreaterOrEqual = false;
			var fileInfo = FileVersionInfo.GetVersionInfo(exeRollBackFilePath);
			var installedVersion = fileInfo.ProductVersion;

			Upgrade.IsVersionOneGreaterOrEqualToVersionTwo(cmcVersion, installedVersion, out isCMCGreaterOrEqual);

			Logger.Info("CMC version: " + cmcVersion);
			Logger.Info("Installed version: " + installedVersion);

			if (!isCMCGreaterOrEqual)
			{
				Logger.Info("[CMC Version older]");
				Logger.Info("[Failed]");
				return;
			}

			Logger.Info("[Complete]");
		}

		/// <summary>
		/// Uses the version embedded in the downloaded file, so a download older than the installed
		/// product is rejected even when the command-line version passed the first check.
		/// </summary>
		private static void CompareDownloadedVersionWithInstalled(string downloadedFilePath, string exeRollBackFilePath, out bool downloadedVersionNewerorEqual)
		{
			Logger.Info("[Checking downloaded version in .exe against installed version]");

			downloadedVersionNewerorEqual = false;
			var downloadedFileInfo = FileVersionInfo.GetVersionInfo(downloadedFilePath);
			var downloadedFileVersion = downloadedFileInfo.ProductVersion;

			var installedFileInfo = FileVersionInfo.GetVersionInfo(exeRollBackFilePath);
			var installedFileVersion = installedFileInfo.ProductVersion;

			Upgrade.IsVersionOneGreaterOrEqualToVersionTwo(downloadedFileVersion, installedFileVersion, out downloadedVersionNewerorEqual);

			Logger.Info("Downloaded version: " + downloadedFileVersion);
			Logger.Info("Installed version: " + installedFileVersion);

			if (!downloadedVersionNewerorEqual)
			{
				Logger.Info("[Downloaded version is older]");
				Logger.Info("[Failed]");
				return;
			}

			Logger.Info("[Complete]");
		}

		/// <summary>
		/// A download error is logged and leaves the path null, which Main treats as a failure.
		/// </summary>
		private static void DownloadExecutable(out string installationFilePath)
		{
			installationFilePath = null;

			Logger.Info("Downloading Executable... ");

			try
			{
				installationFilePath = Download.Execute(arguments);
			}
			catch (Exception e)
			{
				Logger.Info("DownloadExecutable failed" + e.ToString());
				return;
			}

			Logger.Info("Downloaded exe: " + installationFilePath);
			Logger.Info("[Downloaded]");
		}

		/// <summary>
		/// Checks the file hash against arguments.Checksum first, then the signing certificate's
		/// thumbprint; the first mismatch sets successful false. A hashing error also fails,
		/// without logging the cause.
		/// </summary>
		private static void PerformVerification(string installationFilePath, out bool successful)
		{
			successful = true;

			Logger.Info("Generating Checksum... ");

			string checkSumString;
			try
			{
				checkSumString = FileHelper.GenerateChecksum(installationFilePath);
			}
			catch (Exception)
			{
				successful = false;
				return;
			}

			Logger.Info("[Generated]");

			Logger.Info("Verifying Checksum... ");

			// Exact comparison, so the checksum argument must be written as "0x" followed by 40
			// uppercase hex digits.
			if (!Checksums.Match(arguments.Checksum, checkSumString))
			{
				successful = false;
				return;
			}

			Logger.Info("[Valid]");

			Logger.Info("Verifying Signature... ");
			if (!Signature.IsValid(installationFilePath, arguments.Thumbprint))
			{
				successful = false;
				return;
			}

			Logger.Info("[Valid]");
		}

		private static void UninstallExistingProduct(string exeBackupPath, out bool uninstallSuccess)
		{
			Logger.Info("Uninstalling Existing Product... ");

			Upgrade.Uninstall(exeBackupPath, out uninstallSuccess);

			if (!uninstallSuccess)
			{
				return;
			}

			Logger.Info("[Successful]");
		}

		private static void ExecuteInstallation(string targetInstaller, out bool upgradeSuccessful)
		{
			Logger.Info("Installing... ");
			Logger.Info("Target installer: " + targetInstaller);

			Upgrade.Install(targetInstaller, out upgradeSuccessful);

			if (!upgradeSuccessful)
			{
				Logger.Info("[Failed]");
				return;
			}

			Logger.Info("[Successful]");
		}

		/// <summary>
		/// The backup installer must carry the same signing thumbprint as the download before it is
		/// run.
		/// </summary>
		private static void ExecuteRollback(string exeRollbackPath, out bool rollbackSuccessful)
		{
			Logger.Info("Verifying EXE Signature (Rollback)... ");
			if (!Signature.IsValid(exeRollbackPath, arguments.Thumbprint))
			{
				rollbackSuccessful = false;
				return;
			}
			Logger.Info("[Valid]");

			Logger.Info("Installing... ");
			Logger.Info("Installing exe: " + exeRollbackPath);

			Upgrade.Install(exeRollbackPath, out rollbackSuccessful);

			if (!rollbackSuccessful)
			{
				Logger.Info("[Failed]");
				return;
			}

			Logger.Info("[Successful]");
		}

		private static void HandleServiceWait(out bool servicesRunning)
		{
			Logger.Info("Waiting for Agent to Start Up... ");

			Upgrade.AwaitLannotoEndpointBackupServiceStartup(out servicesRunning);

			if (!servicesRunning)
			{
				return;
			}

			Logger.Info("[Started]");
		}

		#region general utility

		/// <summary>
		/// The optional path lets Cleanup delete the downloaded installer.
		/// </summary>
		private static void HandleFailure(string installationFilePath = null)
		{
			UpdateInstallationStatus(Globals.InstallationStatus.Failed);
			Upgrade.RestartServiceIncaseOfFailure();
			Logger.Info("[Upgrade Failed]");
			Logger.Dump();
			Upgrade.Cleanup(installationFilePath);
		}

		/// <summary>
		/// Writes the enum's integer, e.g. Rolledback becomes "4", replacing the file's earlier
		/// content; a failed write is only logged.
		/// </summary>
		private static void UpdateInstallationStatus(Globals.InstallationStatus status)
		{
			FileHelper.WriteToFile(Globals.UpgradeStatusFilepath, ((int)status).ToString());
		}

		#endregion general utility
	}
}
