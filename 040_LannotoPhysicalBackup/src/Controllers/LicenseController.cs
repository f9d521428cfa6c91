/*
 * Exposes a POST endpoint that activates a license key through the agent service. On success it
 * rebuilds the session snapshot with the inherited GetSession and pushes it to the signaler.
 * Validation and activation failures become 400 responses with short error codes, and unexpected
 * exceptions are logged and answered with 500.
 */
using Lannoto.PhysicalBackup.Attributes;
using Lannoto.PhysicalBackup.Contracts.Data.Api.License;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Session;
using System;
using System.Web.Http;

namespace Lannoto.PhysicalBackup.Controllers
{
    [RoutePrefix("api/license")]
    public class LicenseController : BaseController
    {
        private readonly IAgentService agentService;
        private readonly ILogger logger;
        private readonly ISignaler signaler;
        private readonly ISessionProvider sessionProvider;
        private readonly IPublicRequestData publicRequestData;

        public LicenseController(IAgentService agentService, ILogger logger, ISignaler signaler, ISessionProvider sessionProvider, IPublicRequestData publicRequestData)
        {
            this.agentService = agentService;
            this.logger = logger;
            this.signaler = signaler;
            this.sessionProvider = sessionProvider;
            this.publicRequestData = publicRequestData;
        }

        [JsonWebToken]
        [Route("save/licensekey")]
        [HttpPost]
        public IHttpActionResult SaveLicenseKey([FromBody]LicenseKeyBrief key)
        {
            try
            {
                if (key.LicenseKey == null)
                {
                    return this.BadRequest("No_License_key");
                }
                // Activation counts as successful only when the returned reason is
                // CannotUseLicenseKeyReason.None; any other reason produces the Save_failed
                // response.
                var opResult = agentService.ActivateLicenseKey(key.LicenseKey);

                if (opResult.Data == CannotUseLicenseKeyReason.None)
                {
                    // If building or pushing the updated session fails, the error is logged here
                    // and the response is still 200, because activation has already succeeded at
                    // this point.
                    try
                    {
                        var session = GetSession(agentService, publicRequestData);

                        this.signaler.OnSessionUpdate(session);
                    }
                    catch(Exception ex)
                    {
                        this.logger.Error(ex.ToString());
                    }

                    return this.Ok();
                }

                return this.BadRequest("Save_failed");
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }
    }
}
