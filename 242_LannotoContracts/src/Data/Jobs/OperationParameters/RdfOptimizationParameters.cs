/*
 * Input for an RDF optimization job; it derives from the BaseOperationParameters in the Vmb shared
 * contracts namespace rather than the one in this namespace.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class RdfOptimizationParameters : Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.BaseOperationParameters
    {
        [DataMember]
        public RdfOptimizationSelector RdfOptimizationSelector;

        [DataMember]
        public bool Remote;

        [DataMember]
        public RdfOptimizationMode RdfOptimizationType;

        [DataMember]
        public string RootFolderName { get; set; }
    }
}
