/*
 * Single-team restore success alert whose destination payload is the HTML export type, under the
 * same member name as the team variant.
 */
using System.Runtime.Serialization;
using ToHtmlDest = WelleRix.Contracts.Dto.Office.Operation.ToHtmlTeamworkRestoreDestination;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertTeamworkRestoreToZipSuccess : AlertTeamworkRestoreBaseSuccess
    {
        [DataMember]
        public ToHtmlDest TeamworkRestoreDestinationPayload { get; set; }
    }
}
