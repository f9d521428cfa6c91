/*
 * Alert payload for a failed team backup: the team name and timestamp, whether it was aborted, the
 * error codes and the service principal type. Unlike the success alert, it carries no team id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertTeamworkFailedBackup : AlertPayloadBase
    {
        [DataMember] public string TeamName { get; set; }

        [DataMember] public string TeamTimestamp { get; set; }

        [DataMember] public bool Aborted { get; set; }

        [DataMember] public List<string> ErrorCodes { get; set; }

        [DataMember] public Office365ServicePrincipalType ServicePrincipalType { get; set; }
    }
}
