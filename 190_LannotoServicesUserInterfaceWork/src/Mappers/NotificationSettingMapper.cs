/*
 * Converts notification settings between the stored config model and the UI brief DTO, in both
 * directions. Map fills a missing status-email time with 08:00, writes times as zero-padded
 * "HH:MM" strings, and copies server details from the first notification server according to the
 * notification type. MapNotificationSetting splits those strings back into hour and minute and
 * builds a one-server list for the email and event-log types. SmtpRequiresAuthentication and
 * RemoteEventLog are set by Map only when a credential exists, and MapNotificationSetting reads
 * them to decide whether to rebuild one, so the credential survives a round trip.
 */
using Lannoto.Contracts.Data.Config;
using System;
using System.Linq;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class NotificationSettingMapper
    {
        public static Interface.Dto.NotificationSettingsBrief Map(NotificationSetting notificationSetting)
        {
            // The defaults are written back into the caller's object, so it reads 8 and 0
            // afterwards even if it is never saved. They also keep the .Value reads in
            // StatusEmailTriggerTime from throwing on null.
            if (!notificationSetting.StatusEmailTriggerHour.HasValue)
            {
                notificationSetting.StatusEmailTriggerHour = 8;
            }

            if (!notificationSetting.StatusEmailTriggerMinute.HasValue)
            {
                notificationSetting.StatusEmailTriggerMinute = 00;
            }

            // Each hour and minute is padded to two digits: digest hour 7 and minute 5 become
            // "07:05", and a defaulted status email becomes "08:00".
            var notificationSettingBrief = new Interface.Dto.NotificationSettingsBrief()
            {
                Id = notificationSetting.ID,
                NotificationType = (int) notificationSetting.NotificationType,
                NotifySuccess = notificationSetting.NotifySuccess,
                NotifyWarnings = notificationSetting.NotifyWarnings,
                NotifyFailure = notificationSetting.NotifyFailure,
                NotifyRestoreSuccess = notificationSetting.NotifyRestoreSuccess,
                NotifyRestoreFailure = notificationSetting.NotifyRestoreFailure,
                NotifyErrorMessage = notificationSetting.NotifyErrorMessage,
                SendAsDailyDigest = notificationSetting.SendAsDailyDigest,
                TriggerTime = string.Format("{0}:{1}", notificationSetting.SendAsDailyDigestHour.ToString("00"), notificationSetting.SendAsDailyDigestMinute.ToString("00")),
                SendStatusEmail = notificationSetting.SendStatusEmail,
                StatusEmailTriggerTime = string.Format("{0}:{1}", notificationSetting.StatusEmailTriggerHour.Value.ToString("00"), notificationSetting.StatusEmailTriggerMinute.Value.ToString("00"))
            };

            // A null or empty server list leaves every server and credential field at the DTO's
            // defaults. Any server after the first is ignored.
            if (notificationSetting.NotificationServers != null && notificationSetting.NotificationServers.Any())
            {
                switch (notificationSetting.NotificationType)
                {
                    case NotificationType.Email:
                        // This is a direct cast, so an Email setting whose first server is of
                        // another type throws InvalidCastException.
                        var emailServer = (EmailNotificationServer)notificationSetting.NotificationServers.First();

                        notificationSettingBrief.NotificationServerId = emailServer.ID;
                        notificationSettingBrief.SmtpEnableSsl = emailServer.SmtpEnableSsl;
                        notificationSettingBrief.SmtpFrom = emailServer.SmtpFrom;
                        notificationSettingBrief.SmtpPort = emailServer.SmtpPort;
                        notificationSettingBrief.SmtpRecipients = emailServer.SmtpRecipients;
                        notificationSettingBrief.SmtpServer = emailServer.SmtpServer;

                        //Credentials
                        if (emailServer.SmtpCredential != null)
                        {
                            notificationSettingBrief.CredentialsId = emailServer.SmtpCredential.ID;
                            notificationSettingBrief.Username = emailServer.SmtpCredential.Username;
                            notificationSettingBrief.Password = emailServer.SmtpCredential.Password;
                            // This flag becomes true only here. MapNotificationSetting creates an
                            // SMTP credential only when it is true.
                            notificationSettingBrief.SmtpRequiresAuthentication = true;
                        }
                        break;
                    // The event-log branch copies only the server id and host address.
                    // Notification types other than Email and EventLog fall through, so no server
                    // fields are set.
                    case NotificationType.EventLog:
                        var eventLogNotificationServer = (EventLogNotificationServer)notificationSetting.NotificationServers.First();

                        notificationSettingBrief.NotificationServerId = eventLogNotificationServer.ID;
                        notificationSettingBrief.HostAddress = eventLogNotificationServer.HostAddress;

                        //Credentials
                        if (eventLogNotificationServer.HostCredential != null)
                        {
                            // A host credential marks the event log as remote.
                            // MapNotificationSetting reads RemoteEventLog to decide whether to
                            // build a NetworkCredential.
                            notificationSettingBrief.RemoteEventLog = true;

                            notificationSettingBrief.CredentialsId = eventLogNotificationServer.HostCredential.ID;
                            notificationSettingBrief.Domain = eventLogNotificationServer.HostCredential.Domain;
                            notificationSettingBrief.Username = eventLogNotificationServer.HostCredential.Username;
                            notificationSettingBrief.Password = eventLogNotificationServer.HostCredential.Password;
                        }
                        break;
                }
            }

            return notificationSettingBrief;
        }

        /// <summary>
        /// The time strings must have the form "H:M" with numeric parts: "07:05" splits into "07"
        /// and "05", which become 7 and 5. A null string throws NullReferenceException, a string
        /// without a colon throws IndexOutOfRangeException, and a non-numeric part throws
        /// FormatException.
        /// </summary>
        public static NotificationSetting MapNotificationSetting(Interface.Dto.NotificationSettingsBrief notificationSettingsBrief)
        {
            var notificationSetting = new NotificationSetting
            {
                ID = notificationSettingsBrief.Id,
                NotificationType = (NotificationType)notificationSettingsBrief.NotificationType,
                NotifySuccess = notificationSettingsBrief.NotifySuccess,
                NotifyWarnings = notificationSettingsBrief.NotifyWarnings,
                NotifyFailure = notificationSettingsBrief.NotifyFailure,
                NotifyRestoreSuccess = notificationSettingsBrief.NotifyRestoreSuccess,
                NotifyRestoreFailure = notificationSettingsBrief.NotifyRestoreFailure,
                NotifyErrorMessage = notificationSettingsBrief.NotifyErrorMessage,
                SendAsDailyDigest = notificationSettingsBrief.SendAsDailyDigest,
                SendAsDailyDigestHour = Convert.ToInt32(notificationSettingsBrief.TriggerTime.Split(':')[0]),
                SendAsDailyDigestMinute = Convert.ToInt32(notificationSettingsBrief.TriggerTime.Split(':')[1]),
                SendStatusEmail = notificationSettingsBrief.SendStatusEmail,
                StatusEmailTriggerHour = Convert.ToInt32(notificationSettingsBrief.StatusEmailTriggerTime.Split(':')[0]),
                StatusEmailTriggerMinute = Convert.ToInt32(notificationSettingsBrief.StatusEmailTriggerTime.Split(':')[1])
            };

            // For types other than Email and EventLog, NotificationServers is left as the new
            // NotificationSetting initialises it.
            switch (notificationSetting.NotificationType)
            {
                case NotificationType.Email:
                    var server = new EmailNotificationServer
                    {
                        ID = notificationSettingsBrief.NotificationServerId,
                        SmtpEnableSsl = notificationSettingsBrief.SmtpEnableSsl,
                        SmtpFrom = notificationSettingsBrief.SmtpFrom,
                        SmtpPort = notificationSettingsBrief.SmtpPort,
                        SmtpRecipients = notificationSettingsBrief.SmtpRecipients,
                        SmtpServer = notificationSettingsBrief.SmtpServer
                    };

                    // The credential takes its id, username and password from the brief. With the
                    // flag off, SmtpCredential stays unset even if a username was supplied.
                    if (notificationSettingsBrief.SmtpRequiresAuthentication)
                    {
                        server.SmtpCredential = new Vmb.SharedContracts.Data.Config.UserAccountCredential(notificationSettingsBrief.CredentialsId, notificationSettingsBrief.Username, notificationSettingsBrief.Password);
                    }

                    // Exactly one server goes into the list, which matches Map reading only the
                    // first one.
                    notificationSetting.NotificationServers = new System.Collections.Generic.List<NotificationServer> {server};
                    break;
                case NotificationType.EventLog:
                    var eventLogServer = new EventLogNotificationServer { ID = notificationSettingsBrief.NotificationServerId, HostAddress = notificationSettingsBrief.HostAddress };

                    // A NetworkCredential also carries the domain, which the SMTP credential does
                    // not.
                    if (notificationSettingsBrief.RemoteEventLog)
                    {
                        eventLogServer.HostCredential = new Vmb.SharedContracts.Data.Config.NetworkCredential(notificationSettingsBrief.CredentialsId, notificationSettingsBrief.Username, notificationSettingsBrief.Password, notificationSettingsBrief.Domain);
                    }
                    notificationSetting.NotificationServers = new System.Collections.Generic.List<NotificationServer> { eventLogServer };
                    break;
            }

            return notificationSetting;
        }
    }
}
