/*
 * Instruction DTO tagged RequestAccountBackupLocation that carries a list of account id strings.
 * Both constructors set the same tag; the parameterless one leaves AccountIds null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
    public class RequestAccountBackupLocationInstruction : BaseInstruction
    {
        public RequestAccountBackupLocationInstruction()
        {
            InstructionType = InstructionType.RequestAccountBackupLocation;
		}

        public RequestAccountBackupLocationInstruction(List<string> accountIds)
        {
            InstructionType = InstructionType.RequestAccountBackupLocation;
            // The list reference is stored as passed, so later changes by the caller show up in
            // this instruction.
            AccountIds = accountIds;
        }

        [DataMember]
        public List<string> AccountIds { get; set; }
    }
}
