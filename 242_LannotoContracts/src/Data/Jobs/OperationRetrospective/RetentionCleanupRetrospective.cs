/*
 * Retrospective record of a retention cleanup, adding nothing to its base type.
 */
namespace Lannoto.Contracts.Data.Jobs.OperationRetrospective
{
    public class RetentionCleanupRetrospective : BaseOperationRetrospective
    {
        #region Constructor
        public RetentionCleanupRetrospective() {}
        #endregion
    }
}
