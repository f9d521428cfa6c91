// ReSharper disable once SuggestVarOrType_Elsewhere

using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Contracts.Data.Jobs.OperationResults
{
    /// <summary>
    /// Result for a replication seed import; it adds no members to BaseOperationResult and its
    /// constructor only calls the base constructor.
    /// </summary>
    [DataContract]
    // ReSharper disable once ClassCanBeSealed.Global
    public class ReplicationSeedImportOperationResult : BaseOperationResult
    {
        #region Constructor
        public ReplicationSeedImportOperationResult() : base(){}
        #endregion
    }
}
