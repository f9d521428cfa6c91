/*
 * Exposes endpoints under api/configuration to read the manager details, read the allowed-IP list
 * for SSL, and add addresses to that list, each passed to ICoreServiceManager. A response is 200
 * only when the service reports success and, for the reads, returns non-null Data. Anything else,
 * including a thrown exception that is logged first, becomes a bare 500.
 */
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Plugins.Manager.Attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Controllers
{
    [RoutePrefix("api/configuration")]
    public class ConfigurationController : BaseController
    {
        private readonly ILogger logger;
        private readonly ICoreServiceManager coreServiceManager;

        public ConfigurationController(ILogger logger, ICoreServiceManager coreServiceManager)
        {
            if (logger == null)
            {
                // The constructor rejects null dependencies, naming the parameter as a string.
                throw new ArgumentNullException("logger");
            }

            if (coreServiceManager == null)
            {
                throw new ArgumentNullException("coreServiceManager");
            }

            this.logger = logger;
            this.coreServiceManager = coreServiceManager;
        }

        [JsonWebToken()]
        [Route("get-manager-details")]
        [HttpGet]
        public IHttpActionResult GetManagerDetails()
        {
            try
            {
                var result = this.coreServiceManager.GetManagerDetails();

                // Success with null Data is treated as a failure.
                if (result.Outcome == Outcome.SUCCESS && result.Data != null)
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

        [JsonWebToken()]
        [Route("get-allowed-ips-to-ssl")]
        [HttpGet]
        public IHttpActionResult GetAllowedIpsToSSL()
        {
            try
            {
                var result = this.coreServiceManager.GetAllowedIpsToSSL();

                // As with the manager details, an empty result must still be a non-null object to
                // count as success.
                if (result.Outcome == Outcome.SUCCESS && result.Data != null)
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

        [JsonWebToken()]
        [Route("add-allowed-ips-to-ssl")]
        [HttpPost]
        public IHttpActionResult AddAllowedIpsToSSL([FromBody]List<string> ipAddressList)
        {
            try
            {
                // Only null is rejected, and an empty list is forwarded to the service unchanged.
                if (ipAddressList == null)
                {
                    return BadRequest("INVALID_OBJECT");
                }

                // The entries are passed as received, with no checks on address format or
                // duplicates here.
                var result = this.coreServiceManager.AddAllowedIpsToSSL(ipAddressList);

                // Both the outcome and the returned boolean must be true, so a successful call
                // that reports false still yields 500.
                if (result.Outcome == Outcome.SUCCESS && result.Data)
                {
                    return Ok();
                }

                return InternalServerError();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }
    }
}
