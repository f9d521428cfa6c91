/*
 * A payload-free instruction tagged ForceTemplateAssignment; beyond the tag it carries only the
 * inherited salt.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class ForceTemplateAssignmentInstruction : BaseInstruction
    {
        public ForceTemplateAssignmentInstruction()
        {
            InstructionType = InstructionType.ForceTemplateAssignment;
        }
    }
}
