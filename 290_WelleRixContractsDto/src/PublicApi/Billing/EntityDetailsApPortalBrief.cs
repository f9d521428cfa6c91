/*
 * Summarises an entity with an optional type code, an optional account list and three counts that
 * default to 0.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[DataContract]
public class EntityDetailsApPortalBrief
{
    [DataMember]
    [Required]
    public string EntityId { get; set; } = default!;

    [DataMember]
    public string? EntityTypeCode { get; set; }

    /// <summary>
    /// Both null and an empty list are possible, so consumers must handle null.
    /// </summary>
    [DataMember]
    public List<AccountApPortalBrief>? Accounts { get; set; }

    [DataMember]
    public int InstallationCount { get; set; }

    [DataMember]
    public int HostCount { get; set; }

    [DataMember]
    public int VirtualMachineCount { get; set; }
}
