/*
 * Exposes one GET endpoint that asks the agent service to start an RDF shrink for the backup
 * location given in the route. It returns an empty success payload, or a fixed error code when the
 * service fails, returns null or throws.
 */
using System;
using System.Web.Http;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.BackupAgent.Proxy;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/RdfShrink")]
    public class RdfShrinkController : BaseController
    {
        readonly IAgentService agentService;

        public RdfShrinkController(IAgentService agentService) : base()
        {
            this.agentService = agentService;
        }

        [JsonWebToken(ignoreJwtValidation: true)]
        [HttpGet]
        [Route("StartRdfShrink/{backupLocationId}")]
        public IHttpActionResult StartRdfShrink(string backupLocationId)
        {
            try
            {                
                // The route segment is handed to the service unchanged, with no check at this
                // level.
                ServiceReturn result = this.agentService.StartRdfShrink(backupLocationId);

                if (result == null || result.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_445", ServiceReturnResult.Fail,
                        Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error);
                }


                return MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                // The exception is traced under the action name and then reported with the same
                // error code as a service failure.
                Common.Tracing.Tracer.Info(string.Empty, ex, this, "StartRdfShrink");
                return MapFail("ALTERR_USERINTERFACESERVICE_445", ServiceReturnResult.Fail,
                        Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error);
            }
        }
    }
}
