using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Lannoto.Common.Tracing.Sources
{
    /// <summary>
    /// Process-wide registry of trace sources keyed by name; the only instance is Instance.
    /// </summary>
    public class TraceSourceManager
    {
        private TraceSourceManager()
        {
        }

        public static readonly TraceSourceManager Instance = new TraceSourceManager();

        private System.Reactive.Subjects.Subject<ITraceSource> subjectRegisterSource = new System.Reactive.Subjects.Subject<ITraceSource>();
        private System.Reactive.Subjects.Subject<ITraceSource> subjectUnregisterSource = new System.Reactive.Subjects.Subject<ITraceSource>();

        /// <summary>
        /// Raised when a new source is added / registered successfully
        /// </summary>
        public IObservable<ITraceSource> OnRegisterSource
        {
            get { return subjectRegisterSource; }
        }

        /// <summary>
        /// Raised when an existing source is removed / deregistered successfully
        /// </summary>
        public IObservable<ITraceSource> OnUnregisterSource
        {
            get { return subjectUnregisterSource; }
        }

        /// <summary>
        /// Keys are source names, so two sources with the same name cannot both be registered.
        /// </summary>
        private ConcurrentDictionary<string, ITraceSource> sources = new ConcurrentDictionary<string, ITraceSource>();

        /// <summary>
        /// Registers the source in the TraceSourceManager.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns>True if the source could be added.</returns>
        public bool RegisterSource(ITraceSource source)
        {
            // Duplicate names return false without replacing the registered source or raising
            // OnRegisterSource.
            if (sources.TryAdd(source.Name, source))
            {
                // Only log when the meta trace already exists, so registering a source never
                // forces its creation here.
                if (DefaultSources.lazyMetaTrace.IsValueCreated)
                {
                    DefaultSources.MetaTrace.Debug("Registering: " + source.Name, this);
                }
                subjectRegisterSource.OnNext(source);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unregisters the source from the TraceSourceManager.
        /// </summary>
        /// <param name="sourceName">The name of the source.</param>
        /// <returns>True if the source could be removed.</returns>
        public bool UnregisterSource(string sourceName)
        {
            ITraceSource source;
            // Unknown names return false and raise nothing.
            if (sources.TryRemove(sourceName, out source))
            {
                // Unlike registration, this touches MetaTrace unconditionally, creating it if
                // needed.
                DefaultSources.MetaTrace.Debug("Unregistering: " + source.Name, this);
                subjectUnregisterSource.OnNext(source);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets all registered trace sources as <see cref="IEnumerable{T}"/>.
        /// </summary>
        /// <returns>All registered trace source</returns>
        public IEnumerable<ITraceSource> GetSources()
        {
            // Returns a live view of the dictionary's values, not a snapshot.
            return sources.Values;
        }
    }
}
