/*
 * A user-account credential that adds a domain and marks itself as CredentialTypes.Network.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class NetworkCredential : UserAccountCredential
    {
        [DataMember]
        public string Domain { get; private set; }

        public NetworkCredential()
        {
            CredentialType = CredentialTypes.Network;
        }
        /// <summary>
        /// The base constructor sets CredentialType to UserAccount, so this assignment must come
        /// after it to end up as Network.
        /// </summary>
        public NetworkCredential(string id, string username, string password, string domain) : base(id, username, password)
        {
            Domain = domain;
            CredentialType = CredentialTypes.Network;
        }

        public override string ToString()
        {
            return Domain;
        }
    }
}
