/*
 * Common item metadata inherited by OneNoteMetadataBrief: id, parent, creation time, optional
 * deletion time and a hash.
 */
using System;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class BaseMetadataBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Parent { get; set; }

        [DataMember]
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Nullable, unlike CreatedOn, so it can be absent.
        /// </summary>
        [DataMember]
        public DateTime? DeletedOn { get; set; }

        [DataMember]
        public string Hash { get; set; }
    }
}
