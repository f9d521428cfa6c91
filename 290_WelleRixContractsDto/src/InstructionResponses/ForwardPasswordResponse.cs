/*
 * Data contract reply that returns an account's password with the EncryptionMethod applied to it,
 * and implements IEncryption.
 */
using WelleRix.Contracts.Dto.Enums;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [DataContract]
    public class ForwardPasswordResponse : IEncryption
    {
        [DataMember]
        public string AccountId { get; set; }
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// Not a data member: it reads and writes Password, so the IEncryption cipher text and the
        /// serialized password are one value.
        /// </summary>
        public string CipherText
        {
            get
            {
                return Password;
            }
            set
            {
                Password = value;
            }
        }

        [DataMember]
        public EncryptionMethod EncryptionUsed { get; set; }
    }
}
