/*
 * Result of a retention cleanup, holding the affected entities, a warnings flag and an optional
 * captured exception, each added to the rendered properties after the base ones.
 */
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Lannoto.Store.Contracts.Operations.Maintenance
{
    public class RetentionCleanupOperationResult : OperationResult
    {
        public IList<AffectedEntity> AffectedEntities { get; }
        public bool HasWarnings { get; }
        /// <summary>
        /// ExceptionDispatchInfo keeps the original stack trace, so a caller can rethrow the
        /// failure with Throw.
        /// </summary>
        public ExceptionDispatchInfo Exception { get; }

        public RetentionCleanupOperationResult(
            IList<AffectedEntity> affectedEntities,
            ExceptionDispatchInfo exception, bool hasWarnings)
        {
            AffectedEntities = affectedEntities;
            HasWarnings = hasWarnings;
            Exception = exception;
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props[nameof(AffectedEntities)] = AffectedEntities;
            props[nameof(HasWarnings)] = HasWarnings;
            props[nameof(Exception)] = Exception;
        }
    }
}
