/*
 * Wraps a PhysicalServerRestoreDetails object under the Restore tag. All data beyond the tag and
 * the salt travels inside that one nested member.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerRestoreInstruction: BaseInstruction 
    {
        public PhysicalServerRestoreInstruction()
        {
            InstructionType = InstructionType.Restore;
        }

        [DataMember]
        public PhysicalServerRestoreDetails PhysicalServerRestoreDetails { get; set; }
    }
}
