/*
 * Wraps a PhysicalServerVerifyBackupEncryptionKeyForRestoreDetails object under the
 * VerifyDecryptionKey tag. Its data member is serialized under the property name
 * VerifyBackupEncryptionKeyDetails.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerVerifyBackupEncryptionKeyForRestoreInstruction: BaseInstruction
    {
        public PhysicalServerVerifyBackupEncryptionKeyForRestoreInstruction()
        {
            InstructionType = InstructionType.VerifyDecryptionKey;
        }

        [DataMember]
        public PhysicalServerVerifyBackupEncryptionKeyForRestoreDetails VerifyBackupEncryptionKeyDetails { get; set; }
    }
}
