using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    /// <summary>
    /// Instruction payload setting a customer's encryption key; the key arrives encrypted.
    /// </summary>
    [DataContract]
    public class EndpointManagerConfigureCustomerEncryptionDetails
    {
        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string EncryptionKey { get; set; }
    }
}
