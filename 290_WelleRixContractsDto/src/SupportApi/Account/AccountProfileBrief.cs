/*
 * Extends the account contract with avatar type and data strings and a restricted-entity list that
 * is null until assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.SupportApi.Entity;

namespace WelleRix.Contracts.Dto.SupportApi.Account
{
    [DataContract]
    public class AccountProfileBrief : AccountBrief
    {
        [DataMember]
        public string AvatarDataType { get; set; }
        [DataMember]
        public string AvatarData { get; set; }
        [DataMember]
        public List<EntityBrief> RestrictedEntities { get; set; }
    }
}
