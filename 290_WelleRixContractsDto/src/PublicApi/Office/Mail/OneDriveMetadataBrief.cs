/*
 * Extends the shared metadata brief with a OneDrive item's drive id, display name, owners, MIME
 * type, URL, size and modification time.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class OneDriveMetadataBrief : BaseMetadataBrief
    {
        [DataMember]
        public string DriveId { get; set; }



        [DataMember]
        public string DisplayName { get; set; }



        /// <summary>
        /// A list, so an item may have several owners, none, or a null list.
        /// </summary>
        [DataMember]
        public List<string> Owner { get; set; }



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
