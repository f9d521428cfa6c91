/*
 * Turns three HTTP endpoints into calls on the injected agent service and maps each ServiceReturn
 * onto a BaseController MapSuccess or MapFail response. UpsertVmExcludedDrives makes sure a
 * virtual machine id exists, creating a stub machine when the request has none, and only after the
 * create call succeeds writes the excluded disk list for that id. DiscoverVirtualMachineDrives
 * resolves the host, builds a machine stub from the request and returns the discovered disk paths
 * as JSON. SnapshotExists returns the service's boolean as JSON. Each method catches any
 * exception, traces it and answers with a fixed failure code.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.ExcludedDrives.Rest;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using SharedConfig = Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/DriveExclusion")]
    public class DriveExclusionController : BaseController
    {
        /// <summary>
        /// Shared by all three endpoints; every piece of data these actions return comes from calls
        /// on this service.
        /// </summary>
        private readonly IAgentService agentService;

        private readonly IConfig config;

        public DriveExclusionController(IAgentService agentService, IConfig config)
        {
            this.agentService = agentService;
            this.config = config;
        }

        [JsonWebToken(true)]
        [Route("UpsertVmExcludedDrives")]
        [HttpPost]
        public IHttpActionResult UpsertVmExcludedDrives([FromBody] BackupSettingsBrief backupSettingsBrief)
        {
            try
            {
                // These two lists stay in step for a new machine (one stub, one id). For an
                // existing id, only virtualMachineIds gets an entry and the create call below
                // receives an empty list.
                List<VirtualMachineDei> virtualMachineDeis = new List<VirtualMachineDei>();
                List<string> virtualMachineIds = new List<string>();
                // When the id is missing, a fresh GUID is written back into the request object
                // itself. That is why the success response at the end returns the generated id,
                // not an empty one.
                if (string.IsNullOrEmpty(backupSettingsBrief.VirtualMachineId))
                {
                    backupSettingsBrief.VirtualMachineId = Guid.NewGuid().ToString();
                    virtualMachineIds.Add(backupSettingsBrief.VirtualMachineId);
                    virtualMachineDeis.Add(VirtualMachineMapper.GetStub(backupSettingsBrief));
                }
                else
                {
                    virtualMachineIds.Add(backupSettingsBrief.VirtualMachineId);
                }

                bool isError = false;
                bool isErrorExcludedDrives = false;
                ServiceReturn serviceReturn = null;
                ServiceReturn serviceReturnExcludedDrives = null;
                IEnumerable<KeyValuePair<string, SharedConfig.HostVmIdentifier>> createdVirtualMachines;
                // This runs even when virtualMachineDeis is empty. Its result alone decides
                // whether the excluded drives are written, so a failed create means the drive list
                // is never touched.
                serviceReturn = this.agentService.ConfigCreateVirtualMachines(virtualMachineDeis, false, out createdVirtualMachines);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    // virtualMachineIds holds exactly one id here: either the caller's id or the
                    // generated one.
                    serviceReturnExcludedDrives = this.agentService.ConfigUpsertVirtualMachineExcludedDrives(
                        string.Empty,
                        virtualMachineIds,
                        backupSettingsBrief.ExcludedVirtualDiskList);

                    if (serviceReturnExcludedDrives.ReturnResult != ServiceReturnResult.Success)
                    {
                        isErrorExcludedDrives = true;
                    }
                }
                else
                {
                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        // A migration error in any returned item gets its own failure response.
                        // That response carries the first ErrorParameter of the first matching
                        // item, so that item must have at least one parameter. Every other create
                        // failure falls through to the generic code below.
                        if (serviceReturn.ReturnMessage.Items.Any(a => a.ErrorCode.Equals("ALTERR_MIGRATION_001")))
                        {
                            return this.MapFail(
                                "ALTERR_MIGRATION_001",
                                serviceReturn.ReturnResult,
                                ErrorDisplayType.PageAlert,
                                ErrorMessageSeverity.Error,
                                serviceReturn.ReturnMessage.Items.First(x => x.ErrorCode.Equals("ALTERR_MIGRATION_001")).ErrorParameters[0]);
                        }
                    }

                    isError = true;
                }

                // isError and isErrorExcludedDrives cannot both be true. The second is only set on
                // the success branch of the create call, so the order of these checks never hides
                // a failure.
                if (isError)
                {
                    return this.MapFail(
                        "ALTERR_USERINTERFACESERVICE_177",
                        serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }

                if (isErrorExcludedDrives)
                {
                    return this.MapFail(
                        "ALTERR_USERINTERFACESERVICE_178",
                        serviceReturnExcludedDrives.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }

                return this.MapSuccess(backupSettingsBrief.VirtualMachineId);

            }
            catch (Exception ex)
            {
                // Exceptions are traced at Info level, and the caller only sees the generic 179
                // code, not the exception details.
                Tracer.Info(string.Empty, ex, this, "UpsertVmExcludedDrives");
                return this.MapFail(
                    "ALTERR_USERINTERFACESERVICE_179",
                    ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        [JsonWebToken(true)]
        [Route("DiscoverVirtualMachineDrives")]
        [HttpPost]
        public IHttpActionResult DiscoverVirtualMachineDrives([FromBody] BackupSettingsBrief backupSettingsBrief)
        {
            try
            {
                List<VirtualDisk> virtualDisks = new List<VirtualDisk>();
                // A lookup that returns no host data stops the request before any disk discovery.
                // The failure response carries the lookup's own ReturnResult.
                var getHostBase = this.agentService.ConfigGetHostBase(backupSettingsBrief.HostId);
                if (getHostBase.ReturnData == null)
                {
#pragma warning disable IDE0037 // Use inferred member name
                    return this.MapFail(
                        "ALTERR_USERINTERFACESERVICE_180",
                        getHostBase.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
#pragma warning restore IDE0037 // Use inferred member name
                }

                var virtualMachine = VirtualMachineMapper.GetVirtualMachineStub(backupSettingsBrief);
                // virtualDisks is replaced by the out value, so the list created above only serves
                // as a declaration.
                var result = this.agentService.GetVirtualMachineDisks(getHostBase.ReturnData, virtualMachine, out virtualDisks);

                bool isError = false;
                if (result.ReturnResult != ServiceReturnResult.Success)
                {
                    isError = true;
                }

                // Paths are projected before the failure check. If discovery failed they are
                // simply discarded, but a projection that throws lands in the catch and yields 183
                // instead of 181.
                List<string> virtualDiskPaths = virtualDisks.Select(virtualDisk => virtualDisk.DrivePath).ToList();

                if (isError)
                {
                    return this.MapFail(
                        "ALTERR_USERINTERFACESERVICE_181",
                        result.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }

                // The VirtualMachineId is echoed unchanged from the request, so the caller can
                // match the disk paths to the machine it asked about.
                VirtualDisksResult virtualDiskResult = new VirtualDisksResult()
                {
                    VirtualDiskPaths = virtualDiskPaths,
                    VirtualMachineId = backupSettingsBrief.VirtualMachineId
                };

                // The result object is serialized to a JSON string first, then handed to
                // MapSuccess as its payload.
                return this.MapSuccess(JsonConvert.SerializeObject(virtualDiskResult));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "DiscoverVirtualMachineDrives");
                return this.MapFail(
                    "ALTERR_USERINTERFACESERVICE_183",
                    ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        [JsonWebToken(true)]
        [Route("SnapshotExists")]
        [HttpGet]
        public IHttpActionResult SnapshotExists([FromUri] string hostId, [FromUri] string virtualMachineSystemId)
        {
            try
            {
                // The false default only matters if the service leaves the out value untouched on
                // a successful call.
                bool snapshotExists = false;
                // A failed ServiceReturn from this call is reported as an error; otherwise only the
                // out value reaches the response.
                ServiceReturn result = this.agentService.SnapshotExists(string.Empty, hostId, virtualMachineSystemId, out snapshotExists);
                if (result.ReturnResult != ServiceReturnResult.Success)
                {
                    return this.MapFail(
                        "ALTERR_USERINTERFACESERVICE_183",
                        result.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }

                // The payload is the JSON text true or false, not an object.
                return this.MapSuccess(JsonConvert.SerializeObject(snapshotExists));
            }
            catch (Exception ex)
            {
                // Both the service-failure path and the exception path return code 183, which
                // DiscoverVirtualMachineDrives also uses. A client can only tell them apart by the
                // ReturnResult.
                Tracer.Info(string.Empty, ex, this, "SnapshotExists");
                return this.MapFail(
                    "ALTERR_USERINTERFACESERVICE_183",
                    ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }
    }
}
