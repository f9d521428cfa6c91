/*
 * Converts notification settings between the stored NotificationSetting model and the flat
 * NotificationSettingsBrief, in both directions. Map fills in missing status-email times, formats
 * each hour and minute pair as an "HH:mm" string, and copies the fields of the first notification
 * server, choosing email or event-log fields by NotificationType. MapNotificationSetting parses
 * those strings back and builds a one-element server list of the matching type. It creates a
 * credential only when the brief's SmtpRequiresAuthentication or RemoteEventLog flag is set. Map
 * sets those two flags from whether a credential is present, so the presence of a credential
 * carries through a round trip.
 */
namespace Lannoto.Services.Agent.Worker.Mappers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Lannoto.Contracts.Dto;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using HashType = Lannoto.Vmb.SharedContracts.Data.Config.HashType;
    using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
    using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;
	
    public static class NotificationSettingMapper
    {
        /// <summary>
        /// Throws on a null setting. The two default assignments below write to the object passed
        /// in, so the caller's setting also holds 8 and 0 after the call, not just the returned
        /// brief.
        /// </summary>
        public static NotificationSettingsBrief Map(NotificationSetting notificationSetting)
        {
            if (!notificationSetting.StatusEmailTriggerHour.HasValue)
            {
                notificationSetting.StatusEmailTriggerHour = 8; // Default at 8 AM
            }

            if (!notificationSetting.StatusEmailTriggerMinute.HasValue)
            {
                notificationSetting.StatusEmailTriggerMinute = 0; // Default at 00min
            }

            // Times are formatted with "00", so an hour of 7 and a minute of 5 become "07:05", and
            // with both status-email defaults applied the status time is "08:00". The .Value reads
            // cannot throw, because the checks above have already filled any missing hour or
            // minute.
            var notificationSettingsBrief =  new NotificationSettingsBrief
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
                TriggerTime = $"{notificationSetting.SendAsDailyDigestHour.ToString("00")}:{notificationSetting.SendAsDailyDigestMinute.ToString("00")}",
                SendStatusEmail = notificationSetting.SendStatusEmail,
                StatusEmailTriggerTime = $"{notificationSetting.StatusEmailTriggerHour.Value.ToString("00")}:{notificationSetting.StatusEmailTriggerMinute.Value.ToString("00")}"
            };
            // With a null or empty server list, every server and credential field of the brief
            // stays at its default. Only the first server is read, and any others are ignored.
            if (notificationSetting.NotificationServers != null
                && notificationSetting.NotificationServers.Any())
            {

                // NotificationType values other than Email and EventLog match no case, so no
                // server fields are copied for them.
                switch (notificationSetting.NotificationType)
                {
                    case NotificationType.Email:
                        // The first server must be an EmailNotificationServer here; a server of
                        // any other type makes this cast throw InvalidCastException.
                        var emailNotificationServer =
                            (EmailNotificationServer) notificationSetting.NotificationServers.First();
                        notificationSettingsBrief.NotificationServerId = emailNotificationServer.ID;
                        notificationSettingsBrief.SmtpEnableSsl = emailNotificationServer.SmtpEnableSsl;
                        notificationSettingsBrief.SmtpFrom = emailNotificationServer.SmtpFrom;
                        notificationSettingsBrief.SmtpPort = emailNotificationServer.SmtpPort;
                        notificationSettingsBrief.SmtpRecipients = emailNotificationServer.SmtpRecipients;
                        notificationSettingsBrief.SmtpServer = emailNotificationServer.SmtpServer;
                        // SmtpRequiresAuthentication becomes true only when a credential exists.
                        // With no credential, it and the credential fields keep the brief's
                        // defaults, and MapNotificationSetting reads this flag to decide whether
                        // to rebuild the credential.
                        if (emailNotificationServer.SmtpCredential != null)
                        {
                            notificationSettingsBrief.CredentialsId = emailNotificationServer.SmtpCredential.ID;
                            notificationSettingsBrief.Username = emailNotificationServer.SmtpCredential.Username;
                            notificationSettingsBrief.Password = emailNotificationServer.SmtpCredential.Password;
                            notificationSettingsBrief.SmtpRequiresAuthentication = true;
                        }
                        break;
                    case NotificationType.EventLog:
                        // As in the email case, this cast throws if the first server is not an
                        // EventLogNotificationServer.
                        var eventLogNotificationServer =
                            (EventLogNotificationServer) notificationSetting.NotificationServers.First();
                        notificationSettingsBrief.NotificationServerId = eventLogNotificationServer.ID;
                        notificationSettingsBrief.HostAddress = eventLogNotificationServer.HostAddress;
                        // A host credential marks the event log as remote. RemoteEventLog is the
                        // flag MapNotificationSetting uses to recreate a NetworkCredential,
                        // including Domain, which the email branch never fills.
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
        /// Each time string is split on ':' and both parts are parsed, so "07:05" yields hour 7 and
        /// minute 5. A null time string throws NullReferenceException, a string with no colon
        /// throws IndexOutOfRangeException, and a non-numeric part throws FormatException.
        /// </summary>
        public static NotificationSetting MapNotificationSetting(NotificationSettingsBrief notificationSettingsBrief)
        {
            var notificationSetting = new NotificationSetting
            {
                ID = notificationSettingsBrief.Id,
                NotificationType = (NotificationType) notificationSettingsBrief.NotificationType,
                NotifySuccess = notificationSettingsBrief.NotifySuccess,
                NotifyWarnings = notificationSettingsBrief.NotifyWarnings,
                NotifyFailure = notificationSettingsBrief.NotifyFailure,
                NotifyRestoreSuccess = notificationSettingsBrief.NotifyRestoreSuccess,
                NotifyRestoreFailure = notificationSettingsBrief.NotifyRestoreFailure,
                NotifyErrorMessage = notificationSettingsBrief.NotifyErrorMessage,
                SendAsDailyDigest = notificationSettingsBrief.SendAsDailyDigest,
                SendAsDailyDigestHour = Int32.Parse(notificationSettingsBrief.TriggerTime.Split(':')[0]),
                SendAsDailyDigestMinute = Int32.Parse(notificationSettingsBrief.TriggerTime.Split(':')[1]),
                SendStatusEmail = notificationSettingsBrief.SendStatusEmail,
                StatusEmailTriggerHour = Int32.Parse(notificationSettingsBrief.StatusEmailTriggerTime.Split(':')[0]),
                StatusEmailTriggerMinute = Int32.Parse(notificationSettingsBrief.StatusEmailTriggerTime.Split(':')[1])
            };

            // Only Email and EventLog get a server list; for any other type, NotificationServers
            // keeps whatever the new NotificationSetting starts with.
            switch (notificationSetting.NotificationType)
            {
                case NotificationType.Email:
                    var emailNotificationServer = new EmailNotificationServer
                    {
                        ID = notificationSettingsBrief.NotificationServerId,
                        SmtpEnableSsl = notificationSettingsBrief.SmtpEnableSsl,
                        SmtpFrom = notificationSettingsBrief.SmtpFrom,
                        SmtpPort =  notificationSettingsBrief.SmtpPort,
                        SmtpRecipients = notificationSettingsBrief.SmtpRecipients,
                        SmtpServer = notificationSettingsBrief.SmtpServer
                    };

                    // Without this flag the server gets no credential, even if Username and
                    // Password are filled in. When the flag is set, the brief's password is handed
                    // over flagged as clear text, with HashType.Unknown and zero iterations.
                    if (notificationSettingsBrief.SmtpRequiresAuthentication)
                    {
                        emailNotificationServer.SmtpCredential = new UserAccountCredential(
                            notificationSettingsBrief.CredentialsId, 
                            notificationSettingsBrief.Username, 
                            notificationSettingsBrief.Password, 
                            hashtype: HashType.Unknown,
                            hashiterations:0,
                            passwordcleartext: true);
                    }
                    // The list holds only this one server, which matches Map reading only the
                    // first.
                    notificationSetting.NotificationServers = new List<NotificationServer> {emailNotificationServer};
                    break;
                case NotificationType.EventLog:
                    var eventLogNotificationServer = new EventLogNotificationServer
                    {
                        ID = notificationSettingsBrief.NotificationServerId,
                        HostAddress = notificationSettingsBrief.HostAddress
                    };
                    // The brief's credential fields are ignored unless RemoteEventLog is true,
                    // which leaves HostCredential unset for a local event log.
                    if (notificationSettingsBrief.RemoteEventLog)
                    {
                        eventLogNotificationServer.HostCredential = new NetworkCredential(
                            notificationSettingsBrief.CredentialsId,
                            notificationSettingsBrief.Username,
                            notificationSettingsBrief.Password,
                            notificationSettingsBrief.Domain);
                    }
                    notificationSetting.NotificationServers = new List<NotificationServer> {eventLogNotificationServer};
                    break;
            }

            return notificationSetting;
        }

    }
}
