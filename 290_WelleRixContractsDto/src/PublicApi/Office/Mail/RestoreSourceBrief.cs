/*
 * Describes a restore source: a Required AsOfDate and source mailbox, plus an optional list of
 * selected items.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class RestoreSourceBrief
    {
        [DataMember, Required]
        public DateTime AsOfDate { get; set; }




        [DataMember, Required]
        public MailboxIdentifierBrief MailBoxSource { get; set; }

        /// <summary>
        /// Not Required, so it may be null.
        /// </summary>
        [DataMember]
        public List<RestoreSelectionItemBrief> MailboxSelections { get; set; }
    }
}
