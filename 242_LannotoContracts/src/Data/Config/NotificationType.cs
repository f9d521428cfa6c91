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
        [EnumMember] FailedBackup
    }
}
