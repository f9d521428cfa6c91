/*
 * Web API endpoints under api/advanced that read and write per-virtual-machine backup settings
 * through the injected IAgentService. The read path groups virtual machine summaries by host,
 * fills in missing host labels and nests each host's machines, sorted by name, before returning
 * them as JSON. The upsert path first creates records for machines that arrive without an id, then
 * writes all settings, then grants reset-flag permission. Every action catches any exception,
 * traces it and answers with a fixed error code through MapFail, while success bodies go through
 * MapSuccess as strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;
using tracer = Lannoto.Common.Tracing.Tracer;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/advanced")]
    public class AdvancedSettingsController : BaseController
    {
        /// <summary>
        /// Every action here delegates its reads and writes to this service rather than touching
        /// storage directly.
        /// </summary>
        private readonly IAgentService agentService;

        public AdvancedSettingsController(IAgentService agentService)
        {
            this.agentService = agentService;
        }

        [JsonWebToken]
        [ResponseType(typeof(List<SummaryHostBackupSettingsBrief>))]
        [HttpGet]
        [Route("virtualMachineBackupSettings")]
        public IHttpActionResult RetrieveVirtualMachineBackupSettings()
        {
            try
            {
                // Holds one entry per distinct host id: the first pass creates the entries and the
                // second pass fills each with its machines.
                var hostSummaryIdList = new List<SummaryHostBackupSettingsBrief>();
                var vmSummaryEnumerable = agentService.GetVirtualMachineSummary();
                // Only Hyper-V clusters are fetched, so a machine whose ClusterId is not among
                // them is mapped with a null currentHost.
                var hostList = agentService.ConfigGetClustersByType(Vmb.SharedContracts.Data.HostManagement.ClusterType.HyperV);

                foreach (var vm in vmSummaryEnumerable)
                {
                    // Skips hosts that are already in the list. With three machines on host A and
                    // one on host B, A is added at its first machine and B once, giving two
                    // entries.
                    if (hostSummaryIdList.Any(x => x.Id == vm.HostId)) continue;

                    var currentHost = hostList.FirstOrDefault(x => x.ID == vm.ClusterId);
                    var hostToAdd = VirtualMachineSummaryMapper.MapBackupSettingsHost(vm, currentHost);

                    // When the machine that introduced the host has no label, the label is taken
                    // from any other machine on the same host that has one. If no such machine
                    // exists, the label stays empty.
                    if (string.IsNullOrEmpty(hostToAdd.HostLabel))
                    {
                        var temp = vmSummaryEnumerable.FirstOrDefault(x => x.HostId == hostToAdd.Id && !string.IsNullOrEmpty(x.HostLabel));
                        if (temp != null)
                        {
                            hostToAdd.HostLabel = temp.HostLabel;
                        }
                    }

                    hostSummaryIdList.Add(hostToAdd);
                }

                foreach (var hostBackupSettings in hostSummaryIdList)
                {
                    var targetHostId = hostBackupSettings.Id;
                    // Matches on the mapped host Id equalling the machines' HostId, which the
                    // duplicate check above also relies on.
                    var vmSummaryQuery = vmSummaryEnumerable.Where(x => x.HostId == targetHostId).OrderBy(x => x.VirtualMachineName);

                    foreach (var vmSummary in vmSummaryQuery)
                        hostBackupSettings.VirtualMachines.Add(VirtualMachineSummaryMapper.MapVmBackupSettings(vmSummary));
                }

                // The list is serialized here, so MapSuccess receives a JSON string rather than
                // the object.
                return MapSuccess(JsonConvert.SerializeObject(hostSummaryIdList));
            }
            catch (Exception ex)
            {
                tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_093", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        [JsonWebToken]
        [HttpPost]
        [Route("UpsertVirtualMachineBackupSettings/{finalBatch}")]
        public IHttpActionResult UpsertVirtualMachineBackupSettings([FromBody] MergedUpsertVirtualMachineBackupSettings info, bool finalBatch)
        {
            try
            {
                // Keyed by virtual machine id. Add throws on a repeated id, which lands in the
                // catch and returns the _135 error.
                var vmBackupSettingsDict = new Dictionary<string, VirtualMachineBackupSettingsDei>();
                // Holds only the machines that arrived without an id, keyed by their stub, so that
                // the stubs can be sent for creation.
                var dict = new Dictionary<object, VirtualMachineBackupSettingsDei>();
                var resetFlagBrief = new List<ClusterHostVmIdentifier>();

                foreach (var backupSettingsBrief in info.backupSettingsBriefs)
                {
                    var vmBackupSettings = VirtualMachineMapper.MapBackupSettings(backupSettingsBrief);
                    // Stamps every incoming setting with the latest backup version format,
                    // overwriting whatever the mapper produced.
                    vmBackupSettings.BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat;

                    // The new GUID must be assigned before GetStub and before the Add below, so
                    // that the stub and the settings key carry the same id.
                    if (string.IsNullOrEmpty(backupSettingsBrief.VirtualMachineId))
                    {
                        backupSettingsBrief.VirtualMachineId = Guid.NewGuid().ToString();
                        dict.Add(VirtualMachineMapper.GetStub(backupSettingsBrief), vmBackupSettings);
                    }

                    vmBackupSettingsDict.Add(backupSettingsBrief.VirtualMachineId, vmBackupSettings);
                }
                ServiceReturn serviceReturn = null;

                // Runs even when dict is empty. A failure here returns before any settings are
                // written.
                serviceReturn = agentService.ConfigCreateVirtualMachines(dict.Select(x => (VirtualMachineDei)x.Key),false, out _);
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    // A migration error is passed back with its first error parameter. Any other
                    // creation failure maps to _133.
                    if (serviceReturn.ReturnMessage.Items.Any(a => a.ErrorCode.Equals("ALTERR_MIGRATION_001")))
                    {
                        return MapFail("ALTERR_MIGRATION_001", serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, 
                            serviceReturn.ReturnMessage.Items.First(a => a.ErrorCode.Equals("ALTERR_MIGRATION_001")).ErrorParameters[0]);
                    }

                    return MapFail("ALTERR_USERINTERFACESERVICE_133", serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }


                // Runs only after creation has succeeded, so every generated id in the dictionary
                // has already been sent for creation.
                serviceReturn = agentService.ConfigUpsertVirtualMachineBackupSettings(vmBackupSettingsDict, true);
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_134", serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                resetFlagBrief
                    .AddRange(info.resetFlagBriefs.Select(x => new ClusterHostVmIdentifier { ClusterId = x.ClusterId, HostId = x.HostId, VirtualMachineSystemId = x.VirtualMachineSystemId }));

                // finalBatch is passed through from the route unchanged, and the four other flags
                // are fixed to true.
                var grantResetFlag = agentService.ConfigUpsertResetFlagPermissionGranted(resetFlagBrief, true, true, true, true, finalBatch);

                // A failed grant is only traced. The request still returns success, because the
                // settings have already been written.
                if (grantResetFlag.ReturnResult != ServiceReturnResult.Success)
                {
                    tracer.Info(string.Empty, grantResetFlag.ReturnMessage, this);
                }

                return MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_135", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        [JsonWebToken]
        [HttpPost]
        [Route("PushVssAgent")]
        public IHttpActionResult PushVssAgent([FromBody] List<VSSParamterBrief> backupSettingsBriefs)
        {
            try
            {
                // The username is trimmed and the password is kept as sent. An empty or null
                // domain becomes null, and any other domain is trimmed. A null username throws in
                // Trim and is answered with _403 by the catch.
                var installParams = backupSettingsBriefs.Select(backupSettingsBrief => new VssAgentInstallParameters
                {
                    Credentials = new NetworkCredential(null, backupSettingsBrief.VssAgentUsername.Trim(), backupSettingsBrief.VssAgentPassword,
                        string.IsNullOrEmpty(backupSettingsBrief.VssAgentDomain) ? null : backupSettingsBrief.VssAgentDomain.Trim()),
                    HostId = backupSettingsBrief.HostId,
                    VmDbId = backupSettingsBrief.VirtualMachineId,
                    VmSystemId = backupSettingsBrief.VirtualMachineSystemId
                }).ToList();

                // A service failure and an exception both return the same _403 code.
                return agentService.InstallGuestAgent(installParams).ReturnResult == ServiceReturnResult.Success ? 
                    MapSuccess(string.Empty) : MapFail("ALTERR_USERINTERFACESERVICE_403", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_403", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        [JsonWebToken]
        [HttpGet]
        [Route("GetNumberOfVmsWithCdpEnabled")]
        public IHttpActionResult GetNumberOfVmsWithCdpEnabled()
        {
            try
            {
                // An empty string is passed as the first argument. On success the count is
                // returned in its string form, so 12 becomes "12".
                var response = agentService.GetVirtualMachineWithCdpCount(string.Empty);

                if (response.ReturnResult == ServiceReturnResult.Success)
                {
                    var vmCount = response.ReturnData;
                    return MapSuccess(vmCount.ToString());
                }

                // Non-success results use _463 and exceptions use _464, so the two cases can be
                // told apart.
                return MapFail("ALTERR_USERINTERFACESERVICE_463", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_464", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
    }
}
