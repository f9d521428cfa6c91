/*
 * Instruction that turns active mode on or off through a single flag.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    [System.Serializable]
    public class ActiveModeUpdateInstruction : BaseInstruction
    {
        /// <summary>
        /// Sets the inherited InstructionType to ActiveModeUpdate, so callers need not set it
        /// themselves.
        /// </summary>
        public ActiveModeUpdateInstruction()
        {
            InstructionType = InstructionType.ActiveModeUpdate;
        }

        [DataMember]
        public bool Active { get; set; }
    }
}
