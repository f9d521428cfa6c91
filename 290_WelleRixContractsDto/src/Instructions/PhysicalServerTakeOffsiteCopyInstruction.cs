/*
 * Tagged OffsiteCopy like OffsiteCopyJobInstruction, but it carries no job or virtual machine
 * fields, only the tag and the salt.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerTakeOffsiteCopyInstruction: BaseInstruction
    {
        public PhysicalServerTakeOffsiteCopyInstruction()
        {
            InstructionType = InstructionType.OffsiteCopy;
        }
    }
}
