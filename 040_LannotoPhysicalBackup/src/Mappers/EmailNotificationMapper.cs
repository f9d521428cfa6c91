/*
 * Maps e-mail notification settings between the stored EmailNotifs/MailboxSettings models and the
 * API briefs. The plain brief types carry no SMTP password, so converting them to MailboxSettings
 * leaves SmtpPassword unset, while the unsafe variants wrap the supplied password in
 * LannotoEncryptedString. Storage keeps notification choices as six booleans and the API uses one
 * EmailNotificationsType flag value. ToNotificationSettingsBrief packs the booleans, and the two
 * ToEmailNotifs overloads unpack them, each calling the ToMailboxSettings overload that matches
 * its mailbox type. Every method returns null for a null input, so a null nested mailbox also maps
 * to null.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Notification;

namespace Lannoto.PhysicalBackup.Mappers
{
    public static class EmailNotificationMapper
    {
        /// <summary>
        /// Copies server, port, SSL, authentication and addresses, with RequireAuthentication
        /// mapped to RequireAuth; no password is set.
        /// </summary>
        public static MailboxSettings ToMailboxSettings(this MailboxSettingsBrief mailboxSettings)
        {
            if (mailboxSettings == null)
            {
                return null;
            }
            return new MailboxSettings
            {
                SmtpPort = mailboxSettings.SmtpPort,
                SmtpServer = mailboxSettings.SmtpServer,
                UseSSL = mailboxSettings.UseSSL,
                RequireAuth = mailboxSettings.RequireAuthentication,
                SmtpUser = mailboxSettings.SmtpUser,
                SenderAddr = mailboxSettings.SenderAddr,
                RecipientAddr = mailboxSettings.RecipientAddr
            };
        }

        /// <summary>
        /// Same mapping as the overload above, plus SmtpPassword built from the brief's plain
        /// password.
        /// </summary>
        public static MailboxSettings ToMailboxSettings(this MailboxUnsafeSettingsBrief mailboxSettings)
        {
            if (mailboxSettings == null)
            {
                return null;
            }
            return new MailboxSettings
            {
                SmtpPort = mailboxSettings.SmtpPort,
                SmtpServer = mailboxSettings.SmtpServer,
                UseSSL = mailboxSettings.UseSSL,
                RequireAuth = mailboxSettings.RequireAuthentication,
                SmtpUser = mailboxSettings.SmtpUser,
                SmtpPassword = new LannotoEncryptedString(mailboxSettings.SmtpPassword),
                SenderAddr = mailboxSettings.SenderAddr,
                RecipientAddr = mailboxSettings.RecipientAddr
            };
        }

        /// <summary>
        /// Reverse mapping for display; the password is not included in the brief.
        /// </summary>
        public static MailboxSettingsBrief ToMailboxSettingsBrief(this MailboxSettings mailboxSettings)
        {
            if (mailboxSettings == null)
            {
                return null;
            }
            // A stored port of 0 is shown as 25, the standard SMTP port; any other value passes
            // through, so a saved 587 stays 587.
            return new MailboxSettingsBrief
            {
                SmtpPort = mailboxSettings.SmtpPort == 0 ? 25 : mailboxSettings.SmtpPort,
                SmtpServer = mailboxSettings.SmtpServer,
                UseSSL = mailboxSettings.UseSSL,
                RequireAuthentication = mailboxSettings.RequireAuth,
                SmtpUser = mailboxSettings.SmtpUser,
                SenderAddr = mailboxSettings.SenderAddr,
                RecipientAddr = mailboxSettings.RecipientAddr
            };
        }


        public static NotificationSettingsBrief<MailboxSettingsBrief> ToNotificationSettingsBrief(this EmailNotifs emailNotifs)
        {
            if (emailNotifs == null)
            {
                return null;
            }

            // Starts with no bits set, so a record with all six switches off gives the value 0.
            // Each switch that is on adds its bit: backup success plus restore failure yields
            // SuccessfulBackup | FailedRestoreOperation.
            var flags = (EmailNotificationsType) 0;
            if (emailNotifs.SendBackupSuccess)
            {
                flags |= EmailNotificationsType.SuccessfulBackup;
            }
            if (emailNotifs.SendBackupFailed)
            {
                flags |= EmailNotificationsType.FailedBackup;
            }
            if (emailNotifs.SendRestoreSuccess)
            {
                flags |= EmailNotificationsType.SuccessfulRestoreOperation;
            }
            if (emailNotifs.SendRestoreFailed)
            {
                flags |= EmailNotificationsType.FailedRestoreOperation;
            }
            if (emailNotifs.SendOffsiteSuccess)
            {
                flags |= EmailNotificationsType.SuccessfulOffsiteOperation;
            }
            if (emailNotifs.SendOffsiteFailed)
            {
                flags |= EmailNotificationsType.FailedOffsiteOperation;
            }

            // The mailbox goes through ToMailboxSettingsBrief, which returns null for a null
            // mailbox instead of throwing.
            return new NotificationSettingsBrief<MailboxSettingsBrief>
            {
                NotificationType = flags,
                MailboxSettings = emailNotifs.MailboxSettings.ToMailboxSettingsBrief()
            };
        }

        /// <summary>
        /// Each boolean is true when its bit is present in NotificationType, the reverse of
        /// ToNotificationSettingsBrief; the mailbox uses the password-less overload, so
        /// SmtpPassword stays unset.
        /// </summary>
        public static EmailNotifs ToEmailNotifs(this NotificationSettingsBrief<MailboxSettingsBrief> notificationSettings)
        {
            if (notificationSettings == null)
            {
                return null;
            }
            return new EmailNotifs
            {
                SendBackupSuccess = notificationSettings.NotificationType.HasFlag(EmailNotificationsType.SuccessfulBackup),
                SendBackupFailed = notificationSettings.NotificationType.HasFlag(EmailNotificationsType.FailedBackup),
                SendRestoreSuccess = notificationSettings.NotificationType.HasFlag(EmailNotificationsType.SuccessfulRestoreOperation),
                SendRestoreFailed = notificationSettings.NotificationType.HasFlag(EmailNotificationsType.FailedRestoreOperation),
                SendOffsiteSuccess = notificationSettings.NotificationType.HasFlag(EmailNotificationsType.SuccessfulOffsiteOperation),
                SendOffsiteFailed = notificationSettings.NotificationType.HasFlag(EmailNotificationsType.FailedOffsiteOperation),
                MailboxSettings = notificationSettings.MailboxSettings.ToMailboxSettings()
            };
        }

        /// <summary>
        /// Same unpacking as above, but the unsafe mailbox overload carries the SMTP password into
        /// the result.
        /// </summary>
        public static EmailNotifs ToEmailNotifs(this NotificationSettingsBrief<MailboxUnsafeSettingsBrief> notificationSettings)
        {
            if (notificationSettings == null)
            {
                return null;
            }
            return new EmailNotifs
            {
                SendBackupSuccess = notificationSettings.NotificationType.HasFlag(EmailNotificationsType.SuccessfulBackup),
                SendBackupFailed = notificationSettings.NotificationType.HasFlag(EmailNotificationsType.FailedBackup),
                SendRestoreSuccess = notificationSettings.NotificationType.HasFlag(EmailNotificationsType.SuccessfulRestoreOperation),
                SendRestoreFailed = notificationSettings.NotificationType.HasFlag(EmailNotificationsType.FailedRestoreOperation),
                SendOffsiteSuccess = notificationSettings.NotificationType.HasFlag(EmailNotificationsType.SuccessfulOffsiteOperation),
                SendOffsiteFailed = notificationSettings.NotificationType.HasFlag(EmailNotificationsType.FailedOffsiteOperation),
                MailboxSettings = notificationSettings.MailboxSettings.ToMailboxSettings()
            };
        }
    }
}
