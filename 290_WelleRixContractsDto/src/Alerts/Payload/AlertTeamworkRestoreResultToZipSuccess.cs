/*
 * Success alert for teams restored to an HTML export, with the download link expiry as text.
 */
using System.Runtime.Serialization;

using ToHtmlDest = WelleRix.Contracts.Dto.Office.Operation.ToHtmlTeamworkRestoreDestination;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertTeamworkRestoreResultToZipSuccess : AlertTeamworkRestoreResultBaseSuccess
    {
        [DataMember]
        public ToHtmlDest TeamworkRestoreDestinationPayload { get; set; }
        
        [DataMember]
        public string DownloadLinkExpiryDateFormated { get; set; }
    }
}
