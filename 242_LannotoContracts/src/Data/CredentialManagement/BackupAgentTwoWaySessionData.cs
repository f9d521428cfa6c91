/*
 * Address, authentication token and id map for a two-way backup agent session.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.CredentialManagement
{
    [DataContract]
    public class BackupAgentTwoWaySessionData
    {
        [DataMember]
        public string Address { get; set; }

        [DataMember]
        public string AuthenticationToken { get; set; }

        [DataMember]
        public Dictionary<string, string> BackupAgentId { get; set; }
    }
}
