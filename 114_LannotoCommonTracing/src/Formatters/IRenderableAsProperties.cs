/*
 * Contract for objects that write themselves as named entries in a dictionary.
 */
using System.Collections.Generic;

namespace Lannoto.Common.Tracing.Formatters
{

    public interface IRenderableAsProperties
    {
        void RenderTo(IDictionary<string, object> props);
    }

}
