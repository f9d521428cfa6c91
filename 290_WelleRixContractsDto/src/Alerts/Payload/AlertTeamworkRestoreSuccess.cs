/*
 * Single-team restore success alert that adds a team destination payload to the inherited members.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertTeamworkRestoreSuccess : AlertTeamworkRestoreBaseSuccess
    {
        [DataMember]
        public ToTeamworkRestoreDestination TeamworkRestoreDestinationPayload { get; set; }
    }
}
