/*
 * Instruction with no payload of its own; its constructor only sets the inherited InstructionType
 * to BackupLocationList, so every new instance reports that type.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable]
    [DataContract]
    public class BackupLocationListInstruction : BaseInstruction
    {
        public BackupLocationListInstruction()
        {
            InstructionType = InstructionType.BackupLocationList;
        }
    }
}
