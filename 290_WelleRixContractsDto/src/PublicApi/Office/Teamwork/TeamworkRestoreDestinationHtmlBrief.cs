/*
 * HTML restore destination holding a list of recipient email addresses and an ArchivePassword
 * string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Teamwork
{
    [DataContract]
    public class TeamworkRestoreDestinationHtmlBrief
    {
        [DataMember]
        public List<string> RecipientEmails { get; set; }

        [DataMember]
        public string ArchivePassword { get; set; }
    }
}
