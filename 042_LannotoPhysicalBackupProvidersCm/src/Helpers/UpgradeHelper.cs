/*
 * Starts a separate upgrade executable when the CMC sends an upgrade instruction.
 * UpgradeInstallation copies the upgrade tool from the running assembly's folder into the
 * installer directory. It then starts that copy hidden, passing the version, checksum, thumbprint
 * and installation folder as quoted arguments. A lock stops concurrent calls on one instance from
 * interleaving, and a process-name check skips the launch when an upgrade process is already
 * running. QuoteArgument escapes each argument so that Windows command-line parsing gives the
 * target process back the original string.
 */
using Lannoto.Base.IO;
using Lannoto.Common.Tracing.Sources;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Helpers
{
    public class UpgradeHelper
    {
        public readonly ITraceSource logger;

        /// <summary>
        /// Held for the whole check, copy and start sequence so that two calls on this instance
        /// cannot both see no running upgrade and launch it twice.
        /// </summary>
        private readonly object upgradeLock = new object();

        public UpgradeHelper(ITraceSource logProvider)
        {
            this.logger = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
        }

        /// <summary>
        /// Handle Upgrade Instructions sent from the CMC.
        /// Will initiate the Upgrade if possible
        /// </summary>
        /// <param name="version">Version to upgrade to</param>
        /// <param name="checksum">Checksum for integrity checking</param>
        /// <param name="thumbprint">Thumbprint for digital signature verification checking</param>
        public bool UpgradeInstallation(string version, string checksum, string thumbprint)
        {
            // Stays false if anything throws, so a failure inside the lock is logged and reported
            // as false.
            bool result = false;
            try
            {
                lock (this.upgradeLock)
                {
                    this.logger.Info($"Starting upgrade process instruction from CMC", this, nameof(UpgradeInstallation));

                    //Use the same drive as the installation for the raw binaries 
                    //File and folder path names worked out relative to it.

                    string startingDriveAndDir = Paths.GetDirectoryName( Assembly.GetExecutingAssembly().Location);

                    var upgradeFileCopyPath = Lannoto.Base.IO.Paths.Combine(PhysicalBackup.Common.Paths.GetInstallerDir(), "Lannoto.PhysicalBackup.Upgrade.exe");

                    // Checks the local machine by process name: if any process with that name
                    // exists, nothing is launched and the method returns true, as though it had
                    // started one.
                    if (Process.GetProcessesByName("Lannoto.PhysicalBackup.Upgrade").Length == 0)
                    {
                        var executingDir = Path.Combine(startingDriveAndDir, "Lannoto.PhysicalBackup.Upgrade.exe");

                        // Both the tool beside the running assembly and the installer folder must
                        // exist. Otherwise nothing is copied or started and the result is false.
                        if (Lannoto.Base.IO.FileOp.Exists(executingDir) && Lannoto.Base.IO.FolderOp.Exists(PhysicalBackup.Common.Paths.GetInstallerDir()))
                        {
                            // The process is then started from this copy in the installer folder,
                            // not from the installation folder, which is instead passed as the
                            // last argument.
                            Lannoto.Base.IO.FileOp.SafeCopy(executingDir, upgradeFileCopyPath,true);
                        }
                        else
                        {
                            this.logger.Info($"Upgrade tool or Installation Folder Not Found", this, nameof(UpgradeInstallation));
                            return false;
                        }

                        var proc = new ProcessStartInfo();
                        proc.FileName = upgradeFileCopyPath;
                        // Each value is quoted separately so spaces stay inside one argument. For
                        // example, a folder C:\App\ is passed as "C:\App\\", so the trailing
                        // backslash does not escape the closing quote.
                        proc.Arguments = $"{QuoteArgument(version)} {QuoteArgument(checksum)} {QuoteArgument(thumbprint)} {QuoteArgument(startingDriveAndDir)}";
                        proc.WindowStyle = ProcessWindowStyle.Hidden;
                        proc.Verb = "runas";
                        proc.CreateNoWindow = true;
                        proc.UseShellExecute = false;
                        Process.Start(proc);

                        result = true;

                    }
                    else
                    {
                        this.logger.Info($"Installer Upgrade already running", this, nameof(UpgradeInstallation));
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.Error($"Error whilst upgrading installation", ex, this, nameof(UpgradeInstallation));
            }

            return result;
        }

        /// <summary>
        /// Backslashes are counted instead of being written at once, because their escaping depends
        /// on what follows them. Before a quote, each is doubled and one more escapes the quote.
        /// Before the closing quote, each is doubled. Elsewhere they pass unchanged. For example,
        /// a\"b becomes "a\\\"b".
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            if (string.IsNullOrEmpty(argument))
            {
                // A null or empty argument still yields a pair of quotes, so the arguments after
                // it keep their positions.
                return "\"\"";
            }

            var builder = new StringBuilder("\"");
            int backslashes = 0;

            foreach (char character in argument)
            {
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (character == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }

                builder.Append(character);
                backslashes = 0;
            }

            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}
