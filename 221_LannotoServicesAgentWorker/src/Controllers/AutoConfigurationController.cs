/*
 * Serves HTTP endpoints that read and change the auto-configuration globals. Writes go through the
 * agent service: setting the enabled flag, updating the stored settings and turning
 * auto-configuration off. Reads open a config unit of work directly and return JSON-serialized
 * briefs. Every endpoint catches exceptions, traces them and maps them to a page-alert failure,
 * using code 547 for reads and 548 for writes. The set and turn-off flows chain two service calls
 * and succeed only when both the service result and the updated-global flag agree.
 */
using System;
using System.Web.Http;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Newtonsoft.Json;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/autoconfig")]
    public class AutoConfigurationController : BaseController
    {
        /// <summary>
        /// Performs every write in this controller.
        /// </summary>
        private readonly IAgentService agentService;
        /// <summary>
        /// Opens the units of work that the two read endpoints use.
        /// </summary>
        private readonly IConfig config;

        public AutoConfigurationController(IAgentService agentService, IConfig config)
        {
            this.agentService = agentService;
            this.config = config;
        }

        /// <summary>
        /// Stores the status as text in the AutoConfigurationEnabled global, with no check that it
        /// is 0 or 1. A status of 0 also turns auto-configuration off without credentials. For
        /// example, status 1 only sets the global, and it succeeds when that call returns Success
        /// with updatedGlobal true.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("AutoConfigurationSetGlobal/{status}")]
        public IHttpActionResult AutoConfigurationSetGlobal(int status)
        {

            try
            {
                ServiceReturn serviceReturn = null;

                serviceReturn = agentService.ConfigSetGlobalValue(
                    string.Empty,
                    new Global
                    {
                        Key = Globals.AutoConfigurationEnabled,
                        Value = status.ToString()
                    }, out bool updatedGlobal);

                // The turn-off call overwrites both serviceReturn and updatedGlobal, so the final
                // check at the end reflects the turn-off call.
                if (status == 0)
                {
                    //AUTO CONFIGURATION DISABLED CASE
                    serviceReturn = agentService.ConfigTurnOffAutoConfiguration(out updatedGlobal, false);

                    // Any failure here is reported as a generic Error rather than the service's
                    // own result.
                    if (!updatedGlobal || serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        return MapFail("ALTERR_USERINTERFACESERVICE_548", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                    }
                }

                // For a nonzero status both values come from the set call, and a failure passes
                // the service's result code through.
                return serviceReturn.ReturnResult == ServiceReturnResult.Success && updatedGlobal == true ? 
                    MapSuccess(string.Empty) : 
                    MapFail("ALTERR_USERINTERFACESERVICE_548", serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                // Exceptions are traced at Info level, and the caller sees only the 548 alert.
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_548", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }


        /// <summary>
        /// Returns only the enabled state, serialized as a brief. Unlike the other endpoints, it
        /// carries no JsonWebToken attribute.
        /// </summary>
        [HttpGet]
        [Route("AutoConfigurationGetCurrentGlobals")]
        public IHttpActionResult AutoConfigurationGetCurrentGlobals()
        {
            try
            {
                var autoConfigBrief = new AutoConfigurationSettingBrief();

                // The unit of work is disposed before serialization, so only the read happens
                // inside it.
                using (var unitOfWork = config.GetConfigUow(true))
                {
                    autoConfigBrief.AutoConfigurationSettingEnabled = unitOfWork.Globals.GetState(Globals.AutoConfigurationEnabled);
                }

                return MapSuccess(JsonConvert.SerializeObject(autoConfigBrief));

            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_547", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Forwards the request brief to the service. On success it echoes the settings from the
        /// request rather than re-reading the stored values.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("AutoConfigurationSetConfigValues")]
        public IHttpActionResult AutoConfigurationSetConfig([FromBody] UpdateAutoConfigSettingsRequestBrief updateAutoConfigBrief)
        {
            try
            {
                ServiceReturn serviceReturn = null;

                serviceReturn = agentService.ConfigUpdateAutoConfiguration(updateAutoConfigBrief, out var updatedGlobal);

                return serviceReturn.ReturnResult != ServiceReturnResult.Success ? 
                    MapFail("ALTERR_USERINTERFACESERVICE_548", serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error) 
                    : MapSuccess(JsonConvert.SerializeObject(updateAutoConfigBrief.AutoConfigurationSettingBrief));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_548", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Turns auto-configuration off first, passing true and the challenge credentials. Only if
        /// that succeeds and reports an update does it write "0" to the enabled global, so the flag
        /// is cleared only after the turn-off has worked.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("TurnOffAutoConfig")]
        public IHttpActionResult TurnOffAutoConfig([FromBody] SecurityChallengeCredentialsBrief securityChallengeCredentialsBrief)
        {
            try
            {
                ServiceReturn serviceReturn = null;

                serviceReturn = agentService.ConfigTurnOffAutoConfiguration(out var updatedGlobal, true, securityChallengeCredentialsBrief);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success && updatedGlobal == true)
                {
                    serviceReturn = agentService.ConfigSetGlobalValue(
                    string.Empty,
                    new Global
                    {
                        Key = Globals.AutoConfigurationEnabled,
                        Value = "0"
                    }, out updatedGlobal);
                }

                // A failure of either step returns a generic Error.
                if (updatedGlobal == false || serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_548", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                return serviceReturn.ReturnResult != ServiceReturnResult.Success ?
                    MapFail("ALTERR_USERINTERFACESERVICE_548", serviceReturn.ReturnResult , ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error):  
                    MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_548", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Reads the AutoConfigurationValues global and returns its JSON. If no such global exists,
        /// it returns success with an empty string.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("AutoConfigurationGetConfigValues")]
        public IHttpActionResult AutoConfigurationGetConfig()
        {
            try
            {
                var currentSettingsBrief = new AutoConfigurationSettingsBrief();
                var autoConfigGlobal = new Global();

                using (var unitOfWork = config.GetConfigUow(true))
                {
                    autoConfigGlobal = unitOfWork.Globals.Get(Globals.AutoConfigurationValues);
                }

                if (autoConfigGlobal != null)
                {
                    // Round-tripping through the brief type keeps only the fields the brief
                    // defines. Malformed stored JSON throws and falls into the 547 handler.
                    currentSettingsBrief = JsonConvert.DeserializeObject<AutoConfigurationSettingsBrief>(autoConfigGlobal.Value);
                    return MapSuccess(JsonConvert.SerializeObject(currentSettingsBrief));
                }
                
                return MapSuccess(string.Empty);

            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_547", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
    }
}
