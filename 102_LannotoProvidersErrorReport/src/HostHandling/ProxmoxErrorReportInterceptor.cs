/*
 * Pulls logs from a Proxmox host over SSH. It runs a fixed set of remote commands and streams each
 * output into a date-prefixed file under a ProxmoxLogs folder of the error report area. It then
 * zips that folder into one archive named after the host and reports the zip path. The path
 * provider and cancellation token come from the constructor; the ones passed to Collect go unused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Ssh;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Renci.SshNet;

namespace Lannoto.Providers.ErrorReport.HostHandling
{
    public class ProxmoxErrorReportInterceptor : IHostErrorReportInterceptor
    {
        private readonly IProfileFolderProvider _pathProvider;
        private readonly CancellationToken _cancellation;
        private readonly ITraceSource _tracer;

        private const string ProxmoxLogsDirName = "ProxmoxLogs";

        /// <summary>
        /// Each entry maps an output file name to the remote command whose output fills it; the
        /// system journal is limited to the last 15 days.
        /// </summary>
        private static readonly Dictionary<string, string> LogsToExtract = new Dictionary<string, string>
        {
            { "pveam.log", "cat /var/log/pveam.log" },
            { "pve-cluster.log", "journalctl -u pve-cluster 1>&1" },
            { "pve-firewall.log", "cat /var/log/pve-firewall.log" },
            { "journalctl.log", "journalctl --no-pager --catalog --output=short-iso --since=-15day 1>&1" },
        };

        public ProxmoxErrorReportInterceptor(IProfileFolderProvider pathProvider, CancellationToken cancellation, ITraceSource tracer = null)
        {
            _pathProvider = pathProvider;
            _cancellation = cancellation;
            _tracer = tracer ?? DefaultSources.Silent;
        }

        public bool Supports(HostBase host) => host.HostType == HostType.Proxmox;

        public void Collect(HostBase host, IReportSettings reportSettings, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider, CancellationToken cancellationToken, out string[] producedReportFilePaths)
        {
            // The cast throws InvalidCastException for any other credential type; FirstOrDefault
            // yields port 0 when the host lists no ports.
            var userAccountCredential = (UserAccountCredential)host.Credentials;
            var credentialInfo = new PasswordConnectionInfo(host.HostAddress, host.HostPorts.FirstOrDefault(), userAccountCredential.Username, userAccountCredential.Password);


            var logOutputFolderPath = Path.Combine(_pathProvider.ErrorReportFolderSegment, ProxmoxLogsDirName);
            if (!Directory.Exists(logOutputFolderPath))
            {
                Directory.CreateDirectory(logOutputFolderPath);
            }

            // The UTC day in year-month-day form prefixes each file, so runs on different days
            // write separate files.
            var nowString = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // One SSH session serves all commands and is disposed after the last extraction.
            using (var ssh = new SshSession(credentialInfo, _tracer))
            {
                foreach (var kvp in LogsToExtract)
                {
                    var logFileName = nowString + "_" + kvp.Key;
                    ExtractLogs(ssh, kvp.Value, Path.Combine(logOutputFolderPath, logFileName));
                }
            }

            var logFileOutputPath = Path.Combine(_pathProvider.ErrorReportFolderSegment, "ProxmoxLogs_" + host.HostName + ".zip");

            // includeBaseDirectory false puts the log files at the zip root rather than inside a
            // ProxmoxLogs entry.
            ZipFile.CreateFromDirectory(logOutputFolderPath, logFileOutputPath, CompressionLevel.Optimal, includeBaseDirectory: false);

            producedReportFilePaths = new[] { logFileOutputPath };
        }

        private void ExtractLogs(SshSession ssh, string command, string logFilePath)
        {
            // The `with` expression copies the ReasonableInteractive profile, changing only its
            // cancellation token.
            using (var interactiveCommand = ssh.StartInteractiveCommand(command, SshCommandProfile.ReasonableInteractive with
            {
                Cancellation = _cancellation
            }))
            using (var outputFileStream = new FileStream(logFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // CopyTo blocks until the remote output ends; SetSuccessful is reached only after
                // a full copy, so an exception leaves the command unmarked when disposed.
                interactiveCommand.OutputStream.CopyTo(outputFileStream);

                interactiveCommand.SetSuccessful();
            }
        }
    }
}
