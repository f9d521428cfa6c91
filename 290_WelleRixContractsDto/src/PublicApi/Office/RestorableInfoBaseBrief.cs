/*
 * Base for restorable entries: the entity id and the IsEntityOnHsdc flag, extended by the
 * SharePoint and chat variants.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office
{
    [DataContract]
    public class RestorableInfoBaseBrief
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public bool IsEntityOnHsdc { get; set; }
    }
}
