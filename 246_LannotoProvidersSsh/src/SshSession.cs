/*
 * Owns one connected SshClient and runs commands on it. The constructor connects at once and
 * disposes the client if any step fails. Release unhooks the error handler, then disconnects and
 * disposes the client, and does the work only once. ExecuteCommand runs a command to completion
 * and turns both normal completion and exceptions into an SshCommandOutcome, then traces or throws
 * according to the profile flags. StartInteractiveCommand hands a new command to
 * InteractiveCommand, and QuoteCommand shell-quotes every argument before formatting it into the
 * command text.
 */
using System;
using System.Linq;
using System.Globalization;

using Renci.SshNet;
using Renci.SshNet.Common;

using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Ssh {

    public sealed class SshSession : Releasable {
        public static readonly IRemotePathTransformation PathTransformation = RemotePathTransformation.ShellQuote;

        private SshClient _ssh;

        public readonly ITraceSource Tracer;

        public SshSession(ConnectionInfo sshConnectionInfo, ITraceSource tracer = null) {
            Tracer = tracer ?? TraceContext.Current.Source;
            SshClient ssh = null;
            try {
                ssh = new SshClient(sshConnectionInfo);
                ssh.Connect();
                _ssh = ssh;
                // The handler is attached only after Connect succeeds, so a failed connection
                // leaves nothing to unhook.
                _ssh.ErrorOccurred += OnSshErrorOccurred;
            }
            catch {
                try {
                    ssh?.Dispose();
                }
                catch {
                    // eat it
                }
                // Errors from disposing are swallowed so that the original connection exception is
                // the one rethrown.
                throw;
            }
        }

        private void OnSshErrorOccurred(object sender, ExceptionEventArgs e) {
            Tracer.Debug("SSH Error", e.Exception, this);
        }

        public override void Release() {
            var ssh = _ssh;
            if (ssh != null) {
                // Clearing the field first makes any later Release call do nothing.
                _ssh = null;
                ssh.ErrorOccurred -= OnSshErrorOccurred;

                using var _ = new Common.Tracing.Contexts.ScopedTraceSource(Tracer);
                CoreUtil.PerformMandatoryActions(
                    () => ssh.Disconnect(),
                    () => ssh.Dispose()
                );
            }
        }

        public SshCommandOutcome ExecuteCommand(string commandText, SshCommandProfile sshProfile)
        {
            SshCommandOutcome outcome = null;
            // ReSharper disable once RedundantAssignment
            using (SshCommand cmd = _ssh.CreateCommand(commandText)) {
                cmd.CommandTimeout = sshProfile.CommandTimeout;
                Tracer.Trace(TracingLogProvider.TraceManager.IsClassifiedTracingAllowed(Tracer) ? ("Executing: " + cmd.CommandText) : "Executing <!concealed!>", this);
                try {
                    // Blocks the caller until the command finishes; any exception, including
                    // cancellation through the profile token, becomes an aborted outcome holding
                    // the captured error.
                    cmd.ExecuteAsync(sshProfile.Cancellation).GetAwaiter().GetResult();
                    outcome = new SshCommandOutcome(cmd, false, null, sshProfile.OutcomeClassifier, null);
                }
                catch (Exception e) {
                    outcome = new SshCommandOutcome(cmd, true, null, sshProfile.OutcomeClassifier, System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e));
                }
            }
            // The outcome's Message was computed while the command was still open; tracing and
            // throwing happen after it is disposed.
            if ((sshProfile.CommandFlags & SshCommandFlags.TraceOutcome) != 0) {
                outcome.TraceOutcome(Tracer);
            }
            if ((sshProfile.CommandFlags & SshCommandFlags.ThrowIfUnsuccessful) != 0) {
                outcome.ThrowIfUnsuccessful();
            }
            return outcome;
        }

        public InteractiveCommand StartInteractiveCommand(string commandText, SshCommandProfile sshProfile) => new(_ssh.CreateCommand(commandText), Tracer, sshProfile);

        public Shell Shell => new(this, Tracer);

        public static string QuoteCommand(string commandFormat, params string[] args) {
            // Example: QuoteCommand("test -d {0}", path) places the shell-quoted path where {0}
            // stands.
            var quotedArgs = args?.Select(arg => PathTransformation.Transform(arg)).ToArray();
            return string.Format(CultureInfo.InvariantCulture, commandFormat, quotedArgs);
        }
    }
}
