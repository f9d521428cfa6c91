/*
 * Instruction details carrying only a customer id for an encryption key set instruction.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerCustomerEncryptionKeySetDetails
    {
        [DataMember]
        public string CustomerId { get; set; }
    }
}
