/*
 * Instruction that sets InstructionType to SetBackupLocation when it is constructed and carries
 * the backup location settings details as its data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerSetBackupLocationInstruction : BaseInstruction
    {
        public EndpointManagerSetBackupLocationInstruction()
        {
            InstructionType = InstructionType.SetBackupLocation;
        }

        [DataMember]
        public EndpointManagerSetBackupLocationDetails SetBackupLocationDetails { get; set; }
    }
}
