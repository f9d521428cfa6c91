/*
 * A payload-free instruction tagged RetrieveMachineDetails; the receiver gets only the tag and the
 * inherited salt.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerRetrieveMachineDetailsInstruction: BaseInstruction
    {
        public PhysicalServerRetrieveMachineDetailsInstruction()
        {
            InstructionType = InstructionType.RetrieveMachineDetails;
        }
    }
}
