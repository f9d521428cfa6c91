/*
 * Exposes HTTP endpoints that read and store proxy settings through the injected agent service,
 * turning each service outcome into a success or failure response built by the base controller.
 * The read path maps the returned ProxyData and serializes it to JSON as the success payload. The
 * save path checks the posted body before calling the service and returns an empty success
 * payload. Each endpoint uses a single error code for all of its failures, whether from
 * validation, the service or an exception, so callers cannot tell these causes apart.
 */
using System;
using System.Web.Http;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Mappers.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Newtonsoft.Json;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/ProxySettings")]
    public class ProxySettingsController : BaseController
    {
        /// <summary>
        /// Agent service supplied through the constructor and used by both routes.
        /// </summary>
        readonly IAgentService agentService;
        public ProxySettingsController(IAgentService agentService)
            : base()
        {
            this.agentService = agentService;
        }

        #region Routes

        [Route("GetProxySettings")]
        [JsonWebToken(ignoreJwtValidation: true)]
        [HttpGet]
        public IHttpActionResult GetProxySettings()
        {
            try
            {
                // A null result and a non-success result are handled the same way, so a null
                // result is never dereferenced.
                ServiceReturn<ProxyData> result = agentService.GetProxySettings(String.Empty);

                if (result == null || result.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_493", ServiceReturnResult.Fail,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // The service data is converted with Map() before serialization, so the JSON sent
                // to the client has the mapped shape rather than ProxyData's own.
                return MapSuccess(JsonConvert.SerializeObject(result.ReturnData.Map()));
            }
            catch (Exception ex)
            {
                // The exception is traced with the action name before being turned into the
                // generic failure, so the cause appears only in the trace.
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this, "GetProxySettings");
                return MapFail("ALTERR_USERINTERFACESERVICE_493", ServiceReturnResult.Fail,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        [Route("SaveProxySettings")]
        [JsonWebToken(ignoreJwtValidation: true)]
        [HttpPost]
        public IHttpActionResult SaveProxySettings([FromBody]ProxyData proxyData)
        {
            try
            {
                // Web API binds a missing or unreadable request body as null, and this check
                // rejects it before any field is read.
                if (proxyData == null)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_494", ServiceReturnResult.Fail,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // Only the manual option requires an address: ManualProxy with an Ip of "   " is
                // rejected, while any other option passes whatever Ip holds.
                if (proxyData.Options == ProxyOptions.ManualProxy && string.IsNullOrWhiteSpace(proxyData.Ip))
                    return MapFail("ALTERR_USERINTERFACESERVICE_494", ServiceReturnResult.Fail,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

                ServiceReturn result = this.agentService.SaveProxySettings(string.Empty, proxyData);

                if (result == null || result.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_494", ServiceReturnResult.Fail,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                return MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this, "SaveProxySettings");
                return MapFail("ALTERR_USERINTERFACESERVICE_494", ServiceReturnResult.Fail,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
        #endregion
    }
}
