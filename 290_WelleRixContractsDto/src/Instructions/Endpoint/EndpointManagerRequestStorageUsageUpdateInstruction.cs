/*
 * Instruction that adds no fields to BaseInstruction; its constructor only sets InstructionType to
 * SendStorageReports, a value worded differently from the class name.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerRequestStorageUsageUpdateInstruction : BaseInstruction
    {
        public EndpointManagerRequestStorageUsageUpdateInstruction()
        {
            InstructionType = InstructionType.SendStorageReports;
        }
    }
}
