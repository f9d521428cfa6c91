/*
 * Instruction that carries a list of host ids. The constructor sets the inherited InstructionType,
 * and the list stays null until a caller assigns one.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    [System.Serializable]
    public class UnassignLicenseKeyInstruction : BaseInstruction
    {
        public UnassignLicenseKeyInstruction()
        {
            InstructionType = InstructionType.AssignLicenseKey;
        }

        [DataMember]
        public List<string> HostIds { get; set; }
    }
}
