namespace Lannoto.Common.Tracing
{
    /// <summary>
    /// A tracer handed to a component as a dependency; the static Tracer serves all calls, so it
    /// declares no members of its own.
    /// </summary>
    public interface ITracer
    {
    }
}
