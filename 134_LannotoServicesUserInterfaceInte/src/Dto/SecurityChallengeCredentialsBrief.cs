/*
 * Groups a domain, username, password and encryption key into one serializable contract, plus one
 * flag. SetMasterEncryptionKeyRequestBrief nests it.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class SecurityChallengeCredentialsBrief
    {
        [DataMember]
        public string Domain
        {
            get;
            set;
        }

        [DataMember]
        public string Username
        {
            get;
            set;
        }

        [DataMember]
        public string Password
        {
            get;
            set;
        }

        [DataMember]
        public string EncryptionKey
        {
            get;
            set;
        }

        /// <summary>
        /// This bool stays false unless the sender sets it.
        /// </summary>
        [DataMember]
        public bool ForceSkipEncryptionKeyValidation
        {
            get;
            set;
        }
    }
}
