/*
 * Exposes a property dictionary and a flag that says whether it holds any properties.
 */
using System.Collections.Generic;

namespace Lannoto.Common.Tracing.Props
{
    public interface ITraceProperties
    {
        bool HasProperties { get; }
        IDictionary<string, object> Properties { get; }
    }

}
