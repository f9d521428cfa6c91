/*
 * Result of a retention cleanup job, adding only data verification results to BaseOperationResult;
 * the empty constructor leaves them null until the operation assigns them.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Contracts.Data.Jobs.OperationResults
{
    [DataContract]
    // ReSharper disable once ClassCanBeSealed.Global
    public class RetentionCleanupOperationResult : BaseOperationResult
    {
        [DataMember]
        public DataVerificationResults DataVerificationResults { get; set; }

        #region Constructor
        public RetentionCleanupOperationResult() {}
        #endregion
    }
}
