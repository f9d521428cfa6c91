/*
 * Reads retention policies together with virtual machine summaries so they can be mapped into
 * retention summaries, and deletes a retention policy through the agent service. Each agent call
 * runs as a delegate passed to ServiceExecute and stores its own result in a captured local. After
 * each call the wrapper's result is checked first and the inner call's result second, and the
 * first failure found is returned. Deletion always issues the policy delete, then issues a second
 * delete-and-sync call only when no supplied virtual machine still matches the policy.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using static Lannoto.Services.Agent.Interface.AgentService;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation;

public partial class UserInterfaceService
{
    public ServiceReturn<IEnumerable<BackupRetentionSummaryBrief>> GetRetentionSummaries()
    {
        ServiceReturn retentionPolicyReturnResult = null;
        List<RetentionPolicy> policies = null;
        ServiceReturn vmsResult = null;
        IEnumerable<VirtualMachineSummary> summaryList = null;

        // The policy read and the summary read run in separate ServiceExecute calls, so a failure
        // reading policies returns before any virtual machine summaries are requested.
        ServiceReturn serviceReturnMsg = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            retentionPolicyReturnResult = serviceProxy.ConfigGetAllAvailableRetentionPolicies(Session.Instance.SessionToken, ref policies);
        });

        if (serviceReturnMsg.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<IEnumerable<BackupRetentionSummaryBrief>>(null, serviceReturnMsg);
        }
        if (retentionPolicyReturnResult.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<IEnumerable<BackupRetentionSummaryBrief>>(null, retentionPolicyReturnResult);
        }

        // we need VMs so that we can determine VM assignment counts
        serviceReturnMsg = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            vmsResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<ClusterVmIdentifier>(), out summaryList);
        });

        if (serviceReturnMsg.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<IEnumerable<BackupRetentionSummaryBrief>>(null, serviceReturnMsg);
        }
        if (vmsResult.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<IEnumerable<BackupRetentionSummaryBrief>>(null, vmsResult);
        }

        // On success the status carried back is the virtual machine summary call's result, not the
        // policy call's result.
        return new ServiceReturn<IEnumerable<BackupRetentionSummaryBrief>>(
            MappersHelper.MapBackupRetentionSummaryBriefs(policies, summaryList),
            vmsResult);
    }

    public ServiceReturn DeleteBackupRetention(RetentionPolicyBrief brief, IEnumerable<SummaryVirtualMachineBrief> allAssociatedVms)
    {
        // A VM counts as using the policy if its primary or its secondary retention matches.
        // Primary: same RetentionDays, and either the VM's RetentionDays is 0, all four GFS fields
        // are equal, or the brief's four GFS fields are all 0 (&& binds tighter than ||, so these
        // are three alternatives). Secondary: equal days, equal immutability, and either the VM is
        // not immutable or an offsite pool id equals the brief's. Example: a 30-day brief with all
        // GFS 0 matches a 30-day VM with weekly GFS 4.
        bool hasVms = allAssociatedVms.Any(x => x.RetentionDays == brief.RetentionDays && (x.RetentionDays == 0 || (x.GfsArchivalPolicy == brief.GfsArchivalPolicy && x.GfsArchiveWeekly == brief.GfsArchiveWeekly && x.GfsArchiveMonthly == brief.GfsArchiveMonthly && x.GfsArchiveYearly == brief.GfsArchiveYearly || brief.GfsArchivalPolicy == 0 && brief.GfsArchiveWeekly == 0 && brief.GfsArchiveMonthly == 0 && brief.GfsArchiveYearly == 0))) || allAssociatedVms.Any(x => x.SecondaryRetentionDays == brief.RetentionDays && x.SecondaryRetentionIsImmutable == brief.IsImmutable && (!x.SecondaryRetentionIsImmutable || string.Equals(x.FirstOffsiteLocationPoolId, brief.BackupLocationPoolId) || string.Equals(x.SecondOffsiteLocationPoolId, brief.BackupLocationPoolId)));
        ServiceReturn deleteReturn = null;

        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            // IsPrimary is read with .Value, so a brief whose IsPrimary is null makes the delegate
            // throw InvalidOperationException.
            deleteReturn = serviceProxy.ConfigDeleteRetentionPolicyMsg(Session.Instance.SessionToken, brief.IsPrimary.Value, brief.IsImmutable, brief.BackupLocationPoolId, brief.RetentionDays, brief.GfsArchivalPolicy, brief.GfsArchiveWeekly, brief.GfsArchiveMonthly, brief.GfsArchiveYearly);

            // The delete-and-sync call runs only after the plain delete succeeded and no supplied
            // VM matched, and its result then replaces the first one as the value returned.
            if (deleteReturn.ReturnResult == ServiceReturnResult.Success && !hasVms)
            {
                deleteReturn = serviceProxy.ConfigRetentionPolicyDeleteAndSyncRemoteRep(Session.Instance.SessionToken, brief.IsPrimary.Value, brief.BackupLocationPoolId, brief.RetentionDays, brief.GfsArchivalPolicy, brief.GfsArchiveWeekly, brief.GfsArchiveMonthly, brief.GfsArchiveYearly);
            }
        });

        // A null deleteReturn means the delegate produced no result, so the wrapper's result is
        // returned.
        if (serviceReturn.ReturnResult != ServiceReturnResult.Success || deleteReturn == null)
        {
            return serviceReturn;
        }
        return deleteReturn;
    }
}
