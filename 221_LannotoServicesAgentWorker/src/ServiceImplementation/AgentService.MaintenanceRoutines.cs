/*
 * Runs the agent's startup and upgrade maintenance steps against the config store. Most steps
 * happen once per database: they check a flag in unitOfWork.Globals, do their work, and set the
 * flag in the same unit of work so both are committed together. Steps that only read open the unit
 * of work with true, and steps that write open it with false and end with SaveChanges.
 * Process-level fields link the steps: processingLocalhostAuthTokenUpdate guards the timer-driven
 * token refresh, and offsiteLocationsDatabaseMigrationsPending and
 * licensingDatabaseMigrationsPending trigger a database file copy before migrated data is changed.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Constants;
using Lannoto.Constants.Retention;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Enums;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.Mappers.Retention;
using Lannoto.Providers.Metrics;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.ProfileMigration;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Castle.Windsor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Lannoto.Common.Core;
using Lannoto.Providers.ErrorReport;
using Microsoft.Win32;
using Lannoto.Base.Errors;
using Lannoto.Contracts.Dto;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using Globals = Lannoto.Resources.Strings.Globals;

// ReSharper disable ArgumentsStyleLiteral

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts, IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports, IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration
    {
        /// <summary>
        /// Picks an environment provider by host type and asks it for the OS. Hyper-V uses the
        /// local or the remote provider, VMware uses its own provider, and Proxmox is probed over
        /// SSH with a password login. Other host types give Unknown. On any exception it logs and
        /// returns the host's stored HostOperatingSystemType, so callers never see a probe failure.
        /// </summary>
        private HostOperatingSystemType GetHostOsVersion(HostBase host)
        {
            try
            {
                if (host.HostType == HostType.HyperV)
                {
                    if (host.IsLocalHost())
                    {
                        return providerFactory.GetHyperVLocalHostEnvironmentProvider().GetOperatingSystem(host);
                    }

                    return providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider).GetOperatingSystem(host);
                }

                if (host.HostType == HostType.VMware)
                {
                    return providerFactory.GetVmwareHostEnvironmentProvider(logProvider).GetOperatingSystem(host);
                }

                if (host.HostType == HostType.Proxmox)
                {
                    // Proxmox hosts are expected to carry username/password credentials. Any other
                    // credential type throws InvalidCastException here, and the catch below
                    // returns the stored OS type.
                    var sshCredentials = (Vmb.SharedContracts.Data.Config.UserAccountCredential)host.Credentials;

                    // Only the first configured port is used. With no ports, FirstOrDefault gives
                    // the element type's default value.
                    var connInfo = new Renci.SshNet.PasswordConnectionInfo(
                        host.HostAddress,
                        host.HostPorts.FirstOrDefault(),
                        sshCredentials.Username,
                        sshCredentials.Password);

                    // The SSH environment is disposed when the method returns, after the OS has
                    // been read.
                    using var env = new Providers.Proxmox.EnvironmentOpera(connInfo, Providers.Proxmox.OperaHelper.ProxmoxOptions, null);

                    // The first output of GetOperatingSystem is discarded; only the returned OS
                    // type matters here.
                    return env.GetOperatingSystem(out _, Providers.Ssh.SshCommandProfile.ReasonableSync);
                }

                return HostOperatingSystemType.Unknown;
            }
            catch (Exception e)
            {
                // A failed probe is logged rather than rethrown, so SaveLocalBackupAgents can
                // still record an OS type.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().FullName, MethodBase.GetCurrentMethod().Name), e);
                return host.HostOperatingSystemType;
            }
        }

        /// <summary>
        /// Creates the local backup agent records on first run and links the local host to one of
        /// them. The block is gated by the AlreadyAutoCreatedBackupAgent flag. The agents, the host
        /// updates and the flag are all committed by the single SaveChanges at the end, so a
        /// failure before it leaves the flag unset and the block runs again next time.
        /// FixVMwareHostsManagedBy runs on every call, whether or not the flag is set.
        /// </summary>
        private void SaveLocalBackupAgents()
        {

            using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
            {
                if (!unitOfWork.Globals.GetState(Globals.AlreadyAutoCreatedBackupAgent))
                {
                    // The token is read from disk once and shared by all new agents. An empty or
                    // missing token is stored as null on the agents.
                    var authToken = providerFactory.WindowsConnectionProvider.GetAuthenticationTokenFromDisk();
                    // With no local host record, RunsOnHostId is left null on every new agent.
                    var local = unitOfWork.Hosts.GetBase(false, true).FirstOrDefault(x => x.IsLocalHost());
                    var backupAgentsToInsert = new List<Contracts.Data.Config.BackupAgent>();
                    // One agent per non-null startup configuration. All of them point at LOCALHOST
                    // and differ by port, id and node.
                    foreach (var backupConfiguration in BackupAgentStartupConfiguration.NonNullConfigs)
                    {
                        backupAgentsToInsert.Add(new Contracts.Data.Config.BackupAgent
                        {
                            Address = "LOCALHOST",
                            Port = backupConfiguration.Port,
                            AuthenticationToken = (!string.IsNullOrEmpty(authToken)) ? authToken : null,
                            RunsOnHostId = local?.ID,
                            Id = backupConfiguration.Id,
                            Node = backupConfiguration.ServiceNode
                        });
                    }

                    // Starts empty so the FirstOrDefault search below works when no configurations
                    // exist and nothing is created.
                    IEnumerable<Contracts.Data.Config.BackupAgent> addedAgents = new List<Contracts.Data.Config.BackupAgent>();
                    if (backupAgentsToInsert.Any())
                    {
                        // ToList enumerates the Create result once. The returned agents, not the
                        // input list, are searched below for their HostOsTypes.
                        addedAgents = unitOfWork.BackupAgents.Create(backupAgentsToInsert).ToList();
                        logProvider.Trace(
                            logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                            "Local Backup Agents Saved.");
                    }

                    // A null result skips OS detection and agent linking, but the flag below is
                    // still set.
                    var localHost = unitOfWork.Hosts.GetBase(false, true).FirstOrDefault(x => x.IsLocalHost());

                    if (localHost != null)
                    {
                        var localHostOsType = localHost.HostOperatingSystemType;
                        // Only a stored Unknown triggers a live probe. The resulting value, probed
                        // or stored, is then written back to the host.
                        if (localHost.HostOperatingSystemType == HostOperatingSystemType.Unknown)
                        {
                            localHostOsType = GetHostOsVersion(localHost);
                        }

                        logProvider.Trace(logProvider.GetTypeMethodLabel(typeName, MethodBase.GetCurrentMethod().Name),
                            $"{localHost.ID} has {localHostOsType} OS");

                        unitOfWork.Hosts.SetHostOperatingSystemType(localHost.ID, localHostOsType);
                        // Takes the first created agent whose HostOsTypes include the host's OS.
                        // If none matches, including when no agents were created, the host gets no
                        // ManagedByBackupAgentId.
                        var createdAgent = addedAgents.FirstOrDefault(x => x.HostOsTypes.Any(y => y.Equals(localHostOsType)));

                        if (createdAgent != null)
                        {
                            unitOfWork.Hosts.SetManagedByBackupAgentId(localHost.ID, createdAgent.Id);
                            // An existing host token is kept. Only an empty one is filled, and it
                            // is filled with the token read from disk, which may itself be null.
                            if (string.IsNullOrEmpty(localHost.AuthenticationToken))
                            {
                                logProvider.Trace(
                                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "Localhost Host AuthenticationToken is Empty. Setting AuthenticationToken.");
                                unitOfWork.Hosts.SetAuthenticationToken(localHost.ID, authToken);
                            }
                            else
                            {
                                logProvider.Trace(
                                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "Localhost Host AuthenticationToken is Already Mapped.");
                            }
                            logProvider.Trace(
                                logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                $"ManagedByBackupAgentId for local host id {localHost.ID} set to {createdAgent.Id}");
                        }
                    }

                    // Set even when nothing was inserted, so this block runs at most once per
                    // config database unless the save fails.
                    unitOfWork.Globals.Set(Globals.AlreadyAutoCreatedBackupAgent, true);
                }

                // Runs on every call and shares the same commit as the first-run block.
                FixVMwareHostsManagedBy(unitOfWork);
                unitOfWork.SaveChanges();
            }
        }

        /// <summary>
        /// Timer tick handler; the tick count is not used.
        /// </summary>
        private void SetBackupAgentAuthTokenTick(long count)
        {
            SetLocalBackupAgentAuthToken();
        }

        /// <summary>
        /// Copies the on-disk auth token to local backup agents that lack one, and disposes the
        /// polling timer once a token is present. The in-progress flag makes a tick return
        /// immediately while an earlier run is still working. The finally block clears the flag on
        /// every exit path.
        /// </summary>
        private void SetLocalBackupAgentAuthToken()
        {
            if (processingLocalhostAuthTokenUpdate)
            {
                return;
            }

            processingLocalhostAuthTokenUpdate = true;
            try
            {
                using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
                {
                    // Only agents that report IsLocalHost are considered.
                    var localAgents = unitOfWork.BackupAgents.Get().Where(x => x.IsLocalHost());
                    foreach (var local in localAgents)
                    {
                        // Finding any local agent that already has a token stops polling and ends
                        // this run.
                        if (!string.IsNullOrEmpty(local.AuthenticationToken))
                        {
                            // we already have a token and don't need to bother checking anymore
                            localhostAuthTokenUpdateTimer?.Dispose();
                            return;
                        }

                        if (string.IsNullOrEmpty(local.AuthenticationToken))
                        {
                            logProvider.Trace(
                                logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                "Found LOCALHOST Backup Agent without an Auth Token");
                            // If the disk has no token yet, the timer is left running so a later
                            // tick tries again.
                            var authToken = providerFactory.WindowsConnectionProvider.GetAuthenticationTokenFromDisk();

                            // The backup agent is running on the localhost, probably because it was just installed, but we don't yet have an auth token. We must grab it and save it.
                            if (!string.IsNullOrEmpty(authToken))
                            {
                                unitOfWork.BackupAgents.SetAuthenticationToken(local.Id, authToken);
                                logProvider.Trace(
                                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "Set LOCALHOST Auth Token for Backup Agent Id " + local.Id);


                                // We found our token so now we no longer need to bother checking for updates. Clean up this timer periodically checking for updates.
                                localhostAuthTokenUpdateTimer?.Dispose();
                            }
                        }
                    }

                    // With no local agents, this commits nothing and the timer keeps running.
                    unitOfWork.SaveChanges();
                    return;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, and the timer is not disposed, so the next tick
                // retries.
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Error while saving backup agent auth token in config", e);
                return;
            }
            finally
            {
                processingLocalhostAuthTokenUpdate = false;
            }
        }

        /// <summary>
        /// Reads all virtual machines and the schedule-to-subscription map in a read-only unit of
        /// work. That unit of work is disposed before UpdateAllScheduleTimes recomputes the next
        /// backup and offsite times from those lists. Any failure is logged and not rethrown.
        /// </summary>
        private void UpdateNextBackupAndOffsiteTimes()
        {
            try
            {
                List<Vmb.SharedContracts.Data.Config.VirtualMachineBase> configVms;
                Dictionary<BackupSchedule, List<string>> backupIds;
                using (var unitOfWork = providerFactory.Config.GetConfigUow(true))
                {
                    configVms = unitOfWork.VirtualMachines.GetVirtualMachinesBase().ToList();
                    backupIds = unitOfWork.BackupSchedules.GetBackupScheduleSubscriptions();
                }
                providerFactory.VirtualMachineSummaryProvider.UpdateAllScheduleTimes(configVms, backupIds);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to Update next backup and offsite times", e);
            }
        }

        /// <summary>
        /// One-time seeding of retention policies, gated by RetentionPoliciesPopulated. It collects
        /// the primary and secondary retention day counts used by virtual machine summaries that
        /// are not already default values, removing duplicates within each list. It then inserts
        /// two policies per default value plus one per collected value. For example, if two
        /// machines keep 45 primary days and 45 is not a default, one primary 45-day policy is
        /// added.
        /// </summary>
        private void PopulateRetentionPolicies()
        {
            try
            {
                using (var unitOfWork = providerFactory.Config.GetConfigUow(true))
                {
                    // The using block disposes the read-only unit of work on this early return.
                    if (unitOfWork.Globals.GetState(Globals.RetentionPoliciesPopulated))
                    {
                        return;
                    }
                }

                var virtualMachineSummaryList = GetVirtualMachineSummary();
                var uniqueSecRetentionPolicies = new List<int>();
                var uniquePrimaryRetentionPolicies = new List<int>();
                foreach (var vmSummary in virtualMachineSummaryList)
                {
                    // List.Contains removes duplicates, and values already in the defaults are
                    // skipped because the loop below creates them anyway.
                    if (!uniquePrimaryRetentionPolicies.Contains(vmSummary.BackupSettingsSummary.RetentionDays)
                        && !RetentionPolicies.DefaultRetentionPolicies.Contains(vmSummary.BackupSettingsSummary.RetentionDays))
                    {
                        uniquePrimaryRetentionPolicies.Add(vmSummary.BackupSettingsSummary.RetentionDays);
                    }

                    if (!uniqueSecRetentionPolicies.Contains(vmSummary.BackupSettingsSummary.SecondaryRetentionDays)
                        && !RetentionPolicies.DefaultRetentionPolicies.Contains(vmSummary.BackupSettingsSummary.SecondaryRetentionDays))
                    {
                        uniqueSecRetentionPolicies.Add(vmSummary.BackupSettingsSummary.SecondaryRetentionDays);
                    }
                }

                using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
                {
                    var retentionPolicies = new List<RetentionPolicy>();
                    foreach (var policy in RetentionPolicies.DefaultRetentionPolicies)
                    {
                        // 14 is the only default whose two policies are mapped with the third
                        // argument set to true.
                        if (policy == 14)
                        {
                            // The second argument separates primary (true) from secondary (false),
                            // matching the two AddRange calls below.
                            retentionPolicies.Add(RetentionPolicyMapper.MapNewPolicy(policy, true, true));
                            retentionPolicies.Add(RetentionPolicyMapper.MapNewPolicy(policy, false, true));
                            continue;
                        }
                        retentionPolicies.Add(RetentionPolicyMapper.MapNewPolicy(policy, true, false));
                        retentionPolicies.Add(RetentionPolicyMapper.MapNewPolicy(policy, false, false));
                    }
                    retentionPolicies.AddRange(uniquePrimaryRetentionPolicies.Select(policy => RetentionPolicyMapper.MapNewPolicy(policy, true)));
                    retentionPolicies.AddRange(uniqueSecRetentionPolicies.Select(policy => RetentionPolicyMapper.MapNewPolicy(policy, false)));

                    unitOfWork.RetentionPolicies.InsertRetentionPolicies(retentionPolicies);
                    // The flag is committed with the inserts. An exception before SaveChanges
                    // saves neither, so seeding is retried on the next call.
                    unitOfWork.Globals.Set(Globals.RetentionPoliciesPopulated, true);
                    unitOfWork.SaveChanges();
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Insert Retention Policies.", e);
            }
        }

        /// <summary>
        /// Resets maintenance routines to the defaults once, gated by
        /// MaintenanceRoutineConfigBackupUpdate, then applies the override file on every call. The
        /// reset comes first so overrides land on top of the defaults.
        /// </summary>
        private void HandleMaintenanceRoutineUpdates()
        {
            var MaintenanceRoutineConfigBackupUpdated = false;
            using (var unitOfWork = providerFactory.Config.GetConfigUow(true))
            {
                if (unitOfWork.Globals.GetState(Globals.MaintenanceRoutineConfigBackupUpdate))
                {
                    MaintenanceRoutineConfigBackupUpdated = true;
                }
            }

            if (!MaintenanceRoutineConfigBackupUpdated)
            {
                HandleMaintenanceRoutineConfigBackupUpdate();
            }
            MaintenanceRoutineConfigAdd();
        }

        /// <summary>
        /// Applies maintenanceRoutine.json from the override folder's parent, if it exists. A file
        /// routine is skipped when an existing routine has the same start time of day, schedule
        /// type and job operation type. Otherwise it is activated, then updated when its non-blank
        /// Id matches an existing routine, or inserted when it does not. The file is deleted only
        /// after SaveChanges, so an exception leaves it in place to be retried.
        /// </summary>
        private void MaintenanceRoutineConfigAdd()
        {
            try
            {
                var maintenanceRoutineFileFullPath = Path.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, "maintenanceRoutine.json");
                if (File.Exists(maintenanceRoutineFileFullPath))
                {
                    var maintenanceRoutines = JsonConvert.DeserializeObject<List<Contracts.Data.Config.MaintenanceRoutine>>(File.ReadAllText(maintenanceRoutineFileFullPath));
                    using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
                    {
                        var existingMaintenanceRoutine = unitOfWork.MaintenanceRoutine.Get();
                        foreach (var mr in maintenanceRoutines)
                        {
                            // Only the time of day of Start is compared. For example, an incoming
                            // 02:00 routine matches an existing 02:00 routine with the same types
                            // whatever their dates, and is skipped.
                            if (!existingMaintenanceRoutine.Any(e => e.Start.TimeOfDay == mr.Start.TimeOfDay && e.ScheduleType == mr.ScheduleType && e.JobOperationType == mr.JobOperationType))
                            {
                                mr.Active = true;
                                // A blank or unknown Id results in an insert.
                                if (!string.IsNullOrWhiteSpace(mr.Id) && existingMaintenanceRoutine.Any(e => string.Equals(e.Id, mr.Id)))
                                {
                                    unitOfWork.MaintenanceRoutine.Update(mr);
                                }
                                else
                                {
                                    unitOfWork.MaintenanceRoutine.Insert(mr);
                                }
                            }
                        }

                        unitOfWork.SaveChanges();
                    }

                    // Deleting the file keeps the same overrides from being applied again on the
                    // next startup.
                    File.Delete(maintenanceRoutineFileFullPath);
                }
            }
            catch (Exception e)
            {
                // Failures go to Tracer rather than logProvider and are not rethrown.
                Tracer.Error("Failed to process Maintenance Overrides", e, this);
            }
        }

        /// <summary>
        /// Reads the MultipleOffsiteLocationsAdded flag from a read-only unit of work.
        /// </summary>
        private bool GetMultipleOffSiteLocationsAdded()
        {
            using (var unitOfWork = providerFactory.Config.GetConfigUow(true))
            {
                return unitOfWork.Globals.GetState(Globals.MultipleOffsiteLocationsAdded);
            }
        }

        /// <summary>
        /// Writes and commits the MultipleOffsiteLocationsAdded flag in its own unit of work.
        /// </summary>
        private void SetMultipleOffSiteLocationsAdded(bool value)
        {
            using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
            {
                unitOfWork.Globals.Set(Globals.MultipleOffsiteLocationsAdded, value);
                unitOfWork.SaveChanges();
            }
        }

        /// <summary>
        /// Runs only while the offsite-location migration is pending. Because the migrations
        /// already changed the databases before any file copy, both database files are copied here
        /// before further data changes.
        /// </summary>
        private void PopulateVirtualMachineOffsiteLocationPools()
        {
            // creating the pool entries on the upgrade with the migration of the offsite location and policy fields in the virtual machine summary (Epic 5389)
            if (offsiteLocationsDatabaseMigrationsPending)
            {
                // as the migrations were done before backup, we need to manually back up these two database files before any data add or update
                HandleVirtualMachineSummaryDatabaseBackup();
                // Each backup method catches and logs its own failure, so the flag below is set
                // even if a copy failed.
                HandleConfigDatabaseBackup();
                SetMultipleOffSiteLocationsAdded(true);
                // Clearing the field makes this a one-shot step for the life of the process.
                offsiteLocationsDatabaseMigrationsPending = false;
            }
        }

        /// <summary>
        /// Logs and copies the virtual machine summary database file. Errors are logged and
        /// swallowed.
        /// </summary>
        private void HandleVirtualMachineSummaryDatabaseBackup()
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Starting the backup of virtual machine summary database");
                var virtualMachineSummaryDbPath = providerFactory.ProfileFolderProvider.VirtualMachineSummaryDatabasePath;
                HandleDatabaseFileBackup(virtualMachineSummaryDbPath);
            }
            catch (Exception exception)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Failed to backup the virtual machine summary database",
                    exception);
            }
        }

        /// <summary>
        /// Logs and copies the config database file. Errors are logged and swallowed.
        /// </summary>
        private void HandleConfigDatabaseBackup()
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Starting the backup of config database");
                var configDbPath = providerFactory.ProfileFolderProvider.ConfigDatabasePath;
                HandleDatabaseFileBackup(configDbPath);
            }
            catch (Exception exception)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Failed to backup the config database",
                    exception);
            }
        }

        /// <summary>
        /// Copies an existing database file next to itself under a timestamped .bak name; a missing
        /// file is silently skipped. The greedy regex captures the folder up to the last backslash
        /// and the name up to the last dot, and drops the extension. For example, C:\Data\config.db
        /// becomes C:\Data\ followed by the 14-digit UTC timestamp, then _config.bak.
        /// </summary>
        private void HandleDatabaseFileBackup(string originalDatabasePath)
        {
            if (File.Exists(originalDatabasePath))
            {
                var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                var regexReplacement = @"$1\" + timestamp + "_$2.bak";
                // A path with no backslash or no dot does not match, so Replace returns it
                // unchanged.
                var fullBackupPath = Regex.Replace(originalDatabasePath, @"(.*)\\(.*)\.(.*)", regexReplacement);
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "The database with path '" + originalDatabasePath + "' will be backed up to '" + fullBackupPath + "'");
                // Overwrite is off. A second copy within the same second, or an unchanged target
                // equal to the source, throws IOException, which the callers log.
                File.Copy(originalDatabasePath, fullBackupPath);
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Backup of the database with path '" + originalDatabasePath + "' completed");
            }
        }

        /// <summary>
        /// Reads the EndUserSubscriptionAdded flag from a read-only unit of work.
        /// </summary>
        private bool GetEndUserSubscriptionAdded()
        {
            using (var unitOfWork = providerFactory.Config.GetConfigUow(true))
            {
                return unitOfWork.Globals.GetState(Globals.EndUserSubscriptionAdded);
            }
        }

        /// <summary>
        /// Writes and commits the EndUserSubscriptionAdded flag in its own unit of work.
        /// </summary>
        private void SetEndUserSubscriptionAdded(bool value)
        {
            using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
            {
                unitOfWork.Globals.Set(Globals.EndUserSubscriptionAdded, value);
                unitOfWork.SaveChanges();
            }
        }

        /// <summary>
        /// While the licensing migration is pending, copies the config database, converts licenses,
        /// records the flag and clears the field. On every other call it only resynchronizes VM
        /// license keys from their hosts.
        /// </summary>
        private void MigrateLicensingInformation()
        {
            if (licensingDatabaseMigrationsPending)
            {
                // The copy is taken before any license data is changed.
                HandleConfigDatabaseBackup();
                HandleLicensingInformation();

                SetEndUserSubscriptionAdded(true);
                licensingDatabaseMigrationsPending = false;
            }
            else
            {
                HandlePerpetualLicensesCoordination();
            }
        }

        /// <summary>
        /// Marks every stored license as Perpetual, with protectTrialEndDate set on the update,
        /// then copies each virtual machine's host LicenseKeyId onto the machine. One SaveChanges
        /// commits everything, so a failure, such as a null host lookup, saves nothing. The caller
        /// still clears its pending field afterwards.
        /// </summary>
        private void HandleLicensingInformation()
        {
            try
            {
                using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
                {
                    var licenses = unitOfWork.Licenses.Get(false);
                    if (licenses != null && licenses.Count() > 0)
                    {

                        // All licenses are retyped before any is updated.
                        foreach (var license in licenses)
                        {
                            license.Type = LicenseType.Perpetual;
                        }

                        foreach (var license in licenses)
                        {
                            unitOfWork.Licenses.Update(license, false, false, false, protectTrialEndDate: true);
                        }
                    }

                    var virtualMachines = unitOfWork.VirtualMachines.GetVirtualMachinesBase();
                    if (virtualMachines != null && virtualMachines.Count() > 0)
                    {
                        foreach (var virtualMachine in virtualMachines)
                        {
                            // Looks up the host once per virtual machine and uses only its
                            // LicenseKeyId.
                            var host = unitOfWork.Hosts.GetHostDetailsOnly(virtualMachine.HostId, false);
                            unitOfWork.VirtualMachines.UpdateLicenseKeyId(virtualMachine.ID, host.LicenseKeyId);
                        }
                    }

                    unitOfWork.SaveChanges();
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Failed to Handle License Information update", e);
            }
        }

        /// <summary>
        /// Reads hosts with a non-empty LicenseKeyId, then pushes each key to that host's virtual
        /// machines. Each host gets its own unit of work and commit, so an exception keeps the
        /// earlier hosts' updates and skips the rest.
        /// </summary>
        private void HandlePerpetualLicensesCoordination()
        {
            try
            {
                var localHostsWithlicenseKeyIds = new List<Host>();
                using (var unitOfWork = providerFactory.Config.GetConfigUow(true))
                {
                    localHostsWithlicenseKeyIds = unitOfWork.Hosts.GetWithVirtualMachineBasicDetails().Where(x => !string.IsNullOrEmpty(x.LicenseKeyId)).ToList();
                };

                // Without licensed hosts there is nothing to propagate.
                if (localHostsWithlicenseKeyIds == null || localHostsWithlicenseKeyIds.Count() < 1)
                {
                    return;
                }

                foreach (var host in localHostsWithlicenseKeyIds)
                {
                    using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
                    {
                        unitOfWork.VirtualMachines.UpdateLicenseKeyIdByHostId(host.ID, host.LicenseKeyId);
                        unitOfWork.SaveChanges();
                    }
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Failed to Handle Perpetual License Coordination", e);
            }
        }

        /// <summary>
        /// Deletes every stored maintenance routine and inserts the defaults from
        /// MaintenanceSchedulerMapper. The flag is set in the same commit. On failure nothing is
        /// saved and the flag stays unset, so HandleMaintenanceRoutineUpdates retries the reset on
        /// its next call.
        /// </summary>
        private void HandleMaintenanceRoutineConfigBackupUpdate()
        {
            try
            {
                using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
                {
                    var existingRoutines = unitOfWork.MaintenanceRoutine.Get();
                    foreach (var routine in existingRoutines)
                    {
                        unitOfWork.MaintenanceRoutine.Delete(routine.Id);
                    }
                    foreach (var mr in MaintenanceSchedulerMapper.DefaultMaintenanceRoutines())
                    {
                        unitOfWork.MaintenanceRoutine.Insert(mr);
                    }
                    unitOfWork.Globals.Set(Globals.MaintenanceRoutineConfigBackupUpdate, true);
                    unitOfWork.SaveChanges();
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Failed to Handle Maintenance Routine Updates", e);
            }
        }
    }
}
