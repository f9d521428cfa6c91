/*
 * Data contract enum that picks the notification channel: email or event log.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public enum NotificationServerType
    {
        [EnumMember]
        Email,

        [EnumMember]
        EventLog,
    }
}
