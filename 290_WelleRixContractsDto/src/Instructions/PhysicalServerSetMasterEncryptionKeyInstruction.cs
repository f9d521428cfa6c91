/*
 * Carries a single encrypted key string under the SetMasterEncryptionKey tag. The string passes
 * through as given, with no check here.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerSetMasterEncryptionKeyInstruction: BaseInstruction
    {
        public PhysicalServerSetMasterEncryptionKeyInstruction()
        {
            InstructionType = InstructionType.SetMasterEncryptionKey;
        }

        [DataMember]
        public string EncryptedBackupEncryptionKey { get; set; }
    }
}
