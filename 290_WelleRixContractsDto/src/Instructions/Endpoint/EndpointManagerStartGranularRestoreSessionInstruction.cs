/*
 * Instruction that sets InstructionType to StartGranularRestoreSession when it is constructed and
 * carries the details for opening a granular restore session as its data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerStartGranularRestoreSessionInstruction : BaseInstruction
    {
        public EndpointManagerStartGranularRestoreSessionInstruction()
        {
            InstructionType = InstructionType.StartGranularRestoreSession;
        }

        [DataMember]
        public EndpointManagerStartGranularRestoreSessionDetails StartGranularRestoreSessionDetails { get; set; }
    }
}
