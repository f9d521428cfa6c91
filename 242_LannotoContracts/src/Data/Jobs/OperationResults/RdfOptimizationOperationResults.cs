/*
 * Result of an RDF optimization job; it derives from the BaseOperationResult in the Vmb shared
 * contracts namespace.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Contracts.Data.Jobs.OperationResults
{
    [DataContract]
    public class RdfOptimizationOperationResults : Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult
    {
        [DataMember]
        public RdfOptimizationResults RdfOptimizationResults { get; set; }
    }
}
