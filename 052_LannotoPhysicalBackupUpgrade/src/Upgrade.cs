/*
 * Performs the file-system and process work behind each upgrade step: creating folders, backing up
 * the current installer, comparing versions, running an installer silently to uninstall or
 * install, polling the product service, and archiving leftovers. Install and Uninstall block until
 * the installer process exits and treat exit code 0 as success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.PhysicalBackup.Upgrade.Helpers;

namespace Lannoto.PhysicalBackup.Upgrade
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
        /// The result is true when versionOne is greater than or equal to versionTwo in
        /// System.Version ordering. So 6.2.0 against 6.1.5 is true, and 6.1 against 6.1.0 is false
        /// because an absent build number sorts below 0. Strings that fail to parse leave the
        /// result false.
        /// </summary>
        public static void IsVersionOneGreaterOrEqualToVersionTwo(
                string versionOne, 
                string versionTwo, 
                out bool isNewerOrEqual)
        {
            isNewerOrEqual = false;
            try
            {
                var minVersion = new Version(versionOne);
                var currentVersion = new Version(versionTwo);

                var versionComparison = minVersion.CompareTo(currentVersion);
                if (versionComparison > 0)
                {
                    isNewerOrEqual = true;
                }
                else if (versionComparison >= 0)
                {
                    isNewerOrEqual = true;
                }
            } catch
            {

            }
        }

        public static void Uninstall(string exeRollbackPath, out bool successful)
        {
            successful = false;

            // Runs the backed-up installer at InstallerPathBackup with exeRollbackPath as its
            // first argument, followed by silent uninstall switches and a log path in the upgrade
            // folder.
            var uninstall = Process.Start(new ProcessStartInfo
            {
                Arguments = exeRollbackPath + " -uninstall -quiet -log " + Globals.LannotoUninstallerLogPath,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = Globals.InstallerPathBackup, 
                UseShellExecute = false
            });

            if (uninstall == null)
            {
                return;
            }

            uninstall.WaitForExit();
            successful = uninstall.ExitCode == 0;
        }

        public static void BackupInstallersForRollback(string installDirectory, out string exeRollbackPath)
        {
            // The out path is set before the copy, so callers detect a failed copy through the
            // exception, not an empty path. File.Copy overwrites any earlier backup.
            exeRollbackPath = Globals.InstallerPathBackup;
            
            var currentExePath = Path.Combine(installDirectory, Globals.OrigianlInstallerName);
            Logger.Info("Installed exe path: " + currentExePath);
            Logger.Info("Exe rollback path: " + exeRollbackPath);
            
            File.Copy(currentExePath, exeRollbackPath, true);         
        }

        public static void AwaitLannotoPhysicalBackupServiceStartup(out bool servicesRunning)
        {
            var controller = new System.ServiceProcess.ServiceController("Lannoto.PhysicalBackup.Service.exe");

            servicesRunning = false;
            var waitTimeSecs = 0;
            // Checks the service up to 30 times, sleeping 20 seconds after each check that does
            // not find it Running. A service that never starts therefore blocks for about ten
            // minutes. waitTimeSecs counts checks, not seconds.
            do
            {
                controller.Refresh();
                if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    servicesRunning = true;
                }
                else
                {
                    Thread.Sleep(20000);
                }
                waitTimeSecs = waitTimeSecs + 1;
            } while (!servicesRunning && waitTimeSecs < 30);
        }

        /// <summary>
        /// Archives the upgrade run. It deletes the downloaded installer and the rollback backup
        /// and removes the Rollback folder. It then moves into a new timestamped folder inside the
        /// upgrade folder the remaining upgrade-folder files except .dat status files, and every
        /// top-level file of the Installers folder. Errors are swallowed, so whatever was done so
        /// far stays as is.
        /// </summary>
        public static void Cleanup(string filePath = null)
        {
            try
            {
                if (!Directory.Exists(Globals.UpgradeFolder))
                {
                    return;
                }

                foreach (var file in new[] { filePath, Globals.InstallerPathBackup }.Where(file => !string.IsNullOrEmpty(file)).Where(File.Exists))
                {
                    File.Delete(file);
                }

                var backupFolderPath = Path.Combine(Globals.UpgradeFolder, "Lannoto_" + FileHelper.GenerateTimestamp());
                if (!Directory.Exists(backupFolderPath))
                {
                    Directory.CreateDirectory(backupFolderPath);
                }

                if (Directory.Exists(Globals.RollbackFolder))
                {
                    Directory.Delete(Globals.RollbackFolder, true);
                }

                FileHelper.MoveAllFiles(Globals.UpgradeFolder, backupFolderPath, ".dat");
                FileHelper.MoveAllFiles(Globals.InstallersFolder, backupFolderPath, "");
            }
            catch
            {
            }
        }

        internal static void Install(string filePath, out bool successful)
        {
            successful = false;

            // The process started is always the file at OriginalInstallerPath, where
            // Download.Execute saved the new installer. filePath goes only into the arguments,
            // ahead of the silent install switches and the log path.
            var install = Process.Start(new ProcessStartInfo
            {
                Arguments = filePath + " -install -quiet -log " + Globals.LannotoInstallerLogPath,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = Globals.OriginalInstallerPath,
                UseShellExecute = false
            });

            if (install == null)
            {
                return;
            }

            install.WaitForExit();
            successful = install.ExitCode == 0;
        }
    }
}
