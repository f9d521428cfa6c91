namespace Lannoto.Common.Tracing.Contexts
{
    using Lannoto.Common.Tracing.Sources;

    /// <summary>
    /// Allows a context to have its trace source hijacked. There may be many safer ways to do this.
    /// Currently its purpose is to allow exceptions to be traced without requiring a source to be
    /// found first. This allows the printing of the trace to be delayded until its resolved, while
    /// tracing the exception immediate (because its context is guaranteed to be alive). It is efficient
    /// to enumerate the list of contexts only when the trace is resolved.
    /// </summary>
    public interface IMutableTraceContext
    {
        /// <summary>
        /// Settable so a context can receive its source after it was created.
        /// </summary>
        ITraceSource MutableTraceSource { get; set; }
    }
}
