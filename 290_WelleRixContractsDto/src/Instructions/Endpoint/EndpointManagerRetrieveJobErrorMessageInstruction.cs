/*
 * Instruction whose constructor sets InstructionType to JobErrorMessage, a value without the
 * Retrieve prefix, and which carries the job error message retrieval details.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerRetrieveJobErrorMessageInstruction : BaseInstruction
    {
        public EndpointManagerRetrieveJobErrorMessageInstruction()
        {
            InstructionType = InstructionType.JobErrorMessage;
        }

        [DataMember]
        public EndpointManagerRetrieveJobErrorMessageDetails RetrieveJobErrorMessageDetails { get; set; }
    }
}
