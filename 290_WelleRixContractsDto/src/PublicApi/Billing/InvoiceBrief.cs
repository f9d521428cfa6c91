/*
 * Summarises one invoice: reference, bill run, issue and settle dates, amount and currency,
 * labels, status, PDF link and usage period, on top of the BaseBrief members.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing;

[Serializable]
[DataContract]
public class InvoiceBrief : BaseBrief
{
    [DataMember]
    public string EntityId { get; set; } = default!;

    [DataMember]
    public string InvoiceRef { get; set; } = default!;

    [DataMember]
    public string BillRunId { get; set; } = default!;

    [DataMember]
    public DateTime InvoiceDateIssued { get; set; }

    [DataMember]
    public string Currency { get; set; } = default!;

    [DataMember]
    public string CurrencySymbol { get; set; } = default!;

    /// <summary>
    /// Stored as a decimal, so the amount is exact. Nothing here keeps Currency and CurrencySymbol
    /// consistent with each other.
    /// </summary>
    [DataMember]
    public decimal Total { get; set; } = default!;

    [DataMember]
    public string Label { get; set; } = default!;

    [DataMember]
    public string StatusLabel { get; set; } = default!;

    [DataMember]
    public InvoiceStatus Status { get; set; }

    [DataMember]
    public string? PdfUri { get; set; }

    [DataMember]
    public DateTime? InvoiceDateSettled { get; set; }

    /// <summary>
    /// The start month and year are nullable but the end pair is not, so a usage period can have an
    /// end without a start.
    /// </summary>
    [DataMember]
    public int? UsageMonthStart { get; set; }

    [DataMember]
    public int? UsageYearStart { get; set; }

    [DataMember]
    public int UsageMonthEnd { get; set; }

    [DataMember]
    public int UsageYearEnd { get; set; }

    /// <summary>
    /// This flag is set on its own and is not derived from the usage fields.
    /// </summary>
    [DataMember]
    public bool HasUsage { get; set; }
}
