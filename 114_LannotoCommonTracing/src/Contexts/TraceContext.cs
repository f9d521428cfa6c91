namespace Lannoto.Common.Tracing.Contexts
{
    using System;
    using Lannoto.Common.Tracing.Sources;

    /// <summary>
    /// The context that Tracer writes through on the current thread. A thread that has no scope
    /// open writes to DefaultSources.Main; a <see cref="ScopedTraceSource"/> replaces the context
    /// on its own thread until it is disposed. The context does not follow work to other threads:
    /// read Current.Source on the calling thread and open a scope with it on the new one.
    /// </summary>
    public class TraceContext : ITraceContext
    {
        /// <summary>
        /// One slot per thread; null means no scope is open on this thread.
        /// </summary>
        [ThreadStatic]
        private static TraceContext current;

        private static readonly TraceContext root = new TraceContext();

        public static TraceContext Current
        {
            get { return current ?? root; }
            protected set { current = value; }
        }

        public virtual ITraceSource Source
        {
            get { return DefaultSources.Main; }
        }
    }
}
