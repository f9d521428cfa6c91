/*
 * Describes one grid column: visibility, header, value and a sorting flag.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[Serializable]
[DataContract]
public class GridCoulmn
{
    /// <summary>
    /// Without DataMember, DataContract-based serializers leave this property out.
    /// </summary>
    public int ColumnSort { get; set; }

    [DataMember]
    public bool Visible { get; set; }

    [DataMember]
    public bool HideHeader { get; set; }

    [DataMember] 
    public string Header { get; set; } = default!;

    [DataMember]
    public string Value { get; set; } = default!;

    [DataMember]
    public bool Sorting { get; set; } = default!;
}
