using Lannoto.Common.Tracing.Contexts;

namespace Lannoto.Common.Tracing.Formatters
{    
    /// <summary>
    /// Bridge contract between a trace source and the printing service.
    /// Takes what the trace source provides (along with all the context which is renderable)
    /// and turns it into a uniform textual layout which is consistent regardless of the source context.
    /// For example, non-refex-generated proxy classes will always be formatted consistently, regardless
    /// of what trace source it came from.
    /// </summary>
    public interface ITraceTextFormatter
    {
        /// <summary>
        /// Turns arbitrary objects and trace items into the same textual layout regardless of which
        /// source produced them.
        /// </summary>
        string FormatObject(object obj);
        string FormatItem(TraceItem item);
    }

}
