/*
 * Instruction whose constructor sets InstructionType to the plain value Backup and which carries
 * the backup start details as its data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerStartBackupsInstruction : BaseInstruction
    {
        public EndpointManagerStartBackupsInstruction()
        {
            InstructionType = InstructionType.Backup;
        }

        [DataMember]
        public EndpointManagerStartBackupDetails StartBackupDetails { get; set; }
    }
}
