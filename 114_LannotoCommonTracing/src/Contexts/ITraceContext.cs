/*
 * Contract for any context that exposes the trace source it belongs to.
 */
namespace Lannoto.Common.Tracing.Contexts
{
    using Lannoto.Common.Tracing.Sources;

    public interface ITraceContext
    {
        ITraceSource Source { get; }
    }
}
