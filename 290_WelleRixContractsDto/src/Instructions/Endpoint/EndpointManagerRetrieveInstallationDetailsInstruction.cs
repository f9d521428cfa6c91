/*
 * Instruction with no fields beyond BaseInstruction; constructing it only sets InstructionType to
 * RetrieveInstallationDetails, and no details object goes with it.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerRetrieveInstallationDetailsInstruction : BaseInstruction
    {
        public EndpointManagerRetrieveInstallationDetailsInstruction()
        {
            InstructionType = InstructionType.RetrieveInstallationDetails;
        }
    }
}
