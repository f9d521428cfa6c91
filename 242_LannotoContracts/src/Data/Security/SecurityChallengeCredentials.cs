/*
 * Carries login credentials plus an encryption key and a flag, false by default, asking to skip
 * validation of that key. It is a separate type from the Rest namespace's class of the same name,
 * which has DecryptionKey instead.
 */
using System.Runtime.Serialization;
using System.Security;

namespace Lannoto.Contracts.Data.Security
{
    [DataContract]
    public class SecurityChallengeCredentials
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

        public SecurityChallengeCredentials()
        {
            ForceSkipEncryptionKeyValidation = false;
        }
    }
}
