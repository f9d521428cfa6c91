namespace Lannoto.Common.Tracing.Contexts
{
    using System;
    using Lannoto.Common.Tracing.Sources;

    /// <summary>
    /// Makes the given source the current one on the creating thread until disposed, then puts
    /// back the context that was current before. Scopes nest and must be disposed innermost first.
    /// </summary>
    public sealed class ScopedTraceSource : TraceContext, IDisposable
    {
        private readonly ITraceSource source;
        private readonly TraceContext previous;

        public ScopedTraceSource(ITraceSource source)
        {
            this.source = source;
            this.previous = Current;
            Current = this;
        }

        public override ITraceSource Source
        {
            get { return source; }
        }

        public void Dispose()
        {
            // Only the thread this scope is current on gets its previous context back, so a
            // second Dispose, or one from another thread, changes nothing.
            if (ReferenceEquals(Current, this))
            {
                Current = previous;
            }
        }
    }
}
