/*
 * A group label's identifier together with its display name.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class SafeGroupLabel
    {
        [DataMember]
        public GroupLabelIdentifier GroupLabelIdentifier { get; set; }

        [DataMember]
        public string GroupLabelName { get; set; }
    }
}
