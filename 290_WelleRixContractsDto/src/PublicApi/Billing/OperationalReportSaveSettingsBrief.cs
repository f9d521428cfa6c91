/*
 * Bundles a report filter with a list of allowed IP strings.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[Serializable]
[DataContract]
public class OperationalReportSaveSettingsBrief
{
    /// <summary>
    /// With IsRequired, DataContractSerializer throws on deserialization when this element is
    /// missing.
    /// </summary>
    [DataMember(IsRequired = true)]
    public OperationalReportFilter OperationalReportFilter { get; set; } = default!; 

    [DataMember(IsRequired = true)]
    public List<string> WhiteListedIps { get; set; } = default!;
}
