/*
 * Exposes the file-system browsing and network-location checks used when choosing a backup
 * destination, each a thin wrapper over the agent service. Every action carries the JsonWebToken
 * attribute, validates its request body, calls one agent method and returns its Data, mapped to a
 * brief type where a mapper exists. Client paths use '^' in place of backslashes, and the
 * controller converts them back to Windows paths before calling the agent. Any exception is logged
 * and turned into a 500.
 */
using System;
using System.Web.Http;
using Lannoto.PhysicalBackup.Attributes;
using Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Mappers;

namespace Lannoto.PhysicalBackup.Plugins.WebServer.Controllers
{
    [RoutePrefix("api/backup/location")]
    public class BackupLocationController : ApiController
    {
        private readonly IAgentService agentService;

        private readonly ILogger logger;

        /// <summary>
        /// Derives from ApiController directly, unlike AccessController.
        /// </summary>
        public BackupLocationController(IAgentService agentService, ILogger logger)
        {
            this.agentService = agentService;
            this.logger = logger;
        }

        #region Requests

        [JsonWebToken]
        [Route("getdrivelist")]
        [HttpGet]
        public IHttpActionResult GetDriveList()
        {
            try
            {
                var results = agentService.GetDriveList();

                // The outcome of GetDriveList is not inspected; Data is mapped as it is.
                return Ok(results.Data.ToDriveListInfoBrief());
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("listdirectory")]
        [HttpPost]
        public IHttpActionResult ListDirectory([FromBody] ListDirectoryBrief directoryBrief)
        {
            try
            {
                if (directoryBrief == null || string.IsNullOrWhiteSpace(directoryBrief.Path))
                {
                    return BadRequest();
                }

                // A caret anywhere in the path marks it as UNC for the mapper call below.
                var isUnc = directoryBrief.Path.Contains("^");

                // Carets become backslashes and trailing backslashes are then stripped. For
                // example, '^^server^share^' becomes '\\server\share', and 'C:^' becomes 'C:'.
                var results = agentService.ListDirectory(directoryBrief.Path.Replace('^', '\\').TrimEnd('\\'), directoryBrief.IgnoreHiddenOrSystem);
                // The mapper receives the original caret form for UNC paths and the literal '#'
                // for all others.
                return Ok(results.Data.ToDirectoryDetailsBrief(isUnc ? directoryBrief.Path : "#"));
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("createdirectory")]
        [HttpPost]
        public IHttpActionResult CreateDirectory([FromBody] CreateDirectoryBrief directoryBrief)
        {
            try
            {
                if (directoryBrief == null || string.IsNullOrWhiteSpace(directoryBrief.Path) || string.IsNullOrWhiteSpace(directoryBrief.FolderName))
                {
                    return BadRequest();
                }

                // Uses the same caret conversion as listdirectory, passes FolderName unchanged,
                // and returns the agent's Data without mapping.
                var results = agentService.CreateDirectory(directoryBrief.Path.Replace('^', '\\').TrimEnd('\\'), directoryBrief.FolderName);
                return Ok(results.Data);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        #endregion

        #region Operations

        [JsonWebToken]
        [Route("verifynetwork")]
        [HttpPost]
        public IHttpActionResult VerifyNetworkBackupLocation([FromBody] LocationBrief locationBrief)
        {
            try
            {
                // Path, Username and Password must all be non-blank; Domain may be empty.
                if (locationBrief == null || string.IsNullOrWhiteSpace(locationBrief.Path) || string.IsNullOrWhiteSpace(locationBrief.Username) || string.IsNullOrWhiteSpace(locationBrief.Password))
                {
                    return BadRequest("INVALID_OBJECT"); // Bad request
                }

                // Only network locations are verified here. Other types get their own error
                // string, so the client can tell this rejection from an incomplete body.
                if (locationBrief.LocationType != Contracts.Data.Api.LocationType.Network)
                {
                    return BadRequest("UNSUPPORTED_LOCATION_TYPE");
                }

                var results = agentService.VerifyNetworkBackupLocation(locationBrief.Path, locationBrief.Domain, locationBrief.Username, locationBrief.Password);
                return Ok(results.Data);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        #endregion
    }
}
