/*
 * Pairs an entity id with one field that holds either a portal key or a username, plus a password.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class MspCredentialBrief
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string PortalKeyOrUsername { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
