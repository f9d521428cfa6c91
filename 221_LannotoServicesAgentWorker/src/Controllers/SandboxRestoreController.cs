/*
 * Serves sandbox restore settings over Web API: it reads one setting, lists all of them, creates,
 * updates and deletes single settings, and bulk-changes which virtual machines are assigned to
 * backup schedules. Every action is wrapped in try/catch, logs exceptions through Tracer.Info, and
 * answers through MapSuccess with a serialized string or MapFail with its own error code. Create
 * and update first call ConfigSandboxRestoreSettingExists to look for a matching setting, and
 * write only when no other setting matches. The only state is the two injected dependencies, so
 * requests share nothing between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    using System.Web.Http;
    using System.Web.Http.Description;

    [RoutePrefix("api/SandboxRestore")]
    public class SandboxRestoreController : BaseController
    {
        /// <summary>
        /// Used by every action except GetSandboxRestoreSettings, which reads the configuration
        /// store directly.
        /// </summary>
        private readonly IAgentService agentService;
        /// <summary>
        /// Used only by GetSandboxRestoreSettings, which opens a configuration unit of work from
        /// it.
        /// </summary>
        private readonly IConfig config;

        public SandboxRestoreController(IAgentService agentService, IConfig config)
        {
            this.agentService = agentService;
            this.config = config;
        }

        [JsonWebToken()]
        [HttpGet]
        [Route("GetSandboxRestoreSetting/{id}")]
        public IHttpActionResult GetSandboxRestoreSetting(string id)
        {
            try
            {
                SandboxRestoreSetting setting = null;
                // The out argument below replaces this empty dictionary, so its starting value is
                // never read.
                var vmsMappedToSetting = new Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>>();
                SandboxRestoreSettingBrief briefSetting = null;
                var serviceReturn = agentService.ConfigGetSandboxRestoreSettingSchedule(string.Empty, id, out setting, out vmsMappedToSetting, true);

                if (serviceReturn.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    // Mapping happens only on success, because setting and the VM map are
                    // meaningful only then.
                    briefSetting = SandboxRestoreSettingMapper.Map(setting, vmsMappedToSetting);
                }

                // briefSetting is null only when the call failed, and that case takes the MapFail
                // branch with code 155. So the success branch always serializes a mapped brief.
                return serviceReturn.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success ? MapFail("ALTERR_USERINTERFACESERVICE_155", serviceReturn.ReturnResult) : MapSuccess(JsonConvert.SerializeObject(briefSetting));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(GetSandboxRestoreSetting));
                // Any exception, including one from the mapper, is logged and reported as a
                // generic Error with code 156.
                return MapFail("ALTERR_USERINTERFACESERVICE_156", Contracts.Data.Services.ServiceReturnResult.Error);
            }
        }

        [JsonWebToken()]
        [HttpGet]
        [Route("GetSandboxRestoreSettings")]
        [ResponseType(typeof(List<SandboxRestoreSettingSafeBrief>))]
        public IHttpActionResult GetSandboxRestoreSettings()
        {
            try
            {
                IEnumerable<SandboxRestoreSettingSafeBrief> brief = null;
                // The unit of work is disposed when the block ends, after the scheduled VMs have
                // been fetched and passed to GetBrief.
                using (IConfigUow configUow = config.GetConfigUow(true))
                {
                    var scheduledVms = configUow.VirtualMachines.GetScheduledVms();
                    brief = configUow.SandboxRestoreSettings.GetBrief(scheduledVms);
                }
                return MapSuccess(JsonConvert.SerializeObject(brief));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(GetSandboxRestoreSettings));
                return MapFail("ALTERR_USERINTERFACESERVICE_158", Contracts.Data.Services.ServiceReturnResult.Error);
            }
        }

        [JsonWebToken()]
        [HttpPost]
        [Route("CreateSandboxRestoreSetting")]
        public IHttpActionResult CreateSandboxRestoreSetting([FromBody] SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            try
            {
                Contracts.Data.Services.ServiceReturn serviceReturn = null;
                string idForExisting = string.Empty;
                IEnumerable<string> ids = new List<string>();
                IEnumerable<string> backupScheduleIds = new List<string>();
                // The brief is wrapped in a one-item list because the create call takes a
                // collection; the loop further down writes generated ids back into this same list.
                var sandboxRestoreSettings = new List<SandboxRestoreSetting>() { SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief) };
                var checkExisting = agentService.ConfigSandboxRestoreSettingExists(string.Empty, sandboxRestoreSettings.First(), out idForExisting);

                if (checkExisting.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    // A non-empty idForExisting means an equal setting already exists, so creation
                    // is skipped and serviceReturn stays null.
                    if (string.IsNullOrEmpty(idForExisting))
                    {

                        serviceReturn = agentService.ConfigCreateSandboxRestoreSettings(string.Empty, sandboxRestoreSettings, out ids, out backupScheduleIds);
                    }
                }

                // Three cases reach here. If the existence check failed, serviceReturn is null and
                // the check's result is reported with code 159. If the check found a duplicate,
                // serviceReturn is null and execution falls through to the duplicate branch. If
                // the create call ran and failed, its result is reported with code 159.
                if (checkExisting.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success ||
                    serviceReturn != null && serviceReturn.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success)//The order of checks is important since we could have no error, but serviceReturn is null
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_159", (serviceReturn ?? checkExisting).ReturnResult);
                }

                if (!string.IsNullOrEmpty(idForExisting))
                {
                    // The id of the conflicting setting is passed to MapFail so the page alert can
                    // point at it.
                    return MapFail("ALTERR_USERINTERFACESERVICE_160", Contracts.Data.Services.ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, idForExisting);
                }

                // Ids come back in the same order as the input list. For example, ids ["a"] and
                // backupScheduleIds ["b"] set the single setting's ID to "a" and its
                // BackupSchedule.ID to "b".
                for (int i = 0; i < ids.Count(); i++)
                {
                    sandboxRestoreSettings.ElementAt(i).ID = ids.ElementAt(i);
                    sandboxRestoreSettings.ElementAt(i).BackupSchedule.ID = backupScheduleIds.ElementAt(i);
                }

                // A null VM map is passed because a newly created setting has no assigned machines
                // to report.
                return MapSuccess(JsonConvert.SerializeObject(SandboxRestoreSettingMapper.Map(sandboxRestoreSettings.First(), null)));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(CreateSandboxRestoreSetting));
                return MapFail("ALTERR_USERINTERFACESERVICE_161", Contracts.Data.Services.ServiceReturnResult.Error);
            }
        }

        [JsonWebToken()]
        [HttpPost]
        [Route("UpdateSandboxRestoreSetting")]
        public IHttpActionResult UpdateSandboxRestoreSetting([FromBody] SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            try
            {
                Contracts.Data.Services.ServiceReturn serviceReturn = null;
                string idForExisting = string.Empty;
                var noChange = false;
                var checkExisting = agentService.ConfigSandboxRestoreSettingExists(string.Empty, SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief), out idForExisting);

                if (checkExisting.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    // A match whose id equals the brief's own Id is the record being edited, so
                    // the update still goes ahead.
                    if (string.IsNullOrEmpty(idForExisting) || idForExisting == sandboxRestoreSettingBrief.Id)
                    {
                        serviceReturn = agentService.ConfigUpdateSandboxRestoreSettings(string.Empty, new List<SandboxRestoreSetting>() { SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief) }, out noChange);
                    }
                }

                if (checkExisting.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success || serviceReturn != null && serviceReturn.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success)//The order of checks is important since we could have no error, but serviceReturn is null
                {
                    // If the update reports failure but sets noChange, no error is returned.
                    // Control falls through and the unchanged brief is echoed back as a success.
                    if (!noChange) // No change can be 'treated' as an report to user to signify that no update happened
                    {
                        return MapFail("ALTERR_USERINTERFACESERVICE_162", (serviceReturn ?? checkExisting).ReturnResult);
                    }
                }

                // A match with a different id means the edited values duplicate another setting.
                // That other setting's id is returned with code 163, and the update was never
                // attempted.
                if (!string.IsNullOrEmpty(idForExisting) && idForExisting != sandboxRestoreSettingBrief.Id)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_163", Contracts.Data.Services.ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, idForExisting);
                }

                // The input brief is echoed back as sent, not reloaded from the store.
                return MapSuccess(JsonConvert.SerializeObject(sandboxRestoreSettingBrief));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(UpdateSandboxRestoreSetting));
                return MapFail("ALTERR_USERINTERFACESERVICE_164", Contracts.Data.Services.ServiceReturnResult.Error);
            }
        }

        [JsonWebToken()]
        [HttpPost]
        [Route("DeleteSandboxRestoreSetting")]
        public IHttpActionResult DeleteSandboxRestoreSetting([FromBody] SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            try
            {
                Contracts.Data.Services.ServiceReturn serviceReturn = null;
                var deleted = false;
                serviceReturn = agentService.ConfigDeleteSandboxRestoreSettings(string.Empty, new List<SandboxRestoreSetting>() { SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief) }, out deleted);

                // On success the body is the deleted flag as text, "True" or "False", so a call
                // that succeeds without removing anything returns "False".
                return serviceReturn.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success ? MapFail("ALTERR_USERINTERFACESERVICE_165", serviceReturn.ReturnResult) : MapSuccess(deleted.ToString());
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(DeleteSandboxRestoreSetting));
                return MapFail("ALTERR_USERINTERFACESERVICE_166", Contracts.Data.Services.ServiceReturnResult.Error);
            }
        }

        [JsonWebToken()]
        [HttpPost]
        [Route("UpsertSandboxRestoreSettings")]
        public IHttpActionResult UpsertSandboxRestoreSettings([FromBody] List<SandboxRestoreSettingBrief> sandboxRestoreSettingBriefs)
        {
            try
            {
                // Briefs marked for deletion are mapped to full settings and sent to the service
                // as a delete list. The rest go on to assignment processing without mapping. A
                // null request body makes Where throw, which is caught and returned as code 168.
                List<SandboxRestoreSetting> delete = sandboxRestoreSettingBriefs
                    .Where(brief => brief.MarkedForDeletion)
                    .Select(SandboxRestoreSettingMapper.Map)
                    .ToList();

                List<SandboxRestoreSettingBrief> briefs = sandboxRestoreSettingBriefs
                    .Where(brief => !brief.MarkedForDeletion)
                    .ToList();

                var backupScheduleVMsToAssign = new Dictionary<string, List<string>>();
                var backupScheduleVMsToUnassign = new Dictionary<string, List<string>>();

                // Every kept brief gets an entry in both dictionaries, even if none of its VMs
                // changed, so the service receives empty lists for untouched schedules. Briefs
                // that share a BackupScheduleId add to the same lists.
                foreach (SandboxRestoreSettingBrief sandboxRestoreSettingBrief in briefs)
                {
                    if (!backupScheduleVMsToAssign.ContainsKey(sandboxRestoreSettingBrief.BackupScheduleId))
                    {
                        backupScheduleVMsToAssign.Add(sandboxRestoreSettingBrief.BackupScheduleId, new List<string>());
                    }
                    if (!backupScheduleVMsToUnassign.ContainsKey(sandboxRestoreSettingBrief.BackupScheduleId))
                    {
                        backupScheduleVMsToUnassign.Add(sandboxRestoreSettingBrief.BackupScheduleId, new List<string>());
                    }

                    foreach (SummaryVirtualMachineBrief vm in sandboxRestoreSettingBrief.VirtualMachines)
                    {
                        // Each changed item in the VM's list adds the VM id once. A VM with two
                        // changed items therefore appears twice, and unchanged items are ignored.
                        // For example, with schedule S1, VM v1 changed and assigned, and VM v2
                        // changed and unassigned, the result is assign {S1:[v1]} and unassign
                        // {S1:[v2]}.
                        foreach (SummaryVirtualMachineBriefScheduleItem scheduleItem in vm.SandboxRestoreSettings)
                        {
                            if (scheduleItem.Changed)
                            {
                                if (scheduleItem.Assigned)
                                {
                                    backupScheduleVMsToAssign[sandboxRestoreSettingBrief.BackupScheduleId].Add(vm.VirtualMachineId);
                                }
                                else
                                {
                                    backupScheduleVMsToUnassign[sandboxRestoreSettingBrief.BackupScheduleId].Add(vm.VirtualMachineId);
                                }
                            }
                        }
                    }
                }

                // Assignments, unassignments and deletions all go to the service in a single call,
                // and its one result decides the response.
                Contracts.Data.Services.ServiceReturn serviceReturn = agentService.ConfigUpsertVirtualMachinesSandboxRestoreSettings(string.Empty, backupScheduleVMsToAssign, backupScheduleVMsToUnassign, delete);

                if (serviceReturn.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_167", serviceReturn.ReturnResult);
                }

                // Success carries no data, only the text "True".
                return MapSuccess(true.ToString());
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(UpsertSandboxRestoreSettings));
                return MapFail("ALTERR_USERINTERFACESERVICE_168", Contracts.Data.Services.ServiceReturnResult.Error);
            }
        }
    }
}
