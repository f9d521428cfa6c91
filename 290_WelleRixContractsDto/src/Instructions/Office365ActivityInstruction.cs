/*
 * Carries a list of Office365Activity records under the Office365Activity tag; the list starts
 * null and holds whatever the sender assigns.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Activity;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class Office365ActivityInstruction : BaseInstruction
    {
        public Office365ActivityInstruction()
        {
            InstructionType = InstructionType.Office365Activity;
        }

        [DataMember]
        public List<Office365Activity> Activity { get; set; }
    }
}
