/*
 * Does the file-system and process work that Program drives: creating folders, backing up the
 * installed executable, running installers silently, stopping UI processes, polling the engine
 * service and cleaning up. Uninstall and Install start an executable hidden, block until it exits
 * and treat exit code 0 as success. The path from BackupInstallersForRollback feeds both Uninstall
 * and the rollback Install, and Cleanup archives the logs those runs write into UpgradeFolder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

using Lannoto.Installers.Upgrade.Helpers;

namespace Lannoto.Installers.Upgrade
{
    public static class Upgrade
    {
        public static void PrepareFolders()
        {
            // CreateDirectory also creates missing parent folders, so this builds the whole chain
            // under the profile folder. Rollback must exist before BackupInstallersForRollback
            // copies into it.
            if (!Directory.Exists(Globals.UpgradeFolder))
            {
                Directory.CreateDirectory(Globals.UpgradeFolder);
            }

            if (!Directory.Exists(Globals.RollbackFolder))
            {
                Directory.CreateDirectory(Globals.RollbackFolder);
            }
        }

        public static void Uninstall(string exeRollbackPath, out bool successful)
        {
            successful = false;

            // The uninstaller writes its log to VMBUninstallerLogPath, which Cleanup later moves
            // into the archive folder.
            var confirmationProcess = Process.Start(new ProcessStartInfo
            {
                Arguments = $"/uninstall /q /norestart /log \"{Globals.VMBUninstallerLogPath}\"",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = exeRollbackPath,
                UseShellExecute = false
            });

            if (confirmationProcess == null)
            {
                return;
            }

            // There is no timeout, so this blocks until the uninstaller exits.
            confirmationProcess.WaitForExit();

            successful = confirmationProcess.ExitCode == 0;

            // The installed executable is deleted only after a zero exit code.
            if (successful && File.Exists(Globals.CurrentInstallationExePath))
            {
                File.Delete(Globals.CurrentInstallationExePath);
            }
        }

        public static void KillUiProcesses(out bool successful)
        {
            successful = true;

            try
            {
                // Kills each process with that name. The first exception stops the loop and
                // reports failure, and any later processes keep running.
                foreach (var process in Process.GetProcessesByName(Globals.ManagementConsoleProcess))
                {
                    process.Kill();
                }
            }
            catch (Exception)
            {
                successful = false;
            }
        }

        public static void Install(string filePath, out bool successful)
        {
            successful = false;

            var confirmationProcess = Process.Start(new ProcessStartInfo
            {
                Arguments = $"/q /norestart /install /log \"{Globals.VMBInstallerLogPath}\"",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = filePath,
                UseShellExecute = false
            });

            if (confirmationProcess == null)
            {
                return;
            }

            confirmationProcess.WaitForExit();

            successful = confirmationProcess.ExitCode == 0;
        }

        /// <summary>
        /// Copies either the extracted installer or, for rollback, its backup into
        /// InstallersFolder, overwriting the target. A missing source is skipped and still counts
        /// as success.
        /// </summary>
        public static void CopyMsisToInstallersFolder(out bool successful, bool isRollback = false)
        {
            successful = true;

            try
            {
                if (!isRollback)
                {
                    if (File.Exists(Globals.ExtractedNet4InstallerPath))
                    {
                        File.Copy(Globals.ExtractedNet4InstallerPath, Globals.Net4InstallerPath, true);
                    }
                }
                else
                {
                    if (File.Exists(Globals.Net4InstallerPathBackup))
                    {
                        File.Copy(Globals.Net4InstallerPathBackup, Globals.Net4InstallerPath, true);
                    }
                }
            }
            catch
            {
                successful = false;
            }
        }

        /// <summary>
        /// The out path is set whether or not the installed executable existed, so callers get a
        /// non-empty path even when nothing was copied.
        /// </summary>
        public static void BackupInstallersForRollback(out string msiRollbackPath)
        {
            if (File.Exists(Globals.CurrentInstallationExePath))
            {
                File.Copy(Globals.CurrentInstallationExePath, Globals.Net4InstallerPathBackup, true);
            }

            msiRollbackPath = Globals.Net4InstallerPathBackup;
        }

        /// <summary>
        /// Everything runs in one try, so the first exception silently ends the cleanup.
        /// </summary>
        public static void Cleanup(string filePath = null)
        {
            try
            {
                if (!Directory.Exists(Globals.UpgradeFolder))
                {
                    return;
                }

                // Null or empty entries, such as a null filePath, are filtered out before
                // File.Exists is called.
                foreach (var file in new[] { filePath, Globals.ExtractedNet4InstallerPath }.Where(@file => !string.IsNullOrEmpty(@file)).Where(File.Exists))
                {
                    File.Delete(file);
                }

                // Each run archives into a new VMB_ folder named by the UTC timestamp, down to the
                // second.
                var copyDir = Path.Combine(Globals.UpgradeFolder, $@"VMB_{FileHelper.GenerateTimestamp()}");
                if (!Directory.Exists(copyDir))
                {
                    Directory.CreateDirectory(copyDir);
                }

                // File.Move throws if a log is missing or the target exists. That ends the cleanup
                // before the remaining moves and before Rollback is deleted.
                File.Move(Globals.VMBUninstallerLogPath, Path.Combine(copyDir, Globals.LannotoUninstallerLogFileName));
                File.Move(Globals.VMBInstallerLogPath, Path.Combine(copyDir, Globals.LannotoInstallerLogFileName));
                File.Move(Globals.UpgradeLogPath, Path.Combine(copyDir, Globals.UpgradeLogFileName));

                // Sweeps any other .log files left in UpgradeFolder into the same archive folder.
                foreach (var file in Directory.GetFiles(Globals.UpgradeFolder, "*.log"))
                {
                    var fileInfo = new FileInfo(file);
                    fileInfo.MoveTo(Path.Combine(copyDir, fileInfo.Name));
                }

                if (Directory.Exists(Globals.RollbackFolder))
                {
                    // This removes the backup executable, so no rollback is possible after
                    // Cleanup.
                    Directory.Delete(Globals.RollbackFolder, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Polls the engine service, sleeping 20 seconds after each check that finds it not
        /// running, for at most 30 checks. Reading Status throws if the service is not installed,
        /// and that exception reaches Main's catch.
        /// </summary>
        public static void AwaitVmBackupServiceStartup(out bool servicesRunning)
        {
            var vmBackupEngine = new ServiceController("Vellarel.VMBackup.Engine");

            servicesRunning = false;

            // do not wait longer than 10 minutes
            int maximumRetries = 30;
            int retryCounter = 0;

            do
            {
                if (vmBackupEngine.Status == ServiceControllerStatus.Running)
                {
                    servicesRunning = true;
                }
                else
                {
                    Thread.Sleep(TimeSpan.FromSeconds(20));
                    // ServiceController caches Status, so without Refresh the loop would keep
                    // reading the first value.
                    vmBackupEngine.Refresh();
                }
                retryCounter++;
            } while (!servicesRunning && retryCounter < maximumRetries);
        }
    }
}
