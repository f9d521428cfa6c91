/*
 * Abstract base for dedup operation descriptors. It carries the logger handed in at construction
 * and requires each subclass to render its own fields into a property dictionary.
 */
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Interfaces.Logging;
using System.Collections.Generic;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public abstract class OperationDescriptor : IRenderableAsProperties
    {
        public readonly ILogProvider Logger;

        protected OperationDescriptor(ILogProvider logger)
        {
            Logger = logger;
        }

        public abstract void RenderTo(IDictionary<string, object> props);
    }
}
