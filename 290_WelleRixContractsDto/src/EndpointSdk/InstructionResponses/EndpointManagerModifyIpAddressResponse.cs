/*
 * Response to an IP address change, returning the address and a friendly form of it.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerModifyIpAddressResponse
    {
        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public string FriendlyIpAddress { get; set; }
    }
}
