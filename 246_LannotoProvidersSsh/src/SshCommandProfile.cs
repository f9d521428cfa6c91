/*
 * Holds the settings for running one SSH command: command timeout, outcome classifier, cancel
 * timeout, cancellation token and flags. The parameterless constructor sets no command-timeout
 * limit, the standard classifier and a 3000 ms cancel timeout, and the presets change only
 * CommandTimeout. Both SuccessExitCodes and the params constructor replace the classifier with one
 * that accepts the given exit statuses. When an initializer sets both OutcomeClassifier and
 * SuccessExitCodes, whichever is assigned later wins.
 */
using System;
using System.Threading;

using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;

using Renci.SshNet;

namespace Lannoto.Providers.Ssh {
    // Profile objects are currently immutable but might no longer be in the future...
    public record SshCommandProfile
    {
        public static readonly TimeSpan DefaultCancelCommandTimeout = TimeSpan.FromMilliseconds(3000); // Hard-coded despite Renci.SshNet.BaseClient.InfiniteSessionDisconnectTimeout

        public static readonly SshCommandProfile Default = new();
        public static readonly SshCommandProfile ReasonableSync = new() { CommandTimeout = TimeSpan.FromMinutes(3) };
        public static readonly SshCommandProfile ReasonableInteractive = new() { CommandTimeout = TimeSpan.FromSeconds(30) };

        public SshCommandProfile() : this(Timeout.InfiniteTimeSpan, SshCommandOutcome.StandardOutcomeClassifier, DefaultCancelCommandTimeout)
        { }

        /// <summary>
        /// Example: new SshCommandProfile(0, 1) classifies exit statuses 0 and 1 as Success.
        /// </summary>
        public SshCommandProfile(params int[] successExitCodes) : this() {
            OutcomeClassifier = cmd => SshCommandOutcome.StandardOutcomeClassifier(cmd, successExitCodes);
        }

        public SshCommandProfile(TimeSpan CommandTimeout, Func<SshCommand, SshCommandOutcome.Classifications> OutcomeClassifier, TimeSpan CancelCommandTimeout, CancellationToken Cancellation = default, SshCommandFlags CommandFlags = SshCommandFlags.Default)
        {
            // The parameters use property casing, so this. is needed to tell the properties apart
            // from them.
            this.CommandTimeout = CommandTimeout;
            this.OutcomeClassifier = OutcomeClassifier;
            this.CancelCommandTimeout = CancelCommandTimeout;
            this.Cancellation = Cancellation;
            this.CommandFlags = CommandFlags;
        }

        public TimeSpan CommandTimeout { get; init; }
        public Func<SshCommand, SshCommandOutcome.Classifications> OutcomeClassifier { get; init;}

        public TimeSpan CancelCommandTimeout { get; init; }
        public CancellationToken Cancellation { get; init; }
        public SshCommandFlags CommandFlags { get; init; }

        /// <summary>
        /// Write-only: nothing stores the codes themselves, only the classifier that closes over
        /// them.
        /// </summary>
        public int[] SuccessExitCodes { init => OutcomeClassifier = cmd => SshCommandOutcome.StandardOutcomeClassifier(cmd, value); }

        /// <summary>
        /// Outputs the five values in the same order as the full constructor takes them.
        /// </summary>
        public void Deconstruct(out TimeSpan CommandTimeout, out Func<SshCommand, SshCommandOutcome.Classifications> OutcomeClassifier, out TimeSpan CancelCommandTimeout, out CancellationToken Cancellation, out SshCommandFlags CommandFlags)
        {
            CommandTimeout = this.CommandTimeout;
            OutcomeClassifier = this.OutcomeClassifier;
            CancelCommandTimeout = this.CancelCommandTimeout;
            Cancellation = this.Cancellation;
            CommandFlags = this.CommandFlags;
        }
   }
}
