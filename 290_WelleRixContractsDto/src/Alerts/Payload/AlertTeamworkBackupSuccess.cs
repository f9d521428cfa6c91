/*
 * Alert payload for a successful backup of one team. It holds the team id, name and timestamp, the
 * duration, a warning flag, operation error codes, item warnings and the service principal type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Office.Operation;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertTeamworkBackupSuccess : AlertPayloadBase
    {
        [DataMember] public string TeamId { get; set; }
        
        [DataMember] public string TeamName { get; set; }

        [DataMember] public string TeamTimestamp { get; set; }

        /// <summary>
        /// The flag is set on its own; nothing here computes it from Warnings or
        /// OperationErrorCodes.
        /// </summary>
        [DataMember] public bool HasWarning { get; set; }

        [DataMember] public string Duration { get; set; }

        [DataMember] public List<string> OperationErrorCodes { get; set; }

        [DataMember] public List<TeamworkRestoreItemWarning> Warnings { get; set; }
        
        [DataMember] public Office365ServicePrincipalType ServicePrincipalType { get; set; }
    }
}
