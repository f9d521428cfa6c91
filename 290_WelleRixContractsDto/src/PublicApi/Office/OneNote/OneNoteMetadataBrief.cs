/*
 * OneNote item metadata. It adds drive id, display name, MIME type, URL, size and modification
 * time to the id, parent, created, deleted and hash fields of BaseMetadataBrief.
 */
using System;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.PublicApi.Office.Mail;


namespace WelleRix.Contracts.Dto.PublicApi.Office.OneNote
{
    [DataContract]
    public class OneNoteMetadataBrief : BaseMetadataBrief
    {
        [DataMember]
        public string DriveId { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string MimeType { get; set; }

        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public long ItemSize { get; set; }

        [DataMember]
        public DateTime ModifiedOn { get; set; }
    }
}
