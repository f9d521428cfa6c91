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
        [EnumMember] Aborted,
        // The names the error report manager and providers give the first three.
        InProgress = Incomplete,
        Succeeded = Complete,
        Failed = Error
    }
}
