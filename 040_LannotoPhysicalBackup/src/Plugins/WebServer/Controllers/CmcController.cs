/*
 * Serves the authenticated "api/cmc" endpoints, which fetch or cache MSP details and register,
 * unregister, reconnect or report the CMC connection state. Each action first passes
 * JsonWebTokenAttribute and then calls one IAgentService method. A Successful outcome becomes 200,
 * carrying the result's Data where there is any. Any other outcome, or any exception (which is
 * logged), becomes a bare 500, so callers never see the failure reason.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using Lannoto.PhysicalBackup.Attributes;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Contracts.Mappers;
using Lannoto.PhysicalBackup.Controllers;

namespace Lannoto.PhysicalBackup.Plugins.WebServer.Controllers
{
    [RoutePrefix("api/cmc")]
    public class CmcController : BaseController
    {
        private readonly ILogger logger;
        private readonly IAgentService agentService;

        /// <summary>
        /// Both dependencies are required; a null argument throws at construction, so the actions
        /// never check them.
        /// </summary>
        public CmcController(ILogger logger, IAgentService agentService)
        {
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            if (agentService == null)
                throw new ArgumentNullException(nameof(agentService));

            this.logger = logger;
            this.agentService = agentService;
        }

        [Route("retrieve/msp-details")]
        [HttpPost]
        [JsonWebToken]
        public IHttpActionResult RetrieveMspDetails([FromBody] PhysicalServerAuthenticationDetailsBrief authenticationDetails)
        {
            try
            {
                var returnResult = this.agentService.GetMspDetails(authenticationDetails);

                if (returnResult.Outcome == Contracts.Data.Results.Outcome.Successful)
                    return Ok(returnResult.Data);

                // The specific non-success outcome is dropped here; every failure looks the same
                // to the client.
                return InternalServerError();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [Route("register/{customerEntityId}")]
        [HttpGet]
        [JsonWebToken]
        public IHttpActionResult Register([FromUri] string customerEntityId)
        {
            try
            {
                var returnResult = this.agentService.Register(customerEntityId);

                if (returnResult.Outcome == Contracts.Data.Results.Outcome.Successful)
                    return Ok(returnResult.Data);

                return InternalServerError();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [Route("retrieve/registration-status")]
        [HttpGet]
        [JsonWebToken]
        public IHttpActionResult RetrieveRegistrationStatus()
        {
            try
            {
                var msp = this.agentService.GetCachedMspDetails();
                var cmcConnState = this.agentService.GetCmcConnectionState();
                // Both lookups must succeed. If either the cached MSP details or the connection
                // state fails, the client gets 500 even when the other result is available.
                if (msp.Outcome == Contracts.Data.Results.Outcome.Successful && cmcConnState.Outcome == Contracts.Data.Results.Outcome.Successful)
                    return Ok(CmcMapper.ToCmcRegistrationStatus(msp.Data, cmcConnState.Data));
                return InternalServerError();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [Route("retrieve/cached-msp-details")]
        [HttpGet]
        [JsonWebToken]
        public IHttpActionResult RetrieveCachedMspDetails()
        {
            try
            {
                var returnResult = this.agentService.GetCachedMspDetails();

                if (returnResult.Outcome == Contracts.Data.Results.Outcome.Successful)
                    return Ok(returnResult.Data);

                return InternalServerError();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [Route("reconnect")]
        [HttpGet]
        [JsonWebToken]
        public IHttpActionResult Reconnect()
        {
            try
            {
                // No result is inspected, so Ok means only that ConnectToSocket returned without
                // throwing.
                this.agentService.ConnectToSocket();

                return Ok();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [Route("unregister")]
        [HttpGet]
        [JsonWebToken]
        public IHttpActionResult Unregister()
        {
            try
            {
                var returnResult = this.agentService.UnRegister();

                if (returnResult.Outcome == Contracts.Data.Results.Outcome.Successful)
                    return Ok();

                return InternalServerError();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }
    }
}
