/*
 * Runs one upgrade of the installed product end to end: parse arguments, prepare folders and the
 * status file, back up the current installer, check versions, download, verify checksum and
 * signature, uninstall, install, and wait for the service. Each step reports success through an
 * out value, and Main stops at the first failure through HandleFailure, which marks the status
 * failed, writes the log and cleans up. If installing fails or the service does not start, the
 * backed-up installer is reinstalled. The static arguments field is set by HandlePrerequisites and
 * read by later steps, so that method must run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Lannoto.PhysicalBackup.Upgrade.Helpers;

namespace Lannoto.PhysicalBackup.Upgrade
{
    class Program
    {
        /// <summary>
        /// Set only in HandlePrerequisites, and read by DownloadExecutable, PerformVerification and
        /// ExecuteRollback.
        /// </summary>
        private static Arguments arguments;
        
        static void Main(string[] args)
        {
            string installationFilePath = null;
            try
            {
                string exeRollbackPath;
                bool successful;
                HandlePrerequisites(args, out exeRollbackPath, out successful);
                // exeRollbackPath points at the backup of the current installer. Every version
                // check and rollback depends on it, so nothing proceeds without it.
                if (arguments == null || !successful || string.IsNullOrEmpty(exeRollbackPath))
                {
                    HandleFailure();
                    return;
                }

                bool cmcGreaterThanMinVersion = false;
                // Refuses the upgrade when the requested version is lower than the installed one,
                // before anything is downloaded.
                CompareCMCArgumentVersionWithInstalled(arguments.Version, exeRollbackPath, out cmcGreaterThanMinVersion);
                if (!cmcGreaterThanMinVersion)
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
                
                
                bool downloadVersionNewerThanMinVersion = true;
                // Compares the ProductVersion inside the downloaded file with the installed
                // version, so a file that reports an older version is rejected even when the
                // argument passed.
                CompareDownloadedVersionWithInstalled(installationFilePath, exeRollbackPath, out downloadVersionNewerThanMinVersion);
                if (!downloadVersionNewerThanMinVersion)
                {
                    HandleFailure();
                    return;
                }

                bool verificationSuccess;
                // From here on, failures pass installationFilePath so that Cleanup also deletes
                // the downloaded installer.
                PerformVerification(installationFilePath, out verificationSuccess);
                if (!verificationSuccess)
                {
                    HandleFailure(installationFilePath);
                    return;
                }
                
                bool uninstallSuccess;
                // The current product is removed before the new one is installed. A failed
                // uninstall stops the run without a rollback.
                UninstallExistingProduct(exeRollbackPath, out uninstallSuccess);
                if (!uninstallSuccess)
                {
                    HandleFailure(installationFilePath);
                    return;
                }

                var upgradeSuccessful = false;
                ExecuteInstallation(installationFilePath, out upgradeSuccessful);
                
                // After a successful rollback the status becomes Rolledback. Execution then still
                // falls through to the service wait below, which can trigger a second rollback if
                // the service does not come up.
                if (!upgradeSuccessful)
                {
                    var rollbackSuccessful = false;                
                    ExecuteRollback(exeRollbackPath, out rollbackSuccessful);
                    if (!rollbackSuccessful)
                    {
                        HandleFailure(installationFilePath);
                        return;
                    }
                    UpdateInstallationStatus(Globals.InstallationStatus.Rolledback);
                }
                
                var servicesRunning = false;
                // Runs after both a successful install and a successful rollback. If the service
                // does not reach Running, the backed-up installer is reinstalled.
                HandleServiceWait(out servicesRunning);
                if (!servicesRunning) 
                {
                    var rollbackSuccessful = false;
                    
                    ExecuteRollback(exeRollbackPath, out rollbackSuccessful);
                    if (!rollbackSuccessful)
                    {
                        HandleFailure(installationFilePath);
                        return;
                    }
                    UpdateInstallationStatus(Globals.InstallationStatus.Rolledback);                    
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception marks the status failed. Unlike HandleFailure, this
                // path lets the Dump and Cleanup below run, with installationFilePath possibly
                // still null.
                UpdateInstallationStatus(Globals.InstallationStatus.Failed);
                Logger.Info("Error in upgrade tool" + ex.ToString());
            }

            // The log is written before Cleanup because Cleanup moves the upgrade folder's files,
            // the log included, into a timestamped archive folder.
            Logger.Dump();

            Upgrade.Cleanup(installationFilePath);            
        }
        
        /// <summary>
        /// Order matters: folders must exist before the status file is created, TLS settings must
        /// be in place before any download, and the installer backup must exist before the version
        /// checks read its ProductVersion. Any failure sets successful to false and returns early,
        /// leaving exeRollbackPath null.
        /// </summary>
        private static void HandlePrerequisites(IList<string> args, out string exeRollbackPath, out bool successful)
        {
            successful = true;
            exeRollbackPath = null;
            
            arguments = new Arguments(args);

            Logger.Info("Preparing Folders... ");
            try
            {
                Upgrade.PrepareFolders();
                FileHelper.CreateFile(Globals.UpgradeStatusFilepath);
            }
            catch (Exception ex)
            {
                Logger.Info("Preparing folders: " + ex.ToString());
                successful = false;
                return;

            }
            Logger.Info("[Complete]");

            Logger.Info("Parsing Arguments... ");
            Logger.Info("Version: " + args[0]);
            Logger.Info("Install directory: " + args[3]);
            // All four positional arguments must be non-empty, since the version, checksum,
            // thumbprint and install directory each feed a later step.
            if (!arguments.MinimumArgumentsProvided())
            {
                successful = false;
                return;
            }
            Logger.Info("[Complete]");

            TlsHandler.EnableTlsSettings();

            Logger.Info("Creating status file.");
            try
            {
                // Writes status Installed, value 3, at the start of the run. Later steps overwrite
                // it with Failed or Rolledback.
                UpdateInstallationStatus(Globals.InstallationStatus.Installed);
            }
            catch (Exception ex)
            {
                Logger.Info("Creating status file: " + ex.ToString());
                successful = false;
                return;
            }
            Logger.Info("[Complete]");

            Logger.Info("Backing Up Installer...");
            try
            {
                // Copies the installer found in the install directory to the rollback folder. That
                // copy serves both as the version reference and as the rollback installer.
                Upgrade.BackupInstallersForRollback(arguments.InstallDirectory, out exeRollbackPath);
                if (string.IsNullOrEmpty(exeRollbackPath))
                {
                    successful = false;
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Info("Backing up installer: " + ex.ToString());
                successful = false;
                return;
            }
            Logger.Info("[Complete]");
        }

        /// <summary>
        /// Reads the ProductVersion of the backed-up installer as the installed version. For
        /// example, an argument of 6.2.0 against installed 6.1.5 passes, while 6.1 against 6.1.0
        /// fails because a missing component counts as lower.
        /// </summary>
        private static void CompareCMCArgumentVersionWithInstalled(
               string cmcVersion,
               string exeRollBackFilePath,
               out bool isCMCGreaterOrEqual)
        {
            Logger.Info("[Checking CMC version argument against currently installed version]");
            isCMCGreaterOrEqual = false;

            var versionInfo = FileVersionInfo.GetVersionInfo(exeRollBackFilePath);
            var installedVersion = versionInfo.ProductVersion;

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
        /// Compares the ProductVersion embedded in the downloaded file with the backed-up
        /// installer's. A version string that System.Version cannot parse makes the result false.
        /// </summary>
        private static void CompareDownloadedVersionWithInstalled(
                string downloadedFilePath, 
                string exeRollBackFilePath, 
                out bool downloadedVersionNewerorEqual)
        {
            Logger.Info("[Checking downloaded version in .exe against installed version]");
            downloadedVersionNewerorEqual = false;

            var versionInfo = FileVersionInfo.GetVersionInfo(downloadedFilePath);
            var downloadedVersion = versionInfo.ProductVersion;

            var backupVersionInfo = FileVersionInfo.GetVersionInfo(exeRollBackFilePath);
            var installedVersion = backupVersionInfo.ProductVersion;

            Upgrade.IsVersionOneGreaterOrEqualToVersionTwo(downloadedVersion, installedVersion, out downloadedVersionNewerorEqual);
            Logger.Info("Downloaded version: " + downloadedVersion);
            Logger.Info("Installed version: " + installedVersion);
            if (!downloadedVersionNewerorEqual)
            {
                Logger.Info("[Downloaded version is older]");
                Logger.Info("[Failed]");
                return;
            }
            Logger.Info("[Complete]");
        }

        /// <summary>
        /// Leaves installationFilePath null when the download throws, and Main treats that as
        /// failure.
        /// </summary>
        private static void DownloadExecutable(out string installationFilePath)
        {
            installationFilePath = null;
            Logger.Info("Downloading Executable... ");
            try
            {
                installationFilePath = Download.Execute(arguments);
            }
            catch (Exception ex)
            {
                Logger.Info("DownloadExecutable failed" + ex.ToString());
                return;
            }
            Logger.Info("Downloaded exe: " + installationFilePath);
            Logger.Info("[Downloaded]");
        }

        /// <summary>
        /// Verifies in two steps. First, the SHA-1 of the downloaded file must equal the checksum
        /// argument exactly. Then the file's Authenticode signer must pass Signature.IsValid with
        /// the thumbprint argument. Any failure leaves successful false.
        /// </summary>
        private static void PerformVerification(string installationFilePath, out bool successful)
        {
            successful = true;
            Logger.Info("Generating Checksum... ");
            var downloadedChecksum = string.Empty;
            try
            {
                downloadedChecksum = FileHelper.GenerateChecksum(installationFilePath);
            }
            catch (Exception)
            {
                successful = false;
                return;
            }
            Logger.Info("[Generated]");
            Logger.Info("Verifying Checksum... ");
            if (!Checksums.Match(arguments.Checksum, downloadedChecksum))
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

        /// <summary>
        /// exeBackupPath is the rollback copy of the current installer, which Upgrade.Uninstall
        /// runs with an uninstall switch.
        /// </summary>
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

        /// <summary>
        /// upgradeSuccessful reflects only the installer's exit code, where 0 means success.
        /// </summary>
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
        /// Before reinstalling, the backed-up installer must carry a valid signature with the same
        /// thumbprint argument. Otherwise the rollback fails without running anything.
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

        /// <summary>
        /// Can block for several minutes, because Upgrade.AwaitLannotoPhysicalBackupServiceStartup
        /// polls up to 30 times at 20-second intervals.
        /// </summary>
        private static void HandleServiceWait(out bool servicesRunning)
        {
            Logger.Info("Waiting for Agent to Start Up... ");
            Upgrade.AwaitLannotoPhysicalBackupServiceStartup(out servicesRunning);
            if (!servicesRunning)
            {
                return;
            }
            Logger.Info("[Started]");
        }

        /// <summary>
        /// Marks the status Failed, value 1, writes the log and cleans up. Callers return right
        /// after, so Main's closing Dump and Cleanup do not run a second time. Pass the downloaded
        /// file path once it exists so that it is deleted too.
        /// </summary>
        private static void HandleFailure(string installationFilePath = null)
        {
            UpdateInstallationStatus(Globals.InstallationStatus.Failed);
            Logger.Info("[Failed]");
            Logger.Dump();
            Upgrade.Cleanup(installationFilePath);
        }

        /// <summary>
        /// Writes the enum's integer as text, for example Rolledback as 4, replacing the file's
        /// content. WriteToFile only logs errors and does not throw.
        /// </summary>
        private static void UpdateInstallationStatus(Globals.InstallationStatus status)
        {
            FileHelper.WriteToFile(Globals.UpgradeStatusFilepath, ((int)status).ToString());
        }
    }
}
