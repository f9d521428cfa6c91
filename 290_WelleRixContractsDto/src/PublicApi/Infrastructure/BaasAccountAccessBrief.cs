/*
 * States whether the entity in GrantedToEntityId has access to one Baas account on one offsite
 * server. HasAccess defaults to false when it is not set.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [System.Runtime.Serialization.DataContract]
    public class BaasAccountAccessBrief
    {
        [System.Runtime.Serialization.DataMember]
        public string OffsiteServerId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string BaasAccountId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string GrantedToEntityId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool HasAccess { get; set; }
    }
}
