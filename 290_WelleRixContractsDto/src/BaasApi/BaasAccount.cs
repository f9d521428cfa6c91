/*
 * Account record tying an entity to an offsite server. It holds the entity the account is granted
 * to, the BaasAccountType, a display name and a username. All ids are plain strings.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.BaasApi
{
    [DataContract]
    public class BaasAccount
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string OffsiteServerId { get; set; }

        [DataMember]
        public string GrantedToEntityId { get; set; }

        [DataMember]
        public BaasAccountType AccountType { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Username { get; set; }
    }
}
