// ReSharper disable once SuggestVarOrType_Elsewhere

using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Contracts.Data.Jobs.OperationResults
{
    /// <summary>
    /// Result for an AOS config backup; it adds no members to BaseOperationResult and its
    /// constructor only chains to the base.
    /// </summary>
    [DataContract]
    // ReSharper disable once ClassCanBeSealed.Global
    public class AOSConfigBackupOperationResult : BaseOperationResult
    {
        #region Constructor
        public AOSConfigBackupOperationResult() : base(){}
        #endregion
    }
}
