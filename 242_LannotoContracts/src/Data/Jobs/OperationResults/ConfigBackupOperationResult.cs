// ReSharper disable once SuggestVarOrType_Elsewhere

using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Contracts.Data.Jobs.OperationResults
{
    /// <summary>
    /// Result for a config backup; it adds no members to BaseOperationResult and its constructor
    /// only chains to the base.
    /// </summary>
    [DataContract]
    // ReSharper disable once ClassCanBeSealed.Global
    public class ConfigBackupOperationResult : BaseOperationResult
    {
        #region Constructor
        public ConfigBackupOperationResult() : base(){}
        #endregion
    }
}
