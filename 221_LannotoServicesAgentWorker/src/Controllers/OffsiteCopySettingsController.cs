/*
 * Serves the api/OffsiteCopySettings endpoints, which read the offsite copy settings and switch
 * multiple offsite copies on or off through IAgentService. Each action uses the same MapSuccess
 * and MapFail result pattern as the other controllers. Exceptions are traced and reported as
 * failures.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Config;
using Newtonsoft.Json;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/OffsiteCopySettings")]
    public class OffsiteCopySettingsController : BaseController
    {
        private readonly IAgentService agentService;
        private readonly IConfig config;

        public OffsiteCopySettingsController(
            IAgentService agentService,
            IConfig config)
        {
            this.agentService = agentService;
            this.config = config;
        }

        [Route("GetOffsiteCopySettings")]
        [JsonWebToken(true)]
        [HttpGet]
        public IHttpActionResult GetOffsiteCopySettings()
        {
            try
            {
                OffsiteCopySetting setting = null;
                var ret = this.agentService.ConfigGetOffsiteCopySettings(out setting);

                // A null setting counts as a failure even when the service returns Success. No
                // default object is built.
                if (ret.ReturnResult == ServiceReturnResult.Success && setting != null)
                {
                    // The setting is converted to its brief form by ToOffsiteCopySettingsBrief
                    // before JSON serialization.
                    return this.MapSuccess(JsonConvert.SerializeObject(setting.ToOffsiteCopySettingsBrief()));
                }

                return this.MapFail("ALTERR_USERINTERFACESERVICE_510", ret.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception exception)
            {
                Tracer.Info(string.Empty, exception, this, "GetOffsiteCopySettings");
                // This reuses the service-failure message ID, so the client sees the same message
                // for both failure paths.
                return this.MapFail("ALTERR_USERINTERFACESERVICE_510", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// This GET changes state. The route segment is bound to a bool, such as "true" or "false".
        /// </summary>
        [Route("SetMultipleOffsiteCopiesEnabled/{multipleOffsiteCopiesEnabled}")]
        [JsonWebToken(true)]
        [HttpGet]
        public IHttpActionResult SetMultipleOffsiteCopiesEnabled(bool multipleOffsiteCopiesEnabled)
        {
            // The ID is chosen before the try block so that both the service-failure path and the
            // exception path report the message for the requested direction: true gives _511 and
            // false gives _512.
            var messageId = multipleOffsiteCopiesEnabled ?
                "ALTERR_USERINTERFACESERVICE_511" :
                "ALTERR_USERINTERFACESERVICE_512";

            try
            {
                var ret = this.agentService.ConfigSetMultipleOffsiteCopiesEnabled(multipleOffsiteCopiesEnabled);

                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    return this.MapFail(messageId, ret.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // Success carries an empty payload.
                return this.MapSuccess(string.Empty);
            }
            catch (Exception exception)
            {
                Tracer.Info(string.Empty, exception, this, "SetMultipleOffsiteCopiesEnabled");
                return this.MapFail(messageId, ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
    }
}
