/*
 * Carries a Clear flag under the ClearMspData tag. PhysicalServerClearMspDataInstruction uses the
 * same tag without the flag.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable]
    [DataContract]
    public class ClearMspDataInstruction : BaseInstruction
    {
        public ClearMspDataInstruction()
        {
            InstructionType = InstructionType.ClearMspData;
        }

        [DataMember]
        public bool Clear { get; set; }
    }
}
