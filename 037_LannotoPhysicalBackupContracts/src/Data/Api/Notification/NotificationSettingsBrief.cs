/*
 * Pairs mailbox settings of any MailboxSettingsBrief subtype with an email notification type, held
 * as public fields rather than properties.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Notification
{
    public class NotificationSettingsBrief<T> where T : MailboxSettingsBrief
    {
        public T MailboxSettings;
        public EmailNotificationsType NotificationType;
    }
}
