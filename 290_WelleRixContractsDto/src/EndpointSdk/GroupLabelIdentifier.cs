/*
 * Identifies a group label by its own id, scoped by the customer entity id.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class GroupLabelIdentifier
    {
        [DataMember]
        public string GroupLabelId { get; set; }

        [DataMember]
        public string CustomerEntityId { get; set; }
    }
}
