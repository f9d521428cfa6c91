/*
 * Connection test request carrying an account id, IP address, username and encrypted password,
 * plus the EncryptionMethod used, and exposed through IEncryption.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.BaasApi
{


    [DataContract]
    public class BaasTestConnection : IEncryption
    {
        [DataMember]
        public string AccountId { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string EncryptedPassword { get; set; }
        /// <summary>
        /// Alias for EncryptedPassword without DataMember, so it is not serialized twice. Setting
        /// either property changes the same value.
        /// </summary>
        public string CipherText
        {
            get => EncryptedPassword;
            set => EncryptedPassword = value;
        }

        [DataMember]
        public EncryptionMethod EncryptionUsed { get; set; }
    }
}
