using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.OffsiteServer
{
    /// <summary>
    /// Offsite server account whose password travels as ciphertext under the method named in
    /// EncryptionUsed.
    /// </summary>
    [DataContract]
    public class UnsafeOffsiteServerAccount : IEncryption
    {
        /// <summary>
        /// Identifier of the account itself, separate from the entity it is granted to.
        /// </summary>
        [DataMember]
        public string AccountId { get; set; }

        /// <summary>
        /// This refers to who this account belongs to.
        /// </summary>
        [DataMember]
        public string GrantedToEntityId { get; set; }

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        /// <value>
        /// The display name.
        /// </value>
        [DataMember]
        public string DisplayName { get; set; }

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
            // CipherText is an alias over Password and is not a DataMember, so only Password is
            // serialized; writing either changes both.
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
