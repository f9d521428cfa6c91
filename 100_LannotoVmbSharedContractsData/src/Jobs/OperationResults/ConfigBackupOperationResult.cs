/*
 * Result type for config backup jobs. It adds nothing to BaseOperationResult, so the type alone
 * tells the jobs apart.
 */
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults
{
    [DataContract]
    public class ConfigBackupOperationResult : BaseOperationResult
    {
        public ConfigBackupOperationResult() : base()
        {
        }
    }
}
