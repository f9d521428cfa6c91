/*
 * Moves virtual machine backup folders from an old backup location into a new one whose final path
 * segment must parse as a GUID, then rewrites each moved folder's backup history so it records
 * that segment as the cluster ID. Attach creates the target location if needed and then handles
 * each VM on its own: it moves the folder, removes the old location once it has no subfolders
 * left, and opens a history manager from the provider factory on the moved folder. A failure for
 * one VM is logged and recorded as false, and the remaining VMs are still processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.DriveManagement
{
    public class BackupDriveAttacherProvider : IBackupDriveAttacherProvider
    {
        /// <summary>
        /// Supplies the temporary folder provider, the backup history manager and the path provider
        /// that names the backup data database file.
        /// </summary>
        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logProvider;

        public BackupDriveAttacherProvider(IProviderFactory providerFactory, ILogProvider logProvider)
        {
            if (providerFactory == null)
                throw new ArgumentNullException(nameof(providerFactory));

            this.providerFactory = providerFactory;
            // A null logger is accepted and replaced with a BlankLogProvider, so only the factory
            // is mandatory.
            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        /// <summary>
        /// Returns one entry per VM ID, set to true only when both the move and the history update
        /// finished. IDs must be unique, because a repeated key makes Dictionary.Add throw, and the
        /// second Add in the catch block then throws out of the method.
        /// </summary>
        public Dictionary<string, bool> Attach(string oldBackupLocationPath, string newBackupLocationPath, List<string> virtualMachineSystemIdsToAttach)
        {
            // The folder name of the new location becomes the cluster ID, so a new path ending in
            // a GUID folder yields that GUID string.
            var clusterId = Paths.GetFileName(newBackupLocationPath);
            Guid tempGuid;
            if (!StringUtilities.TryParseGuid(clusterId, out tempGuid))
            {
                // Thrown before anything on disk changes.
                throw new Exception("ALTERR_BACKUPDRIVEATTACHER_001");
            }
            var result = new Dictionary<string, bool>();
            if (!FolderOp.Exists(newBackupLocationPath))
            {
                //Create the folder and ensure it has been created
                do
                {
                    // Retries creation and polls every 200 ms until the folder is visible. The
                    // loop has no upper bound.
                    FolderOp.Create(newBackupLocationPath);
                    System.Threading.Thread.Sleep(200);
                } while (!FolderOp.Exists(newBackupLocationPath));

                Log(MethodInfo.GetCurrentMethod().Name, $"The folder {newBackupLocationPath} does not exist and has been created");
            }
            foreach (var vmSystemId in virtualMachineSystemIdsToAttach)
            {
                var backupHistoryManagerOpened = false;
                var changesSavedOnPreviousDrive = false;
                IBackupHistoryManager backupHistoryManager = null;
                try
                {
                    var vmPath = Paths.Combine(oldBackupLocationPath, vmSystemId);
                    var newVmPath = Paths.Combine(newBackupLocationPath, vmSystemId);
                    Log(MethodInfo.GetCurrentMethod().Name, $"Attaching VM Backup Folder: {vmPath} to {newVmPath}");
                    // A target that already holds subfolders is skipped so that existing backups
                    // are not merged. An empty or missing target does not block the move.
                    if (FolderOp.Exists(newVmPath) && FolderSearch.GetDirectories(newVmPath).Any())
                    {
                        Log(MethodInfo.GetCurrentMethod().Name, $"Folder {newVmPath} already exists and contains backups so it will not be attached");
                        result.Add(vmSystemId, false);
                        continue;
                    }
                    var backupFolderPath = Paths.Combine(oldBackupLocationPath, vmSystemId);
                    FolderOp.SafeMove(backupFolderPath, newVmPath, true);
                    Log(MethodInfo.GetCurrentMethod().Name, $"VM Backup Folder: {backupFolderPath} has been attached to {newVmPath}");

                    //Delete the old backup directory if it still exists and doesn't have any more backups in it
                    if (FolderOp.Exists(oldBackupLocationPath) && !FolderSearch.GetDirectories(oldBackupLocationPath).Any())
                    {
                        //Delete the folder and ensure it has been deleted
                        do
                        {
                            // Deletes the whole old location, not just this VM's folder. This only
                            // happens once no subfolders remain, which is normally after the last
                            // VM has been moved, and it polls until the folder is gone.
                            FolderOp.Delete(oldBackupLocationPath, null);
                            System.Threading.Thread.Sleep(200);
                        } while (FolderOp.Exists(oldBackupLocationPath));

                        Log(MethodInfo.GetCurrentMethod().Name, $"Deleted the folder {oldBackupLocationPath} since it does not contain any more backups");
                    }

                    // Update the entries of the BackupDataDatabase with the new Cluster ID
                    IDisposableTemporaryFolderProvider tempFolderProvider = providerFactory.GetIDisposableTempFolderProvider();
                    // Opens the backup data database that travelled with the moved folder, using a
                    // temporary folder as its working area.
                    backupHistoryManager = providerFactory.GetIBackupHistoryManagerInstance(newVmPath, tempFolderProvider.FolderPath, providerFactory.BackupPathProviderV7.BackupDataDbFileName, logProvider);
                    backupHistoryManager.GetOrCreateBackupData(System.Threading.CancellationToken.None);
                    // Set only after the database opens successfully, so the finally block never
                    // touches a manager that failed to open.
                    backupHistoryManagerOpened = true;
                    // Passing int.MaxValue requests every history entry rather than just the most
                    // recent ones.
                    var history = backupHistoryManager.GetLatestHistoryEntries(int.MaxValue);
                    foreach (var haveHistoryEntry in history)
                    {
                        // The comparison ignores case, and only entries holding a different
                        // cluster ID are rewritten.
                        if (!haveHistoryEntry.ClusterID.Equals(clusterId, StringComparison.OrdinalIgnoreCase))
                        {
                            haveHistoryEntry.ClusterID = clusterId;
                            backupHistoryManager.UpdateHistoryEntry(haveHistoryEntry);
                        }
                    }
                    backupHistoryManager.SetBackupData(null, null, null, clusterId, null, null, System.Threading.CancellationToken.None);
                    // Set only after SetBackupData returns, which tells the finally block that the
                    // cluster ID was already stored.
                    changesSavedOnPreviousDrive = true;

                    Log(MethodInfo.GetCurrentMethod().Name, "Backup History Entries have been updated with the new Cluster ID");
                    result.Add(vmSystemId, true);
                }
                catch (Exception ex)
                {
                    Log(MethodInfo.GetCurrentMethod().Name, $"An error has occured while attaching VM {vmSystemId}", ex);
                    result.Add(vmSystemId, false);
                }
                finally
                {
                    // Covers failures after the database opened, such as an entry update throwing.
                    // It still stores the cluster ID, but the result for that VM stays false. An
                    // exception thrown here escapes the method.
                    if (backupHistoryManagerOpened && !changesSavedOnPreviousDrive)
                    {
                        // Something went wrong, set the Cluster ID in the now opened BackupDataDatabase
                        backupHistoryManager.SetBackupData(null, null, null, clusterId, null, null, System.Threading.CancellationToken.None);
                    }
                }

            }
            return result;
        }

        private void Log(string type, string text, Exception ex = null)
        {
            if (logProvider != null)
            {
                if (ex == null)
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text);
                else
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text, ex);

                // In interactive sessions the message is also echoed to the console.
                if (Environment.UserInteractive)
                    Console.WriteLine(text);
            }
        }
    }
}
