using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers
{
    /// <summary>
    /// Unknown is value 0, so an unset result reads as neither success nor failure.
    /// </summary>
    [DataContract]
    public enum BaseResult
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Success,
        [EnumMember]
        Failed,
        [EnumMember]
        Aborted,
        [EnumMember]
        InProgress,
        [EnumMember]
        Postponed,
        [EnumMember]
        RanWithExceptionWarnings,
        /// <summary>
        /// A failed backup whose changes have been rolled back, so it no longer waits for a
        /// rollback.
        /// </summary>
        [EnumMember]
        RolledBack,
        [EnumMember]
        NotStarted,
        [EnumMember]
        Skipped,
        [EnumMember]
        CompletedWithErrors,
        [EnumMember]
        Abort,
        [EnumMember]
        NoReplication,
        [EnumMember]
        Password
    }
}
