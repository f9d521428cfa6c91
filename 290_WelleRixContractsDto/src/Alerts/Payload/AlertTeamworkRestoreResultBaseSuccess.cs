/*
 * Base for team restore success alerts that list several restored teams, with alert-side warning
 * entries and the service principal type. Subclasses add the destination.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertTeamworkRestoreResultBaseSuccess : AlertPayloadBase
    {
        [DataMember] public List<Teamwork> Teamworks { get; set; }

        [DataMember] public List<AlertTeamworkRestoreItemWarning> Warnings { get; set; }

        [DataMember] public Office365ServicePrincipalType ServicePrincipalType { get; set; }
    }
}
