/*
 * Holds two optional restore destinations, an archive and a mailbox. This class does not check how
 * many of them are set.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class RestoreDestinationBrief
    {
        [DataMember]
        public RestoreDestinationArchiveInCdnBrief RestoreDestinationArchiveInCdn { get; set; }



        [DataMember]
        public RestoreDestinationMailboxBrief RestoreDestinationMailbox { get; set; }
    }
}
