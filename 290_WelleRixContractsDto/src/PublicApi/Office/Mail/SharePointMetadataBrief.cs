/*
 * Extends the shared metadata brief with a SharePoint item's drive id, display name, owners, MIME
 * type, URL, size and modification time.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class SharePointMetadataBrief : BaseMetadataBrief
    {
        [DataMember]
        public string DriveId { get; set; }



        [DataMember]
        public string DisplayName { get; set; }



        [DataMember]
        public List<string> Owner { get; set; }



        [DataMember]
        public string MimeType { get; set; }



        [DataMember]
        public string Url { get; set; }



        [DataMember]
        public long ItemSize { get; set; }



        /// <summary>
        /// Non-nullable, so an unset time serializes as DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime ModifiedOn { get; set; }
    }
}
