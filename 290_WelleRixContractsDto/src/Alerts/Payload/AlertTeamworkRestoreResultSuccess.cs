/*
 * Success alert for restoring teams to a team destination. It adds both the destination payload
 * object and the destination kind enum.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Office.Operation;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertTeamworkRestoreResultSuccess : AlertTeamworkRestoreResultBaseSuccess
    {
        [DataMember]
        public ToTeamworkRestoreDestination TeamworkRestoreDestinationPayload { get; set; }

        [DataMember]
        public TeamworkRestoreDestination TeamworkRestoreDestination { get; set; }
    }
}
