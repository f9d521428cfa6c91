/*
 * Flattens two levels of an entity hierarchy into one object: the parent's id, names, contact
 * email and type code, and the end user's matching fields. Every member is a string, type codes
 * included, so no enum check happens when it is read.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Entity
{
    [DataContract]
    public class AgentMspDetails
    {
        [DataMember]
        public string ParentId { get; set; }

        [DataMember]
        public string ParentName { get; set; }

        [DataMember]
        public string ParentDisplayName { get; set; }

        [DataMember]
        public string ParentDefaultContactEmail { get; set; }

        [DataMember]
        public string ParentEntityTypeCode { get; set; }

        [DataMember]
        public string EndUserId { get; set; }

        [DataMember]
        public string EndUserName { get; set; }

        [DataMember]
        public string EndUserDisplayName { get; set; }

        [DataMember]
        public string EndUserContactEmail { get; set; }

        [DataMember]
        public string EndUserTypeCode { get; set; }
    }
}
