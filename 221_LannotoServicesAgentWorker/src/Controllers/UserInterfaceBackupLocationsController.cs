/*
 * Serves the user interface's backup-location screens over HTTP under api/backuplocations, and
 * every action is marked JsonWebToken(true). Posted briefs are turned into backup location
 * contracts by BackupLocationMapper and handed to the injected agent service. The status that
 * comes back is mapped to a brief again and serialized to a JSON string for MapSuccess. Host and
 * pool-id lookups each open a config unit of work inside a using block for that single read. Every
 * action catches all exceptions, traces them and returns MapFail with its own error code, so
 * callers get a failure result rather than an unhandled exception.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.DriveSharing;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using InterfaceData = Lannoto.Contracts.Data;
using ReferenceData = Lannoto.Vmb.SharedContracts.Data;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    /// <summary>
    /// Both dependencies come in through the constructor and are held read-only, so the controller
    /// keeps no per-request state beyond locals.
    /// </summary>
    [RoutePrefix("api/backuplocations")]
    public class UserInterfaceBackupLocationsController : BaseController
    {
        /// <summary>
        /// Does the status checks, location retrieval, sharing and replication host queries; every
        /// action except the description and folder path ones calls it.
        /// </summary>
        private readonly IAgentService agentService;

        /// <summary>
        /// Only used here to read hosts and backup locations, and each unit of work it hands out is
        /// disposed right after its read.
        /// </summary>
        private readonly IConfig config;

        public UserInterfaceBackupLocationsController(
            IAgentService agentService,
            IConfig config)
        {
            this.agentService = agentService;
            this.config = config;
        }

        /// <summary>
        /// Gets back up location status.
        /// </summary>
        /// <param name="paramters">The location and the host id.</param>
        /// <returns></returns>
        [JsonWebToken(true)]
        [Route("GetBackupLocationStatus")]
        [HttpPost]
        public IHttpActionResult GetBackupLocationStatus([FromBody] JObject paramters)
        {
            try
            {
                // Extract the parameters
                BackupLocationBrief backupLocBrief = paramters["backupLocationBrief"].ToObject<BackupLocationBrief>();
                // A null or empty hostId skips the host lookup below, so the status check is made
                // with a null host.
                string agentId = paramters["hostId"].Value<string>();

                // Set only when the agent call reports anything other than Success; it decides
                // which of the two returns below is used.
                bool hasFailed = false;


                ServiceReturn genericResult = new ();
                ServiceReturn agentResult = new ();
                BackupLocationStatusBrief backupLocStatusBrief = new ();

                // Stays null without a host id; a null host is also what CheckBackupLocationStatus
                // passes to the same agent method.
                HostBase host = null;

                if (!String.IsNullOrEmpty(agentId))
                    using (var uow = config.GetConfigUow())
                        host = uow.Hosts.GetBase(agentId);

                // Converted first because the agent service takes the contract BackupLocation, not
                // the UI brief.
                var backupLoc = BackupLocationMapper.MapBackupLocation(backupLocBrief);
                // status is only mapped on Success, in the else branch below;
                // CanDoPartialValidation is passed through from the brief unchanged.
                agentResult = agentService.GetBackupLocationStatus(host, backupLoc, out BackupLocationStatus status, backupLocBrief.CanDoPartialValidation);

                if (agentResult.ReturnResult != ServiceReturnResult.Success)
                {
                    hasFailed = true;
                }
                else
                {
                    // Mapping from contract BackupLocationStatus to DTO BackupLocationStatusBrief.
                    backupLocStatusBrief = BackupLocationMapper.MapStatus(status);
                }


                if (hasFailed)
                {
                    // The agent's own result code is forwarded, so the UI sees why the check
                    // failed; 201 marks a failed check here, while 202 below marks an exception.
                    var errorReturnJson = MapFail(
                        "ALTERR_USERINTERFACESERVICE_201",
                        agentResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);

                    return errorReturnJson;
                }
                else
                {
                    return MapSuccess(JsonConvert.SerializeObject(backupLocStatusBrief));
                }
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetBackupLocationStatus");
                var result = MapFail("ALTERR_USERINTERFACESERVICE_202", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

                return result;
            }
        }

        /// <summary>
        /// Checks a backup location already stored in config, found by pool id; unlike
        /// GetBackupLocationStatus it needs no brief and always checks with a null host.
        /// </summary>
        [JsonWebToken(true)]
        [Route("CheckBackupLocationStatus/{poolId}")]
        [HttpGet]
        public IHttpActionResult CheckBackupLocationStatus(string poolId)
        {
            try
            {
                BackupLocation backupLoc;
                ServiceReturn agentResult;
                BackupLocationStatus status;

                // When several locations share the pool id, only the first one returned is
                // checked; if there are none, the 201 failure below is returned.
                using (var uow = config.GetConfigUow()) 
                    backupLoc = uow.BackupLocations.GetByPoolId(poolId).FirstOrDefault();

                if (backupLoc == null)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_201", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // The partial-validation argument is left out here, unlike in
                // GetBackupLocationStatus.
                agentResult = agentService.GetBackupLocationStatus(null, backupLoc, out status);

                if (agentResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_201", agentResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                return MapSuccess(JsonConvert.SerializeObject(BackupLocationMapper.MapStatus(status)));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "CheckBackupLocationStatus");
                var result = MapFail("ALTERR_USERINTERFACESERVICE_202", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

                return result;
            }
        }

        /// <summary>
        /// Gets back up location description.
        /// </summary>
        /// <param name="backupLocationBrief">The backup location.</param>
        /// <returns></returns>
        [JsonWebToken(true)]
        [Route("GetBackupLocationDescription")]
        [HttpPost]
        public IHttpActionResult GetBackupLocationDescription([FromBody] BackupLocationBrief backupLocationBrief)
        {
            try
            {
                // The description comes only from the mapped brief, without calling the agent
                // service or reading config here, so an unsaved location can be described.
                var backupLoc = BackupLocationMapper.MapBackupLocation(backupLocationBrief);
                // call the function to get the backup location description
                string description = Utilities.FormatBackupLocationDescription(backupLoc);

                return MapSuccess(description);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetBackupLocationDescription");
                var result = MapFail("ALTERR_USERINTERFACESERVICE_203", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

                return result;
            }
        }

        /// <summary>
        /// Returns a fixed pair of folder names; nothing is read from config or the agent service.
        /// </summary>
        [JsonWebToken(true)]
        [Route("VMBBackupLocationFolderPath")]
        [HttpGet]
        public IHttpActionResult GetLannotoBackupLocationFolderPath()
        {
            try
            {
                // Both tuple items hold the same relative folder name with a trailing backslash;
                // Newtonsoft serializes the tuple as an object with Item1 and Item2 properties.
                var folderNames = new Tuple<string, string>("VMB9\\", "VMB9\\");

                return MapSuccess(JsonConvert.SerializeObject(folderNames));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetLannotoBackupLocationFolderPath");
                var result = MapFail("ALTERR_USERINTERFACESERVICE_204", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

                return result;
            }
        }

        /// <summary>
        /// Attempts to Share the Backup Location with Windows to ensure SMB pathing works.
        /// </summary>
        /// <param name="backupLocationId">The Backup Location Id</param>
        /// <returns>Returns a Success or Failure to the UI</returns>
        [JsonWebToken(true)]
        [Route("ShareBackupLocation/{backupLocationId}")]
        [HttpGet]
        public IHttpActionResult ShareBackupLocation(string backupLocationId)
        {
            try
            {
                // Log when the Backup Location Id is empty
                if (String.IsNullOrWhiteSpace(backupLocationId))
                {
                    // An empty id is only traced and execution continues, so the retrieval below
                    // decides the outcome.
                    Tracer.Info("The Backup Location Id is Empty", this, "ShareBackupLocation");
                }

                // Initialize required variables
                ServiceReturn locationRetrieveResult = new ServiceReturn();
                // Both results start as new objects and are overwritten by the agent calls before
                // they are read.
                ServiceReturn<ShareDetails> locationResult = new ServiceReturn<ShareDetails>();
                BackupLocation location = null;

                // Attempt Getting the Backup location
                Tracer.Info($"Attempting to Retrieve Backup Location: {backupLocationId}", this, "ShareBackupLocation");
                // The location arrives through the out parameter and is checked both through the
                // result code and for null below.
                locationRetrieveResult = agentService.ConfigGetBackupLocation(String.Empty, backupLocationId, out location);

                // If the location retrieval failed, log the error and return a failed result
                if (locationRetrieveResult.ReturnResult != ServiceReturnResult.Success)
                {
                    Tracer.Info($"Failed to Retrieve Backup Location: {backupLocationId}", this, "ShareBackupLocation");
                    // Every failure path in this action, the catch included, returns the same 455
                    // code, and only the trace messages tell them apart; only the retrieval and
                    // sharing failures forward the agent's result code.
                    return MapFail(
                       "ALTERR_USERINTERFACESERVICE_455",
                       locationRetrieveResult.ReturnResult
                       , ErrorDisplayType.PageAlert
                       , ErrorMessageSeverity.Error);
                }

                // If the location is null, return a failed result.
                if (location == null)
                {
                    Tracer.Info($"The Retrieved Backup Location is Empty: {backupLocationId}", this, "ShareBackupLocation");
                    return MapFail("ALTERR_USERINTERFACESERVICE_455", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // If it isn't a local location, return a failed result.
                if (!(location is LocalBackupLocation))
                {
                    Tracer.Info($"The Retrieved Backup Location is Not a Local Location: {backupLocationId}", this, "ShareBackupLocation");
                    return MapFail("ALTERR_USERINTERFACESERVICE_455", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // Attempt to cast the backup location to a local backup location
                LocalBackupLocation localLocation = location as LocalBackupLocation;

                // If the cast is null, log an error and return a failed result
                if (localLocation == null)
                {
                    Tracer.Info($"The Casted Backup Location is Empty: {backupLocationId}", this, "ShareBackupLocation");

                    return MapFail("ALTERR_USERINTERFACESERVICE_455",
                        ServiceReturnResult.Fail,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }

                Tracer.Info($"Attempting to Share Backup Location: {backupLocationId}", this, "ShareBackupLocation");
                // Only locations that pass the LocalBackupLocation checks above reach sharing, and
                // both boolean flags are passed as false.
                locationResult = agentService.ShareLocation(String.Empty, localLocation, false, false);

                // If the sharing was successfull, log the success and return a successfull result
                if (locationResult.ReturnResult == ServiceReturnResult.Success)
                {
                    Tracer.Info($"The Backup Location: {backupLocationId}, was shared successfully.", this, "ShareBackupLocation");
                    // A successful share returns an empty string as its data.
                    return MapSuccess(String.Empty);
                }

                // Return the failed result
                Tracer.Info($"Failed to Share Backup Location: {backupLocationId}", this, "ShareBackupLocation");
                return MapFail("ALTERR_USERINTERFACESERVICE_455"
                                , locationResult.ReturnResult
                                , ErrorDisplayType.PageAlert
                                , ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Tracer.Info(String.Empty, ex, this, "ShareBackupLocation");
                var result = MapFail("ALTERR_USERINTERFACESERVICE_455", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

                return result;
            }
        }

        /// <summary>
        /// API call to retrieve the replication hosts for a given backuplocation. 
        /// </summary>
        /// <param name="requestHostType">The host type to filter by; the unset value means no filter.</param>
        /// <param name="backupLocationBrief">The backup location.</param>
        /// <returns></returns>
        [JsonWebToken(true)]
        [Route("GetServerReplicationHosts/{requestHostType}")]
        [HttpPost]
        public IHttpActionResult GetServerReplicationHosts(int requestHostType, [FromBody] BackupLocationBrief backupLocationBrief)
        {
            try
            {
                // The route integer is cast to HostType without a range check; HostType.Unknown is
                // turned into null at the call below, which the parameter docs define as no
                // filter.
                HostType? hostFilter = (HostType)requestHostType; 

                ServiceReturn<List<InterfaceData.HostManagement.ReplicationHost>> replicationHostsCollection = null;
                // as yields null when the brief does not map to a ServerBackupLocation, and that
                // value is passed on to the agent service as it is.
                ServerBackupLocation backupLoc = BackupLocationMapper.MapBackupLocation(backupLocationBrief) as ServerBackupLocation;
                ReplicationBackupLocationStatusBrief replicationStatusBrief = new ();
                ServerLocationStatus status = null;

                // Example: a route value equal to HostType.Unknown sends a null filter, while any
                // other value sends that type as the filter.
                replicationHostsCollection = agentService.GetServerReplicationHosts(String.Empty, backupLoc, hostFilter == HostType.Unknown ? null : hostFilter, out status);

                // Success is judged by whether the agent filled status, not by the collection's
                // ReturnResult; the host list and the status are combined into one brief.
                if (status != null)
                {
                    replicationStatusBrief = BackupLocationMapper.MapStatus(status, replicationHostsCollection.ReturnData);

                    return MapSuccess(JsonConvert.SerializeObject(replicationStatusBrief));
                }


                // Reached when the agent leaves status null; exceptions in the catch below return
                // the same 492 code.
                return MapFail("ALTERR_USERINTERFACESERVICE_492", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetServerReplicationHosts");
                var result = MapFail("ALTERR_USERINTERFACESERVICE_492", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

                return result;
            }
        }
    }
}
