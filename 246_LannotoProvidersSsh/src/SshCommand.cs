/*
 * Models the result of one SSH command run and the exception raised from it. SshCommandOutcome
 * holds the command, an aborted flag, optional free text, a classifier and an optional captured
 * error. Its message is derived at construction from the error, the exit signal or the exit
 * status. Classification is lazy: aborted runs and runs with an error are Aborted from the start,
 * while other runs go through the classifier on the first read and the result is cached.
 * ThrowIfUnsuccessful raises SshCommandException carrying the outcome, and TraceOutcome and
 * RenderTo expose the outcome to tracing.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Linq;
using System.Collections.Generic;

using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;

using Renci.SshNet;
using Renci.SshNet.Common;

namespace Lannoto.Providers.Ssh {
    /// <summary>
    /// Carries the outcome so handlers and renderers can reach the command and its classification.
    /// </summary>
    public class SshCommandException : SshException {
        public readonly SshCommandOutcome CommandOutcome;

        public SshCommandException(string message, SshCommandOutcome cmdOutcome, Exception inner = null): base(message, inner) {
            CommandOutcome = cmdOutcome;
        }
    }

    public sealed class SshCommandOutcome : IRenderableAsProperties {
        public enum Classifications {
            Uninitialized = 0,
            Unknown = 1,
            Success = 2,
            Fail = 3,
            Aborted = 4
        }

        public readonly SshCommand Command;

        private Classifications _classification;
        public readonly string Message;
        public readonly Func<SshCommand, Classifications> OutomeClassifier;

        public readonly ExceptionDispatchInfo Error;

        private readonly IReadOnlyList<string> _freeText;

        private string _commandName;

        public bool Success => Classification == Classifications.Success;

        // ReSharper disable once TooManyArguments
        public SshCommandOutcome(SshCommand command, bool aborted, IReadOnlyList<string> freeText, Func<SshCommand, Classifications> outcomeClassifier, ExceptionDispatchInfo error) {
            Command = command ?? throw new ArgumentNullException(nameof(command));
            if (error != null && error.SourceException == null) {
                throw new ArgumentNullException(nameof(ExceptionDispatchInfo.SourceException));
            }

            // Uninitialized means not classified yet; the Classification getter fills it in on the
            // first read.
            _classification = aborted || error != null ? Classifications.Aborted : Classifications.Uninitialized;

            _freeText = freeText;

            Error = error;

            var message = error?.SourceException?.Message;
            // Error text wins, then the exit signal, then the exit status. For example, no error
            // and ExitStatus 2 gives "Command exited with ExitStatus 2".
            message ??= (
                command.ExitSignal != null ? ("Command exited with ExitSignal " + command.ExitSignal) :
                command.ExitStatus != null ? $"Command exited with {nameof(command.ExitStatus)} {command.ExitStatus.Value}" :
                "Command did not exit"
            );
            Message = message;

            // A null classifier falls back to the standard one, which counts only exit status 0 as
            // success.
            OutomeClassifier = outcomeClassifier ?? StandardOutcomeClassifier;
        }

        /// <summary>
        /// An exit signal takes priority over the exit status. Example: status 3 with success
        /// statuses {0, 3} gives Success, and no status at all gives Unknown.
        /// </summary>
        public static Classifications StandardOutcomeClassifier(SshCommand command, params int[] successExitStatuses) {
            if (command.ExitSignal != null) {
                return Classifications.Aborted;
            }
            if (command.ExitStatus != null) {
                return successExitStatuses.Contains(command.ExitStatus.Value) ? Classifications.Success : Classifications.Fail;
            }
            return Classifications.Unknown;
        }

        static readonly int[] StandardSuccessExitStatuses = { 0 };
        public static Classifications StandardOutcomeClassifier(SshCommand command) => StandardOutcomeClassifier(command, StandardSuccessExitStatuses);

        public Classifications Classification {
            get {
                if (_classification == Classifications.Uninitialized) {
                    _classification = Error == null
                        ? OutomeClassifier(Command)
                        : Classifications.Aborted;
                    // The field still holds Uninitialized after this throw, so the next read calls
                    // the classifier again.
                    if (_classification == Classifications.Uninitialized) {
                        throw new InvalidOperationException("Outcome was not classified by " + OutomeClassifier.Method.Name);
                    }
                }
                return _classification;
            }
        }

        public string CommandName {
            get {
                if (_commandName == null) {
                    // Takes the text before the first space or tab, e.g. "mkdir --parents x" gives
                    // "mkdir". Text without whitespace, or text starting with whitespace, gives an
                    // empty string.
                    if (Command.CommandText?.Length > 0) {
                        var indexOfFirstWhitespace = Command.CommandText.IndexOfAny(new[]{' ', '\t' });
                        if (indexOfFirstWhitespace > 0) {
                            _commandName = Command.CommandText.Substring(0, indexOfFirstWhitespace);
                        }
                    }
                    _commandName ??= string.Empty;
                }
                return _commandName;
            }
        }

        public IReadOnlyList<string> FreeText => _freeText;

        /// <summary>
        /// Lazily yields standard output, then standard error, then the free text lines, skipping
        /// any that are null or empty.
        /// </summary>
        public IEnumerable<string> AllText {
            get {
                if (!string.IsNullOrEmpty(Command.Result)) {
                    yield return Command.Result;
                }
                if (!string.IsNullOrEmpty(Command.Error)) {
                    yield return Command.Error;
                }
                if (_freeText != null) {
                    foreach (var line in _freeText) {
                        if (!string.IsNullOrEmpty(line)) {
                            yield return line;
                        }
                    }
                }
            }
        }

        public void TraceOutcome(ITraceSource tracer) {
            tracer ??= TraceContext.Current.Source;
            // Successful runs are traced at Info level and all others at Transition level; the
            // Silent source gets nothing.
            var outcomeLevel = Classification == Classifications.Success ? TraceLevel.Info : TraceLevel.Transition;
            if (tracer != DefaultSources.Silent) {
                if (TracingLogProvider.TraceManager.IsClassifiedTracingAllowed(tracer)) {
                    tracer.Trace(outcomeLevel, "Outcome", this, this);
                }
                else {
                    var messageTemplate = Classification == Classifications.Success ? "Successful outcome <!concealed!>" : "Failed outcome <!concealed!>";
                    tracer.Trace(outcomeLevel, messageTemplate, null, (Exception)null, this);
                }
            }
        }

        public void ThrowIfUnsuccessful() {
            if (!Success) {
                // When an error was captured, its exception becomes the inner exception.
                throw new SshCommandException(Message, this, Error?.SourceException);
            }
        }

        public void RenderTo(System.Collections.Generic.IDictionary<string, object> props) {
            props[nameof(Command)] = Command;
            // Reads the field rather than the property, so an outcome never classified renders as
            // Uninitialized instead of running the classifier.
            props[nameof(Classification)] = _classification;
            props[nameof(Message)] = Message;
            if (Error != null) {
                props[nameof(Error)] = Error.SourceException;
            }
            if (_freeText != null) {
                props[nameof(FreeText)] = _freeText;
            }
        }
    }
}
