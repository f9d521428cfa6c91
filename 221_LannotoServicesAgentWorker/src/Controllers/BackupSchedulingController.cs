/*
 * Exposes backup-schedule operations as Web API actions under the "api/scheduling" prefix, each
 * marked with JsonWebToken(true). Read and write actions call an IAgentService configuration
 * method, passing String.Empty as the first argument, and convert between domain BackupSchedule
 * objects and BackupScheduleItemBrief DTOs through BackupScheduleMapper. They return MapSuccess
 * with a Json.NET payload, or MapFail with an error code specific to that action. Create and
 * update first run a name-clash check through ConfigBackupScheduleExists and write only when it
 * passes. The bulk upsert works in two stages: it first creates stub records for newly seen
 * virtual machines, then sends all subscription, deletion and unassignment changes in one service
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Newtonsoft.Json;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Contracts.Dto;
using Lannoto.Services.Agent.Interface;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;

namespace Lannoto.Services.Agent.Worker.Controllers
{
   [RoutePrefix("api/scheduling")]
   public class BackupSchedulingController : BaseController
   {
      /// <summary>
      /// Injected service through which every schedule and virtual-machine read or write in this
      /// controller goes.
      /// </summary>
      private readonly IAgentService agentService;
      private readonly IConfig config;
      private readonly BackupScheduleMapper backupScheduleMapper;

      public BackupSchedulingController(IAgentService agentService, IConfig config)
      {
         this.agentService = agentService;
         this.config = config;
         // This instance mapper turns domain schedules into briefs. Turning briefs into domain
         // schedules uses the static BackupScheduleMapper.Map overload instead.
         this.backupScheduleMapper = new BackupScheduleMapper(config);
      }

      [JsonWebToken(true)]
      [Route("GetBackupSchedule/{id}")]
      [HttpGet]
      public IHttpActionResult GetBackupSchedule(string id)
      {
         try
         {
            BackupSchedule backupSchedule;
            // This empty dictionary is only an initial value, because the out argument of the
            // service call replaces it.
            Dictionary<BackupSchedule, List<VirtualMachineBase>> subscriptions = new Dictionary<BackupSchedule, List<VirtualMachineBase>>();
            BackupScheduleItemBrief result = null;
            ServiceReturn returnResult = agentService.ConfigGetBackupSchedule(String.Empty, id, out backupSchedule, out subscriptions, false);
            // result stays null when the call fails, but that path returns MapFail, so the null is
            // never serialized.
            if (returnResult.ReturnResult == ServiceReturnResult.Success)
               result = backupScheduleMapper.Map(backupSchedule, subscriptions);

            return returnResult.ReturnResult != ServiceReturnResult.Success ?
                   MapFail("ALTERR_USERINTERFACESERVICE_136", returnResult.ReturnResult) :
                   MapSuccess(JsonConvert.SerializeObject(result));
         }
         catch (Exception ex)
         {
            Tracer.Info(String.Empty, ex, this);
            return MapFail("ALTERR_USERINTERFACESERVICE_137", ServiceReturnResult.Error);
         }
      }

      [JsonWebToken(true)]
      [Route("GetSubscribers/{id}")]
      [HttpGet]
      public IHttpActionResult GetSubscribers(string id)
      {
         try
         {
            IEnumerable<VirtualMachineBase> virtualMachines;
            List<string> result = new List<string>();
            ServiceReturn returnResult = agentService.ConfigGetSubscribers(String.Empty, id, out virtualMachines);
            if (returnResult.ReturnResult == ServiceReturnResult.Success)
            {
               // Only virtual machine names reach the client. A failed call leaves the list empty,
               // and that case returns MapFail.
               result.AddRange(virtualMachines.Select(virtualMachine => virtualMachine.VirtualMachineName));
            }

            return returnResult.ReturnResult != ServiceReturnResult.Success ?
                   MapFail("ALTERR_USERINTERFACESERVICE_138", returnResult.ReturnResult) :
                   MapSuccess(JsonConvert.SerializeObject(result));
         }
         catch (Exception ex)
         {
            Tracer.Info(String.Empty, ex, this);
            return MapFail("ALTERR_USERINTERFACESERVICE_139", ServiceReturnResult.Error);
         }
      }

      [JsonWebToken(true)]
      [Route("GetBackupSchedules/{enabledOnly}")]
      [HttpGet]
      public IHttpActionResult GetBackupSchedules(bool enabledOnly)
      {

         try
         {
            // Both initial values are overwritten by the out parameters of ConfigGetSchedules.
            IEnumerable<BackupSchedule> schedules = new List<BackupSchedule>();
            var subscriptions = new Dictionary<BackupSchedule, List<VirtualMachineBase>>();

            List<BackupScheduleItemBrief> briefItems = new List<BackupScheduleItemBrief>();
            ServiceReturn returnResult = agentService.ConfigGetSchedules(string.Empty, enabledOnly, JobOperationType.Backup, out schedules, out subscriptions, true);
            if (returnResult.ReturnResult == ServiceReturnResult.Success)
            {
               briefItems.AddRange(schedules.Select(backupSchedule => backupScheduleMapper.Map(backupSchedule, subscriptions)));
            }
            // Sorts by start time read as a number with colons removed. For example, "09:30"
            // becomes 930 and "14:05" becomes 1405, so the earlier time sorts first. A start time
            // that is not digits and colons throws, and the catch block returns error 141. The
            // sort also runs on the failure path, where the list is empty.
            briefItems = briefItems.OrderBy(brief => Convert.ToInt32(brief.StartTime.Replace(":", ""))).ToList();

            return returnResult.ReturnResult != ServiceReturnResult.Success ?
                   MapFail("ALTERR_USERINTERFACESERVICE_140", returnResult.ReturnResult) :
                   MapSuccess(JsonConvert.SerializeObject(briefItems));
         }
         catch (Exception ex)
         {
            Tracer.Info(String.Empty, ex, this);
            return MapFail("ALTERR_USERINTERFACESERVICE_141", ServiceReturnResult.Error);
         }
      }

      [JsonWebToken(true)]
      [Route("CreateBackupSchedule")]
      [HttpPost]
      public IHttpActionResult CreateBackupSchedule([FromBody] BackupScheduleItemBrief backupScheduleItemBrief)
      {

         try
         {
            ServiceReturn createServiceReturn = null;
            string schedulesWithSimilarNames = string.Empty;
            IEnumerable<string> ids = new List<string>();
            // The single schedule is wrapped in a list because the create call takes a list and
            // returns ids matched to it by position.
            List<BackupSchedule> schedules = new List<BackupSchedule> { BackupScheduleMapper.Map(backupScheduleItemBrief) };

            // A non-empty schedulesWithSimilarNames means another schedule already uses this name.
            // That blocks creation below.
            ServiceReturn duplicateScheduleNameServiceReturn = agentService.ConfigBackupScheduleExists(string.Empty, schedules.First(), out schedulesWithSimilarNames);

            if (duplicateScheduleNameServiceReturn.ReturnResult == ServiceReturnResult.Success && String.IsNullOrEmpty(schedulesWithSimilarNames))
            {
               // Runs only when the clash check succeeded and found no clash. Otherwise
               // createServiceReturn stays null.
               createServiceReturn = agentService.ConfigCreateBackupSchedules(String.Empty, schedules, out ids);
            }

            if (duplicateScheduleNameServiceReturn.ReturnResult != ServiceReturnResult.Success ||
               ((createServiceReturn != null) && (createServiceReturn.ReturnResult != ServiceReturnResult.Success)))
            {
               // Reports the create call's result when it ran, and the clash check's result
               // otherwise.
               return MapFail("ALTERR_USERINTERFACESERVICE_142", createServiceReturn != null ? createServiceReturn.ReturnResult : duplicateScheduleNameServiceReturn.ReturnResult);
            }

            // Reached only when the check succeeded but found a clash, so nothing was written.
            if (!String.IsNullOrEmpty(schedulesWithSimilarNames))
            {
               return MapFail("ALTERR_USERINTERFACESERVICE_143", ServiceReturnResult.Error);
            }


            // Copies the new ids onto the schedules by index. This needs ids in the same order as
            // the schedules, with at least as many entries. A shorter list throws, and the catch
            // block returns error 144.
            for (int i = 0; i < schedules.Count(); i++)
            {
               schedules.ElementAt(i).ID = ids.ElementAt(i);
            }

            // Maps the schedules back to briefs with null subscriptions, since a newly created
            // schedule has none yet.
            return MapSuccess(JsonConvert.SerializeObject(this.backupScheduleMapper.Map(schedules, null)));
         }
         catch (Exception ex)
         {
            Tracer.Info(String.Empty, ex, this);
            return MapFail("ALTERR_USERINTERFACESERVICE_144", ServiceReturnResult.Error);
         }
      }

      [JsonWebToken(true)]
      [Route("UpdateBackupSchedule")]
      [HttpPost]
      public IHttpActionResult UpdateBackupSchedule([FromBody] BackupScheduleItemBrief backupScheduleItemBrief)
      {

         try
         {
            ServiceReturn updateServiceReturn = null;
            string schedulesWithSimilarNames = string.Empty;

            BackupSchedule backupSchedule = BackupScheduleMapper.Map(backupScheduleItemBrief);

            ServiceReturn duplicateScheduleNameServiceReturn = agentService.ConfigBackupScheduleExists(string.Empty, backupSchedule, out schedulesWithSimilarNames);

            // The update goes ahead when there is no clash, or when the clash string equals this
            // brief's own Id. For example, saving schedule "7" without renaming it finds only
            // itself, so the update still runs.
            if (duplicateScheduleNameServiceReturn.ReturnResult == ServiceReturnResult.Success && (string.IsNullOrEmpty(schedulesWithSimilarNames) || schedulesWithSimilarNames == backupScheduleItemBrief.Id))
            {

               bool scheduleIsBeingUsed;
               // The scheduleIsBeingUsed result is not used by this action.
               updateServiceReturn = agentService.ConfigUpdateBackupSchedules(String.Empty, new List<BackupSchedule> { backupSchedule }, out scheduleIsBeingUsed, false);
            }

            if (duplicateScheduleNameServiceReturn.ReturnResult != ServiceReturnResult.Success ||
               (updateServiceReturn != null && updateServiceReturn.ReturnResult != ServiceReturnResult.Success))
            {
               return MapFail("ALTERR_USERINTERFACESERVICE_145", updateServiceReturn != null ? updateServiceReturn.ReturnResult : duplicateScheduleNameServiceReturn.ReturnResult);
            }

            // Mirrors the guard above: a clash with a different schedule returns error 146 without
            // updating.
            if (!string.IsNullOrEmpty(schedulesWithSimilarNames) && schedulesWithSimilarNames != backupScheduleItemBrief.Id)
            {
               return MapFail("ALTERR_USERINTERFACESERVICE_146", ServiceReturnResult.Error);
            }

            // Echoes the request brief back. It is not reloaded from the service.
            return MapSuccess(JsonConvert.SerializeObject(backupScheduleItemBrief));
         }
         catch (Exception ex)
         {
            Tracer.Info(String.Empty, ex, this);
            return MapFail("ALTERR_USERINTERFACESERVICE_147", ServiceReturnResult.Error);
         }
      }

      [JsonWebToken(true)]
      [Route("CalculateBackupSchedule")]
      [HttpPost]
      public IHttpActionResult CalculateBackupSchedule([FromBody] BackupScheduleItemBrief backupScheduleItemBrief)
      {
         try
         {
            // Builds a schedule preview from the posted brief only; nothing is read or written
            // through the agent service.
            BackupSchedule backupSchedule = BackupScheduleMapper.Map(backupScheduleItemBrief);
            List<string> preview = Utilities.FormatSchedulePreview(new List<BackupSchedule> { backupSchedule });

            return MapSuccess(JsonConvert.SerializeObject(preview));
         }
         catch (Exception ex)
         {
            Tracer.Info(String.Empty, ex, this);
            return MapFail("ALTERR_USERINTERFACESERVICE_150", ServiceReturnResult.Error);
         }
      }

      [JsonWebToken(true)]
      [Route("UpsertBackupSchedules")]
      [HttpPost]
      public IHttpActionResult UpsertBackupSchedules([FromBody] List<BackupScheduleItemBrief> backupScheduleItemBriefs)
      {
         try
         {
            // newVirtualMachines holds stubs to create. subscriptions maps schedule id to assigned
            // VM ids. scheduleIdToUnassignVmIdMap maps schedule id to VM ids to remove.
            List<VirtualMachineDei> newVirtualMachines = new List<VirtualMachineDei>();
            Dictionary<string, List<string>> subscriptions = new Dictionary<string, List<string>>();
            List<string> schedulesIdsToDelete = new List<string>();
            List<BackupScheduleItemBrief> briefsToUpdate = new List<BackupScheduleItemBrief>();
            Dictionary<string, List<string>> scheduleIdToUnassignVmIdMap = new Dictionary<string, List<string>>();

            foreach (BackupScheduleItemBrief backupScheduleItemBrief in backupScheduleItemBriefs)
            {
               //Mark for deletion
               if (backupScheduleItemBrief.MarkedForDeletion && !schedulesIdsToDelete.Contains(backupScheduleItemBrief.Id))
               {
                  // A schedule marked for deletion is recorded once, and its virtual machines are
                  // skipped entirely.
                  schedulesIdsToDelete.Add(backupScheduleItemBrief.Id);
                  continue;
               }

               // A brief whose Id was already queued for deletion by an earlier entry is not
               // queued for update.
               if (backupScheduleItemBrief.MarkedForEdit && !schedulesIdsToDelete.Contains(backupScheduleItemBrief.Id))
               {
                  briefsToUpdate.Add(backupScheduleItemBrief);
               }

               // Each schedule id that is not skipped gets a key, even if no VM is added to it, so
               // the upsert call receives an entry for it.
               if (!subscriptions.ContainsKey(backupScheduleItemBrief.Id))
               {
                  subscriptions.Add(backupScheduleItemBrief.Id, new List<string>());
               }

               foreach (SummaryVirtualMachineBrief virtualMachine in backupScheduleItemBrief.VirtualMachines)
               {
                  // Only VMs whose entry for this schedule is flagged Changed are processed.
                  // Unchanged assignments add nothing to any collection.
                  if (virtualMachine.BackupSchedules.Any(item => item.ScheduleId == backupScheduleItemBrief.Id && item.Changed))
                  {
                     // Unassignment means this VM's entry for the schedule is not Assigned.
                     virtualMachine.MarkedForUnassignment = virtualMachine.BackupSchedules.Any(item => item.ScheduleId == backupScheduleItemBrief.Id && !item.Assigned);

                     // Only VMs that already have an id can be unassigned. A new VM marked for
                     // unassignment falls to the else branch, gets a GUID, and is neither
                     // subscribed nor stubbed.
                     if (virtualMachine.MarkedForUnassignment && !string.IsNullOrEmpty(virtualMachine.VirtualMachineId))
                     {
                        // Gets or creates the unassignment list for this schedule.
                        if (!scheduleIdToUnassignVmIdMap.Any(pair => pair.Key == backupScheduleItemBrief.Id))
                        {
                           scheduleIdToUnassignVmIdMap.Add(backupScheduleItemBrief.Id, new List<string>());
                        }
                        KeyValuePair<string, List<string>> pair = scheduleIdToUnassignVmIdMap.Single(entry => entry.Key == backupScheduleItemBrief.Id);
                        // Skips a VM id that is already listed, so repeats in the request add it
                        // once.
                        if (pair.Value.All(x => x != virtualMachine.VirtualMachineId))
                        {
                           pair.Value.Add(virtualMachine.VirtualMachineId);
                        }
                     }
                     else
                     {
                        bool isNewVirtualMachine = String.IsNullOrEmpty(virtualMachine.VirtualMachineId);
                        if (isNewVirtualMachine)
                        {
                           // A new VM gets a generated id, which is copied to every brief in the
                           // request with the same system id and host. For example, a new VM
                           // listed under schedules A and B gets its GUID while A is processed.
                           // When B is processed, the VM already has an id, so it is not treated
                           // as new again and no second stub is made.
                           virtualMachine.VirtualMachineId = Guid.NewGuid().ToString();
                           foreach (BackupScheduleItemBrief requestScheduleItemBrief in backupScheduleItemBriefs)
                           {
                              foreach (SummaryVirtualMachineBrief brief in requestScheduleItemBrief.VirtualMachines.Where(brief => brief.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && brief.HostId == virtualMachine.HostId))
                              {
                                 brief.VirtualMachineId = virtualMachine.VirtualMachineId;
                              }
                           }
                        }

                        if (!virtualMachine.MarkedForUnassignment)
                        {
                           subscriptions[backupScheduleItemBrief.Id].Add(virtualMachine.VirtualMachineId);
                        }

                        if (!virtualMachine.MarkedForUnassignment && isNewVirtualMachine)
                        {
                           // At most one stub is queued per system id and host pair.
                           if (!newVirtualMachines.Any(x => x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && x.HostId == virtualMachine.HostId))
                           {
                              newVirtualMachines.Add(VirtualMachineMapper.GetStub(virtualMachine));
                           }
                        }
                     }
                  }
               }
            }

            // New VMs are created before the schedule upsert, so the ids generated above exist
            // when the subscriptions reference them. The returned identifiers are discarded.
            ServiceReturn createVmsReturnResult = agentService.ConfigCreateVirtualMachines(newVirtualMachines, false, out IEnumerable<KeyValuePair<string, HostVmIdentifier>> _);
            if (createVmsReturnResult.ReturnResult != ServiceReturnResult.Success)
            {
               // The migration error code is surfaced as a page alert with its first parameter.
               // Any other failure falls through to error 151 below.
               if (createVmsReturnResult.ReturnMessage.Items.Any(messageItem => messageItem.ErrorCode.Equals("ALTERR_MIGRATION_001")))
               {
                  return MapFail("ALTERR_MIGRATION_001", createVmsReturnResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                              createVmsReturnResult.ReturnMessage.Items.First(messageItem => messageItem.ErrorCode.Equals("ALTERR_MIGRATION_001")).ErrorParameters[0]);
               }
            }

            // This trace is written before the outcome of VM creation is checked, so it also
            // appears when the schedule changes are not sent.
            Tracer.Info("Backup Schedules", string.Format("Deleting {0} Schedules; Ids:{1}", schedulesIdsToDelete.Count, string.Join(",", schedulesIdsToDelete.ToArray())), this);
            if (createVmsReturnResult.ReturnResult == ServiceReturnResult.Success)
            {
               // One call carries all new subscriptions, deletions and unassignments gathered in
               // the loop.
               ServiceReturn upsertSchedulesResult = agentService.ConfigUpsertVirtualMachinesBackupSchedules(String.Empty, subscriptions,
                                                                                                             schedulesIdsToDelete, scheduleIdToUnassignVmIdMap, false);
               if (upsertSchedulesResult.ReturnResult != ServiceReturnResult.Success)
               {
                  return MapFail("ALTERR_USERINTERFACESERVICE_152", upsertSchedulesResult.ReturnResult);
               }
            }
            else
            {
               return MapFail("ALTERR_USERINTERFACESERVICE_151", createVmsReturnResult.ReturnResult);
            }


            // The body is the string "True", from bool.ToString.
            return MapSuccess(true.ToString());
         }
         catch (Exception ex)
         {
            Tracer.Info(String.Empty, ex, this);
            return MapFail("ALTERR_USERINTERFACESERVICE_153", ServiceReturnResult.Error);
         }
      }

      [JsonWebToken(true)]
      [Route("GetPreviewDatesForSchedules/{year}/{month}")]
      [HttpPost]
      public IHttpActionResult GetPreviewDatesForSchedules([FromBody] GetPreviewDatesForSchedules merged, int year, int month)
      {
         try
         {
            // The preview covers the month starting on day 1 of the given year and month. An
            // invalid year or month makes the DateTime constructor throw, and the catch block
            // returns error 154.
            List<SchedulePreviewDayBrief> previews = Utilities.GetSchedulePreviewDayBriefsForMonth(merged.backupScheduleItemBriefs, merged.vmFilter, new DateTime(year, month, 1));
            return MapSuccess(JsonConvert.SerializeObject(previews));
         }
         catch (Exception ex)
         {
            Tracer.Info(String.Empty, ex, this);
            return MapFail("ALTERR_USERINTERFACESERVICE_154", ServiceReturnResult.Error);
         }
      }
   }
}
