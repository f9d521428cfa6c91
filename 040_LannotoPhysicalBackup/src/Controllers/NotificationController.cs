/*
 * Handles email notification settings: it saves them after checking the SMTP details, sends a test
 * email with mailbox settings supplied by the caller, and reads the stored settings back. Each
 * action converts between the API brief types and the agent's types through
 * EmailNotificationMapper and then calls the agent service. Any exception is logged and turned
 * into a 500 response. Unlike the other controllers, this one derives from ApiController directly.
 */
using Lannoto.PhysicalBackup.Attributes;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Notification;
using Lannoto.PhysicalBackup.Contracts.Data.Results;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Mappers;
using System;
using System.Web.Http;

namespace Lannoto.PhysicalBackup.Controllers
{
    [RoutePrefix("api/notification")]
    public class NotificationController : ApiController
    {
        private readonly IAgentService agentService;
        private readonly ILogger logger;

        public NotificationController(IAgentService agentService, ILogger logger)
        {
            this.agentService = agentService;
            this.logger = logger;
        }

        [JsonWebToken]
        [HttpPost]
        public IHttpActionResult SaveEmailNotificationSettings([FromBody]NotificationSettingsBrief<MailboxUnsafeSettingsBrief> notificationSettings)
        {
            try
            {
                if (notificationSettings == null)
                {
                    return this.BadRequest();
                }

                // SMTP details are checked only when a notification type other than Unknown is
                // chosen. With Unknown the settings go to the mapper without these checks. A blank
                // server or a port of 0 or below returns invalid_smtp_settings.
                if (notificationSettings.NotificationType != EmailNotificationsType.Unknown)
                {
                    if(notificationSettings.MailboxSettings == null
                        || String.IsNullOrWhiteSpace(notificationSettings.MailboxSettings.SmtpServer)
                        || notificationSettings.MailboxSettings.SmtpPort <= 0)
                    {
                        return this.BadRequest("invalid_smtp_settings");
                    }
                }

                // This block repeats the type test, so MailboxSettings is known to be non-null
                // here: the previous block already returned for a null value under the same
                // condition. Credentials are required only when RequireAuthentication is set, and
                // a blank user or password returns invalid_credentials.
                if (notificationSettings.NotificationType != EmailNotificationsType.Unknown)
                {
                    if (notificationSettings.MailboxSettings.RequireAuthentication)
                    {
                        if (String.IsNullOrWhiteSpace(notificationSettings.MailboxSettings.SmtpUser)
                        || String.IsNullOrWhiteSpace(notificationSettings.MailboxSettings.SmtpPassword))
                        {
                            return this.BadRequest("invalid_credentials");
                        }
                    }
                }

                var opResult = agentService.SaveEmailNotifcationSettings(EmailNotificationMapper.ToEmailNotifs(notificationSettings));

                // Only Outcome.Successful counts as saved; every other outcome returns
                // save_failed.
                if (opResult.Outcome == Outcome.Successful)
                {
                    return this.Ok();
                }

                return this.BadRequest("save_failed");
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("test")]
        [HttpPost]
        public IHttpActionResult TestEmail([FromBody]MailboxUnsafeSettingsBrief mailboxSettingsBrief)
        {
            try
            {
                if (mailboxSettingsBrief == null)
                {
                    return this.BadRequest();
                }

                var opResult = agentService.TestEmailNotification(EmailNotificationMapper.ToMailboxSettings(mailboxSettingsBrief));

                // The agent's result data is returned with 200 whatever the test outcome, so the
                // caller reads the result from the body rather than from the status code.
                return this.Ok(opResult.Data);
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }


        [JsonWebToken]
        [HttpGet]
        public IHttpActionResult GetEmailNotificationSettings()
        {
            try
            {
                var opResult = agentService.GetEmailNotifcationSettings();

                return this.Ok(EmailNotificationMapper.ToNotificationSettingsBrief(opResult.Data));
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }
    }
}
