/*
 * Instruction whose constructor sets InstructionType to PushUpdate, a value worded differently
 * from the class name, and which carries the installation start details.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerStartInstallationInstruction : BaseInstruction
    {
        public EndpointManagerStartInstallationInstruction()
        {
            InstructionType = InstructionType.PushUpdate;
        }

        [DataMember]
        public EndpointManagerStartInstallationDetails StartInstallationDetails { get; set; }
    }
}
