/*
 * Identifies one item selected for restore by its id, drive id and folder id, with a selection
 * type and optional creation and modification times.
 */
using System;
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class RestoreSelectionItemBrief
    {
        [DataMember]
        public string DriveId { get; set; }



        [DataMember]
        public string FolderId { get; set; }



        [DataMember]
        public string Id { get; set; }



        /// <summary>
        /// Set independently of the ids; nothing here checks that they match the selection type.
        /// </summary>
        [DataMember]
        public Office365RestoreSelectionType RestoreSelectionType { get; set; }



        [DataMember]
        public DateTime? CreatedOn { get; set; }



        [DataMember]
        public DateTime? ModifiedOn { get; set; }
    }
}
