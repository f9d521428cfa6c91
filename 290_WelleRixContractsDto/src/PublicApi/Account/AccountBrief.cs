/*
 * Data contract describing an account: identity, name and email, approval and access flags, roles,
 * favourite entities, and currency, language and timezone settings. Because the class is marked
 * DataContract, DataContractSerializer writes only members that carry DataMember, so a new
 * property needs that attribute to be serialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Avatar;

namespace WelleRix.Contracts.Dto.PublicApi.Account
{
    [DataContract]
    public class AccountBrief : BaseBrief
    {
        [DataMember]
        public string EntityId { get; set; }

        /// <summary>
        /// AvatarId and Avatar are separate members, and nothing here keeps them consistent, so
        /// either can be set without the other.
        /// </summary>
        [DataMember]
        public string AvatarId { get; set; }

        [DataMember]
        public AvatarBrief Avatar { get; set; }
        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public bool Approved { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public bool HasPortalAccess { get; set; }

        /// <summary>
        /// Both lists are left uninitialised, so they stay null unless they are set or
        /// deserialized.
        /// </summary>
        [DataMember]
        public List<RoleBrief> Roles { get; set; }

        [DataMember]
        public List<string> FavouriteEntityIds { get; set; }

        [DataMember]
        public bool Active { get; set; }

        [DataMember]
        public string CurrencyCode { get; set; }

        [DataMember]
        public string LanguageId { get; set; }

        /// <summary>
        /// Timezone, WindowsTimezoneId and WindowsTimezoneDisplayName are stored independently;
        /// none is derived from another here.
        /// </summary>
        [DataMember]
        public string Timezone { get; set; }

        [DataMember]
        public string WindowsTimezoneId { get; set; }

        [DataMember]
        public string WindowsTimezoneDisplayName { get; set; }

        [DataMember]
        public bool NeedToUpdateTermsAndConditions { get; set; }
    }
}
