/*
 * Result type for a replication seed import; it adds nothing to BaseOperationResult.
 */
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults
{
    [DataContract]
    public class ReplicationSeedImportOperationResult: BaseOperationResult
    {
    }
}
