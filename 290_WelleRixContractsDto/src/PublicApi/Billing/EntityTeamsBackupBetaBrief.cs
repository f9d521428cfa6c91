/*
 * Pairs an entity id with a beta enrolment flag that defaults to false.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class EntityTeamsBackupBetaBrief
{
    [DataMember] public string EntityId { get; set; } = default!;

    [DataMember] public bool TeamsBackupBetaEnrolled { get; set; } = default!;
}
