/*
 * Describes a SharePoint object by id, domain, OfficeObjectType, display name, SMTP address and
 * URL, with a CanRestoreTo flag. Held by RestorableSharePointInfoBrief.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.SharePoint
{
    [DataContract]
    public class SharePointObjectBaseBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string DomainId { get; set; }

        [DataMember]
        public OfficeObjectType ObjectType { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public bool CanRestoreTo { get; set; }

        [DataMember]
        public string SmtpAddress { get; set; }

        [DataMember]
        public string Url { get; set; }
    }
}
