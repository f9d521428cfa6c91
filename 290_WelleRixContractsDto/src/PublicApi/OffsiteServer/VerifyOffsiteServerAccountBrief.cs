using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.OffsiteServer
{
    /// <summary>
    /// Carries an account id and encrypted password so the account can be checked; same IEncryption
    /// shape as UnsafeOffsiteServerAccount.
    /// </summary>
    [DataContract]
    public class VerifyOffsiteServerAccountBrief : IEncryption
    {
        [DataMember]
        public string AccountId { get; set; }

        /// <summary>
        /// This refers to encrypted password by public keys.
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// This refers to Encrypted password
        /// </summary>
        public string CipherText
        {
            // Alias of Password for IEncryption; not serialized on its own.
            get { return Password; }
            set { Password = value; }
        }

        /// <summary>
        /// This refers to encryption algorithm used.
        /// </summary>
        [DataMember]
        public EncryptionMethod EncryptionUsed { get; set; }
    }
}
