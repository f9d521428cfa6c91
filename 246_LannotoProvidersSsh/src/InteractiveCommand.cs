/*
 * Wraps one SSH command that starts running on construction and stays open for streaming until
 * Release. The constructor starts ExecuteAsync with the profile's cancellation token and keeps the
 * resulting task. While the command runs, callers use the stream properties, record free text
 * lines, and either mark the run successful or cancel it. Release detaches the command under the
 * lock, then runs a fixed sequence: kill the command if it was not marked successful, wait for it,
 * build the outcome, dispose the command, and cancel and dispose the ReleasedCancellation source.
 * SetSuccessful and the first read of ReleasedCancellation throw once Release has run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Providers.CoreStuff;

using Renci.SshNet;

namespace Lannoto.Providers.Ssh {

    // This class is NOT thread safe.

    public sealed class InteractiveCommand : Releasable {
        /// <summary>
        /// Release sets this to null, and the other members use that null to tell that the instance
        /// has been released.
        /// </summary>
        private SshCommand _cmd;
        private readonly SshCommandProfile _sshProfile;

        private SshCommandOutcome _outcome;
        /// <summary>
        /// Created lazily by ReleasedCancellation and canceled as the last steps of Release, so
        /// handed-out tokens fire only after the command is disposed.
        /// </summary>
        private CancellationTokenSource _releasedCancellationSource;
        private CancellationToken _releasedCancellationToken;
        private readonly object _monitor = new();

        public readonly ITraceSource Tracer;

        internal InteractiveCommand(SshCommand cmd, ITraceSource tracer, SshCommandProfile sshProfile) {
            _cmd = cmd ?? throw new ArgumentNullException(nameof(cmd));
            _sshProfile = sshProfile ?? throw new ArgumentNullException(nameof(sshProfile));

            Tracer = tracer;

            // The command text is traced only when classified tracing is allowed for this tracer;
            // otherwise a concealed placeholder is written.
            Tracer.Trace(TracingLogProvider.TraceManager.IsClassifiedTracingAllowed(Tracer) ? ("Executing: " + cmd.CommandText) : "Executing <!concealed!>", this);

            // Execution starts here, so the command is already running when the caller receives
            // the instance.
            _executeCmdTask = cmd.ExecuteAsync(_sshProfile.Cancellation);
        }

        /// <summary>
        /// Each read builds a new ControlledStream, and this property also calls CreateInputStream
        /// again on every read.
        /// </summary>
        public ControlledStream InputStream => new(_cmd.CreateInputStream());
        public ControlledStream OutputStream => new(_cmd.OutputStream);
        public ControlledStream ExtendedOutputStream => new(_cmd.ExtendedOutputStream);
        public SshCommandOutcome Outcome => _outcome;

        /// <summary>
        /// Returns null after Release because _cmd is cleared by then.
        /// </summary>
        public int? ExitStatus => _cmd?.ExitStatus;

        private bool _successful;

        /// <summary>
        /// Without this mark, Release force-kills the command before waiting and builds the outcome
        /// as aborted.
        /// </summary>
        public void SetSuccessful() {
            lock (_monitor) {
                if (_cmd == null) {
                    throw new InvalidOperationException("Call set successful before Release/Dispose");
                }

                _successful = true;
            }
        }

        private CircularList<string> _freeTextMRU;
        /// <summary>
        /// The list is created on the first non-empty AddFreeText, so AvailableFreeText stays null
        /// until then.
        /// </summary>
        private CircularList<string> _FreeTextMRU => _freeTextMRU ??= new CircularList<string>();

        public void AddFreeText(string freeTextLine) {
            if (!string.IsNullOrEmpty(freeTextLine)) {
                _FreeTextMRU.AppendWithOverwrite(freeTextLine);
            }
        }

        public IReadOnlyList<string> AvailableFreeText => _freeTextMRU?.ToArray();

        private readonly Task _executeCmdTask;

        /// <summary>
        /// The source is created on first read only; any later read returns the same token, even
        /// after Release.
        /// </summary>
        public CancellationToken ReleasedCancellation {
            get {
                lock (_monitor) {
                    if (_releasedCancellationSource == null) {
                        if (_cmd == null) {
                            throw new InvalidOperationException("Call this before Release/Dispose");
                        }

                        _releasedCancellationSource = new CancellationTokenSource();
                        _releasedCancellationToken = _releasedCancellationSource.Token;
                    }

                    return _releasedCancellationToken;
                }
            }
        }

        /// <summary>
        /// InfiniteTimeSpan maps to -1, the wait-forever value for millisecond timeouts; other
        /// spans are truncated, e.g. 2.5 s gives 2500.
        /// </summary>
        private static int ToMilliseconds(TimeSpan timeSpan) =>
            timeSpan == Timeout.InfiniteTimeSpan ? -1 : (int)timeSpan.TotalMilliseconds;

        /// <summary>
        /// Marks the run successful first, so Release neither kills the command again nor records
        /// the outcome as aborted; after Release this does nothing.
        /// </summary>
        public void Cancel(int millisecondsTimeout, bool forceKill = false) {
            if (_cmd != null) {
                SetSuccessful();
                _cmd.CancelAsync(forceKill, millisecondsTimeout);
            }
        }

        public void Cancel(TimeSpan timeout, bool forceKill = false) {
            Cancel(ToMilliseconds(timeout), forceKill);
        }

        public void Cancel(bool forceKill = false) {
            // Uses the profile's CancelCommandTimeout, which is 3000 ms unless the profile sets
            // another value.
            Cancel(_sshProfile.CancelCommandTimeout, forceKill);
        }

        public override void Release() {
            bool localSuccessful;
            SshCommand localCmd;
            CancellationTokenSource localReleasedCancellationSource;

            // Copying the state and clearing _cmd inside the lock means only one Release call gets
            // a non-null command and does the work.
            lock (_monitor) {
                localCmd = _cmd;
                _cmd = null;
                localSuccessful = _successful;
                localReleasedCancellationSource = _releasedCancellationSource;
            }

            if (localCmd != null) {
                using var _ = new Common.Tracing.Contexts.ScopedTraceSource(Tracer);
                CoreUtil.PerformMandatoryActions(
                    () => {
                        if (!localSuccessful) {
                            Tracer.Warn("Canceling SSH command", this);
                            // Runs only when neither SetSuccessful nor Cancel was called; the kill
                            // is allowed up to CancelCommandTimeout.
                            localCmd.CancelAsync(true, ToMilliseconds(_sshProfile.CancelCommandTimeout));
                        }
                    },
                    () => {
                        // Waits up to CommandTimeout, which is -1 (no limit) for the default
                        // profile. A canceled profile token makes Wait throw. On timeout, a forced
                        // cancel limited to 500 ms follows.
                        if (!_executeCmdTask.Wait(ToMilliseconds(_sshProfile.CommandTimeout), _sshProfile.Cancellation)) {
                            Tracer.Warn("Task did not complete in time, canceling SSH command", this);
                            localCmd.CancelAsync(true, 500);
                        }
                    },
                    () => {
                        // outcome has to be evaluated before cmd is disposed
                        _outcome = new SshCommandOutcome(localCmd, !localSuccessful, AvailableFreeText, _sshProfile.OutcomeClassifier, null);
                        // The outcome was built with aborted set whenever the run was not marked
                        // successful, so its classification is Aborted in that case.
                        if ((_sshProfile.CommandFlags & SshCommandFlags.TraceOutcome) != 0) {
                            _outcome.TraceOutcome(Tracer);
                        }
                        if ((_sshProfile.CommandFlags & SshCommandFlags.ThrowIfUnsuccessful) != 0) {
                            _outcome.ThrowIfUnsuccessful();
                        }
                    },
                    () => localCmd.Dispose(),
                    () => localReleasedCancellationSource?.Cancel(),
                    () => localReleasedCancellationSource?.Dispose()
                );
            }
        }
    }
}
