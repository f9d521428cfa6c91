/*
 * Instruction details naming only the customer entity whose backup locations are to be retrieved.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    [DataContract]
    public class EndpointManagerRetrieveBackupLocationDetails
    {
        [DataMember]
        public string CustomerEntityId { get; set; }
    }
}
