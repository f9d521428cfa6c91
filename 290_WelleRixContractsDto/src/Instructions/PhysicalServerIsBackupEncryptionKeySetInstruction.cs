/*
 * A payload-free instruction tagged IsBackupEncryptionKeySet, so the receiver gets only the tag
 * and the inherited salt.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerIsBackupEncryptionKeySetInstruction: BaseInstruction
    {
        public PhysicalServerIsBackupEncryptionKeySetInstruction()
        {
            InstructionType = InstructionType.IsBackupEncryptionKeySet;
        }
    }
}
