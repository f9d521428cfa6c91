/*
 * A payload-free instruction tagged RetrieveVolumes; only the tag and the inherited salt are sent.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerRetrieveVolumesInstruction: BaseInstruction
    {
        public PhysicalServerRetrieveVolumesInstruction()
        {
            InstructionType = InstructionType.RetrieveVolumes;
        }
    }
}
