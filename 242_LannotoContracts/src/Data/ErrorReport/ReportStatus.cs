using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ErrorReport
{
    /// <summary>
    /// Only Complete marks a finished report.
    /// </summary>
    [DataContract]
    public enum ReportStatus
    {
        [EnumMember] Incomplete, 
        [EnumMember] Complete, 
        [EnumMember] Error, 
        [EnumMember] Aborted
    }
}
