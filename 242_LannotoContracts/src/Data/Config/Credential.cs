/*
 * Base data contract for credentials, holding an ID and a credential type. The KnownType
 * attributes let the data contract serializer carry UserAccountCredential, NetworkCredential and
 * S3AccountCredential instances through members typed as Credential.
 */
using Lannoto.Contracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [KnownType(typeof(UserAccountCredential))]
    [KnownType(typeof(NetworkCredential))]
    [KnownType(typeof(S3AccountCredential))]
    [DataContract]
    public class Credential : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public CredentialTypes CredentialType { get; set; }

        public Credential()
        {
            CredentialType = CredentialType;
        }

        public Credential(string id)
        {
            ID = id;
        }
    }
}
