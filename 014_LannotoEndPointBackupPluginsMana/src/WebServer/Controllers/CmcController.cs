/*
 * Exposes endpoints under api/cmc for several tasks: looking up MSP details from given
 * credentials, and registering a customer entity with its migrated customer ids. It also reports
 * registration and connection state, returns cached MSP details, and asks the service manager to
 * reconnect its socket. Most actions return the service's Data on success and a bare 500
 * otherwise. Any exception is logged in full before the 500 is sent.
 */
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Mappers;
using System;
using System.Net.Http.Headers;
using System.Web.Http;
using Lannoto.EndPointBackup.Plugins.Manager.Attributes;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Controllers
{
    [RoutePrefix("api/cmc")]
    public class CmcController : BaseController
    {
        private readonly ILogger logger;
        private readonly ICoreServiceManager coreServiceManager;

        public CmcController(ILogger logger, ICoreServiceManager coreServiceManager)
        {
            // Null dependencies are rejected when the controller is built, so the actions use both
            // fields without further checks.
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            if (coreServiceManager == null)
            {
                throw new ArgumentNullException(nameof(coreServiceManager));
            }

            this.logger = logger;
            this.coreServiceManager = coreServiceManager;
        }

        [Route("retrieve/msp-details")]
        [HttpPost]
        [JsonWebToken()]
        public IHttpActionResult GetMspDetails([FromBody] EndpointBackupAuthenticationDetailsBrief authenticationDetails)
        {
            try
            {
                // authenticationDetails is not null-checked and goes to the service as received.
                var result = this.coreServiceManager.GetMspDetails(authenticationDetails);

                // A wrong username or password is still answered with 200 and the result Data, so
                // the client can show that reason. Any other failure becomes 500. If the call
                // fails with null Data, reading DiscoverFailureReason throws and the catch also
                // yields 500.
                if (result.Outcome == Outcome.SUCCESS || result.Data.DiscoverFailureReason == Contracts.Data.FailureReason.WRONG_USERNAME_OR_PASSWORD)
                {
                    return Ok(result.Data);
                }

                return InternalServerError();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }

        [Route("register")]
        [HttpPost]
        [JsonWebToken()]
        public IHttpActionResult Register([FromBody] CmcRegisterBrief cmcRegisterBrief)
        {
            try
            {
                // A null body makes reading CustomerEntityId throw, which ends in the catch as a
                // 500 rather than a 400.
                var result = this.coreServiceManager.Register(
                    cmcRegisterBrief.CustomerEntityId,
                    cmcRegisterBrief.MigratedCustomerIds);

                if (result.Outcome == Outcome.SUCCESS)
                {
                    return Ok(result.Data);
                }

                return InternalServerError();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }

        [Route("retrieve/registration-status")]
        [HttpGet]
        [JsonWebToken()]
        public IHttpActionResult RetrieveRegistrationStatus()
        {
            try
            {
                // Both lookups run before either outcome is checked. The status is built only when
                // both succeed, combining the cached MSP details with the connection state.
                var mspDetailsResult = this.coreServiceManager.GetCachedMspDetails();
                var cmcStateResult = this.coreServiceManager.GetCmcConnectionState();

                if (mspDetailsResult.Outcome == Outcome.SUCCESS && cmcStateResult.Outcome == Outcome.SUCCESS)
                {
                    return Ok(CmcMapper.ToCmcRegistrationStatus(mspDetailsResult.Data, cmcStateResult.Data));
                }

                return InternalServerError();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }

        [Route("retrieve/cached-msp-details")]
        [HttpGet]
        [JsonWebToken()]
        public IHttpActionResult RetrieveCachedMspDetails()
        {
            try
            {
                // Returns only the cached copy and makes no fresh lookup with credentials.
                var result = this.coreServiceManager.GetCachedMspDetails();

                if (result.Outcome == Outcome.SUCCESS)
                {
                    return Ok(result.Data);
                }

                return InternalServerError();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }

        [Route("reconnect")]
        [HttpGet]
        [JsonWebToken()]
        public IHttpActionResult Reconnect()
        {
            try
            {
                // The return value of ConnectToSocket is ignored, so this answers 200 unless the
                // call throws.
                this.coreServiceManager.ConnectToSocket();
                return Ok();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }
    }
}
