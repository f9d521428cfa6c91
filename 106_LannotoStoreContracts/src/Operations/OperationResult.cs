/*
 * Base result type whose RenderTo adds nothing, so subclasses call it first and then add their own
 * properties.
 */
using Lannoto.Common.Tracing.Formatters;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts.Operations
{
    public class OperationResult: IRenderableAsProperties
    {
        public virtual void RenderTo(IDictionary<string, object> props)
        {
        }
    }
}
