/*
 * Identifies a restore session by its id, the tenant it belongs to and the kind of Office object
 * involved.
 */
using WelleRix.Contracts.Dto.Enums;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class RestoreSessionBrief
    {
        [DataMember]
        public string TenantId { get; set; }




        [DataMember]
        public string Id { get; set; }




        [DataMember]
        public OfficeObjectType OfficeObjectType { get; set; }
    }
}
