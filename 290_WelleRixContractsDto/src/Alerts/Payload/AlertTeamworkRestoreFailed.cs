/*
 * Alert payload for a failed team restore. It holds the original and destination team names, an
 * abort flag, the restore version as text, error codes, the destination kind and the service
 * principal type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertTeamworkRestoreFailed : AlertPayloadBase
    {
        [DataMember] public string OriginalTeamName { get; set; }

        [DataMember] public string DestinationTeamName { get; set; }

        [DataMember] public bool Aborted { get; set; }

        [DataMember] public string RestoreVersion { get; set; }

        [DataMember] public List<string> ErrorCodes { get; set; }

        /// <summary>
        /// Only an enum naming the destination kind is sent here, while the success alerts carry a
        /// full destination payload object.
        /// </summary>
        [DataMember] public TeamworkRestoreDestination TeamworkRestoreDestination { get; set; }

        [DataMember] public Office365ServicePrincipalType ServicePrincipalType { get; set; }
    }
}
