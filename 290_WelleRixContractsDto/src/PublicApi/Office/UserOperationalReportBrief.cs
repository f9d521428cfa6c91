/*
 * One user's entry in an operational report. It holds one Office365OperationalReportInfoBrief each
 * for mailbox, OneDrive and Teams chat, and is listed under
 * Office365OperationalReportBrief.UsersOperationalReport.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office
{
    [DataContract]
    public class UserOperationalReportBrief
    {
        [DataMember]
        public string UserId { get; set; }

        [DataMember]
        public Office365OperationalReportInfoBrief MailboxOperationalReportInfo { get; set; }

        [DataMember]
        public Office365OperationalReportInfoBrief OneDriveOperationalReportInfo { get; set; }

        [DataMember]
        public Office365OperationalReportInfoBrief TeamsChatOperationalReportInfo { get; set; }

    }
}
