/*
 * States whether the entity in GrantedToEntityId has access to the account in BaasAccountId.
 */
namespace WelleRix.Contracts.Dto.BaasApi
{
    using System.Runtime.Serialization;

    [DataContract]
    public class AccountAccessInfo
    {
        [DataMember]
        public string BaasAccountId { get; set; }
        [DataMember]
        public string GrantedToEntityId { get; set; }
        [DataMember]
        public bool HasAccess { get; set; }
    }
}
