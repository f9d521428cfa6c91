/*
 * Moves the current profile folder aside before a restore, giving it the same path plus
 * "_BeforeRestore_" and a timestamp, and records the new path on the restore parameters. Unless
 * the task was built with the dedup flag set, the dedup service profile folder is handled too. If
 * it exists, it is copied when KeepDedupServiceFolderIntact is set, which leaves the original in
 * place, and renamed otherwise. A missing folder is logged and skipped.
 */
using System;
using System.IO;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;

namespace Lannoto.Providers.Config.Backup.RestoreTasks {
    public class RenameProfileFolderTask : IConfigBackupTask {
        public string Name { get; set; }

        /// <summary>
        /// When the flag is true, the task renames only the main profile folder and leaves the
        /// dedup service folder alone.
        /// </summary>
        public RenameProfileFolderTask(bool dedupSerivceRestored = false) {
            Name = "RenameProfileFolderTask";
            this.dedupSerivceRestored = dedupSerivceRestored;
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            //recast
            var restoreParameters = taskParams as ConfigRestoreParameters;
            if (restoreParameters == null) {
                throw new ArgumentException("no parameters");
            }
            //----------------------------------------------

            try {
                // The main folder is always renamed first. If that rename fails, the exception
                // leaves before any dedup folder work.
                restoreParameters.RenamedProfileFolder = RenameFolder(restoreParameters.ProfileFolderParent, log);

                if (this.dedupSerivceRestored == false) {
                    if (restoreParameters.KeepDedupServiceFolderIntact) {
                        if (FolderOp.Exists(restoreParameters.ProfileFolderDedupServiceParent)) {
                            // The copy's path is not recorded. RenamedDedupProfileFolder is set
                            // only in the rename branch.
                            CopyFolder(restoreParameters.ProfileFolderDedupServiceParent, log);
                        } else {
                            log.Trace(this, MethodInfo.GetCurrentMethod(), "Skipping copy of: " + restoreParameters.ProfileFolderDedupServiceParent + " as it does not exist");
                        }
                    } else {
                        if (FolderOp.Exists(restoreParameters.ProfileFolderDedupServiceParent)) {
                            restoreParameters.RenamedDedupProfileFolder = RenameFolder(restoreParameters.ProfileFolderDedupServiceParent, log);
                        } else {
                            log.Trace(this, MethodInfo.GetCurrentMethod(), "Skipping rename of: " + restoreParameters.ProfileFolderDedupServiceParent + " as it does not exist");
                        }
                    }
                }
            } catch (Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }

        private bool dedupSerivceRestored { get; set; }

        private string RenameFolder(string parentFolder, ILogProvider log) {
            // The format's hh is the 12-hour hour with no AM/PM marker. A run at 15:05:09 writes
            // 03_05_09, the same suffix as a run at 03:05:09.
            var profileFolderRestoredName = parentFolder + "_BeforeRestore_" +
                                            DateTime.Now.ToString("yyyy_MM_dd_hh_mm_ss");

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Original profile folder: " + parentFolder);
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Renaming to:             " + profileFolderRestoredName);

            // The folder is moved, so after this the original path no longer holds the old
            // profile.
            FolderOp.SafeMove(parentFolder, profileFolderRestoredName, true);

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Renamed successfully");

            return profileFolderRestoredName;
        }
        private string CopyFolder(string parentFolder, ILogProvider log) {
            // The name is built the same way as in RenameFolder, but the source stays in place and
            // is copied into the new folder.
            var profileFolderRestoredName = parentFolder + "_BeforeRestore_" +
                                            DateTime.Now.ToString("yyyy_MM_dd_hh_mm_ss");

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Original profile folder: " + parentFolder);
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Copying to:              " + profileFolderRestoredName);

            SafeCopyFolder(parentFolder, profileFolderRestoredName);

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Renamed successfully");

            return profileFolderRestoredName;
        }
        /// <summary>
        /// Copies source into destination recursively, creating destination if needed. A missing
        /// source throws ArgumentException. Subfolders are copied depth-first before this folder's
        /// files, so every nested level is created before files are written into it.
        /// </summary>
        private static void SafeCopyFolder(string source, string destination) {

            if (!FolderOp.Exists(source)) {
                throw new ArgumentException("source");
            }

            if (!FolderOp.Exists(destination)) {
                FolderOp.Create(destination);
            }

            // copy all the directories first
            foreach (var directory in FolderSearch.GetDirectories(source)) {
                var dirName = Paths.GetFileName(directory);

                var dest = Paths.Combine(destination, dirName);

                SafeCopyFolder(directory, dest);
            }

            // copy all other files
            foreach (var inputFilename in FolderSearch.GetFilePattern(source, "*.*")) {

                var inputFilenameOnly = Paths.GetFileName(inputFilename);
                var outputFilename = Paths.Combine(destination, inputFilenameOnly);

                FileOp.SafeCopy(inputFilename, outputFilename, true);
            }
        }
        
    }
}
