/*
 * An endpoint's identifier together with the id and name of its group label.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class SafeEndpointAgent
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifer { get; set; }

        [DataMember]
        public string GroupLabelId { get; set; }

        [DataMember]
        public string GroupLabelName { get; set; }
    }
}
