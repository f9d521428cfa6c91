/*
 * Pairs a source mailbox identifier with an AsOfDate. Neither member is marked Required.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class Office365RestoreSourceBrief
    {
        [DataMember]
        public MailboxIdentifierBrief SourceMailbox { get; set; }



        [DataMember]
        public DateTime AsOfDate { get; set; }
    }
}
