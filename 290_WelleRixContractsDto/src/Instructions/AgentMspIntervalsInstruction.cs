/*
 * Instruction tagged AgentMspIntervalsOverride that carries one timer interval in seconds.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    [System.Serializable]
    public class AgentMspIntervalsInstruction : BaseInstruction
    {
        public AgentMspIntervalsInstruction()
        {
            InstructionType = InstructionType.AgentMspIntervalsOverride;
        }

        /// <summary>
        /// Whole seconds with no range check, so zero or negative values pass through.
        /// </summary>
        [DataMember]
        public int SignalerTimerSeconds { get; set; }
    }
}
