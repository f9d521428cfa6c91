/*
 * Converts notification settings between the config contract and the flat
 * NotificationSettingsBrief the UI edits. The contract keeps a list of notification servers; the
 * brief flattens the first server's fields (SMTP settings for email, host address for event log)
 * together with its credential. The reverse mapping rebuilds a one-server list whose type follows
 * NotificationType. The digest time is one "hh:mm" string in the brief and separate hour and
 * minute integers in the contract, and whether a credential exists is carried in the brief by
 * SmtpRequiresAuthentication or RemoteEventLog.
 */
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.Contracts.Data.Config;
using System.Linq;

namespace Lannoto.UI.Service.Mappers
{
    public static class NotificationSettingMapper
    {
        public static NotificationSettingsBrief Map(NotificationSetting notificationSetting)
        {
            var notificationSettingsBrief = new NotificationSettingsBrief()
                {
                    Id = notificationSetting.ID,
                    NotificationType = (int)notificationSetting.NotificationType,
                    NotifySuccess = notificationSetting.NotifySuccess,
                    NotifyWarnings = notificationSetting.NotifyWarnings,
                    NotifyFailure = notificationSetting.NotifyFailure,
                    NotifyRestoreSuccess = notificationSetting.NotifyRestoreSuccess,
                    NotifyRestoreFailure = notificationSetting.NotifyRestoreFailure,
                    NotifyErrorMessage = notificationSetting.NotifyErrorMessage,
                    SendAsDailyDigest = notificationSetting.SendAsDailyDigest,
                    TriggerTime = string.Format("{0}:{1}", notificationSetting.SendAsDailyDigestHour.ToString("00"), notificationSetting.SendAsDailyDigestMinute.ToString("00"))
                };

            // With no servers, every server and credential field of the brief keeps its default.
            if (notificationSetting.NotificationServers != null && notificationSetting.NotificationServers.Any())
            {
                // Types other than Email and EventLog leave the server fields untouched.
                switch (notificationSetting.NotificationType)
                {
                    case NotificationType.Email:

                        // Only the first server is read; the cast throws InvalidCastException if
                        // it is not an EmailNotificationServer.
                        var emailNotificationServer = (EmailNotificationServer)notificationSetting.NotificationServers.First();

                        notificationSettingsBrief.NotificationServerId = emailNotificationServer.ID;
                        notificationSettingsBrief.SmtpEnableSsl = emailNotificationServer.SmtpEnableSsl;
                        notificationSettingsBrief.SmtpFrom = emailNotificationServer.SmtpFrom;
                        notificationSettingsBrief.SmtpPort = emailNotificationServer.SmtpPort;
                        notificationSettingsBrief.SmtpRecipients = emailNotificationServer.SmtpRecipients;
                        notificationSettingsBrief.SmtpServer = emailNotificationServer.SmtpServer;                        
                        // SmtpRequiresAuthentication is set true only here and otherwise keeps the
                        // brief's default, so the reverse mapping recreates the credential exactly
                        // when one existed.
                        if (emailNotificationServer.SmtpCredential != null)
                        {
                            notificationSettingsBrief.CredentialsId = emailNotificationServer.SmtpCredential.ID;
                            notificationSettingsBrief.Username = emailNotificationServer.SmtpCredential.Username;
                            notificationSettingsBrief.Password = emailNotificationServer.SmtpCredential.Password;
                            notificationSettingsBrief.SmtpRequiresAuthentication = true;
                        }

                        break;

                    case NotificationType.EventLog:

                        var eventLogNotificationServer = (EventLogNotificationServer)notificationSetting.NotificationServers.First();

                        notificationSettingsBrief.NotificationServerId = eventLogNotificationServer.ID;
                        notificationSettingsBrief.HostAddress = eventLogNotificationServer.HostAddress;

                        // RemoteEventLog likewise signals that a credential exists; without one
                        // the event-log entry has only its host address.
                        if (eventLogNotificationServer.HostCredential != null)
                        {
                            notificationSettingsBrief.RemoteEventLog = true;
                            notificationSettingsBrief.CredentialsId = eventLogNotificationServer.HostCredential.ID;
                            notificationSettingsBrief.Domain = eventLogNotificationServer.HostCredential.Domain;
                            notificationSettingsBrief.Username = eventLogNotificationServer.HostCredential.Username;
                            notificationSettingsBrief.Password = eventLogNotificationServer.HostCredential.Password;
                        }

                        break;
                }
            }

            return notificationSettingsBrief;
        }

        /// <summary>
        /// The reverse of Map: the flat brief becomes a setting with at most one server, chosen by
        /// NotificationType.
        /// </summary>
        public static NotificationSetting MapNotificationSetting(NotificationSettingsBrief notificationSettingsBrief)
        {
            var notificationSetting = new NotificationSetting()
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
                SendAsDailyDigestHour = int.Parse(notificationSettingsBrief.TriggerTime.Split(':')[0]),
                SendAsDailyDigestMinute = int.Parse(notificationSettingsBrief.TriggerTime.Split(':')[1]),
            };

            // For any other type NotificationServers is not assigned here.
            switch (notificationSetting.NotificationType)
            {
                case NotificationType.Email:

                    var emailNotificationServer = new EmailNotificationServer()
                    {
                        ID = notificationSettingsBrief.NotificationServerId,
                        SmtpEnableSsl = notificationSettingsBrief.SmtpEnableSsl,
                        SmtpFrom = notificationSettingsBrief.SmtpFrom,
                        SmtpPort = notificationSettingsBrief.SmtpPort,
                        SmtpRecipients = notificationSettingsBrief.SmtpRecipients,
                        SmtpServer = notificationSettingsBrief.SmtpServer,                        
                    };

                    // When the flag is off, any username and password in the brief are dropped and
                    // the server has no credential.
                    if (notificationSettingsBrief.SmtpRequiresAuthentication)
                    {
                        emailNotificationServer.SmtpCredential = new UserAccountCredential(notificationSettingsBrief.CredentialsId, notificationSettingsBrief.Username, notificationSettingsBrief.Password);
                    }

                    // The result always holds exactly this one server, whatever list the stored
                    // setting had before.
                    notificationSetting.NotificationServers = new System.Collections.Generic.List<NotificationServer>() { emailNotificationServer };

                    break;

                case NotificationType.EventLog:

                    var eventLogNotificationServer = new EventLogNotificationServer()
                    {
                        ID = notificationSettingsBrief.NotificationServerId,
                        HostAddress = notificationSettingsBrief.HostAddress,
                    };

                    // The domain is passed as the fourth argument; it is copied from the brief
                    // only for event-log credentials, not for SMTP ones.
                    if (notificationSettingsBrief.RemoteEventLog)
                    {
                        eventLogNotificationServer.HostCredential = new NetworkCredential(notificationSettingsBrief.CredentialsId, notificationSettingsBrief.Username, notificationSettingsBrief.Password, notificationSettingsBrief.Domain);
                    }

                    notificationSetting.NotificationServers = new System.Collections.Generic.List<NotificationServer>() { eventLogNotificationServer };

                    break;
            }

            return notificationSetting;
        }
    }
}
