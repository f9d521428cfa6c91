/*
 * Carries an agent's identity, access key, group label description and time zone from the agent as
 * a data contract.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    /// <summary>
    /// An endpoint agent asking to be registered.
    /// </summary>
    [DataContract]
    public class EndpointAgentInformation
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string EndpointAgentAccessKey { get; set; }

        [DataMember]
        public string GroupLabelDescription { get; set; }

        [DataMember]
        public string TimezoneId { get; set; }

        /// <summary>
        /// Kept apart from TimezoneId; nothing here checks that the two agree.
        /// </summary>
        [DataMember]
        public short TimezoneOffset { get; set; }
    }
}
