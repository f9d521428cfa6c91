/*
 * Sends ad-hoc emails and reloads notification settings for callers holding a valid session token.
 * Both public methods check the token first, report the outcome through out parameters, and wrap
 * any exception in an UnexpectedExceptionOccurred response. SendEmail uses the private Map to turn
 * a NotificationSetting into the SMTP settings the email provider expects. Map takes the SMTP
 * details from the first configured notification server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers.History;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.Pages;
using Lannoto.Contracts.Exceptions;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.HostingProcess.Mappers;
using Lannoto.HostingProcess.SubAgent.ServiceImplementation;
using Lannoto.SubAgent.Interface.Data;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Licensing;

namespace Lannoto.Agent.ServiceImplementation
{
    public partial class AgentService
    {
        /// <summary>
        /// Sends an email using the email provider.
        /// </summary>
        public AgentServiceReturn SendEmail(string sessionToken, NotificationSetting notificationSetting, string subject, string body, bool isHtml, int token, List<string> filesToAttach, out bool success, out string message)
        {
            // The out values are set before the try so callers get defined values even after a
            // rejected token or an exception.
            success = false;
            message = string.Empty;

            try
            {
                //Verify the session token
                if (!this.VerifySessionToken(sessionToken))
                {
                    // With an invalid token nothing is sent and success stays false.
                    return Response.Map(AgentServiceReturnResult.IndeterminatePleaseStartANewSessionAndReauthenticate, new Exception("ALTERR_AGENTSERVICE_340"), null, "");
                }

                // success and message come from the provider. The Successful result below only
                // means no exception was thrown, so callers must check success to know whether the
                // email went out.
                success = this.EmailProvider.SendEmail(this.Map(notificationSetting), subject, body, isHtml, token, filesToAttach, ref message, false);
                return Response.Map(AgentServiceReturnResult.Successful, null, null, "");
            }
            catch (Exception e)
            {
                // Any failure, including a bad cast or an invalid digest time inside Map, ends up
                // here with success still false.
                return Response.Map(AgentServiceReturnResult.UnexpectedExceptionOccurred, new Exception("ALTERR_AGENTSERVICE_160", e), null, "");
            }
        }

        /// <summary>
        /// Reload the notification settings..
        /// </summary>
        public AgentServiceReturn ReloadNotificationSettings(string sessionToken, out bool success)
        {
            // Stays false unless EnableNotifications runs and returns true.
            success = false;
            try
            {
                //Verify the session token
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.IndeterminatePleaseStartANewSessionAndReauthenticate, new Exception("ALTERR_AGENTSERVICE_341"), null, "");
                }

                // The returned result is Successful whenever no exception occurs; whether
                // notifications were enabled is reported only through success.
                success = this.NotificationProvider.EnableNotifications();
                return Response.Map(AgentServiceReturnResult.Successful, null, null, "");
            }
            catch (Exception e)
            {
                return Response.Map(AgentServiceReturnResult.UnexpectedExceptionOccurred, new Exception("ALTERR_AGENTSERVICE_161", e), null, "");
            }
        }

        /// <summary>
        /// Builds provider settings from the first notification server, which is expected to be an
        /// EmailNotificationServer.
        /// </summary>
        private NotificationProviderSettings Map(NotificationSetting notificationSetting)
        {
            // An empty server list gives null and falls through to defaults. A first server of
            // another type makes the cast throw InvalidCastException.
            EmailNotificationServer emailServer = (EmailNotificationServer)notificationSetting.NotificationServers.FirstOrDefault();

            if (emailServer == null)
            {
                // With no server configured, every SMTP and notify field keeps its default value.
                return new NotificationProviderSettings();
            }

            // The digest time is today's local date at the configured hour and minute, with
            // seconds zero; hour 7 and minute 30 give today at 07:30:00. An hour outside 0–23
            // makes the DateTime constructor throw. A missing credential yields empty user name
            // and password.
            return new NotificationProviderSettings
            {
                NotifyFailure = notificationSetting.NotifyFailure,
                NotifySuccess = notificationSetting.NotifySuccess,
                NotifyRestoreSuccess = notificationSetting.NotifyRestoreSuccess,
                SendAsDailyDigest = notificationSetting.SendAsDailyDigest,
                SendAsDailyDigestTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, notificationSetting.SendAsDailyDigestHour, notificationSetting.SendAsDailyDigestMinute, 0),
                SmtpEnableSSL = emailServer.SmtpEnableSsl,
                SmtpFrom = emailServer.SmtpFrom,
                SmtpPort = emailServer.SmtpPort,
                SmtpUserName = emailServer.SmtpCredential == null ? string.Empty : emailServer.SmtpCredential.Username,
                SmtpPasswordEncrypted = emailServer.SmtpCredential == null ? string.Empty : emailServer.SmtpCredential.Password,
                SmtpServer = emailServer.SmtpServer,
                SmtpRecipients = emailServer.SmtpRecipients
            };
        }
    }
}
