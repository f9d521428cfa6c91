/*
 * Starts, aborts and queries agent jobs over HTTP: backups, restores, offsite copies, and error
 * report generation and upload. Each action forwards to the agent service and maps the result to a
 * status code. Success gives a 200, a result showing the agent did not act gives a 400 with a
 * short code, and any exception is logged and answered with a 500. Start actions take a non-empty
 * job Guid as proof that a job began, while abort and error-report actions use a boolean result.
 * Restores and the offsite init state read the stored backup settings to fill in or hide location
 * passwords.
 */
using System;
using System.Web.Http;
using Lannoto.PhysicalBackup.Attributes;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Job;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Restore;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Support;
using Lannoto.PhysicalBackup.Contracts.Data.Results;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Mappers;
using Lannoto.PhysicalBackup.Plugins.WebServer.Mappers;

namespace Lannoto.PhysicalBackup.Plugins.WebServer.Controllers
{
    /// <summary>
    /// Derives from ApiController directly and uses only the agent service and the logger.
    /// </summary>
    [RoutePrefix("api/job")]
    public class JobController : ApiController
    {
        private readonly IAgentService agentService;
        private readonly ILogger logger;

        public JobController(IAgentService agentService, ILogger logger)
        {
            this.agentService = agentService;
            this.logger = logger;
        }

