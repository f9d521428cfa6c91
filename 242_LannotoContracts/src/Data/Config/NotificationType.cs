using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// The names match NotificationServerType member for member.
    /// </summary>
    [DataContract]
    public enum NotificationType
    {
        [EnumMember]
        Email,

        [EnumMember]
        EventLog,
        // Appended for the MSP client (294), which names them.
        [EnumMember] FailedBackup,
        // Appended for the engine (221), which names them.
        [EnumMember] BackupWarning = 3,
        [EnumMember] Msp = 4,
        [EnumMember] Default = 5
    }
}
