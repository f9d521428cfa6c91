/*
 * Identifies a host by any number of typed identifiers: each ExternalIdentifierPair pairs a
 * HostIdentifierType with its string value, and HostExternalIdentifier collects them in a list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.Connector
{
    [DataContract]
    public class ExternalIdentifierPair
    {
        [DataMember]
        public HostIdentifierType Type { get; set; }

        [DataMember]
        public string Identifier { get; set; }
    }

    [DataContract]
    public class HostExternalIdentifier
    {
        /// <summary>
        /// The list starts empty when constructed, so adding needs no null check.
        /// </summary>
        public HostExternalIdentifier()
        {
            ExternalIdentifiers = new List<ExternalIdentifierPair>();
        }

        [DataMember]
        public List<ExternalIdentifierPair> ExternalIdentifiers { get; set; }
    }
}
