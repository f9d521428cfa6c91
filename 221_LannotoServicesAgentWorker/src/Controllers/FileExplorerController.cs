/*
 * Exposes authenticated HTTP endpoints under api/FileExplorer that let a client create a folder,
 * browse subfolders as tree nodes and list connected local drives on a host resolved from the
 * request. Each action turns the request into a host object or null and hands the real work to the
 * injected agent service. It then converts the resulting ServiceReturn into either a success
 * payload or a coded failure. Exceptions are caught inside each action, traced, and turned into a
 * fail response or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Http;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Common.Tracing;
using Newtonsoft.Json;
using Lannoto.Contracts.Interfaces;
using ErrorMessageSeverity = Lannoto.Services.Agent.Worker.Helpers.ErrorMessageSeverity;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/FileExplorer")]
    public class FileExplorerController : BaseController
    {
        private readonly IAgentService agentService;
        private readonly IConfig config;
        private readonly ISessionProvider sessionProvider;

        public FileExplorerController(IAgentService agentService, IConfig config, ISessionProvider sessionProvider)
        {
            this.agentService = agentService;
            this.config = config;
            this.sessionProvider = sessionProvider;
        }

        [JsonWebToken(true)]
        [HttpPost, Route("CreateNewDirectory")]
        public IHttpActionResult CreateNewDirectory([FromBody] CreateNewDirectoryParameters directoryParameters)
        {
            try
            {
                string newDirectoryPath = string.Empty;
                var errorMessage = string.Empty;

                // A host is mapped only when the request carries a host with a non-empty Id;
                // otherwise null is passed on to the agent service.
                var host = string.IsNullOrEmpty(directoryParameters.Host?.Id)
                    ? null
                    : HostMapper.MapHost(directoryParameters.Host);

                // The agent service fills newDirectoryPath through the out parameter, and that
                // path is what a successful call returns to the client.
                var createDirectoryOperationResult = agentService.CreateNewDirectory(host, directoryParameters.ParentPath, directoryParameters.FolderName, out newDirectoryPath);
                if (createDirectoryOperationResult.ReturnResult != ServiceReturnResult.Success)
                {
                    // Only the first message item becomes user-facing text, mapped with the
                    // product name; a failure without items gets the fixed fallback text instead.
                    if (createDirectoryOperationResult.ReturnMessage != null &&
                        createDirectoryOperationResult.ReturnMessage.Items.Any())
                    {
                        errorMessage = ErrorMessageMapper.Map(createDirectoryOperationResult.ReturnMessage.Items.First(), Utilities.ProductName)?.ErrorText;
                    }
                    else
                    {
                        errorMessage = "There was a problem creating the directory.";
                    }
                }

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    // The error text is JSON-serialized, so the client receives it as a quoted
                    // JSON string inside the fail response.
                    return MapFail("ALTERR_USERINTERFACESERVICE_205", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(errorMessage));
                }

                return MapSuccess(newDirectoryPath);
            }
            catch (Exception ex)
            {
                // Unexpected exceptions use code 206, separate from the 205 used for failures the
                // service reports, so the two cases stay distinguishable on the client.
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_206", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Returns a plain node sequence rather than an action result, and gives an empty list both
        /// when the service reports failure and when an exception is caught.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet, Route("ListDirectory")]
        public IEnumerable<TreeviewNode> ListDirectory([FromUri] string directoryPath, [FromUri] bool ignoreHiddenOrSystem = true, [FromUri] string hostId = null)
        {
            try
            {

                List<LannotoDirectoryInfo> lannotoDirectoryInfos = new List<LannotoDirectoryInfo>();
                // An id that is not found in configuration falls back to the session's
                // unconfigured host if one is set, while an empty hostId leaves host null.
                var host = string.IsNullOrEmpty(hostId) ? null : agentService.ConfigGetHostBase(hostId).ReturnData;

                if (!string.IsNullOrEmpty(hostId) && host == null && sessionProvider.UnconfiguredHost != null)
                    host = HostMapper.MapHost(sessionProvider.UnconfiguredHost);

                var operationResult = agentService.GetSubDirectories(host, directoryPath, ignoreHiddenOrSystem, out lannotoDirectoryInfos);

                if (operationResult.ReturnResult == ServiceReturnResult.Success)
                {
                    // Each character that is not a letter, digit, space or hyphen becomes
                    // XXALTAROXX, and each space then becomes XXSPACEXX. For example, "C:\My Docs"
                    // becomes "CXXALTAROXXXXALTAROXXMyXXSPACEXXDocs". The untouched path is kept
                    // separately in the path property.
                    Regex rgx = new Regex("[^a-zA-Z0-9 -]");

                    return lannotoDirectoryInfos.Select(info => new TreeviewNode
                    {
                        id = rgx.Replace(info.DirectoryFullPath, @"XXALTAROXX").Replace(" ", @"XXSPACEXX"),
                        type = "folder",
                        icon = "fa fa-folder icon-lg",
                        text = info.DirectoryName,
                        children = info.HasChildDirectories,
                        path = info.DirectoryFullPath,
                    });
                }

                return new List<TreeviewNode>();
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);

                return new List<TreeviewNode>();
            }
        }

        [JsonWebToken(true)]
        [HttpPost, Route("ListLogicalDrives")]
        public IHttpActionResult ListLogicalDrives([FromBody]HostBrief hostBrief)
        {
            try
            {

                var serviceReturn = new ServiceReturn();
                var serviceReturnLocalDrives = new ServiceReturn();
                List<Vmb.SharedContracts.Data.Config.LocalBackupLocation> backupLocations = null;
              

                Vmb.SharedContracts.Data.Config.HostBase brandNewHostPreFlight = null;

                // A null body leaves the host null for the drive query.
                if (hostBrief != null)
                {
                    brandNewHostPreFlight = HostMapper.MapHost(hostBrief);
                }

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_207", serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
                }

                // The service fills backupLocations through the out parameter, and only a
                // successful result reaches the payload step below.
                serviceReturnLocalDrives = agentService.GetConnectedLocalDrives(brandNewHostPreFlight, out backupLocations);
                if (serviceReturnLocalDrives.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_208", serviceReturnLocalDrives.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
                    
                }
                // With a drive list, the payload is the JSON of the mapped location briefs; if the
                // list stayed null, the payload is the string "True" from bool.ToString.
                return MapSuccess(backupLocations != null ? JsonConvert.SerializeObject(BackupLocationMapper.MapBackupLocationBriefs(backupLocations.ToArray(), true)) : true.ToString());
            }
            catch (Exception ex)
            {
                // Exceptions get code 209, distinct from the 208 used when the drive query itself
                // reports failure.
                Tracer.Info(string.Empty, ex, this);

                return MapFail("ALTERR_USERINTERFACESERVICE_209", ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
    }
}
