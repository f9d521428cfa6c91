using System;

namespace Lannoto.Providers.Ssh
{
    /// <summary>
    /// Values combine as bits; Default sets both.
    /// </summary>
    [Flags]
    public enum SshCommandFlags
    {
        ThrowIfUnsuccessful = 1,
        TraceOutcome = 2,
        Default = ThrowIfUnsuccessful | TraceOutcome,

        /// <summary>
        /// A non-zero exit status fails the command: thrown and traced, as Default.
        /// </summary>
        ExitCode = ThrowIfUnsuccessful | TraceOutcome,

        /// <summary>
        /// A step that must not fail unseen (cleanup of host state): thrown and traced.
        /// </summary>
        Critical = ThrowIfUnsuccessful | TraceOutcome,

        /// <summary>
        /// A failure is traced but not thrown; the caller reads the outcome.
        /// </summary>
        NoThrow = TraceOutcome,

        /// <summary>
        /// Best-effort commands (teardown) whose failure is traced but not thrown.
        /// </summary>
        RelaxErrorChecking = TraceOutcome,

        /// <summary>
        /// A failure is neither thrown nor traced as a warning; the caller handles the outcome.
        /// </summary>
        OnError_DoNotWarn = 0
    }
}
