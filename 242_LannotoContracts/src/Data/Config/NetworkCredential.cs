/*
 * Adds a domain to a user account credential and marks its type as Network, the case the host copy
 * methods switch on.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract()]
    public class NetworkCredential : UserAccountCredential
    {
        /// <summary>
        /// The setter is private, so outside deserialization only the four-argument constructor
        /// sets the domain.
        /// </summary>
        [DataMember()]
        public string Domain { get; private set; }

        public NetworkCredential()
        {
            this.CredentialType = CredentialTypes.Network;
        }

        public NetworkCredential(string id, string username, string password, string domain) : base(id, username, password, HashType.NoHash, 0, true)
        {
            this.Domain = domain;
            this.CredentialType = CredentialTypes.Network;
        }

        public override string ToString()
        {
            return this.Domain;
        }
    }
}
