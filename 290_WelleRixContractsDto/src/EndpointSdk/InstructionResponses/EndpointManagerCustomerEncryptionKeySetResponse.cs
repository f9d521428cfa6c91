/*
 * Response telling whether a customer encryption key has been set.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerCustomerEncryptionKeySetResponse
    {
        [DataMember]
        public bool CustomerEncryptionKeySet { get; set; }
    }
}
