/*
 * Serializable contract that adds no members to the base operation parameters.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class MigrateParameters : BaseOperationParameters
    {

    }
}
