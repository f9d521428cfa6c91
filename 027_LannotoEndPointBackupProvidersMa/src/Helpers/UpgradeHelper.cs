/*
 * Hands an upgrade request off to a separate upgrade executable. Under a lock, UpgradeInstallation
 * checks whether that tool is already running, copies it from the directory of the running
 * assembly into the installer directory, and starts it elevated and hidden. The version, checksum,
 * thumbprint and manager directory are passed as arguments, each built by QuoteArgument so that
 * backslashes and quotes survive Windows command-line parsing.
 */
using Lannoto.Base.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Paths = Lannoto.EndPointBackup.Common.Paths;

namespace Lannoto.EndPointBackup.Providers.Manager.UiFunctions.Helpers
{
    public class UpgradeHelper
    {
        public readonly ITraceSource logger;

        /// <summary>
        /// Makes the running-process check, the copy and the start of one call finish before
        /// another call on this instance begins.
        /// </summary>
        private readonly object upgradeLock = new object();

        public UpgradeHelper(ITraceSource logProvider)
        {
            this.logger = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
        }

        public bool UpgradeInstallation(string version, string checksum, string thumbprint)
        {
            var isUpgrading = false;

            try
            {
                lock (this.upgradeLock)
                {

                    this.logger.Info("Starting upgrade process instruction from CMC");

                    var managerPath = Base.IO.Paths.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    var upgradeToolPath = Base.IO.Paths.Combine(Paths.GetInstallerDir(),
                        "Lannoto.EndPointBackup.Manager.Upgrade.exe");

                    // An upgrade already in progress counts as success, so true is returned
                    // without copying or starting the tool again.
                    if (Process.GetProcessesByName("Lannoto.EndPointBackup.Manager.Upgrade").Length > 0)
                    {
                        this.logger.Info("Lannoto Installer Upgrade already running");
                        return true;
                    }

                    var upgradeFilePath = Path.Combine(managerPath, "Lannoto.EndPointBackup.Manager.Upgrade.exe");
                    // Both the source executable and the installer directory must exist, or
                    // nothing is copied or started and false is returned. The copy overwrites any
                    // earlier tool in the installer directory.
                    if (FileOp.Exists(upgradeFilePath) && FolderOp.Exists(Paths.GetInstallerDir()))
                    {
                        FileOp.SafeCopy(upgradeFilePath, upgradeToolPath, true);
                    }
                    else
                    {
                        this.logger.Info("Upgrade tool or Installation Folder Not Found");
                        return false;
                    }

                    // Verb runas with UseShellExecute asks the shell to start the tool elevated.
                    // Quoting keeps a path that contains spaces as a single argument.
                    var app = new ProcessStartInfo
                    {
                        FileName = upgradeToolPath,
                        Arguments = $"{QuoteArgument(version)} {QuoteArgument(checksum)} {QuoteArgument(thumbprint)} {QuoteArgument(managerPath)}",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Verb = "runas",
                        CreateNoWindow = true,
                        UseShellExecute = true
                    };

                    Process.Start(app);

                    // This is set only after Process.Start returns, so any exception from the
                    // steps above is logged and the result stays false.
                    isUpgrading = true;
                }
            }
            catch (Exception e)
            {
                this.logger.Error("Error whilst upgrading installation", e);
            }

            return isUpgrading;
        }

        /// <summary>
        /// Windows argument parsing treats backslashes as literal unless they come before a quote.
        /// A null or empty value becomes a pair of quotes so that the argument keeps its position.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }

            var builder = new StringBuilder("\"");
            var backslashes = 0;
            // Backslashes are counted rather than written at once, because how many to emit
            // depends on the character that follows them.
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // A run of n backslashes before a quote becomes 2n+1: doubled so each stays
                    // literal, plus one that escapes the quote. For example, a"b becomes "a\"b".
                    builder.Append('\\', backslashes * 2 + 1);
                    builder.Append('"');
                }
                else
                {
                    builder.Append('\\', backslashes);
                    builder.Append(c);
                }

                backslashes = 0;
            }

            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, C:\dir\ becomes "C:\dir\\".
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}
