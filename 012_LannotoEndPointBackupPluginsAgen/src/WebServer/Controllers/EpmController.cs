/*
 * Lets a signed-in user view and change the agent's connection to a management server, all through
 * the core service agent. Each action maps a successful result to 200 with its data, and any other
 * outcome or exception to 500. Register adds a 406 for a rejected access key and rolls back the
 * saved key when reconnecting fails.
 */
using System;
using System.Net;
using System.Web.Http;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api.Epm;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Plugins.Agent.Attributes;
using Lannoto.EndPointBackup.Plugins.Agent.WebServer.Mappers;

namespace Lannoto.EndPointBackup.Plugins.Agent.WebServer.Controllers
{
    [RoutePrefix("api/epm")]
    public class EpmController : BaseController
    {
        private readonly ILogger logger;
        private readonly ICoreServiceAgent agentService;

        /// <summary>
        /// Throws at construction for missing dependencies instead of failing later inside an
        /// action.
        /// </summary>
        public EpmController(ILogger logger, ICoreServiceAgent agentService)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            if (agentService == null)
            {
                throw new ArgumentNullException("agentService");
            }

            this.logger = logger;
            this.agentService = agentService;
        }

        [Route("reconnect")]
        [HttpGet]
        [JsonWebToken]
        public IHttpActionResult Reconnect()
        {
            try
            {
                // The result of ReconnectToManager is ignored; 200 is returned unless the call
                // throws.
                this.agentService.ReconnectToManager(true);

                return this.Ok();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }

        [Route("retrieve/registration-status")]
        [HttpGet]
        [JsonWebToken]
        public IHttpActionResult RetrieveRegistrationStatus()
        {
            try
            {
                var regStatusResult = this.agentService.GetEpmConnectionState();
                if (regStatusResult.Outcome == Outcome.Success)
                {
                    // ToEpmRegistartionStatus converts the connection-state data into the shape
                    // this API returns.
                    return this.Ok(regStatusResult.Data.ToEpmRegistartionStatus());
                }

                return this.InternalServerError();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }

        [Route("retrieve/cached-msp-details")]
        [HttpGet]
        [JsonWebToken]
        public IHttpActionResult RetrieveCachedMspDetails()
        {
            try
            {
                var retrievedMspResult = this.agentService.GetCachedMspDetails();
                if (retrievedMspResult.Outcome == Outcome.Success)
                {
                    return this.Ok(retrievedMspResult.Data);
                }

                return this.InternalServerError();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("test-epm-connection")]
        [HttpPost]
        public IHttpActionResult TestEpmConnection(EpmConnSettingsBrief epmSettings)
        {
            try
            {
                // A null body makes epmSettings null; the resulting exception ends in the 500
                // branch.
                var testConnResult = this.agentService.TestEpmConnection(epmSettings.AccessKey, epmSettings.ServerAddress);
                if (testConnResult.Outcome == Outcome.Success)
                {
                    return this.Ok(testConnResult.Data);
                }

                return this.InternalServerError();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("register")]
        [HttpPost]
        public IHttpActionResult Register(EpmConnSettingsBrief epmSettings)
        {
            try
            {
                // Register needs both a successful outcome and Data true from saving the settings
                // before it tries to connect.
                var settingsResult = this.agentService.SetConnectionSettings(epmSettings);
                if (settingsResult.Outcome == Outcome.Success && settingsResult.Data)
                {
                    // Passes false here, where Reconnect passes true; success needs both a Success
                    // outcome and FailureReason.None.
                    var reconnectResult = this.agentService.ReconnectToManager(false);
                    if (reconnectResult.Outcome == Outcome.Success && reconnectResult.Data == FailureReason.None)
                    {
                        return this.Ok();
                    }

                    // After a failed reconnect the access key is blanked and the settings saved
                    // again, so the key just entered is not kept. The result of this second save
                    // is not checked.
                    epmSettings.AccessKey = string.Empty;
                    this.agentService.SetConnectionSettings(epmSettings);

                    // KeyRejected maps to 406 so the client can tell a bad key from other
                    // failures, which fall through to 500.
                    if (reconnectResult.Data == FailureReason.KeyRejected)
                    {
                        return this.StatusCode(HttpStatusCode.NotAcceptable);
                    }
                }

                // Reached when saving the settings failed, or reconnecting failed for a reason
                // other than KeyRejected.
                return this.InternalServerError();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }
    }
}
