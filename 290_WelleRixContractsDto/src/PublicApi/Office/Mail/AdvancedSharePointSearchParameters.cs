/*
 * Optional search criteria by file name, owners, and separate created-on and modified-on date
 * windows.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class AdvancedSharePointSearchParameters
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public List<string> Owner { get; set; }

        /// <summary>
        /// Each date bound is nullable, so a window can be open on either side.
        /// </summary>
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
