/*
 * Turns user-interface requests about retention policies and backup schedules into calls on the
 * agent service, and returns each result as a SimpleResponse, with a JSON payload on success. Each
 * method opens a proxy connection using the session's agent connection details and runs its agent
 * calls inside a delegate with the session token. After the connection returns, it maps the
 * captured ServiceReturn to success or to a numbered failure code. Any exception is traced through
 * logProvider and reported as UnknownError under its own code. The retention upsert does the most
 * work: it builds stub machines and grouped updates locally, then creates the stubs before sending
 * the policy update over the same connection.
 */
using Lannoto.Constants;
using Lannoto.Contracts.Data.Common;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using HostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmIdentifier;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using VirtualMachineBase = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase;
using ErrorMessageSeverity = Lannoto.Services.UserInterface.Worker.Helpers.ErrorMessageSeverity;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        /// <summary>
        /// Works in three passes. The first sorts policies into upsert and delete lists and gathers
        /// one representative brief per machine, keyed by system id and host id. The second works
        /// out each machine's effective retention and GFS values and groups machines with identical
        /// values into one RetentionPolicyUpdate. The third sends everything to the agent. It also
        /// writes new ids onto the request's own machine briefs.
        /// </summary>
        public SimpleResponse UpsertNewRetentionPolicies(UpdateRetentionPoliciesRequestBrief updateRetentionPoliciesRequestBrief)
        {
            try
            {
                // Holds one stub per (system id, host id) pair that arrived without a
                // VirtualMachineId.
                var createVirtualMachines = new List<VirtualMachineDei>();

                var retentionPoliciesToUpsert = new List<RetentionPolicy>();

                var retentionPoliciesToDelete = new List<RetentionPolicy>();

                var virtualMachineBriefs = new List<SummaryVirtualMachineBrief>();

                var retentionUpdates = new List<RetentionPolicyUpdate>();

                foreach (var retentionPolicy in updateRetentionPoliciesRequestBrief.RetentionPolicyBriefs)
                {
                    var retentionPolicyToUpsert = RetentionMapper.Map(retentionPolicy);

                    // Unassignment takes precedence, so a policy marked both for edit and for
                    // unassignment goes only to the delete list. A policy marked for neither is
                    // sent in neither list, but its machines still feed the grouping below.
                    if (retentionPolicy.MarkedForEdit && !retentionPolicy.MarkedForUnassignment)
                    {
                        retentionPoliciesToUpsert.Add(retentionPolicyToUpsert);
                    }

                    // Machines of unassigned policies are skipped entirely, so they get no stub
                    // and never appear in virtualMachineBriefs.
                    if (retentionPolicy.MarkedForUnassignment)
                    {
                        retentionPoliciesToDelete.Add(retentionPolicyToUpsert);
                    }
                    else
                    {
                        foreach (var virtualMachine in retentionPolicy.VirtualMachines)
                        {
                            // Reset for each machine, so it is non-null only when a stub was
                            // created in this iteration.
                            string virtualMachineId = null;
                            // A GUID is issued only when the brief has no id and no stub exists
                            // yet for the same pair. A later brief for an already stubbed pair
                            // picks up the id from the representative record further down.
                            if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId) &&
                                !createVirtualMachines.Any(x =>
                                    x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId &&
                                    x.HostId == virtualMachine.HostId))
                            {
                                virtualMachineId = Guid.NewGuid().ToString();
                                var vm = VirtualMachineMapper.GetStub(virtualMachine);
                                vm.VirtualMachineId = virtualMachineId;
                                // The id must also be written back onto the request brief, because
                                // the second pass matches policies to machines by
                                // VirtualMachineId. Without it, a new machine would match no
                                // policy and fall back to its own brief's values.
                                virtualMachine.VirtualMachineId = virtualMachineId;
                                createVirtualMachines.Add(vm);
                            }

                            // The first brief seen for a pair becomes the representative; later
                            // briefs for that pair only update it.
                            if (!virtualMachineBriefs.Any(x =>
                                    x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId &&
                                    x.HostId == virtualMachine.HostId))
                            {
                                if (!string.IsNullOrEmpty(virtualMachineId) &&
                                    string.IsNullOrEmpty(virtualMachine.VirtualMachineId))
                                {
                                    virtualMachine.VirtualMachineId = virtualMachineId;
                                }

                                virtualMachineBriefs.Add(virtualMachine);
                            }
                            else
                            {
                                var existingRecord = virtualMachineBriefs.First(x =>
                                    x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId &&
                                    x.HostId == virtualMachine.HostId);

                                // A repeated pair seen under a primary policy copies that policy's
                                // GFS values onto the representative. These values are only used
                                // in the second pass when no primary policy matches the machine.
                                if (retentionPolicy.IsPrimary)
                                {
                                    existingRecord.GfsArchivalPolicy = retentionPolicy.GfsArchivalPolicy;
                                    existingRecord.GfsArchiveWeekly = retentionPolicy.GfsArchiveWeekly;
                                    existingRecord.GfsArchiveMonthly = retentionPolicy.GfsArchiveMonthly;
                                    existingRecord.GfsArchiveYearly = retentionPolicy.GfsArchiveYearly;
                                }

                                // Gives a duplicate brief that lacks an id the representative's
                                // id, so that this policy also matches the machine in the second
                                // pass.
                                if (string.IsNullOrWhiteSpace(virtualMachine.VirtualMachineId))
                                {
                                    virtualMachine.VirtualMachineId = existingRecord.VirtualMachineId;
                                }
                            }
                        }
                    }
                }

                foreach (var virtualMachine in virtualMachineBriefs)
                {
                    // Finds every policy not marked for unassignment in the request whose machine
                    // list contains this machine's id, ignoring case; briefs without an id never
                    // match.
                    var retentionPolicies = updateRetentionPoliciesRequestBrief.RetentionPolicyBriefs.Where(x =>
                        !x.MarkedForUnassignment &&
                        x.VirtualMachines.Any(y =>
                            !string.IsNullOrWhiteSpace(y.VirtualMachineId) &&
                            y.VirtualMachineId.Equals(virtualMachine.VirtualMachineId,
                                StringComparison.OrdinalIgnoreCase)
                        )).ToList();

                    // Only the first primary and the first non-primary matching policy, in request
                    // order, are used; any further matches are ignored.
                    var primaryRetentionPolicy = retentionPolicies.Where(x => x.IsPrimary).FirstOrDefault();
                    var secondaryRetentionPolicy = retentionPolicies.Where(x => !x.IsPrimary).FirstOrDefault();

                    // Each value falls back to the machine brief's own field when no matching
                    // policy of that kind exists. For example, a machine in a primary policy with
                    // 30 days and in no secondary policy gets RetentionDays 30 and keeps its own
                    // SecondaryRetentionDays.
                    var primaryRetentionDays = primaryRetentionPolicy == null
                        ? virtualMachine.RetentionDays
                        : primaryRetentionPolicy.RetentionDays;

                    var gfsArchivalPolicy = primaryRetentionPolicy == null
                        ? virtualMachine.GfsArchivalPolicy
                        : primaryRetentionPolicy.GfsArchivalPolicy;

                    var gfsArchiveWeekly = primaryRetentionPolicy == null
                        ? virtualMachine.GfsArchiveWeekly
                        : primaryRetentionPolicy.GfsArchiveWeekly;

                    var gfsArchiveMonthly = primaryRetentionPolicy == null
                        ? virtualMachine.GfsArchiveMonthly
                        : primaryRetentionPolicy.GfsArchiveMonthly;

                    var gfsArchiveYearly = primaryRetentionPolicy == null
                        ? virtualMachine.GfsArchiveYearly
                        : primaryRetentionPolicy.GfsArchiveYearly;

                    var secondaryRetentionDays = secondaryRetentionPolicy == null
                        ? virtualMachine.SecondaryRetentionDays
                        : secondaryRetentionPolicy.RetentionDays;

                    // Machines whose six values are all equal share one update. For example, A and
                    // B both resolving to 30 and 7 days with the same GFS settings give one entry
                    // with ids [A, B], while C at 14 days gets its own. The archival policy is
                    // compared as an integer and cast to the agent's enum when stored.
                    if (!retentionUpdates.Any(x =>
                            x.RetentionDays == primaryRetentionDays &&
                            x.SecondaryRetentionDays == secondaryRetentionDays &&
                            (int)x.GfsArchivalPolicy == gfsArchivalPolicy &&
                            x.GfsArchiveWeekly == gfsArchiveWeekly &&
                            x.GfsArchiveMonthly == gfsArchiveMonthly &&
                            x.GfsArchiveYearly == gfsArchiveYearly))
                    {
                        retentionUpdates.Add(new RetentionPolicyUpdate()
                        {
                            VirtualMachineDbIds = new List<string>() { virtualMachine.VirtualMachineId },
                            RetentionDays = primaryRetentionDays,
                            SecondaryRetentionDays = secondaryRetentionDays,
                            GfsArchivalPolicy = (Lannoto.Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy)gfsArchivalPolicy,
                            GfsArchiveWeekly = gfsArchiveWeekly,
                            GfsArchiveMonthly = gfsArchiveMonthly,
                            GfsArchiveYearly = gfsArchiveYearly
                        });
                    }
                    else
                    {
                        // An entry is created only when no equal one exists, so exactly one entry
                        // matches here and the id is added once.
                        foreach (var retentionPolicy in retentionUpdates)
                        {
                            if (retentionPolicy.RetentionDays == primaryRetentionDays
                                && retentionPolicy.SecondaryRetentionDays == secondaryRetentionDays
                                && (int)retentionPolicy.GfsArchivalPolicy == gfsArchivalPolicy
                                && retentionPolicy.GfsArchiveWeekly == gfsArchiveWeekly
                                && retentionPolicy.GfsArchiveMonthly == gfsArchiveMonthly
                                && retentionPolicy.GfsArchiveYearly == gfsArchiveYearly)
                            {
                                retentionPolicy.VirtualMachineDbIds.Add(virtualMachine.VirtualMachineId);
                            }
                        }
                    }
                }

                // Starts as Success so that, when no stubs are needed, creation is skipped and the
                // update still runs.
                var createResult = new ServiceReturn(ServiceReturnResult.Success);
                ServiceReturn updateResult = null;

                // Set inside the delegate and read after the connection returns, because the
                // failure can only be acted on outside it.
                var createError = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    delegate (IAgentService serviceProxy)
                    {
                        // Stubs are created first because the update's VirtualMachineDbIds refer
                        // to their new GUIDs.
                        if (createVirtualMachines.Any())
                        {
                            createResult = serviceProxy.ConfigCreateVirtualMachines(Session.Instance.SessionToken,
                                createVirtualMachines, false, out _);
                        }

                        if (createResult.ReturnResult == ServiceReturnResult.Success)
                        {
                            // Grouped updates, policy upserts and deletes go to the agent in one
                            // call, with credentials mapped from the request's security challenge.
                            updateResult = serviceProxy.ConfigUpdateRetentionPolicies(Session.Instance.SessionToken,
                                retentionUpdates, retentionPoliciesToUpsert, retentionPoliciesToDelete,
                                SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(
                                    updateRetentionPoliciesRequestBrief.SecurityChallengeCredentials), out _);
                        }
                        else
                        {
                            createError = true;
                        }
                    },
                    null, ServiceTimeoutType.Long, false
                );

                // A failed creation is reported under code 171 with the create result, and the
                // policy update is never attempted.
                if (createError)
                {
                    return ResponseMapper.MapFail(nameof(ServiceErrorCodes.ALTERR_USERINTERFACESERVICE_171),
                        createResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                        JsonConvert.SerializeObject(string.Empty), logProvider,
                        System.Reflection.MethodBase.GetCurrentMethod().Name, updateResult);
                }

                // Reached after a successful or skipped creation, so the update's result decides
                // between code 172 and success.
                if (updateResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(nameof(ServiceErrorCodes.ALTERR_USERINTERFACESERVICE_172),
                        updateResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                        JsonConvert.SerializeObject(string.Empty), logProvider,
                        System.Reflection.MethodBase.GetCurrentMethod().Name, createResult);
                }

                // The payload is "true" when stub machines were created and empty otherwise, which
                // tells the caller whether new machines were added.
                return ResponseMapper.MapSuccess(createVirtualMachines.Count > 0 ? "true" : string.Empty);
            }
            catch (Exception ex)
            {
                // Covers mapping and connection errors alike; all of them are reported under code
                // 173.
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(nameof(ServiceErrorCodes.ALTERR_USERINTERFACESERVICE_173), ServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Maps the brief to a RetentionPolicy and back through the other RetentionMapper overload,
        /// and returns the round-tripped result as JSON. No agent call is made; exceptions give
        /// code 453.
        /// </summary>
        public SimpleResponse MapBackupRetentionPolicy(RetentionPolicyBrief retentionPolicyBrief)
        {
            try
            {
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(
                    RetentionMapper.Map(RetentionMapper.Map(retentionPolicyBrief))));
            }
            catch (Exception e)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail(nameof(ServiceErrorCodes.ALTERR_USERINTERFACESERVICE_453), ServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Fetches one schedule by id together with its subscriptions map and returns it as a
        /// single JSON BackupScheduleItemBrief. An agent failure gives code 136 and an exception
        /// gives code 137.
        /// </summary>
        public SimpleResponse GetBackupSchedule(string id)
        {
            try
            {
                BackupSchedule backupSchedule = null;
                var subscriptions = new Dictionary<BackupSchedule, List<VirtualMachineBase>>();
                BackupScheduleItemBrief backupScheduleItemBrief = null;
                ServiceReturn schedulesResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        schedulesResult = serviceProxy.ConfigRetrieveScheduleAndSubscriptions(
                            Session.Instance.SessionToken, id, out backupSchedule, out subscriptions);
                    });

                // The mapper runs only on success, since the schedule and the map come from the
                // call's out parameters.
                if (schedulesResult.ReturnResult == ServiceReturnResult.Success)
                {
                    backupScheduleItemBrief = BackupScheduleMapper.Map(backupSchedule, subscriptions, logProvider);
                }

                return schedulesResult.ReturnResult != ServiceReturnResult.Success
                    ? ResponseMapper.MapFail(nameof(ServiceErrorCodes.ALTERR_USERINTERFACESERVICE_136), schedulesResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                        System.Reflection.MethodBase.GetCurrentMethod().Name, schedulesResult)
                    : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(backupScheduleItemBrief));
            }
            catch (Exception e)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail(nameof(ServiceErrorCodes.ALTERR_USERINTERFACESERVICE_137), ServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Returns a JSON array holding the VirtualMachineId of each machine subscribed to schedule
        /// id. An agent failure gives code 138 and an exception gives code 139.
        /// </summary>
        public SimpleResponse GetSubscribers(string id)
        {
            try
            {
                List<VirtualMachineBase> virtualMachines = null;
                List<string> subscribers = new List<string>();
                ServiceReturn schedulesResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        schedulesResult = serviceProxy.ConfigRetrieveSubscribers(
                            Session.Instance.SessionToken, id, out virtualMachines);
                    });

                if (schedulesResult.ReturnResult == ServiceReturnResult.Success)
                {
                    // Keeps the agent's order and does not remove duplicate ids.
                    subscribers.AddRange(virtualMachines.Select(k => k.VirtualMachineId));
                }

                return schedulesResult.ReturnResult != ServiceReturnResult.Success
                    ? ResponseMapper.MapFail(nameof(ServiceErrorCodes.ALTERR_USERINTERFACESERVICE_138), schedulesResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                        System.Reflection.MethodBase.GetCurrentMethod().Name, schedulesResult)
                    : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(subscribers));
            }
            catch (Exception e)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail(nameof(ServiceErrorCodes.ALTERR_USERINTERFACESERVICE_139), ServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Fetches every schedule, or only enabled ones when enabledOnly is true, passing the
        /// session's IsRuntimeForFree flag. Each schedule is mapped with the shared subscriptions
        /// map, and the list is returned as a JSON array. An agent failure gives code 140 and an
        /// exception gives code 141.
        /// </summary>
        public SimpleResponse GetBackupSchedules(bool enabledOnly)
        {
            try
            {
                var backupScheduleList = new List<BackupSchedule>();
                var subscriptions = new Dictionary<BackupSchedule, List<VirtualMachineBase>>();

                var backupScheduleBriefs = new List<BackupScheduleItemBrief>();
                ServiceReturn schedulesResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        schedulesResult = serviceProxy.ConfigRetrieveSchedulesAndSubscriptions(
                            Session.Instance.SessionToken, Session.Instance.IsRuntimeForFree, enabledOnly, out backupScheduleList, out subscriptions);
                    });

                if (schedulesResult.ReturnResult == ServiceReturnResult.Success)
                {
                    backupScheduleBriefs.AddRange(backupScheduleList.Select(schedule =>
                    {
                        return BackupScheduleMapper.Map(schedule, subscriptions, logProvider);
                    }));
                }

                // Sorts ascending by the integer value of DataRetention. OrderBy is stable, so
                // schedules with equal values keep the agent's order. On failure the list is empty
                // and the sort does nothing.
                backupScheduleBriefs = backupScheduleBriefs.OrderBy(k => (int)k.DataRetention).ToList();

                return schedulesResult.ReturnResult != ServiceReturnResult.Success
                    ? ResponseMapper.MapFail(nameof(ServiceErrorCodes.ALTERR_USERINTERFACESERVICE_140), schedulesResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                        System.Reflection.MethodBase.GetCurrentMethod().Name, schedulesResult)
                    : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(backupScheduleBriefs));
            }
            catch (Exception e)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail(nameof(ServiceErrorCodes.ALTERR_USERINTERFACESERVICE_141), ServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }
    }
}
