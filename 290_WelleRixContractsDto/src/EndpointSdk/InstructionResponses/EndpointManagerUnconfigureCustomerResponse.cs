/*
 * Response to unconfiguring a customer, giving the customer entity id and the outcome.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerUnconfigureCustomerResponse
    {
        [DataMember]
        public string CustomerEntityId { get; set; }

        [DataMember]
        public UnconfigureCustomerResult UnconfigureCustomerResult { get; set; }
    }
}
