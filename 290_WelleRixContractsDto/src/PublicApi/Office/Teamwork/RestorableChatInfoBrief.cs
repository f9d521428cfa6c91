/*
 * Adds the restorable chat description to the entity id and IsEntityOnHsdc fields inherited from
 * RestorableInfoBaseBrief.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.PublicApi.Office;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Teamwork
{
    [DataContract]
    public class RestorableChatInfoBrief : RestorableInfoBaseBrief
    {
        [DataMember]
        public Office365RestorableChatBrief RestorableChat { get; set; }
    }
}
