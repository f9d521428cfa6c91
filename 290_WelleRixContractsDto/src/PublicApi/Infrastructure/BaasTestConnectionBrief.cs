/*
 * Holds the account, address and username for a Baas connection test. The password is carried only
 * in encrypted form, together with the method used to encrypt it.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [System.Runtime.Serialization.DataContract]
    public class BaasTestConnectionBrief : IEncryption
    {
        [System.Runtime.Serialization.DataMember]
        public string AccountId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string IpAddress { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Username { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string EncryptedPassword { get; set; }

        /// <summary>
        /// Gives the IEncryption view of EncryptedPassword, so reading or writing either property
        /// uses the same value. CipherText has no DataMember and is not serialized a second time.
        /// </summary>
        public string CipherText { get => EncryptedPassword; set => EncryptedPassword = value; }

        [System.Runtime.Serialization.DataMember]
        public WelleRix.Contracts.Dto.Enums.EncryptionMethod EncryptionUsed { get; set; }
    }
}
