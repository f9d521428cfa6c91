/*
 * Requests setting a master encryption key. It carries the new key, a nested set of challenge
 * credentials and a flag.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class SetMasterEncryptionKeyRequestBrief
    {
        [DataMember]
        public string EncryptionKey
        {
            get;
            set;
        }

        [DataMember]
        public SecurityChallengeCredentialsBrief SecurityChallengeCredentials
        {
            get;
            set;
        }

        /// <summary>
        /// This flag is false unless the sender sets it.
        /// </summary>
        [DataMember]
        public bool VerifySecurityChallenge
        {
            get;
            set;
        }
    }
}
