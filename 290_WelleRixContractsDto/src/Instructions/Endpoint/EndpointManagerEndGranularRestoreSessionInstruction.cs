/*
 * Instruction built on BaseInstruction whose constructor sets InstructionType to
 * EndGranularRestoreSession; its one data member carries the details of the granular restore
 * session to end.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerEndGranularRestoreSessionInstruction : BaseInstruction
    {
        public EndpointManagerEndGranularRestoreSessionInstruction()
        {
            InstructionType = InstructionType.EndGranularRestoreSession;
        }

        [DataMember]
        public EndpointManagerEndGranularRestoreSessionDetails EndGranularRestoreSessionDetails { get; set; }
    }
}
