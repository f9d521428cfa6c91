/*
 * Restore step that runs only when the restore host differs from the backup host, and then
 * rewrites the restored connection details file so its AutoRenewDisabled flag becomes false. Run
 * requires the shared task parameters to be ConfigRestoreParameters and looks for a single
 * ConnectionDetailsDatFile among the source files. It edits that file in place and logs each
 * outcome through the supplied log provider.
 */
using System;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.Files;
using Lannoto.Providers.Config.Backup.TaskParams;


namespace Lannoto.Providers.Config.Backup.RestoreTasks
{
    public class ProcessDedupServiceIPAddress : IConfigBackupTask
    {
        public ProcessDedupServiceIPAddress()
        {
            Name = "ProcessDedupServiceIPAddress";
        }
        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log)
        {
            log.Trace(this, MethodBase.GetCurrentMethod(), "Task: " + Name + " started >>>");

            // The as cast yields null both for a null argument and for any other parameter type,
            // and both cases end in the ArgumentException.
            var configRestoreParameters = taskParams as ConfigRestoreParameters;
            if (configRestoreParameters == null)
            {
                throw new ArgumentException("No parameters found");
            }
            // On the same host the restored file needs no change, so the task logs completion and
            // returns without reading any file.
            if (configRestoreParameters.SameHost)
            {
                log.Trace(this, MethodBase.GetCurrentMethod(), "Restore host is the same as backup host, nothing to change");
                log.Trace(this, MethodBase.GetCurrentMethod(), "Task: " + Name + " completed <<<");
                return;
            }
            log.Trace(this, MethodBase.GetCurrentMethod(), "Restore host is different than backup host, changing dedup service auto-renew to update IP");

            try
            {
                var connectionDetailsFiles = configRestoreParameters.SourceFiles.Where(file => file is ConnectionDetailsDatFile).ToList();
                // Exactly one entry is required; zero entries and several entries both take the
                // skip branch and leave every file untouched.
                if (connectionDetailsFiles.Count() == 1)
                {
                    string file = connectionDetailsFiles.First().FullFileName;
                    // A listed entry whose path does not exist on disk is only logged and is not
                    // treated as an error.
                    if (FileOp.Exists(file))
                    {
                        log.Trace(this, MethodBase.GetCurrentMethod(), "ConnectionDetails.dat in " +
                                                                       "LannotoDedupServiceProfile" +
                                                                       " " +
                                                                       "found: Modifying AutoRenewDisabled");
                        var fileContents = TextWriter.ReadAllText(file);
                        // This is a plain text replacement, so only the exact sequence with no
                        // spaces matches: "AutoRenewDisabled":true becomes
                        // "AutoRenewDisabled":false, while "AutoRenewDisabled": true stays
                        // unchanged.
                        fileContents = fileContents.Replace("\"AutoRenewDisabled\":true", "\"AutoRenewDisabled\":false");
                        TextWriter.WriteAllText(file, fileContents);
                        log.Trace(this, MethodBase.GetCurrentMethod(), "AutoRenewDisabled Modified");
                    }
                    else
                    {
                        log.Trace(this, MethodBase.GetCurrentMethod(),
                            "SKIPPING PROCESSING DEDUP SERVICE ID: ConnectionDetails.dat in " +
                            "LannotoDedupServiceProfile" + " not found");
                    }
                }
                else
                {
                    log.Trace(this, MethodBase.GetCurrentMethod(),
                        "SKIPPING PROCESSING DEDUP SERVICE ID: ConnectionDetailsDatFile not found");
                }
            }
            catch (Exception e)
            {
                log.Trace(this, MethodBase.GetCurrentMethod(), "EXCEPTION: " + e);
                // The bare throw rethrows after logging, so the caller keeps the original stack
                // trace.
                throw;
            }

            log.Trace(this, MethodBase.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }

        /// <summary>
        /// Set in the constructor and used in the start and completion trace messages.
        /// </summary>
        public string Name { get; set; }
    }
}
