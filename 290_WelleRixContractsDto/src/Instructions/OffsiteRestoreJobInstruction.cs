/*
 * Adds a RealmSelector to RestoreJobInstruction. It sets the OffsiteRestore tag after the base
 * constructors have run, so any tag they set is overwritten.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.InstructionResponses;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class OffsiteRestoreJobInstruction : RestoreJobInstruction
    {
        public OffsiteRestoreJobInstruction()
        {
            InstructionType = InstructionType.OffsiteRestore;
        }

        [DataMember]
        public RealmSelector RealmSelector { get; set; }
    }
}
