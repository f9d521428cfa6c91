/*
 * Instruction that sets InstructionType to RetrieveBackupLocations when it is constructed and
 * carries the backup location retrieval details as its data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerRetrieveBackupLocationsInstruction : BaseInstruction
    {
        public EndpointManagerRetrieveBackupLocationsInstruction()
        {
            InstructionType = InstructionType.RetrieveBackupLocations;
        }

        [DataMember]
        public EndpointManagerRetrieveBackupLocationDetails RetrieveBackupLocationDetails { get; set; }
    }
}
