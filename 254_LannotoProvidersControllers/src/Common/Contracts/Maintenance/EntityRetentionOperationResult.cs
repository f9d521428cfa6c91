/*
 * Defines which retention results count as success and a record of one entity's retention outcome
 * in a realm. The record stores the method that was requested and the method actually used, and
 * renders its fields for tracing.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Controllers.Common.Contracts.Maintenance
{
    internal static class EntityRetentionOperationResultExtensions
    {
        public static bool IsSuccessful(this EntityRetentionOperationResult result)
        {
            // NotRun counts as success along with Success, so an entity that was skipped does not
            // count as a failure.
            return result == EntityRetentionOperationResult.Success ||
                   result == EntityRetentionOperationResult.NotRun;
        }
    }

    internal sealed class EntityRetentionOperationSummary : IRenderableAsProperties
    {
        public readonly FreeSpaceMethod IntendedMethod;
        public readonly FreeSpaceMethod ActualMethod;
        public readonly EntityRetentionOperationResult Result;
        public readonly Guid RealmId;
        public readonly EntityIdentifier Entity;
        public readonly long? TotalEntityProtectedSize;

        public EntityRetentionOperationSummary(FreeSpaceMethod intendedMethod, FreeSpaceMethod actualMethod,
            EntityRetentionOperationResult result, Guid realmId, EntityIdentifier entity, long? totalEntityProtectedSize)
        {
            IntendedMethod = intendedMethod;
            ActualMethod = actualMethod;
            Result = result;
            RealmId = realmId;
            Entity = entity;
            TotalEntityProtectedSize = totalEntityProtectedSize;
        }

        /// <summary>
        /// Leaves out the size argument and passes 0, so callers of this overload get a size of 0,
        /// not null.
        /// </summary>
        public EntityRetentionOperationSummary(FreeSpaceMethod intendedMethod, FreeSpaceMethod actualMethod,
            EntityRetentionOperationResult result, Guid realmId, EntityIdentifier entity) : this(intendedMethod,
            actualMethod, result, realmId, entity, 0)
        {
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            // Shows only the intended method when both methods match. Otherwise it adds the actual
            // one, for example "X (actual: Y)" when X was requested but Y was used.
            props["Method"] =
                IntendedMethod + (IntendedMethod != ActualMethod ? $" (actual: {ActualMethod})" : string.Empty);
            props[nameof(Entity)] = Entity;
            props[nameof(RealmId)] = RealmId;
            props[nameof(Result)] = Result;
            props[nameof(TotalEntityProtectedSize)] = TotalEntityProtectedSize;
        }
    }
}
