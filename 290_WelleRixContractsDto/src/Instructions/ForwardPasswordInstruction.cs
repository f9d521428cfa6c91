/*
 * Sends an account id and a password value, together with the EncryptionMethod recorded for that
 * value, under the ForwardPassword tag.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class ForwardPasswordInstruction : BaseInstruction, IEncryption
    {
        public ForwardPasswordInstruction()
        {
            InstructionType = InstructionType.ForwardPassword;
        }

        [DataMember]
        public string AccountId { get; set; }

        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// CipherText reads and writes Password itself and isn't a DataMember. Setting CipherText
        /// therefore changes the serialized Password, and adds nothing of its own to the serialized
        /// form.
        /// </summary>
        public string CipherText
        {
            get => Password;
            set => Password = value;
        }

        [DataMember]
        public EncryptionMethod EncryptionUsed { get; set; }
    }
}
