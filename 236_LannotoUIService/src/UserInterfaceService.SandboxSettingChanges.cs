/*
 * Handles UI requests about sandbox restore settings and retention policies by forwarding them to
 * the agent service and packing each outcome into a SimpleResponse. Each method opens a proxy
 * connection with the session's connection details and token. It runs a delegate that calls the
 * agent and stores the returned values in locals, then reads those locals after OpenConnection
 * returns. Agent failures become coded fail responses through ResponseMapper, while exceptions are
 * traced through logProvider and mapped to a separate code. The retention method also merges day
 * counts held in the session and attaches the matching virtual machines to each policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Interface.Data.Config;
using Lannoto.Agent.Proxy;
using Lannoto.Agent.Proxy.Helpers;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.DataSerializers.Base;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService
    {
        /// <summary>
        /// Sends one mapped setting to the agent for update and, on success, returns the caller's
        /// brief serialized as JSON.
        /// </summary>
        public SimpleResponse UpdateSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            try
            {
                AgentServiceReturn existsResult = null;
                AgentServiceReturn result = null;
                string existingsandboxRestoreSettingId = string.Empty;
                bool updatedSandboxRestoreSetting = false;
                // The delegate writes updatedSandboxRestoreSetting, so the value is only
                // meaningful once OpenConnection has returned.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService serviceProxy)
                {
                    updatedSandboxRestoreSetting = serviceProxy.SandboxRestoreSettingUpdate(Session.Instance.SessionToken, SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief));
                }, null);

                if (existsResult == null || existsResult.ReturnResult != AgentServiceReturnResult.OK
                    || result == null || result.ReturnResult != AgentServiceReturnResult.OK)
                {
                    // When the agent reports that the update did not take place, code 162 is
                    // returned, with ERROR used as the result when no AgentServiceReturn is
                    // available.
                    if (!updatedSandboxRestoreSetting)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_162", result == null ? AgentServiceReturnResult.ERROR : result.ReturnResult, ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, result);
                    }
                }

                if (!string.IsNullOrEmpty(existingsandboxRestoreSettingId)
                    && existingsandboxRestoreSettingId != sandboxRestoreSettingBrief.Id)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_163", AgentServiceReturnResult.ERROR,
                            ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, existingsandboxRestoreSettingId, logProvider, MethodBase.GetCurrentMethod().Name, result);
                }

                // The payload is the input brief re-serialized, not data read back from the agent.
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(sandboxRestoreSettingBrief));
                
            }
            catch (Exception ex)
            {
                // Any exception in this method is traced with the method name and mapped to code
                // 164, without the extra logging arguments used for agent failures.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_164", AgentServiceReturnResult.ERROR,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Deletes the mapped setting through the agent. The success payload is the agent's boolean
        /// as text ("True" or "False"), so the caller must read the payload to learn whether
        /// anything was deleted.
        /// </summary>
        public SimpleResponse DeleteSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            try
            {
                AgentServiceReturn result = null;
                bool deletedSandboxRestoreSettings = false;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService serviceProxy)
                {
                    deletedSandboxRestoreSettings = serviceProxy.SandboxRestoreSettingsDelete(Session.Instance.SessionToken, SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief));
                }, null);

                return result != null && result.ReturnResult != AgentServiceReturnResult.OK ?
                    ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_165", result.ReturnResult, ErrorDisplayType.PageAlert, 
                        ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, result) : 
                    ResponseMapper.MapSuccess(deletedSandboxRestoreSettings.ToString());
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // Exceptions are traced and mapped to code 166.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_166", AgentServiceReturnResult.ERROR,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Splits the briefs into deletions and assignment changes, then sends both to the agent in
        /// a single call.
        /// </summary>
        public SimpleResponse UpsertSandboxRestoreSettings(List<SandboxRestoreSettingBrief> sandboxRestoreSettingBriefs)
        {
            SimpleResponse result;

            try
            {
                // Briefs flagged MarkedForDeletion are mapped to settings and sent only as
                // deletions. They never contribute to the assign or unassign lists.
                var deletedSandboxRestoreSettings = sandboxRestoreSettingBriefs
                    .Where(brief => brief.MarkedForDeletion)
                    .Select(SandboxRestoreSettingMapper.Map)
                    .ToList();

                var filteredSandboxRestoreSettingBriefs = sandboxRestoreSettingBriefs.Where(brief => !brief.MarkedForDeletion).ToList();

                // Both dictionaries map a BackupScheduleId to a list of virtual machine ids. A key
                // is created for every non-deleted schedule even when nothing changed, so empty
                // lists can be sent.
                var assign = new Dictionary<string, List<string>>(); 
                var unassign = new Dictionary<string, List<string>>();
                // Example: a brief for schedule "S" where VM "A" has a changed setting now
                // assigned and VM "B" a changed setting now unassigned yields assign["S"] = [A]
                // and unassign["S"] = [B]. Briefs sharing a schedule id add to the same lists.
                foreach (var sandboxRestoreSettingBrief in filteredSandboxRestoreSettingBriefs) 
                {
                    if (!assign.ContainsKey(sandboxRestoreSettingBrief.BackupScheduleId))
                    {
                        assign.Add(sandboxRestoreSettingBrief.BackupScheduleId, new List<string>());
                    }

                    if (!unassign.ContainsKey(sandboxRestoreSettingBrief.BackupScheduleId))
                    {
                        unassign.Add(sandboxRestoreSettingBrief.BackupScheduleId, new List<string>());
                    }
                    foreach (var vm in sandboxRestoreSettingBrief.VirtualMachines)
                    {
                        foreach (var sandboxRestoreSetting in vm.SandboxRestoreSettings)
                        {
                            // Settings whose Changed flag is false are skipped whatever their
                            // Assigned value. A VM with several changed settings is added once per
                            // setting, so its id can repeat in a list.
                            if (sandboxRestoreSetting.Changed)
                            {
                                if (sandboxRestoreSetting.Assigned)
                                {
                                    assign[sandboxRestoreSettingBrief.BackupScheduleId].Add(vm.VirtualMachineId);
                                }
                                else
                                {
                                    unassign[sandboxRestoreSettingBrief.BackupScheduleId].Add(vm.VirtualMachineId);
                                }
                            }
                        }
                    }  
                }

                AgentServiceReturn updateResult = null;
                // One connection carries the assignments, unassignments and deletions together.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService serviceProxy)
                {
                    updateResult = serviceProxy.ConfigUpsertVirtualMachinesSandboxRestoreSettings(
                        Session.Instance.SessionToken, 
                        assign, 
                        unassign, 
                        deletedSandboxRestoreSettings); 
                }, null);

                // The agent's return is read only after the connection call; a non-OK result maps
                // to code 167 with the full logging details.
                if (updateResult.ReturnResult != AgentServiceReturnResult.OK)
                {
                    result = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_167", updateResult.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, updateResult);
                }
                else
                {
                    // The success payload is the text "True".
                    result = ResponseMapper.MapSuccess(true.ToString());
                }

            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // Exceptions, including any raised while reading the agent result, are traced and
                // mapped to code 168.
                result = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_168", AgentServiceReturnResult.ERROR, 
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }

            // Both branches and the catch assign result, so this is the method's only exit.
            return result;
        }

        /// <summary>
        /// Builds retention policy briefs from the agent's policies plus session-held day counts
        /// the agent does not already cover, then attaches to each brief the virtual machines whose
        /// primary or secondary retention matches.
        /// </summary>
        public SimpleResponse GetAllAvailableRetentionPolicies()
        {
            try
            {
                var briefPolicies = new List<RetentionPolicyBrief>();
                List<RetentionPolicy> policies = null;
                AgentServiceReturn result = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    policies = serviceProxy.RetentionPoliciesGetAllAvailable(Session.Instance.SessionToken, out result);
                }, null);

                // A non-OK result returns code 169, with the serialized policies passed as the
                // detail text.
                if (result.ReturnResult != AgentServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_169", result.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, new JsonSerializer().Serialize(policies),
                        logProvider, MethodBase.GetCurrentMethod().Name, result);
                }

                briefPolicies.AddRange(policies.Select(RetentionPolicyMapper.Map));
                // Locking the session's list serializes this iteration with any other code that
                // locks the same list object.
                lock (Session.Instance.PrimaryRetentionPolicies)
                {
                    foreach (var primaryPolicy in Session.Instance.PrimaryRetentionPolicies)
                    {
                        // A session day count is added only when no agent policy has the same
                        // ArchiveRetentionDays, whatever role that agent policy has. For 30 days,
                        // the added identifier is "30_1".
                        if (policies.All(policy => policy.ArchiveRetentionDays != primaryPolicy))
                        {
                            // RetentionDuration and RetentionExtension take the first and second
                            // space-separated parts of the formatted label. A label without a
                            // space makes index 1 throw, which the catch turns into code 170.
                            briefPolicies.Add(new RetentionPolicyBrief
                            {
                                RetentionIdentifier = primaryPolicy.ToString() + "_1",
                                IsPrimary = true,
                                RetentionDays = primaryPolicy,
                                RetentionLabel = Utilities.FormatRetentionLabel(primaryPolicy),
                                RetentionDuration = Utilities.FormatRetentionLabel(primaryPolicy).Split(' ')[0],
                                RetentionExtension = Utilities.FormatRetentionLabel(primaryPolicy).Split(' ')[1]
                            });
                        }
                    }
                }

                // Same merge for secondary day counts, with IsPrimary set to false so that VMs are
                // later matched on SecondaryRetentionDays.
                lock (Session.Instance.SecondaryRetentionPolicies)
                {
                    foreach (var secondaryPolicy in Session.Instance.SecondaryRetentionPolicies)
                    {
                        if (policies.All(policy => policy.ArchiveRetentionDays != secondaryPolicy))
                        {
                            briefPolicies.Add(new RetentionPolicyBrief
                            {
                                RetentionIdentifier = secondaryPolicy.ToString() + "_1",
                                IsPrimary = false,
                                RetentionDays = secondaryPolicy,
                                RetentionLabel = Utilities.FormatRetentionLabel(secondaryPolicy),
                                RetentionDuration = Utilities.FormatRetentionLabel(secondaryPolicy).Split(' ')[0],
                                RetentionExtension = Utilities.FormatRetentionLabel(secondaryPolicy).Split(' ')[1]
                            });
                        }
                    }
                }

                var briefVirtualMachines = new List<SummaryVirtualMachineBrief>();
                var briefHosts = new List<SummaryHostBrief>();
                var summaryList = new List<VirtualMachineSummary>();
                AgentServiceReturn vmsResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    summaryList.AddRange(serviceProxy.VMGetAll(Session.Instance.SessionToken, out vmsResult));
                }, null);

                // If the VM fetch is not OK, briefVirtualMachines stays empty and the policies are
                // returned without VMs instead of failing.
                if (vmsResult.ReturnResult == AgentServiceReturnResult.OK)
                {
                    using (var enumerator = summaryList.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var virtualMachineSummary = enumerator.Current;
                            // Hosts are de-duplicated by Id, so each host is mapped from the first
                            // summary that names it.
                            if (briefHosts.All(host => host.Id != virtualMachineSummary.Host.Id))
                            {
                                briefHosts.Add(Mappers.VirtualMachineSummaryMapper.MapHost(virtualMachineSummary));
                            }
                        }
                    }

                    // VMs are collected host by host in the sorted host order, so the flat list is
                    // grouped by host before the per-policy ordering below.
                    briefHosts = HostMapper.Sort(briefHosts);
                    foreach (var host in briefHosts)
                    {
                        var hostId = host.Id;
                        var vms = summaryList.Where(item => item.HostId == hostId).ToList();
                        foreach (var vm in vms)
                        {
                            briefVirtualMachines.Add(Mappers.VirtualMachineSummaryMapper.MapVirtualMachine(vm, logProvider));
                        }
                    }
                }

                foreach (var brief in briefPolicies)
                {
                    // Primary briefs match on PrimaryRetentionDays and secondary briefs on
                    // SecondaryRetentionDays, so one VM can appear under one primary brief and one
                    // secondary brief.
                    var vms = brief.IsPrimary ? briefVirtualMachines.Where(item => item.PrimaryRetentionDays == brief.RetentionDays) : briefVirtualMachines.Where(item => item.SecondaryRetentionDays == brief.RetentionDays);
                    // Materializing the query once avoids running the filter a second time for
                    // both Any and AddRange.
                    var enumerable = vms as IList<SummaryVirtualMachineBrief> ?? vms.ToList();
                    if (enumerable.Any())
                    {
                        // Within each policy, VMs are ordered by name.
                        brief.VirtualMachines.AddRange(enumerable.OrderBy(item => item.VirtualMachineName));
                    }
                }
                policies = policies.OrderBy(item => item.ArchiveRetentionDays).ToList();

                // Briefs are serialized in insertion order: agent policies first, then added
                // primary day counts, then added secondary ones.
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(briefPolicies));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // Exceptions, including a failed label split or a missing VM host, are traced and
                // mapped to code 170.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_170", AgentServiceReturnResult.ERROR,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
    }
}
