/*
 * Holds one customer's counts: a total, the four latest months and an aggregate of the rest. Each
 * count is repeated per agent type in a dictionary keyed by an int.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[Serializable]
[DataContract]
public class MspCustomerBrief
{
    [DataMember]
    public string Id { get; set; } = default!;

    [DataMember]
    public string Name { get; set; } = default!;

    /// <summary>
    /// Nothing here computes Total from the other fields; the producer must fill every member.
    /// </summary>
    [DataMember]
    public int Total { get; set; } = default!;

    [DataMember]
    public int LatestMonth { get; set; } = default!;

    [DataMember]
    public int SecondLatestMonth { get; set; } = default!;

    [DataMember]
    public int ThirdLatestMonth { get; set; } = default!;

    [DataMember]
    public int FourthLatestMonth { get; set; } = default!;

    [DataMember]
    public int RemainingAggregate { get; set; } = default!;

    /// <summary>
    /// Every dictionary starts null despite its non-nullable type, so each one must be assigned
    /// before use.
    /// </summary>
    [DataMember]
    public Dictionary<int, int> TotalByAgentType { get; set; } = default!;

    [DataMember]
    public Dictionary<int, int> LatestMonthByAgentType { get; set; } = default!;

    [DataMember]
    public Dictionary<int, int> SecondLatestMonthByAgentType { get; set; } = default!;

    [DataMember]
    public Dictionary<int, int> ThirdLatestMonthByAgentType { get; set; } = default!;

    [DataMember]
    public Dictionary<int, int> FourthLatestMonthByAgentType { get; set; } = default!;

    [DataMember]
    public Dictionary<int, int> RemainingAggregateByAgentType { get; set; } = default!;
}
