/*
 * Optional OneNote search criteria: a notebook name plus separate created-on and modified-on date
 * windows. Each bound is nullable, so it can be left open.
 */
using System;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.OneNote
{
    [DataContract]
    public class AdvancedOneNoteSearchParameters
    {
        [DataMember]
        public string NotebookName { get; set; }

        [DataMember]
        public DateTime? CreatedOnDateFrom { get; set; }

        [DataMember]
        public DateTime? CreatedOnDateTo { get; set; }

        [DataMember]
        public DateTime? ModifiedOnDateFrom { get; set; }

        [DataMember]
        public DateTime? ModifiedOnDateTo { get; set; }
    }
}
