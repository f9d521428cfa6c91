/*
 * Instruction details naming a customer entity to unconfigure; DeleteBackupData stays false unless
 * it is set.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerUnconfigureCustomerDetails
    {
        [DataMember]
        public string CustomerEntityId { get; set; }

        [DataMember]
        public bool DeleteBackupData { get; set; }
    }
}
