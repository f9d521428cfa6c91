/*
 * Base credential with an ID and a CredentialType. The KnownType list lets the three subclasses
 * travel where Credential is declared, and CopyAsHost and Clone switch on CredentialType to choose
 * which subclass to rebuild.
 */
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    [KnownType(typeof(UserAccountCredential))]
    [KnownType(typeof(NetworkCredential))]
    [KnownType(typeof(S3AccountCredential))]
    public class Credential : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public CredentialTypes CredentialType { get; set; }
        public Credential()
        {
            this.CredentialType = CredentialType;
        }
        /// <summary>
        /// Sets only the ID. CredentialType keeps its default value.
        /// </summary>
        public Credential(string id)
        {
            this.ID = id;
        }
    }
}
