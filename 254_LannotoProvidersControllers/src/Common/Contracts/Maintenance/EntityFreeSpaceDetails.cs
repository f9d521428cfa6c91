/*
 * Holds the target entity and free-space method for a free-space operation, with an optional UTC
 * cutoff. It checks that a cutoff is used only with the cutoff method and can render its fields
 * for tracing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Controllers.Common.Contracts.Maintenance
{
    internal sealed class EntityFreeSpaceDetails : IRenderableAsProperties
    {
        public readonly EntityIdentifier Entity;
        public readonly DateTime? CutoffUtc;
        public readonly FreeSpaceMethod Method;

        public EntityFreeSpaceDetails(EntityIdentifier entity, FreeSpaceMethod method, DateTime? cutoffUtc)
        {
            // A null cutoff is allowed with any method, but a cutoff given with any method other
            // than DeleteVersionsUsingCutoff throws.
            if (cutoffUtc.HasValue && method != FreeSpaceMethod.DeleteVersionsUsingCutoff)
            {
                throw new ArgumentException(
                    string.Format("Free space method {0} not supported when cutoff is specified", method), "method");
            }

            Entity = entity;
            Method = method;
            CutoffUtc = cutoffUtc;
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(Entity)] = Entity;
            props[nameof(Method)] = Method;
            props[nameof(CutoffUtc)] = CutoffUtc;
        }

        public override string ToString()
        {
            var props = new Dictionary<string, object>();
            RenderTo(props);
            // Joining the dictionary uses KeyValuePair formatting, so the output looks like
            // "[Entity, e],[Method, m],[CutoffUtc, ]".
            return string.Join(",", props);
        }
    }
}
