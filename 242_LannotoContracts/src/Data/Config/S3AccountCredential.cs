/*
 * S3 account credential carried as a data contract. It holds an access key pair and hash settings
 * that describe how the key is stored. Both constructors set CredentialType to S3Account.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class S3AccountCredential : Credential
    {
        [DataMember]
        public string AccessKey { get; private set; }
        [DataMember]
        public string SecretAccessKey { get; private set; }
        [DataMember]
        public bool AccessKeyIsClearText { get; set; }
        [DataMember]
        public HashType HashType { get; set; }
        [DataMember]
        public int HashIterations { get; set; }

        /// <summary>
        /// The hash type, iteration count and clear-text flag default to NoHash, 0 and true, the
        /// same values the parameterless constructor sets.
        /// </summary>
        public S3AccountCredential(
            string id,
            string accessKey,
            string secretAccessKey,
            HashType hashtype = HashType.NoHash,
            int hashiterations = 0,
            bool accessKeyIsClearText = true)
            : base(id)
        {
            AccessKey = accessKey;
            // The keys have private setters, so after construction they change only through
            // serialization.
            SecretAccessKey = secretAccessKey;
            CredentialType = CredentialTypes.S3Account;
            HashType = hashtype;
            HashIterations = hashiterations;
            AccessKeyIsClearText = accessKeyIsClearText;

        }

        public S3AccountCredential()
            : base()
        {
            CredentialType = CredentialTypes.S3Account;
            HashType = HashType.NoHash;
            HashIterations = 0;
            AccessKeyIsClearText = true;
        }

        /// <summary>
        /// Returns only the credential type name, so neither key appears in the text.
        /// </summary>
        public override string ToString()
        {
            return CredentialType.ToString();
        }
    }
}
