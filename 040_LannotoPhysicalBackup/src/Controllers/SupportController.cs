/*
 * Serves the api/support endpoints: fetching support statistics, checking for product updates, and
 * asking the agent to start its error-report tool. Each action calls IAgentService once, maps any
 * result through SupportMapper, and turns an exception into a logged 500 response.
 */
using System;
using System.Web.Http;
using Lannoto.PhysicalBackup.Attributes;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Contracts.Data.Support;
using Lannoto.PhysicalBackup.Contracts.Data.Results;
using Lannoto.PhysicalBackup.Contracts.Data.Updates;
using Lannoto.PhysicalBackup.Mappers;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Support;

namespace Lannoto.PhysicalBackup.Controllers
{
    [RoutePrefix("api/support")]
    public class SupportController : BaseController
    {
        private readonly IAgentService agentService;
        private readonly ILogger logger;

        public SupportController(IAgentService agentService, ILogger logger)
        {
            this.agentService = agentService;
            this.logger = logger;
        }

        [HttpGet]
        [Route("statistics/retrieve")]
        [JsonWebToken]
        public IHttpActionResult RetrieveSupportStatistics()
        {

            try
            {
                var serviceResultStatistics = agentService.RetrieveSupportStatistics();

                // Outcome is not checked, so the mapper receives whatever Data the agent returns.
                return Ok(SupportMapper.ToSupportStatisticsBrief(serviceResultStatistics.Data));
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [HttpGet]
        [Route("updates")]
        [JsonWebToken]
        public IHttpActionResult CheckForUpdates(bool autoCheck)
        {

            try
            {
                var serviceResult = agentService.CheckForUpdates(autoCheck);

                // Only an outcome of Failed is treated as an error here; any other outcome goes on
                // to read Data.
                if (serviceResult.Outcome == Outcome.Failed)
                {
                    return InternalServerError();
                }

                var checkForUpdateDetails = serviceResult.Data;

                // The client tells the two cases apart by the body: update details when one is
                // available, and an empty 200 when none is.
                if (checkForUpdateDetails.UpdateAvailable)
                {
                    return Ok(SupportMapper.ToCheckForUpdateDetailsBrief(checkForUpdateDetails));
                }
                else
                {
                    return Ok();
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [HttpGet]
        [Route("error-report/open-tool")]
        [JsonWebToken]
        public IHttpActionResult OpenErrorReportTool()
        {
            try
            {
                // Success here only means the call returned without throwing.
                agentService.LaunchErrorToolExternally();

                return Ok();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

    }
}
