/*
 * Holds the recipient emails and the archive password for the archive restore destination.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class RestoreDestinationArchiveInCdnBrief
    {
        [DataMember]
        public List<string> RecipientEmails { get; set; }



        [DataMember]
        public string ArchivePassword { get; set; }
    }
}
