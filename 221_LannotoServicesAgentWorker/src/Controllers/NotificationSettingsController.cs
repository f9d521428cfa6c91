/*
 * Serves the api/NotificationSettings endpoints, which read, create, update, test and reload
 * notification settings by passing each request to IAgentService. Each action converts between the
 * client's NotificationSettingsBrief DTOs and service-side settings through
 * NotificationSettingMapper. It then reads the service status from ServiceReturn.ReturnResult,
 * along with any out values. On success it answers through MapSuccess with a JSON or
 * "True"/"False" payload, and otherwise through MapFail with a message ID. Any exception is
 * caught, traced and turned into a failure under its own message ID, separate from the one used
 * when the service reports failure. Create and update expect one JSON body holding both an
 * emailNotificationSettingsBrief and an eventLogNotificationSettingsBrief property, and send the
 * two mapped settings to the service in a single call.
 */
namespace Lannoto.Services.Agent.Worker.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Web.Http;
    using Common.Tracing;
    using Contracts.Data.Config;
    using Contracts.Data.Services;
    using Contracts.Interfaces.Branding;
    using Contracts.Interfaces.Config;
    using Contracts.Interfaces.Logging;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Resources.Strings;
    using Services.Agent.Interface;
    using Services.Agent.Worker.Attributes;
    using Services.Agent.Worker.Helpers;
    using Services.Agent.Worker.Mappers;

    [RoutePrefix("api/NotificationSettings")]
    public class NotificationSettingsController : BaseController
    {
        private readonly IAgentService agentService;
        private readonly IConfig config;
        private readonly IProductBrandManager productBrandManager;

        /// <summary>
        /// Dependencies are supplied by the caller and stored unchanged.
        /// </summary>
        public NotificationSettingsController(
            IAgentService agentService,
            IConfig config,
            IProductBrandManager productBrandManager)
        {
            this.agentService = agentService;
            this.config = config;
            this.productBrandManager = productBrandManager;
        }

        /// <summary>
        /// Returns one setting for the given type. When the service succeeds but has no stored
        /// setting, it builds a default, so a successful response always carries an object.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetNotificationSettings/{notificationType}")]
        public IHttpActionResult GetNotificationSettings(int notificationType)
        {
            try
            {
                NotificationSetting nfs;
                var ret = this.agentService.ConfigGetNotificationSettings(
                    notificationType,
                    out nfs);

                if (ret.ReturnResult == ServiceReturnResult.Success)
                {
                    if (nfs == null)
                    {
                        // The int is cast to NotificationType without a range check, so a value
                        // with no named member still passes through unchanged.
                        nfs = new NotificationSetting
                                  {
                                      NotificationType =
                                          (NotificationType)notificationType
                                  };

                        // Only an Email default turns on all four notify flags. Every other type
                        // keeps whatever defaults NotificationSetting itself gives it.
                        if (nfs.NotificationType == NotificationType.Email)
                        {
                            nfs.NotifySuccess = true;
                            nfs.NotifyFailure = true;
                            nfs.NotifyWarnings = true;
                            nfs.NotifyRestoreSuccess = true;
                        }
                    }

                    return this.MapSuccess(JsonConvert.SerializeObject(NotificationSettingMapper.Map(nfs)));
                }

                // Any non-Success status is passed through as the failure code, and no default is
                // built.
                return this.MapFail("ALTERR_USERINTERFACESERVICE_268", ret.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception exception)
            {
                // The exception is recorded through Tracer.Info and the caller gets a generic
                // Error result.
                Tracer.Info(string.Empty, exception, this, "GetNotificationSettings");
                return this.MapFail("ALTERR_USERINTERFACESERVICE_269", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// If either property is missing from the body, the JObject indexer yields null and the
        /// ToObject call throws. The catch block then reports the failure.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("CreateNotificationSettings")]
        public IHttpActionResult CreateNotificationSettings([FromBody] JObject merged)
        {
            try
            {
                var emailNotificationSettingsBrief =
                    merged["emailNotificationSettingsBrief"].ToObject<Contracts.Dto.NotificationSettingsBrief>();

                var eventLogNotificationSettingsBrief =
                    merged["eventLogNotificationSettingsBrief"].ToObject<Contracts.Dto.NotificationSettingsBrief>();

                string settingIdString;
                string settingIdLogEntry;
                
                // Both settings are created in one service call, which returns one ID for each.
                var ret = this.agentService.ConfigCreateNotificationSetting(
                                                                                NotificationSettingMapper
                                                                                    .MapNotificationSetting(
                                                                                        emailNotificationSettingsBrief),
                                                                                NotificationSettingMapper
                                                                                    .MapNotificationSetting(
                                                                                        eventLogNotificationSettingsBrief),
                                                                                out settingIdString,
                                                                                out settingIdLogEntry);

                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    return this.MapFail("ALTERR_USERINTERFACESERVICE_270", ret.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // Newtonsoft serializes this pair as an object with Key set to the email setting
                // ID and Value set to the event-log setting ID. For example, IDs "a" and "b" give
                // {"Key":"a","Value":"b"}.
                var res = new KeyValuePair<string, string>(settingIdString, settingIdLogEntry);
                return this.MapSuccess(JsonConvert.SerializeObject(res));
            }
            catch (Exception exception)
            {
                Tracer.Info(string.Empty, exception, this, "CreateNotificationSettings");
                return this.MapFail("ALTERR_USERINTERFACESERVICE_271", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Takes the same two-property body as create and saves both settings in one call.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("UpdateNotificationSettings")]
        public IHttpActionResult UpdateNotificationSettings([FromBody] JObject merged)
        {
            try
            {
                var emailNotificationSettingsBrief =
                    merged["emailNotificationSettingsBrief"].ToObject<Contracts.Dto.NotificationSettingsBrief>();

                var eventLogNotificationSettingsBrief =
                    merged["eventLogNotificationSettingsBrief"].ToObject<Contracts.Dto.NotificationSettingsBrief>();

                ServiceReturn ret = null;
                var updated = false;

                ret = this.agentService.ConfigUpdateNotificationSetting(
                                                                            NotificationSettingMapper
                                                                                .MapNotificationSetting(
                                                                                    emailNotificationSettingsBrief),
                                                                            NotificationSettingMapper
                                                                                .MapNotificationSetting(
                                                                                    eventLogNotificationSettingsBrief),
                                                                            out updated);

                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    return this.MapFail("ALTERR_USERINTERFACESERVICE_272", ret.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // The result is "True" or "False" from bool.ToString. A successful service call
                // with updated false is still a success response.
                return this.MapSuccess(updated.ToString());
            }
            catch (Exception exception)
            {
                Tracer.Info(string.Empty, exception, this, "UpdateNotificationSettings");
                return this.MapFail("ALTERR_USERINTERFACESERVICE_273", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Sends one test email using settings mapped from the request body. The subject is the
        /// brand's product name, a space, then the test-email string.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("SendTestEmail")]
        public IHttpActionResult SendTestEmail([FromBody] Contracts.Dto.NotificationSettingsBrief notificationSettingsBrief)
        {
            try
            {
                ServiceReturn ret = null;
                var sendSuccess = false;
                string errorMessage;

                ret = this.agentService.SendEmail(
                    string.Empty,
                    NotificationSettingMapper.MapNotificationSetting(notificationSettingsBrief),
                    this.productBrandManager.ProductName + " " + UiStrings.str_Test_Email,
                    UiStrings.str_This_is_test_email,
                    false,
                    0,
                    new List<string>(),
                    out sendSuccess,
                    out errorMessage);

                // A send is a failure if either the service call fails or it reports that nothing
                // was sent.
                if (ret.ReturnResult != ServiceReturnResult.Success || !sendSuccess)
                {
                    // If the service returned Success but sendSuccess is false, Error is
                    // substituted, so the failure never carries a Success code.
                    return this.MapFail("ALTERR_USERINTERFACESERVICE_274", ret.ReturnResult == ServiceReturnResult.Success ? ServiceReturnResult.Error : ret.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                return this.MapSuccess(sendSuccess.ToString());
            }
            catch (Exception exception)
            {
                Tracer.Info(string.Empty, exception, this, "SendTestEmail");
                return this.MapFail("ALTERR_USERINTERFACESERVICE_275", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Asks the agent to reload its notification settings. The request succeeds only when both
        /// the service status and the reload flag indicate success.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("ReloadNotificationSettings")]
        public IHttpActionResult ReloadNotificationSettings()
        {
            try
            {
                var reloadSuccess = false;

                var ret = this.agentService.ReloadNotificationSettings(
                    string.Empty,
                    out reloadSuccess);

                if (ret.ReturnResult == ServiceReturnResult.Success
                    && reloadSuccess)
                {
                    return this.MapSuccess(reloadSuccess.ToString());
                }

                return this.MapFail("ALTERR_USERINTERFACESERVICE_276", ret.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception exception)
            {
                Tracer.Info(string.Empty, exception, this, "ReloadNotificationSettings");
                return this.MapFail("ALTERR_USERINTERFACESERVICE_277", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
    }
}
