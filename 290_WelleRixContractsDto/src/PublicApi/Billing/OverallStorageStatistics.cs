/*
 * Adds an id, name, totals, a month and year and a display label to the storage columns it
 * extends.
 */
using System.Globalization;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[Serializable]
[DataContract]
public class OverallStorageStatistics : StorageDetailsColumns
{
    [DataMember(EmitDefaultValue = false)]
    public string Id { get; set; } = default!;

    [DataMember(EmitDefaultValue = false)]
    public string Name { get; set; } = default!;

    [DataMember]
    public long TotalActual { get; set; }

    [DataMember]
    public long TotalSource { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public int Month { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public int Year { get; set; }

    /// <summary>
    /// Only SetLabel assigns Label. Until it runs, Label is null and, because EmitDefaultValue is
    /// false, it is left out of the output.
    /// </summary>
    [DataMember(EmitDefaultValue = false)]
    public string Label { get; private set; } = default!;

    public void SetLabel(CultureInfo culture)
    {
        // GetAbbreviatedMonthName accepts Month from 1 to 13 and throws otherwise, for example on
        // an unset 0. Month 3 gives the culture's short name for March, then a space and the Year.
        Label = $"{culture.DateTimeFormat.GetAbbreviatedMonthName(Month)} {Year}";
    }
}
