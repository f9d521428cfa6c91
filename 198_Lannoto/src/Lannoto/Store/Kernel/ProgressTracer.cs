/*
 * Traces the progress of a long job at debug level: a start line on construction, throttled lines
 * as CurrentProgress is set, and a finish line from StopProgress. Status only moves forward, from
 * Start to InProgress to Finished. The clock used for durations is frozen at the start time before
 * any progress and at the finish time afterwards, so rates and durations stay fixed at those
 * points. Progress and duration from an earlier run can be passed in, so totals and rates continue
 * across a resume.
 */
using System;
using System.Runtime.CompilerServices;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Kernel {
    public class ProgressTracer : IProgressTracer {
        public readonly string Label;

        public readonly double MaxProgress;
        public readonly TimeSpan TraceInterval;
        /// <summary>
        /// Duration of an earlier run, added to this run's elapsed time in TotalDuration and in the
        /// traced rate and duration.
        /// </summary>
        readonly TimeSpan _prevDuration;

        private double _currentProgress;

        private DateTime _startTime;
        private DateTime _finishTime;

        private double _lastProgressTraced;
        /// <summary>
        /// Starts at DateTime.MinValue and is overwritten by the constructor's start trace, which
        /// the first throttled update is timed against.
        /// </summary>
        private DateTime _lastProgressTime;

        private enum Status {
            Start,
            InProgress,
            Finished,
        }
        /// <summary>
        /// Indexed by (int) status, so the order must match the Status enum.
        /// </summary>
        static readonly string[] StatusLabels = new string[] { "start:", "progress:", "finish:" };
        private Status _status;

        public readonly ITraceSource Tracer;


        /// <summary>
        /// previousProgress seeds the current value, so rates also count work done before a resume.
        /// </summary>
        public ProgressTracer(string label, double maxProgress, TimeSpan traceInterval, ITraceSource tracer = null, double previousProgress = 0, TimeSpan? previousDuration = null) {
            this.Label = label;

            this.MaxProgress = maxProgress;
            this.TraceInterval = traceInterval;
            this.Tracer = tracer ?? TraceContext.Current.Source;

            this._startTime = DateTime.UtcNow;
            this._lastProgressTime = DateTime.MinValue;
            this._prevDuration = previousDuration ?? TimeSpan.Zero;

            this._currentProgress = previousProgress;

            this.SetStatus(Status.Start);
            this.TraceProgress();
        }

        public ProgressTracer(string label, double maxProgress, ITraceSource tracer = null, double previousProgress = 0, TimeSpan? previousDuration = null) : this(label, maxProgress, TimeSpan.FromMinutes(1), tracer, previousProgress, previousDuration) {
        }


        public TimeSpan CurrentDuration => this.GetSmartNow() - this._startTime;
        public TimeSpan TotalDuration => this.CurrentDuration + this._prevDuration;

        public double CurrentProgress {
            set {
                this._currentProgress = value;
                this.SetStatus(Status.InProgress);
                // Traces at most about once per TraceInterval, one minute by default; values set
                // in between are only stored.
                if (DateTime.UtcNow - this._lastProgressTime > this.TraceInterval) {
                    this.TraceProgress();
                }
            }
            get => this._currentProgress;
        }

        public TimeSpan TraceProgress() {
            var now = this.GetSmartNow();
            var status = StatusLabels[(int) this._status];

            var runningDuration = now - this._startTime;
            var totalSpan = runningDuration + this._prevDuration;

            try {
                // Omitted when MaxProgress is not positive, since no total or percentage can be
                // shown; e.g. 2,500 of 10,000 shows 25 %.
                var maxProgresslabelPart = this.MaxProgress > 0 ? FormattableString.Invariant($" / {this.MaxProgress,15:N0} {this._currentProgress / this.MaxProgress,5:P0}") : string.Empty;

                string progressPart;
                if (this._status != Status.Start) {
                    // Rate since the previous trace: going from 1,000 to 4,000 over 60 seconds
                    // gives 50 per second.
                    var averageRate = (this._currentProgress - this._lastProgressTraced) / (now - this._lastProgressTime).TotalSeconds;
                    // Overall rate over the whole job, including any earlier run: 4,000 in 100
                    // seconds gives 40 per second.
                    var currentRate = this._currentProgress / totalSpan.TotalSeconds;
                    var remainingDurationPart = string.Empty;
                    // Shown only while in progress, with a known total and a positive rate; at 40
                    // per second with 6,000 of 10,000 left, this shows 150 seconds.
                    if (this._status == Status.InProgress && this.MaxProgress > 0 && currentRate > 0) {
                        // TimeSpan.FromSeconds throws for seconds it cannot represent, e.g. from a
                        // tiny rate; the remaining part is then left out.
                        try {
                            remainingDurationPart = FormattableString.Invariant($"   Remaining {StringUtilities.FormatTimeSpanAsHumanReadable(TimeSpan.FromSeconds((this.MaxProgress - this.CurrentProgress) / currentRate)),11}");
                        } catch {
                            // ignore            
                        }
                    }
                    progressPart = FormattableString.Invariant($"   Rate/s {averageRate,15:N0}   Avg. Rate/s {currentRate,15:N0}   Duration {StringUtilities.FormatTimeSpanAsHumanReadable(totalSpan),11}{remainingDurationPart}");
                } else {
                    progressPart = string.Empty;
                }

                this.Tracer.Debug(FormattableString.Invariant($"{this.Label} {status,-9} {this._currentProgress,15:N0} {maxProgresslabelPart}{progressPart}"), this);
                // Recorded only after a successful trace, so the next interval rate is measured
                // from here.
                this._lastProgressTime = now;
                this._lastProgressTraced = this._currentProgress;
            } catch (Exception ex) {
                this.Tracer.Debug($"Failed to trace progress: {ex.Message} ({ex.GetType().FullName})", this);
            }

            // Returned even when tracing failed; StopProgress passes it on as the total duration.
            return totalSpan;
        }

        private void SetStatus(Status status) {
            // Ignores any status not later than the current one, so repeated updates or a second
            // StopProgress leave the recorded times unchanged.
            if (status <= this._status) return;

            this._status = status;

            switch (this._status) {
                case Status.Start:
                    this._startTime = DateTime.UtcNow;
                    break;

                case Status.Finished:
                    this._finishTime = DateTime.UtcNow;
                    break;
            }
        }

        /// <summary>
        /// Time used for durations: fixed at start, live while in progress, and fixed at finish.
        /// </summary>
        private DateTime GetSmartNow() {
            switch (this._status) {
                case Status.Start:      return this._startTime;
                case Status.InProgress: return DateTime.UtcNow;
                case Status.Finished:   return this._finishTime;
                default:                throw new NotSupportedException();
            }
        }

        public TimeSpan StopProgress() {
            this.SetStatus(Status.Finished);
            return this.TraceProgress();
        }
    }
}
