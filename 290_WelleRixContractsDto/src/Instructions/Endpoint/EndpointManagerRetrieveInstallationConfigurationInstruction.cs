/*
 * Instruction with no fields beyond BaseInstruction; its constructor only sets InstructionType to
 * RetrieveInstallationConfiguration, so the type value alone states the request.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerRetrieveInstallationConfigurationInstruction : BaseInstruction
    {
        public EndpointManagerRetrieveInstallationConfigurationInstruction()
        {
            InstructionType = InstructionType.RetrieveInstallationConfiguration;
        }
    }
}
