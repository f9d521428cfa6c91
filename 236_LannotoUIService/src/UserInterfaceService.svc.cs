/*
 * Builds the UI summary of Hyper-V hosts and their virtual machines. One agent-service connection
 * fetches the VM summaries and, if that call reports Ok, the host clusters as well. The VMs are
 * then grouped into one host entry per host id, with each host's VMs attached in name order and
 * flags set for configured local and offsite backups. The sorted host list is returned as JSON in
 * a success response. A non-Ok agent result or any exception yields a failure response, and each
 * case has its own error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Backups.Commands;
using Lannoto.Backups.Data;
using Lannoto.Backups.Data.Credential;
using Lannoto.Backups.Data.HostManagement.CBT;
using Lannoto.Backups.Data.HostManagement.Hyper_V;
using Lannoto.Backups.Data.HostManagement.Stack;
using Lannoto.Backups.Data.HostManagement.VmManagement;
using Lannoto.Backups.Service.Mappers;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Backup.Safeguard;
using Lannoto.Contracts.Data.Backup.VMProtection;
using Lannoto.Contracts.Data.BackupScript.Execution;
using Lannoto.Contracts.Data.Credential;
using Lannoto.Contracts.Data.Custom.VMProtection;
using Lannoto.Contracts.Data.EmailConfiguration;
using Lannoto.Contracts.Data.Ftp;
using Lannoto.Contracts.Data.GoogleDrive;
using Lannoto.Contracts.Data.GriffinUpdates;
using Lannoto.Contracts.Data.Hardware.Disks;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.HostManagement.CBT;
using Lannoto.Contracts.Data.HostManagement.Hyper_V;
using Lannoto.Contracts.Data.HostManagement.Stack;
using Lannoto.Contracts.Data.Installation;
using Lannoto.Contracts.Data.Job;
using Lannoto.Contracts.Data.JobMaps.Backup;
using Lannoto.Contracts.Data.JobMaps.DataSource;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.OperationalData;
using Lannoto.Contracts.Data.Reports;
using Lannoto.Contracts.Data.Retention.GFS;
using Lannoto.Contracts.Data.Schedules;
using Lannoto.Contracts.Data.Scheduling;
using Lannoto.Contracts.Data.Settings;
using Lannoto.Contracts.Data.Storage;
using Lannoto.Contracts.Data.Ticketing;
using Lannoto.Contracts.Data.Update.CloudUpdates;
using Lannoto.Contracts.Data.Update.CloudUpdates.BackupAgent;
using Lannoto.Contracts.Data.Update.CloudUpdates.DiskPassport;
using Lannoto.Contracts.Data.Update.CloudUpdates.MainInstall;
using Lannoto.Contracts.Data.Update.CloudUpdates.VMAgent;
using Lannoto.Contracts.Data.Upgrade;
using Lannoto.Contracts.Data.Version;
using Lannoto.Contracts.Data.VMBackupJob;
using Lannoto.Contracts.Data.VmManagement;
using Lannoto.Contracts.Data.Volume;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Update.CloudUpdates.BackupAgent;
using Lannoto.Contracts.Interfaces.Update.CloudUpdates.DiskPassport;
using Lannoto.Contracts.Interfaces.Update.CloudUpdates.MainInstall;
using Lannoto.Contracts.Interfaces.Update.CloudUpdates.VMAgent;
using Lannoto.Contracts.Interfaces.Update.CloudUpdates.Versioning;
using Lannoto.Core;
using Lannoto.Core.Commands;
using Lannoto.Localization.Localizers;
using Lannoto.Providers;
using Lannoto.Providers.ErrorReport.ExceptionHandling;
using Lannoto.Referrals.Data;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Commands;
using Lannoto.UI.Service.CustomTypes;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using ReferralProgram = Lannoto.Backups.Service.Commands.ReferralProgram;
using ResponseMapper = Lannoto.UI.Service.Mappers.ResponseMapper;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region SUMMARY
        /// <summary>
        /// Returns a SimpleResponse whose payload is the JSON-serialized, sorted list of
        /// SummaryHostBrief entries built from the agent's Hyper-V VM summaries.
        /// </summary>
        public SimpleResponse GetSummaryNodes(string hostId)
        {
            try
            {
                // Assigned inside the connection callback and read after it, so the checks below
                // see whatever GetHosts returned.
                VMResult vmsResult = null;
                // The lists start empty so the grouping loops and the Any checks run over nothing,
                // rather than null, when the agent returns no data.
                List<SummaryHostBrief> resultList = new List<SummaryHostBrief>();
                List<HostCluster> clusters = new List<HostCluster>();
                List<VirtualMachineSummary> summaryList = new List<VirtualMachineSummary>();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, agentServiceProxy =>
                {
                    vmsResult = agentServiceProxy.GetHosts(HostType.Hyper_V);

                    if (vmsResult.ReturnResult == AgentServiceReturnResult.Ok)
                    {
                        // The cast gives null if the deserialized data is not a
                        // List<VirtualMachineSummary>, and the next line then keeps the empty
                        // list.
                        var virtualMachineSummaries = vmsResult.Data(new JsonSerializer()) as List<VirtualMachineSummary>;
                        summaryList = virtualMachineSummaries ?? summaryList;

                        // Clusters are fetched over the same connection and only after a
                        // successful host query, so on failure the list stays empty.
                        clusters = agentServiceProxy.GetHostClusters();
                    }
                });

                if (vmsResult.ReturnResult == AgentServiceReturnResult.Ok)
                {
                    foreach (var virtualMachineSummary in summaryList)
                    {
                        // Creates only one host entry per distinct HostId; for example, VMs with
                        // HostIds A, A, B produce two entries, A and B.
                        if (resultList.All(x => x.Id != virtualMachineSummary.HostId))
                        {
                            // Matches a cluster whose host HostnameOrIP equals the VM's HostId;
                            // with no match the mapper receives null.
                            var cluster = clusters.FirstOrDefault(x => x.Host.HostnameOrIP == virtualMachineSummary.HostId);
                            var hostToAdd = VirtualMachineSummaryMapper.MapHost(virtualMachineSummary, cluster);

                            // if empty for cluster
                            if (string.IsNullOrEmpty(hostToAdd.HostLabel))
                            {
                                // Falls back to the HostLabel of the first VM summary whose HostId
                                // equals the new entry's Id; if none matches, the label stays
                                // empty.
                                var host = summaryList.FirstOrDefault(h => h.HostId == hostToAdd.Id);
                                if (host != null)
                                    hostToAdd.HostLabel = host.HostLabel;
                            }

                            resultList.Add(hostToAdd);
                        }
                    }


                    // This second pass runs only after every host entry exists, so each host
                    // collects all of its VMs no matter where they appear in summaryList.
                    foreach (var resultHost in resultList)
                    {
                        // The VMs for this host are ordered by VmName before mapping, so each
                        // host's list is alphabetical.
                        var vMs = summaryList.Where(x => x.HostId == resultHost.Id).OrderBy(s => s.VmName).ToList();
                        foreach (var virtualMachineSummary in vMs)
                        {
                            resultHost.VirtualMachines.Add(VirtualMachineSummaryMapper.MapVirtualMachine(virtualMachineSummary, logProvider));
                        }

                        // Each flag is true when at least one VM has that destination type among
                        // its Destinations keys; a host with no VMs gets false for both.
                        resultHost.HasLocalConfigured = resultHost.VirtualMachines.Any(x => x.Destinations.ContainsKey(BackupDestinationType.PushToLocalStorage));
                        resultHost.HasOffsiteConfigured = resultHost.VirtualMachines.Any(x => x.Destinations.ContainsKey(BackupDestinationType.CopyToRemoteMachine));
                    }
                }

                // On success HostMapper.Sort sets the order of the hosts; on failure code 092 is
                // returned, and vmsResult is passed along with logProvider.
                return vmsResult.ReturnResult == AgentServiceReturnResult.Ok
                    ? ResponseMapper.MapSuccess(new JsonSerializer().Serialize(HostMapper.Sort(resultList)))
                    : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_092", AgentServiceReturnResult.Error,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, ErrorMessage.DefaultOnQueryFail, logProvider, MethodBase.GetCurrentMethod().Name, vmsResult);
            }
            catch (Exception ex)
            {
                // The exception is traced here, and the failure response below passes null for its
                // logging arguments and uses code 093, which tells it apart from the non-Ok case.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_093", AgentServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, ErrorMessage.DefaultOnQueryFail, null, null, null);
            }
        }
        #endregion
    }
}
