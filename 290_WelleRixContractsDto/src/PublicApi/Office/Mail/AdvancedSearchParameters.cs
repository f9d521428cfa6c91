/*
 * Optional mail search criteria: sender, To and Cc lists, subject, attachment names and a date
 * window. Carried as ItemFilters.AdvancedSearchParameters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class AdvancedSearchParameters
    {
        [DataMember]
        public string From { get; set; }

        [DataMember]
        public List<string> To { get; set; }

        [DataMember]
        public List<string> Cc { get; set; }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public List<string> AttachmentNames { get; set; }

        /// <summary>
        /// Nullable, so either bound of the date window can be left open.
        /// </summary>
        [DataMember]
        public DateTime? DateFrom { get; set; }

        [DataMember]
        public DateTime? DateTo { get; set; }
    }
}
