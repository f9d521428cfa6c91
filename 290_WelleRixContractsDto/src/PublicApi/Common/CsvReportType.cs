namespace WelleRix.Contracts.Dto.PublicApi.Common
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Enum defining which kind of report we're dealing with.
    /// </summary>
    [DataContract]
    public enum CsvReportType
    {
        /// <summary>
        /// Unknown = 0 is default(CsvReportType), so an unset report type never matches a real
        /// kind. With DataContract the wire carries member names, so renaming a member breaks
        /// existing payloads.
        /// </summary>
        [EnumMember] Unknown = 0,
        [EnumMember] Storage = 1,
        [EnumMember] Usage = 2,
        [EnumMember] Operational = 3,
        [EnumMember] Audit = 4,
        [EnumMember] VmbStatus = 5,
    }
}
