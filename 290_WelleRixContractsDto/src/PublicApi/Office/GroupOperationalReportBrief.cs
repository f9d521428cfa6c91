/*
 * One group's entry in an operational report. It is keyed by GroupId and SiteId and holds one
 * Office365OperationalReportInfoBrief each for mailbox, drive items and Teams chat.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office
{
    [DataContract]
    public class GroupOperationalReportBrief
    {
        /// <summary>
        /// Entries of this type are listed in
        /// Office365OperationalReportBrief.GroupsOperationalReport.
        /// </summary>
        [DataMember]
        public string GroupId { get; set; }

        [DataMember]
        public string SiteId { get; set; }

        [DataMember]
        public Office365OperationalReportInfoBrief MailboxOperationalReportInfo { get; set; }

        [DataMember]
        public Office365OperationalReportInfoBrief DriveItemsOperationalReportInfo { get; set; }

        [DataMember]
        public Office365OperationalReportInfoBrief TeamsChatOperationalReportInfo { get; set; }
    }
}
