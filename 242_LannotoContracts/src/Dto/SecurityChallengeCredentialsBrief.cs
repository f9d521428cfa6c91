/*
 * Serializable credentials for a security challenge: domain, username and password, an encryption
 * key, and a flag that requests skipping validation of that key.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SecurityChallengeCredentialsBrief
    {
        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string EncryptionKey { get; set; }

        [DataMember]
        public bool ForceSkipEncryptionKeyValidation { get; set; }
    }
}
