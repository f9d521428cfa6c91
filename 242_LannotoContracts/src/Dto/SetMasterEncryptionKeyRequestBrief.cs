/*
 * Request to set the master encryption key. It carries the new key, the challenge credentials and
 * a flag telling the receiver whether to verify that challenge.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SetMasterEncryptionKeyRequestBrief
    {
        [DataMember]
        public string EncryptionKey { get; set; }

        [DataMember]
        public SecurityChallengeCredentialsBrief SecurityChallengeCredentials { get; set; }

        [DataMember]
        public bool VerifySecurityChallenge { get; set; }
    }
}
