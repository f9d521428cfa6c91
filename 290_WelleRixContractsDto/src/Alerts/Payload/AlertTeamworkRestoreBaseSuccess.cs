/*
 * Base for team restore success alerts that describe a single team by its original and new names.
 * It carries the restore version, duration, warnings and service principal type, and subclasses
 * add the destination payload.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Office.Operation;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertTeamworkRestoreBaseSuccess : AlertPayloadBase
    {
        [DataMember]
        public string OriginalTeamName { get; set; }
        
        [DataMember]
        public string NewTeamName { get; set; }

        [DataMember]
        public string RestoreVersion { get; set; }

        [DataMember]
        public string Duration { get; set; }

        [DataMember]
        public bool HasWarning { get; set; }

        /// <summary>
        /// This uses TeamworkRestoreItemWarning, while the list-based result alerts use
        /// AlertTeamworkRestoreItemWarning.
        /// </summary>
        [DataMember]
        public List<TeamworkRestoreItemWarning> Warnings { get; set; }
        
        [DataMember]
        public Office365ServicePrincipalType ServicePrincipalType { get; set; }
    }
}
