/*
 * Runs registered actions repeatedly, each at its own period, from one shared timer. The timer
 * fires first after FirstCheck and then every CheckPeriod. Each tick walks all registered calls
 * and starts any that are due on the thread pool without awaiting them. CallPeriodically registers
 * an action under a new id and StopCalling removes it. A failing action is logged as a warning and
 * stays registered for later runs.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;


namespace Lannoto.Store.Kernel {
    internal class Periodically : IPeriodically {
        Timer timer;
        /// <summary>
        /// Ids come from Interlocked.Increment, so the first is 1 and each registration gets a
        /// distinct one.
        /// </summary>
        long _nextActionId;
        ConcurrentDictionary<long, CallInfo> _calls = new ConcurrentDictionary<long, CallInfo>();

        public Periodically(Contracts.OptionSupport.IPeriodicOptions periodicOptions) {
            this.timer = new Timer(this.OnTimer, null, periodicOptions.FirstCheck, periodicOptions.CheckPeriod);
        }

        class CallInfo {
            public readonly long ActionId;
            public readonly Action Action;
            public readonly TimeSpan Period;
            public readonly string Name;
            public readonly ITraceSource TraceSource;

            /// <summary>
            /// Set at registration and each time a run is started, not when it finishes, so a slow
            /// action can overlap its own next run.
            /// </summary>
            public DateTimeOffset LastCalled { get; private set; }
            public DateTimeOffset NextCallTime => this.LastCalled + this.Period;

            public CallInfo(long actionId, Action action, TimeSpan period, string name, ITraceSource traceSource) {
                if (period <= TimeSpan.Zero) {
                    throw new ArgumentException("Period must be positive");
                }

                this.ActionId = actionId;
                this.Action = action ?? throw new ArgumentNullException(nameof(action));
                this.Period = period;
                this.Name = name ?? "<anonymous>";
                this.LastCalled = DateTimeOffset.Now;
                this.TraceSource = traceSource;
            }

            /// <summary>
            /// Due calls run only on timer ticks, so a run can lag by up to one check period; e.g.
            /// with ticks 3, 6, 9 and 12 seconds after registration, a 10-second period first runs
            /// at the 12-second tick.
            /// </summary>
            public void SafeCall() {
                if (NextCallTime <= DateTimeOffset.Now) {
                    Task.Run(this.CallActionAndSwallow);
                    this.LastCalled = DateTimeOffset.Now;
                }
            }
            private void CallActionAndSwallow() {
                using (new ScopedTraceSource(this.TraceSource)) {
                    try {
                        Tracer.Verbose($"Calling periodic action {this}", this);
                        this.Action();
                        Tracer.Verbose($"Called periodic action {this}", this);
                    } catch (Exception ex) {
                        Tracer.Warn($"Call periodic action {this} failed", ex, this);
                    }
                }
            }

            public override string ToString() =>
                $"{this.Name} {this.ActionId}";
        }

        /// <summary>
        /// Stops the timer. Registered calls are kept but no longer run, and actions already
        /// started are not waited for.
        /// </summary>
        public void Dispose() {
            this.timer.Dispose();
            this.timer = null;
        }

        public long CallPeriodically(Action action, TimeSpan period, string name, ITraceSource traceSource = null) {
            var id = Interlocked.Increment(ref this._nextActionId);

            // Without an explicit source, the caller's current trace source is captured now and
            // used for every later run.
            var callInfo = new CallInfo(id, action, period, name, traceSource ?? TraceContext.Current.Source);
            if (!this._calls.TryAdd(id, callInfo)) {
                throw new InvalidOperationException("Failed adding call");
            }

            Tracer.Debug($"Calling periodic action {callInfo} with period {StringUtilities.FormatTimeSpanAsHumanReadable(period)}", this);
            return id;
        }

        public bool StopCalling(long actionId) {
            // Removes the call so later ticks skip it; a run already started continues.
            if (this._calls.TryRemove(actionId, out var removedCall)) {
                Tracer.Debug($"Stop calling periodic action {removedCall}", this);
                return true;
            } else {
                return false;
            }
        }

        private void OnTimer(object state) {
            // Enumerating a ConcurrentDictionary tolerates calls being added or removed during the
            // walk.
            foreach (var call in this._calls) {
                call.Value.SafeCall();
            }
        }
    }
}
