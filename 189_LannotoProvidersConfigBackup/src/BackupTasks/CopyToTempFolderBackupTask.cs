/*
 * Gathers the configured source files into a fresh subfolder of the temp folder, then records that
 * subfolder as DestinationFolder for the later steps that work on the copies. If a single file
 * fails to copy, the error is logged and that file is skipped; any other failure is logged and
 * rethrown.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.Files;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.BackupTasks {
    public class CopyToTempFolderBackupTask : IConfigBackupTask {
        public string Name { get; set; }

        public CopyToTempFolderBackupTask() {
            Name = "CopyToTempFolder";
        }


        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            try {
                var prms = taskParams as ConfigBackupParameters;
                if (prms == null) {
                    throw new ArgumentException("No parameters found");
                }

                // For example, TempFolder C:\tmp and FolderName Cfg give C:\tmp\Cfg, and every
                // copy lands under this folder.
                var destinationFolder = Paths.Combine(prms.TempFolder, prms.FolderName);
                FolderOp.Create(destinationFolder);

                foreach (var sourceFile in prms.SourceFiles) {
                    string destinationFile = string.Empty;

                    var optionsFile = sourceFile as OptionsFile;
                    if (optionsFile != null) {
                        //OptionsFile require a dircetory structur in order to restore
                        destinationFile = Paths.Combine(destinationFolder, optionsFile.RelavitePath);
                    } else {
                        // Other files are flattened into the subfolder by file name alone, so two
                        // sources with the same name map to one destination.
                        destinationFile = Paths.Combine(destinationFolder, sourceFile.FileName);
                    }

                    log.Trace(this, MethodInfo.GetCurrentMethod(), "Copying " + sourceFile.FullFileName + " to " + destinationFile);

                    try {
                        FileOp.SafeCopy(sourceFile.FullFileName, destinationFile, true);
                    } catch (Exception ex) {
                        log.Trace(this, MethodInfo.GetCurrentMethod(), ex);

                        //we ignore this exceptions because a freequent result would be that the backup failes with 'file 'xxx' in use' which is not what we want
                    }
                }

                // This is set only after the loop. If the parameters are missing or the folder
                // cannot be created, DestinationFolder keeps its earlier value.
                prms.DestinationFolder = destinationFolder;

                log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
            } catch (Exception ex) {
                // The ArgumentException thrown above is also caught here, logged and rethrown.
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

        }
    }
}
