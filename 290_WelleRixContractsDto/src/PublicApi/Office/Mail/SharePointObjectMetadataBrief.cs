/*
 * Extends the shared metadata brief with just the drive id of a SharePoint object.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class SharePointObjectMetadataBrief : BaseMetadataBrief
    {
        [DataMember]
        public string DriveId { get; set; }
    }
}
