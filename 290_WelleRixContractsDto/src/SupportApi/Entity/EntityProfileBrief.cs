/*
 * Extends the entity contract with a name, avatar type and data strings, a list of account briefs
 * and an off-site server id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.SupportApi.Account;

namespace WelleRix.Contracts.Dto.SupportApi.Entity
{
    [DataContract]
    public class EntityProfileBrief : EntityBrief
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string AvatarDataType { get; set; }
        [DataMember]
        public string AvatarData { get; set; }
        /// <summary>
        /// Lacks DataMember, so the data contract serializer leaves Accounts out.
        /// </summary>
        public List<AccountBrief> Accounts { get; set; }
        [DataMember]
        public string OffSiteServerId { get; set; }
    }
}
