/*
 * Returns the identifier of a saved report together with an API key issued for it.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class SaveReportSettingsReplyBrief
    {
        [DataMember]
        public string ReportIdentifier { get; set; }
        [DataMember]
        public string ApiKey { get; set; }
    }
}
