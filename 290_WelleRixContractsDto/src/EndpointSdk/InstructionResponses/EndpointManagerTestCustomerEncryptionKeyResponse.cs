/*
 * Response telling whether a tested customer encryption key is valid.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerTestCustomerEncryptionKeyResponse
    {
        [DataMember]
        public bool ValidEncryptionKey { get; set; }
    }
}
