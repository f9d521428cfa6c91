/*
 * A named source that publishes trace items to subscribers through an Rx Subject and, unless
 * register is false, adds itself to TraceSourceManager on construction. Dispose releases the
 * disposables handed to AlsoDispose, unregisters the source by name, and completes and disposes
 * the subject.
 */
using Lannoto.Common.Tracing.Props;
using System;
using System.Collections.Concurrent;
using System.Reactive.Subjects;

namespace Lannoto.Common.Tracing.Sources {
    public sealed class TraceSource : TraceProperties, ITraceSource {
        private ConcurrentStack<IDisposable> disposables = new ConcurrentStack<IDisposable>();
        public TraceLevel Threshold { get; set; } = TraceLevel.All;
        public string Name { get; }
        private Subject<TraceItem> subject = new Subject<TraceItem>();
        public IObservable<TraceItem> TraceItems => subject;
        public TraceSource(string key, bool register = true) {
            Name = key;
            if (register)
                TraceSourceManager.Instance.RegisterSource(this);
        }
        /// <summary>
        /// A level equal to Threshold counts as enabled; the result depends on the numeric order of
        /// the TraceLevel values.
        /// </summary>
        public bool IsEnabledFor(TraceLevel level) => level >= Threshold;
        /// <summary>
        /// Applies no threshold check and replaces the item's Source with this one. A subscriber
        /// exception is caught and reported to MetaTrace, except when this source is MetaTrace
        /// itself, which keeps the report from looping back into the failing source.
        /// </summary>
        public void Dangerous_UncheckedTrace(TraceItem item) {
            try {                
                item.Source = this;
                subject.OnNext(item);
            }
            catch (Exception e) {
                if (this != DefaultSources.MetaTrace) {
                    DefaultSources.MetaTrace.Warn($"Failed to trace item: {item?.Message}", e, this);
                }
            }
        }

        public void AlsoDispose(IDisposable disposable) {
            if (disposable == null) throw new ArgumentNullException(nameof(disposable));
            disposables.Push(disposable);
        }

        public override string ToString() => Name;

        public void Dispose() {
            if (disposables != null) {
                // Pops in reverse order of the AlsoDispose calls. A failing disposal is warned
                // about and the loop continues; the warning itself is guarded so it cannot stop
                // the cleanup.
                while (disposables.TryPop(out var disp)) {
                    try {
                        disp.Dispose();
                    }
                    catch (Exception e) {
                        try {
                            this.Warn($"Exception thrown when disposing {disp.GetType()}", e, this);
                        }
                        catch (Exception) { }
                    }
                }

                TraceSourceManager.Instance.UnregisterSource(this.Name);

                try {
                    subject.OnCompleted();
                }
                catch (Exception e) {
                    this.Warn($"Exception thrown when completing", e, this);
                }
                finally {
                    subject.Dispose();
                }
                // A null stack marks the source as disposed, so a repeated Dispose does nothing.
                disposables = null;
            }
        }
    }
}
