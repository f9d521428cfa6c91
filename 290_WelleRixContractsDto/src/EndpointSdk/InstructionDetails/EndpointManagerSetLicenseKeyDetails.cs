using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    /// <summary>
    /// Instruction payload with the licence key to activate and an optional default customer.
    /// </summary>
    [DataContract]
    public class EndpointManagerSetLicenseKeyDetails
    {
        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string DefaultCustomerEntityId { get; set; }
    }
}
