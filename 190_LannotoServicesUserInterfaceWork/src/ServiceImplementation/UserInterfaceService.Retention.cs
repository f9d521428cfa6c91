/*
 * Turns the user interface's per-VM free-space briefs into retention parameters and has the agent
 * delete backup versions with them. A first agent proxy call loads the configured hosts and builds
 * one parameter per usable brief. A second call sends the whole list and copies the freed space
 * per host and backup location into the caller's dictionary. Briefs whose DeleteFrom is neither a
 * parseable date nor "DeleteAll" are skipped.
 */
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        /// <summary>
        /// Mainly used after a profile has been configured and any backups exist to determine the percentage of storage we should resolve based on the user selection of backup history
        /// </summary>
        /// <param name="deleteBackupVersionsRequestBrief">What should be deleted and the settings for the retention to execute</param>
        /// <param name="freedSpaces">Space freed per host and backup location</param>
        /// <returns>Whether the operation was a success or not</returns>
        public ServiceReturn PerformRetention(
            DeleteBackupVersionsRequestBrief deleteBackupVersionsRequestBrief,
            Dictionary<HostVmBackupLocationIdentifier, long> freedSpaces)
        {
            List<RetentionParameters> retentionParameters = new List<RetentionParameters>();
            ServiceReturn performRetentionResult = null;

            AgentProxyUsing((serviceProxy) =>
            {
                serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out var hosts);

                // The hosts are materialized once, reusing the list if it already is one, so each
                // brief's lookup does not enumerate them again.
                var hostsAsList = hosts as IList<Host> ?? hosts.ToList();

                // Map what backup locations to delete backup versions on
                foreach (var vmFreeSpaceBrief in deleteBackupVersionsRequestBrief.VirtualMachineFreeSpaceBriefs)
                {
                    // This gives null when no host id matches, ignoring case. Because it uses
                    // SingleOrDefault, two hosts whose ids match ignoring case make it throw.
                    var host = hostsAsList.SingleOrDefault(x => x.ID.Equals(vmFreeSpaceBrief.HostId, StringComparison.OrdinalIgnoreCase));

                    // When parsing fails, deleteFromDate is set to default (DateTime.MinValue).
                    bool parsedDate = DateTime.TryParse(vmFreeSpaceBrief.DeleteFrom, out var deleteFromDate);

                    // A null DeleteFrom is neither a date nor "DeleteAll", so the brief is skipped.
                    bool deleteAll = !parsedDate && string.Equals(vmFreeSpaceBrief.DeleteFrom, "DeleteAll", StringComparison.OrdinalIgnoreCase);

                    // A parsed date equal to DateTime.MinValue is treated like no date. For
                    // example, "DeleteAll" gives deleteAll true and passes, while "abc" fails both
                    // tests and the brief is skipped.
                    if (deleteFromDate != default || deleteAll)
                    {
                        // For dated briefs, the parsed DeleteFrom only acts as a gate. The cutoff
                        // actually used comes from UtcTimeStamp. For DeleteAll briefs,
                        // DeleteOlderThan stays DateTime.MinValue.
                        if (!deleteAll)
                        {
                            if (((BackupVersionFormat)vmFreeSpaceBrief.VersionFormat).IsLatestBackupVersionFormat())
                            {
                                deleteFromDate = JsonConvert.DeserializeObject<DateTime>(vmFreeSpaceBrief.UtcTimeStamp);

                                // A timestamp that is not UTC throws inside the first proxy
                                // lambda, which aborts the whole request before anything is sent
                                // to the agent.
                                if (deleteFromDate.Kind != DateTimeKind.Utc)
                                {
                                    throw new InvalidOperationException("DateTime not UTC");
                                }
                            }
                            else
                            {
                                throw new BackupFormatNotSupportedException((BackupVersionFormat)vmFreeSpaceBrief.VersionFormat);
                            }
                        }

                        // For V8AndOlder, ClusterId comes from the matched host, and is null if no
                        // host matched. Otherwise it comes from the brief. DeleteFolder is taken
                        // from the brief's DeleteAll flag, which is separate from the "DeleteAll"
                        // text in DeleteFrom.
                        var retentionParameter = new RetentionParameters
                        {
                            VirtualMachine = VirtualMachineMapper.Map(vmFreeSpaceBrief.VirtualMachine),
                            Host = host,
                            ClusterId = (BackupVersionFormat)vmFreeSpaceBrief.VersionFormat == BackupVersionFormat.V8AndOlder ? host?.ClusterId : vmFreeSpaceBrief.ClusterId,
                            BackupLocation = BackupLocationMapper.MapBackupLocation(vmFreeSpaceBrief.BackupLocation),
                            DeleteOlderThan = deleteFromDate,
                            IsPrimaryLocation = vmFreeSpaceBrief.IsPrimary,
                            VmBackupFolderPath = vmFreeSpaceBrief.SourcePath,
                            DeleteFolder = vmFreeSpaceBrief.DeleteAll,
                            VersionFormat = (BackupVersionFormat)vmFreeSpaceBrief.VersionFormat,
                            CustomerId = vmFreeSpaceBrief.CustomerId,
                            ShrinkDataFiles = vmFreeSpaceBrief.ShrinkDataFiles
                        };
                        
                        // Missing host, VM or location is only traced. The parameter is still
                        // added and sent to the agent.
                        if (retentionParameter.Host == null) logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Host is NULL for Virtual Machine with HostId: {vmFreeSpaceBrief.HostId}");
                        if (retentionParameter.VirtualMachine == null) logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Virtual Machine is NULL.");
                        if (retentionParameter.BackupLocation == null) logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Backup Location is NULL.");

                        retentionParameters.Add(retentionParameter);
                    }
                }
            });

            // This second call relies on retentionParameters having been filled by the first.
            AgentProxyUsing((serviceProxy) =>
            {
                // The agent's freed space results are copied into the dictionary the caller
                // passed in.
                performRetentionResult = serviceProxy.PerformRetention(Session.Instance.SessionToken,
                    retentionParameters,
                    SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(deleteBackupVersionsRequestBrief.SecurityChallengeCredentials),
                    out var agentFreedSpaces);

                // With a null dictionary from the caller, nothing is copied. Keys the agent
                // returns overwrite existing entries, and all other entries are left as they were.
                if (freedSpaces != null && agentFreedSpaces != null)
                {
                    foreach (var freedSpace in agentFreedSpaces)
                    {
                        freedSpaces[freedSpace.Key] = freedSpace.Value;
                    }
                }
            });

            // Returns the agent's PerformRetention result as it was received.
            return performRetentionResult;
        }
    }
}
