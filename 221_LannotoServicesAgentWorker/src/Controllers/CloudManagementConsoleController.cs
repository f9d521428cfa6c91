/*
 * Exposes the cloud management console operations under api/cmc as HTTP endpoints, each a thin
 * wrapper over one IAgentService call made with an empty string as its first argument. Every
 * action follows the same shape: call the service, treat only ServiceReturnResult.Success as
 * success, and return MapSuccess with either an empty string or JSON text built with JsonConvert.
 * Otherwise it returns MapFail with a fixed ALTERR_USERINTERFACESERVICE code plus the service's
 * result. Any exception, including one from a null request body, is handed to Tracer.Info and
 * turned into MapFail with a code alone; for several actions this code differs from the one used
 * for a non-success result. MspSetGlobals and MspGetCurrentGlobals share the
 * "MSP_Connection_Status" global key, one writing it and the other reading it.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Dto;
using Lannoto.Services.Agent.Interface;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Web.Http;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Newtonsoft.Json.Linq;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/cmc")]
    public class CloudManagementConsoleController : BaseController
    {
        /// <summary>
        /// Single service dependency; every action routes through it and the controller holds no
        /// other state.
        /// </summary>
        private readonly IAgentService agentService;

        public CloudManagementConsoleController(IAgentService agentService)
        {
            this.agentService = agentService;
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("MspTestConnection")]
        public IHttpActionResult MspTestConnection([FromBody] MspCredentialBrief mspCredentials)
        {
            try
            {
                Contracts.Data.Services.ServiceReturn result = null;
                MspStatus mspStatus = null;
                // Only the portal key or username and the password are sent here; EntityId from
                // the same brief is not passed, unlike in MspConnect. mspStatus is filled by the
                // service and is read only on the success branch.
                result = agentService.MspTestConnection(string.Empty, mspCredentials.PortalKeyOrUsername, mspCredentials.Password, out mspStatus);
                if (result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    // The status is mapped to a connection brief and serialized to JSON text
                    // before it is handed to MapSuccess.
                    var connectionBrief = MspMapper.MapTestConnection(mspStatus);
                    var serializedObject = JsonConvert.SerializeObject(connectionBrief);
                    return MapSuccess(serializedObject);
                }
                else
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_411", result.ReturnResult);
                }
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(MspTestConnection));
                // A null body makes mspCredentials.PortalKeyOrUsername throw, so the request lands
                // here with the same 411 code but no service result.
                return MapFail("ALTERR_USERINTERFACESERVICE_411");
            }
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("MspConnect/{allowManagement}")]
        public IHttpActionResult MspConnect([FromBody] MspCredentialBrief mspCredentials, bool allowManagement)
        {
            try
            {
                Contracts.Data.Services.ServiceReturn result = null;

                // Templates are reset before the connect attempt and the reset's return value is
                // ignored, so the reset happens even when the connect that follows fails.
                agentService.ResetAllVirtualMachineTemplates(string.Empty);

                result = agentService.MspConnect(string.Empty, mspCredentials.EntityId, mspCredentials.PortalKeyOrUsername, mspCredentials.Password, allowManagement);
                if (result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    return MapSuccess(string.Empty);
                }
                else
                {
                    var cmcErrorCode = "ALTERR_USERINTERFACESERVICE_412";
                    // The default 412 code is swapped for 419 when any returned message item
                    // carries ALTERR_MSPAPICLIENTPROVIDER_003, compared case-insensitively, so an
                    // item with "alterr_mspapiclientprovider_003" also yields 419. A null
                    // ReturnMessage or Items would throw and end in the catch with 412.
                    var isEntityNotFoundOrAccessIssue = result.ReturnMessage.Items.Any(x => x.ErrorCode.Equals("ALTERR_MSPAPICLIENTPROVIDER_003", StringComparison.OrdinalIgnoreCase));
                    if (isEntityNotFoundOrAccessIssue)
                        cmcErrorCode = "ALTERR_USERINTERFACESERVICE_419";
                    return MapFail(cmcErrorCode, result.ReturnResult);
                }
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(MspConnect));
                return MapFail("ALTERR_USERINTERFACESERVICE_412");
            }
        }

        [JsonWebToken(true)]
        [HttpGet]
        [Route("MspSetGlobals/{currentConnectionStatus}")]
        public IHttpActionResult MspSetGlobals(int currentConnectionStatus)
        {
            try
            {
                Contracts.Data.Services.ServiceReturn result = null;
                bool globalReplaced = false;
                // The int status is stored as its decimal text under the key that
                // MspGetCurrentGlobals reads back; for example, 2 becomes "2".
                result = agentService.ConfigSetGlobalValue(string.Empty, new Contracts.Data.Config.Global
                {
                    Key = "MSP_Connection_Status",
                    Value = currentConnectionStatus.ToString()
                }, out globalReplaced);
                // Success needs both a Success result and globalReplaced; a Success result with
                // globalReplaced false still returns 413, passing Success as the result.
                if (result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success && globalReplaced)
                {
                    return MapSuccess(string.Empty);
                }
                else
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_413", result.ReturnResult);
                }
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(MspSetGlobals));
                // Exceptions use 414, distinct from the 413 of a failed or non-replacing write.
                return MapFail("ALTERR_USERINTERFACESERVICE_414");
            }
        }

        [JsonWebToken(true)]
        [HttpGet]
        [Route("MspGetCurrentGlobals")]
        public IHttpActionResult MspGetCurrentGlobals()
        {
            try
            {
                Contracts.Data.Services.ServiceReturn result = null;
                Contracts.Data.Config.Global global = null;
                result = agentService.ConfigGetGlobalValue(string.Empty, "MSP_Connection_Status", out global);
                if (result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    // A missing global yields null, which JsonConvert writes as the text null; a
                    // stored value 2 comes back as a JSON string literal, quotes included.
                    var value = global?.Value;
                    var serializedObject = JsonConvert.SerializeObject(value);
                    return MapSuccess(serializedObject);
                }
                else
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_415", result.ReturnResult);
                }
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(MspGetCurrentGlobals));
                return MapFail("ALTERR_USERINTERFACESERVICE_416");
            }
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("MspUnregister")]
        public IHttpActionResult MspUnregister([FromBody] SecurityChallengeCredentialsBrief securityChallengeCredentialsBrief)
        {
            try
            {
                // ToSecurityChallengeCredentials converts the request brief into the service's
                // credential type; a null body throws here and lands in the catch with 418.
                var result = agentService.MspUnregister(string.Empty, securityChallengeCredentialsBrief.ToSecurityChallengeCredentials());
                if (result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    return MapSuccess(string.Empty);
                }
                else
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_417", result.ReturnResult);
                }
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(MspUnregister));
                return MapFail("ALTERR_USERINTERFACESERVICE_418");
            }
        }

        [JsonWebToken(true)]
        [HttpGet]
        [Route("MspReconnect")]
        public IHttpActionResult MspReconnect()
        {
            try
            {
                // Non-success results use 434 and exceptions use 435.
                var result = agentService.MspReconnect(string.Empty);
                if (result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    return MapSuccess(string.Empty);
                }
                else
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_434", result.ReturnResult);
                }
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(MspReconnect));
                return MapFail("ALTERR_USERINTERFACESERVICE_435");
            }
        }

        [JsonWebToken(true)]
        [HttpGet]
        [Route("RetrieveRegisterWelcomeMessage")]
        public IHttpActionResult RetrieveRegisterWelcomeMessage()
        {
            try
            {
                Contracts.Data.Services.ServiceReturn result = null;
                bool isBeta = false;
                string message = string.Empty;
                result = agentService.MspRetrieveRegisterWelcomeMessage(string.Empty, out message, out isBeta);
                if (result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    // Both out values are wrapped in one CmcWelcomeMessageBrief, so the caller
                    // gets the message and the beta flag as a single JSON object.
                    var serializedObject = JsonConvert.SerializeObject(new CmcWelcomeMessageBrief { IsBeta = isBeta, Message = message });
                    return MapSuccess(serializedObject);
                }
                // Reached only when the result is not Success; the success branch has already
                // returned.
                return MapFail("ALTERR_USERINTERFACESERVICE_420", result.ReturnResult);
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(RetrieveRegisterWelcomeMessage));
                return MapFail("ALTERR_USERINTERFACESERVICE_421");
            }
        }
    }
}
