/*
 * Runs the upgrade as a fixed sequence: parse arguments and back up the installed executable,
 * download the new installer, verify its checksum and signer thumbprint, stop UI processes,
 * uninstall, install, then wait for the engine service. Each step reports through an out flag.
 * Main stops at the first failed step and calls HandleFailure, which dumps the log and cleans up.
 * A failed install or service start instead triggers a rollback reinstall from the backup, and
 * only a failed rollback ends in HandleFailure.
 */
using System;
using System.Collections.Generic;

using Lannoto.Installers.Upgrade.Helpers;

namespace Lannoto.Installers.Upgrade
{
    internal class Program
    {
        /// <summary>
        /// Set by HandlePrerequisites and read by DownloadExecutable, PerformVerification and
        /// ExecuteRollback, so it stays null until that first step runs.
        /// </summary>
        private static Arguments arguments;

        private static void Main(string[] args)
        {
            // Declared outside the try so that the final Cleanup can delete the download even
            // after an exception.
            string targetFilePath = null;

            try
            {
                HandlePrerequisites(args, out string rollbackFilePath, out bool successful);
                // A null rollbackFilePath means the backup step did not finish. No download exists
                // yet, so HandleFailure gets no file to delete.
                if (arguments == null || !successful || string.IsNullOrEmpty(rollbackFilePath))
                {
                    HandleFailure();
                    return;
                }

                DownloadExecutable(out targetFilePath);
                if (string.IsNullOrEmpty(targetFilePath))
                {
                    HandleFailure();
                    return;
                }

                PerformVerification(targetFilePath, out bool verificationSuccessful);
                if (!verificationSuccessful)
                {
                    // Passing the path makes Cleanup delete the unverified download.
                    HandleFailure(targetFilePath);
                    return;
                }

                KillUi(out bool killedUi);
                if (!killedUi)
                {
                    HandleFailure(targetFilePath);
                    return;
                }

                UninstallExistingProduct(rollbackFilePath, out bool uninstallSuccess);
                if (!uninstallSuccess)
                {
                    HandleFailure(targetFilePath);
                    return;
                }

                // If the install fails but the rollback succeeds, flow continues to the service
                // wait below, which then checks the rolled-back product's service.
                ExecuteInstallation(targetFilePath, out bool upgradeSuccessful);
                if (!upgradeSuccessful)
                {
                    ExecuteRollback(rollbackFilePath, out bool rollbackSuccessful);
                    if (!rollbackSuccessful)
                    {
                        HandleFailure(targetFilePath);
                        return;
                    }
                }

                // Runs after both a successful upgrade and a successful rollback. A service that
                // does not start triggers the rollback here.
                HandleServiceWait(out bool servicesRunning);
                if (!servicesRunning)
                {
                    ExecuteRollback(rollbackFilePath, out bool rollbackSuccessful);
                    if (!rollbackSuccessful)
                    {
                        HandleFailure(targetFilePath);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception is logged and falls through to the Dump and Cleanup below instead
                // of returning.
                Logger.Log($"Unexpected Error: Main:{e.Message}");
            }

            // Reached on success, after a rollback, or after an exception. Dump must come before
            // Cleanup, because Cleanup moves the upgrade log file that Dump writes.
            Logger.Dump();
            Upgrade.Cleanup(targetFilePath);
        }

        /// <summary>
        /// Fails early when any of the three arguments is empty, or when folder creation or the
        /// backup throws. Only the backup step sets exeRollbackPath.
        /// </summary>
        private static void HandlePrerequisites(IList<string> args, out string exeRollbackPath, out bool successful)
        {
            successful = true;
            exeRollbackPath = null;

            arguments = new Arguments(args);

            Logger.Log("Parsing Arguments... ");

            if (!arguments.MinimumArgumentsProvided())
            {
                successful = false;
                return;
            }

            Logger.Log("[Complete]");

            Logger.Log($"{Environment.NewLine}Preparing Folders... ");

            try
            {
                Upgrade.PrepareFolders();
            }
            catch (Exception)
            {
                successful = false;
                return;
            }

            Logger.Log("[Complete]");

            Logger.Log($"{Environment.NewLine}Backing Up Installer... ");

            try
            {
                Upgrade.BackupInstallersForRollback(out exeRollbackPath);

                if (string.IsNullOrEmpty(exeRollbackPath))
                {
                    successful = false;
                    return;
                }
            }
            catch (Exception e)
            {
                Logger.Log($"[Failed] {e.Message}");

                successful = false;
                return;
            }

            Logger.Log("[Complete]");
        }

        private static void DownloadExecutable(out string installationFilePath)
        {
            installationFilePath = null;

            Logger.Log($"{Environment.NewLine}Downloading Executable... ");

            try
            {
                // Download.Execute throws on network or file errors. The null then left in
                // installationFilePath is what Main treats as failure.
                installationFilePath = Download.Execute(arguments);
            }
            catch (Exception e)
            {
                Logger.Log($"[Downloaded Failed]{e.Message}");
                return;
            }

            Logger.Log("[Downloaded]");
        }

        /// <summary>
        /// Runs three checks in order: hash the file, compare the hash with the checksum argument,
        /// then check the signer thumbprint. Any failure leaves successful false and skips the
        /// remaining checks.
        /// </summary>
        private static void PerformVerification(string installationFilePath, out bool successful)
        {
            successful = true;

            Logger.Log($"{Environment.NewLine}Generating Checksum... ");

            string downloadedChecksum;

            try
            {
                downloadedChecksum = FileHelper.GenerateChecksum(installationFilePath);
            }
            catch (Exception)
            {
                successful = false;
                return;
            }

            Logger.Log("[Generated]");

            Logger.Log($"{Environment.NewLine}Verifying Checksum... ");

            // Exact ordinal match against HexStr output, so the argument must be 0x followed by 40
            // uppercase hex digits.
            if (!Checksums.Match(arguments.Checksum, downloadedChecksum))
            {
                successful = false;
                return;
            }

            Logger.Log("[Valid]");

            Logger.Log($"{Environment.NewLine}Verifying Signature... ");

            if (!Signature.IsValid(installationFilePath, arguments.Thumbprint))
            {
                successful = false;
                return;
            }

            Logger.Log("[Valid]");
        }

        private static void UninstallExistingProduct(string exeBackupPath, out bool uninstallSuccess)
        {
            Logger.Log($"{Environment.NewLine}Uninstalling Existing Product... ");

            // The backup copy in Rollback runs the uninstall, not the newly downloaded installer.
            Upgrade.Uninstall(exeBackupPath, out uninstallSuccess);
            if (!uninstallSuccess)
            {
                return;
            }

            Logger.Log("[Successful]");
        }

        private static void KillUi(out bool extractSuccessful)
        {
            Logger.Log($"{Environment.NewLine}Killing Ui Processes... ");

            Upgrade.KillUiProcesses(out extractSuccessful);
            if (!extractSuccessful)
            {
                extractSuccessful = false;
                return;
            }

            Logger.Log("[Complete]");
        }

        private static void ExecuteInstallation(string targetInstaller, out bool upgradeSuccessful)
        {
            Logger.Log($"{Environment.NewLine}Installing... ");

            // The marker is created before the installer runs and removed only if the install
            // fails, so after a success it stays in UpgradeFolder.
            if (!System.IO.File.Exists(Globals.SubAgentUpgradeFileName))
            {
                System.IO.File.Create(Globals.SubAgentUpgradeFileName).Dispose();
            }

            Upgrade.Install(targetInstaller, out upgradeSuccessful);

            if (!upgradeSuccessful)
            {
                Logger.Log("[Failed]");

                if (System.IO.File.Exists(Globals.SubAgentUpgradeFileName))
                {
                    System.IO.File.Delete(Globals.SubAgentUpgradeFileName);
                }
                return;
            }

            Logger.Log("[Successful]");
        }

        private static void ExecuteRollback(string msiRollbackPath, out bool rollbackSuccessful)
        {
            Logger.Log($"{Environment.NewLine}Verifying MSI Signature (Rollback)... ");

            // Checks the backup's signer against the same thumbprint as the new installer. If that
            // check fails, the rollback fails without running anything.
            if (!Signature.IsValid(msiRollbackPath, arguments.Thumbprint))
            {
                rollbackSuccessful = false;
                return;
            }

            Logger.Log("[Valid]");

            Logger.Log($"{Environment.NewLine}Installing... ");

            // Swaps the markers: the upgrade marker is removed, the rolled-back marker is created,
            // and that marker is removed again if the reinstall fails.
            if (System.IO.File.Exists(Globals.SubAgentUpgradeFileName))
            {
                System.IO.File.Delete(Globals.SubAgentUpgradeFileName);
            }

            if (!System.IO.File.Exists(Globals.InstallerRolledBackFileName))
            {
                System.IO.File.Create(Globals.InstallerRolledBackFileName).Dispose();
            }

            Upgrade.Install(msiRollbackPath, out rollbackSuccessful);

            if (!rollbackSuccessful)
            {
                Logger.Log("[Failed]");

                if (System.IO.File.Exists(Globals.InstallerRolledBackFileName))
                {
                    System.IO.File.Delete(Globals.InstallerRolledBackFileName);
                }
                return;
            }

            Logger.Log("[Successful]");
        }

        private static void HandleServiceWait(out bool servicesRunning)
        {
            Logger.Log($"{Environment.NewLine}Waiting for Agent to Start Up... ");

            Upgrade.AwaitVmBackupServiceStartup(out servicesRunning);
            if (!servicesRunning)
            {
                return;
            }

            Logger.Log("[Started]");
        }

        /// <summary>
        /// With the default null, Cleanup deletes only the extracted installer and archives the
        /// logs.
        /// </summary>
        private static void HandleFailure(string installationFilePath = null)
        {
            Logger.Log("[Failed]");
            Logger.Dump();
            Upgrade.Cleanup(installationFilePath);
        }
    }
}