        [JsonWebToken]
        [Route("start/backup")]
        [HttpGet]
        public IHttpActionResult StartBackup()
        {
            try
            {
                var backupResult = agentService.StartBackup();
                // An empty Guid means the agent created no job, which is answered with
                // Failed_to_Start.
                if (backupResult.Data != Guid.Empty)
                    return Ok();

                return BadRequest("Failed_to_Start");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("abort/{jobId}")]
        [HttpGet]
        public IHttpActionResult AbortJob(string jobId)
        {
            try
            {
                // The job id from the route is passed on as text, and any result other than true
                // gives Failed_to_abort.
                var abortResult = agentService.AbortJob(jobId);
                if (abortResult.Data == true)
                    return Ok();

                return BadRequest("Failed_to_abort");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("start/restore")]
        [HttpPost]
        public IHttpActionResult StartRestore(RestoreDetailsBrief restoreDetailsBrief)
        {
            try
            {
                // IsValid is called only on a non-null brief, so a missing body gives
                // Invalid_Restore rather than a 500.
                if (restoreDetailsBrief == null || !restoreDetailsBrief.IsValid())
                    return BadRequest("Invalid_Restore");

                Contracts.Data.RestoreDetails restoreDetails = restoreDetailsBrief.ToRestoreDetails();

                // The location is replaced from stored settings when the request names none or
                // marks it as configured. An unconfigured location sent by the client is kept as
                // ToRestoreDetails mapped it.
                if (restoreDetailsBrief.BackupLocation == null || restoreDetailsBrief.BackupLocation.Configured)
                {
                    // We need to call this to get the Password
                    var backupSettings = this.agentService.GetBackupSettings().Data;
                    // The offsite server location is converted to the general location type; any
                    // other type, or no location at all, uses the primary backup location as stored.
                    if (restoreDetailsBrief.BackupLocation?.LocationType == Contracts.Data.Api.LocationType.Server)
                    {
                        var offsiteServerLocation = backupSettings.AosSettings.AosLocationDetails;
                        restoreDetails.BackupLocation = offsiteServerLocation.ToLocationDetails();
                    }
                    else
                        restoreDetails.BackupLocation = backupSettings.BackupLocationDetails;
                }

                var backupResult = this.agentService.StartRestore(restoreDetails);
                // Both checks must hold: a successful outcome with an empty job Guid still gives
                // Failed_to_Start.
                if (backupResult.Outcome == Contracts.Data.Results.Outcome.Successful && backupResult.Data != Guid.Empty)
                    return Ok();

                return BadRequest("Failed_to_Start");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("start/generate-error-report")]
        [HttpPost]
        public IHttpActionResult StartGenerateErrorReport([FromBody]GenerateErrorReportBrief errorReportDetails)
        {
            try
            {
                // Fields are checked in the order Name, Email, Description, and the first empty
                // one is reported. A null body throws and gives a 500.
                if (string.IsNullOrEmpty(errorReportDetails.Name))
                    return BadRequest("INVALID_NAME");

                if (string.IsNullOrEmpty(errorReportDetails.Email))
                    return BadRequest("INVALID_EMAIL");

                if (string.IsNullOrEmpty(errorReportDetails.Description))
                    return BadRequest("INVALID_DESCRIPTION");

                // When the agent returns false, the request is answered with Failed_to_Start.
                var operationResult = this.agentService.GenerateErrorReport(errorReportDetails.ToErrorReportDetails());
                if (operationResult.Data == true) return Ok();

                return BadRequest("Failed_to_Start");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("start/upload-error-report")]
        [HttpPost]
        public IHttpActionResult StartUploadErrorReport([FromBody]GenerateErrorReportBrief errorReportDetails)
        {
            try
            {
                // The checks are the same as for generating a report, but the details go to the
                // upload call instead.
                if (string.IsNullOrEmpty(errorReportDetails.Name))
                    return BadRequest("INVALID_NAME");

                if (string.IsNullOrEmpty(errorReportDetails.Email))
                    return BadRequest("INVALID_EMAIL");

                if (string.IsNullOrEmpty(errorReportDetails.Description))
                    return BadRequest("INVALID_DESCRIPTION");

                var operationResult = this.agentService.UploadErrorReport(errorReportDetails.ToErrorReportDetails());
                if (operationResult.Data == true) return Ok();

                return BadRequest("Failed_to_Start");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("abort/generate-error-report")]
        [HttpGet]
        public IHttpActionResult AbortGenerateErrorReport()
        {
            try
            {
                var abortResult = agentService.AbortErrorReport();
                // Aborts the error report without naming a job; a result other than true gives
                // Failed_to_abort.
                if (abortResult.Data == true) return Ok();

                return BadRequest("Failed_to_abort");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("start/offsite-copy")]
        [HttpGet]
        public IHttpActionResult StartOffsiteCopy(bool resetPermissionGranted)
        {
            try
            {
                // On a GET action, Web API binds the simple parameter resetPermissionGranted from
                // the query string, and its value is passed to the agent unchanged.
                var backupResult = this.agentService.StartOffsiteCopy(resetPermissionGranted);

                if (backupResult.Data != Guid.Empty)
                    return Ok();

                return BadRequest("Failed_to_Start");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("get/offsite-copy/init-state")]
        [HttpGet]
        public IHttpActionResult GetOffsiteCopyInitState()
        {
            try
            {
                // Puts the safe backup settings and the primary backup availability into one
                // object, so both come back in a single response.
                var initState = new OffsiteCopyInitStateBrief();

                var userSettings = this.agentService.GetBackupSettings().Data;
                // The offsite password is cleared before mapping, as in the configuration
                // controller's GetBackupSettings, so it never reaches the response body.
                userSettings.AosSettings.AosLocationDetails.Password = null;
                var settingsResult = userSettings.ToSafeBackupSettingsBrief();
                initState.backupSettings = settingsResult;

                // Availability is read from the agent in a separate call after the settings, so
                // the two values come from two distinct queries.
                initState.IsPrimaryBackupAvailable = this.agentService.IsPrimaryBackupAvailable().Data;

                return Ok(initState);
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("get/running-jobs")]
        [HttpGet]
        public IHttpActionResult GetRunningJobs()
        {
            try
            {
                // The 200 carries no body: this action returns none of the job data itself and
                // only triggers SendRunningJobs on the agent service.
                this.agentService.SendRunningJobs();

                return Ok();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }
    }
}
