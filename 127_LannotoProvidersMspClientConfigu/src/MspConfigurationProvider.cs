/*
 * Downloads centrally assigned backup-settings templates through the MSP provider and applies them
 * to the virtual machines in the local configuration. It also provides helpers that mark those
 * settings as overridden by an admin or by the product. DownloadAndApplyBackupSettings holds a
 * static lock while it works. It loads config state through RetrieveConfigData, which creates
 * machines that so far exist only among unconfigured summaries. It then runs each machine through
 * a chain of checks. Each check either stages a status-only settings upsert or calls
 * MapTemplateApplication to stage settings, retention policies and schedule subscriptions.
 * Everything is staged in instance fields that are reset on each run and then written in one unit
 * of work by CommitDatabaseChanges.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.MspConfigurationProvider;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Base.IO;
using Lannoto.Providers.MspClient.Configuration.Mappers;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using WelleRix.Contracts.Dto.AgentApi.Config;
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using ResetFlag = Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using HostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmIdentifier;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using TemplateAppliedStatus = Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus;
using VirtualMachineBackupSettings = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBackupSettings;

namespace Lannoto.Providers.MspClient.Configuration
{
    /// <summary>
    /// Keeps a run's loaded config and its pending changes in instance fields shared by the private
    /// methods. These fields are valid only inside one DownloadAndApplyBackupSettings call. The
    /// public Handle and SetTemplateStatus methods use none of them and take no lock.
    /// </summary>
    public class MspConfigurationProvider : IMspConfigurationProvider
    {
        /// <summary>
        /// Set once, in the constructor, when the override file exists. It is then passed to
        /// VirtualMachines.Create for every machine created from an unconfigured summary.
        /// </summary>
        private bool skipVssOverride;

        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IConfig configProvider;
        private readonly IConfigSync configSync;
        private readonly IMspProvider mspProvider;
        private readonly ILogProvider logProvider;
        private readonly IVirtualMachineSummaryProvider virtualMachineSummaryProvider;

        /// <summary>
        /// The latest download. RetrieveConfigData, MapSchedulesToCreate and the main loop all read
        /// its VirtualMachines and Templates.
        /// </summary>
        private ConfigDownloadResponse backupSettings;
        private List<RetentionPolicy> retentionPolicies;
        /// <summary>
        /// Stored schedules keyed by ID. They are reloaded only when some downloaded template has
        /// schedules; otherwise the value from an earlier run stays in place but is not read.
        /// </summary>
        private Dictionary<string, BackupSchedule> backupSchedules;
        /// <summary>
        /// Maps each stored schedule to the IDs of the virtual machines subscribed to it.
        /// MapScheduleUnsubscriptions searches it.
        /// </summary>
        private Dictionary<BackupSchedule, List<string>> backupScheduleSubscriptions;
        private List<ResetFlag> resetFlags;
        /// <summary>
        /// Keyed by cluster and system ID of each downloaded machine. The value is the matching
        /// local machine, or null until one is found or created.
        /// </summary>
        private Dictionary<ClusterVmIdentifier, VirtualMachineBase> virtualMachinesToUpdate;

        /// <summary>
        /// Staged settings per machine ID. Each staging site checks ContainsKey first, so the first
        /// status written for a machine in a run is the one committed.
        /// </summary>
        private Dictionary<string, VirtualMachineBackupSettingsDei> backupSettingsToUpsert;
        /// <summary>
        /// Per machine ID, Item1 holds exactly two values, primary then secondary retention days,
        /// and Item2 is the primary policy's GFS archival policy. CommitDatabaseChanges reads them
        /// as value[0], value[1] and Item2.
        /// </summary>
        private Dictionary<string, Tuple<List<int>, GfsArchivalPolicy>> retentionSettingsToUpsert;
        private List<RetentionPolicy> retentionPoliciesToUpsert;
        /// <summary>
        /// Null when no template has schedules. MapScheduleSubscriptions still dereferences it, but
        /// only inside a loop over template schedules, which is then empty.
        /// </summary>
        private Dictionary<string, BackupSchedule> backupSchedulesToCreate;
        private List<BackupSchedule> backupSchedulesToUpdate;
        /// <summary>
        /// Machine ID to the schedule IDs it leaves. CommitDatabaseChanges applies these before the
        /// subscriptions.
        /// </summary>
        private Dictionary<string, List<string>> backupSchedulesForUnsubscription;
        private Dictionary<string, List<string>> backupSchedulesForSubscription;
        private List<ResetFlag> resetFlagsToUpsert;
        /// <summary>
        /// Hosts as returned by GetHostDetailsOnly(HostType.VmwareHost). The cluster lookup, the
        /// CDP host check and the license checks all search this list.
        /// </summary>
        private List<HostBase> hostsInConfig;
        /// <summary>
        /// Checked before encryption is newly enabled on a machine. A null entity or an empty key
        /// blocks that change.
        /// </summary>
        private MasterEncryptionKey masterEncryptionKey;

        public MspConfigurationProvider(
            ILogProvider logProvider,
            IConfig configProvider,
            IConfigSync configSync,
            IMspProvider mspProvider,
            IVirtualMachineSummaryProvider virtualMachineSummaryProvider,
            IProfileFolderProvider profileFolderProvider)
        {
            // Only the dependencies are kept; all per-run state is created later by the download
            // method.
            this.configProvider = configProvider;
            this.configSync = configSync;
            this.mspProvider = mspProvider;
            this.logProvider = logProvider;
            this.virtualMachineSummaryProvider = virtualMachineSummaryProvider;
            this.profileFolderProvider = profileFolderProvider;

            try
            {
                // The file is checked only here, so adding or removing it takes effect only for a
                // newly constructed provider.
                if (FileOp.Exists(profileFolderProvider.VssSettingOverridePath))
                {
                    skipVssOverride = true;
                }
            }
            catch (Exception exception)
            {
                // Any failure while checking the file is only traced, which leaves skipVssOverride
                // false.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Could not set vss setting using override file", exception);
            }
        }

        /// <summary>
        /// Gets any vms that are in CMC but not in the local config
        /// and adds them to config via differential update.
        /// Also gets virtual machines again from config in case of new added vms.
        /// </summary>
        /// <param name="foundUnconfiguredVirtualMachines"></param>
        /// <param name="unconfiguredVirtualMachines"></param>
        private void CreateVirtualMachines(Dictionary<ClusterVmIdentifier, VirtualMachineBase> foundUnconfiguredVirtualMachines, List<VirtualMachineSummary> unconfiguredVirtualMachines)
        {
            // Any exception here is traced and swallowed. Machines that could not be created keep
            // a null value and are filtered out by RetrieveConfigData afterwards.
            try
            {
                // The false flag is used here and in CommitDatabaseChanges, the two places that
                // call SaveChanges. Read-only lookups elsewhere pass true.
                using (IConfigUow uow = configProvider.GetConfigUow(false))
                {
                    List<VirtualMachineDei> virtualMachines = new List<VirtualMachineDei>();

                    foreach (KeyValuePair<ClusterVmIdentifier, VirtualMachineBase> x in foundUnconfiguredVirtualMachines)
                    {
                        // Matches on cluster and system ID, ignoring case. A downloaded machine
                        // with no unconfigured summary is skipped and stays null.
                        VirtualMachineSummary unconfiguredVirtualMachine = unconfiguredVirtualMachines.FirstOrDefault(y => y.ClusterId.Equals(x.Key.ClusterId, StringComparison.OrdinalIgnoreCase) && y.VirtualMachineSystemId.Equals(x.Key.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase));
                        if (unconfiguredVirtualMachine != null)
                        {
                            string licenseId = null;
                            // The new machine takes its license ID from the host, but only when
                            // the host has a non-empty key; otherwise LicenseId stays null.
                            HostBase host = uow.Hosts.GetBase(unconfiguredVirtualMachine.HostId);
                            if (!string.IsNullOrEmpty(host.LicenseKeyId))
                            {
                                licenseId = host.LicenseKeyId;
                            }

                            virtualMachines.Add(new VirtualMachineDei() { HostId = unconfiguredVirtualMachine.HostId, VirtualMachineSystemId = unconfiguredVirtualMachine.VirtualMachineSystemId, VirtualMachineName = unconfiguredVirtualMachine.VirtualMachineName, VirtualMachineType = unconfiguredVirtualMachine.VirtualMachineType, LicenseId = licenseId });
                        }
                    }

                    // An empty license dictionary is passed, so Create gets no license details
                    // from this method.
                    Dictionary<string, LicenseDetails> licenses = new Dictionary<string, LicenseDetails>();

                    // Returns the created machines keyed by VM ID together with their host.
                    // Changes are saved before the same unit of work reads them back for summary
                    // data.
                    IEnumerable<KeyValuePair<string, HostVmIdentifier>> discoveredVirtualMachines = uow.VirtualMachines.Create(virtualMachines, licenses, skipVssOverride);
                    uow.SaveChanges();

                    List<KeyValuePair<string, string>> hostVmPairs = new List<KeyValuePair<string, string>>();

                    // Converting to a list of host and virtual machine pairs
                    foreach (KeyValuePair<string, HostVmIdentifier> x in discoveredVirtualMachines)
                    {
                        // Each pair is built as host ID first and VM ID second, which is the order
                        // GetUpdateData receives.
                        string mspHostId = x.Value.HostId;
                        string mspVmId = x.Key;

                        hostVmPairs.Add(new KeyValuePair<string, string>(mspHostId, mspVmId));
                    }

                    // Performing first time GfsState update for each newly imported offsite VM.
                    virtualMachineSummaryProvider.CreateVirtualMachineOnFirstConfigure(
                        virtualMachineSummaryProvider.GetUpdateData(hostVmPairs, uow), true);

                    // Updated virtual machines, the ones previously failing, but succeeded in creation due to timeout issues
                    foreach (KeyValuePair<ClusterVmIdentifier, VirtualMachineBase> x in virtualMachinesToUpdate.Where(x => x.Value == null).ToDictionary(x => x.Key, x => x.Value))
                    {
                        // Each remaining entry is re-read by its cluster identifier, so machines
                        // that Create did not report but that exist in the store are still picked
                        // up.
                        virtualMachinesToUpdate[x.Key] = (VirtualMachineBase)uow.VirtualMachines.GetByClusterVmIdentifier(x.Key);
                    }

                    // Entries still null here were not created. Dropping them keeps the later ID
                    // lookups in MapTemplateApplication and CommitDatabaseChanges from hitting a
                    // null value.
                    virtualMachinesToUpdate = virtualMachinesToUpdate.Where(x => x.Value != null).ToDictionary(x => x.Key, x => x.Value);
                }
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
            }
        }

        /// <summary>
        /// Reads all state the apply loop needs inside one read-only unit of work. It then creates
        /// any downloaded machines missing locally in a separate writable unit, after the read unit
        /// is disposed.
        /// </summary>
        private void RetrieveConfigData(bool loadSchedules = false)
        {
            List<VirtualMachineBase> virtualMachinesMem;
            List<VirtualMachineSummary> unconfiguredVirtualMachines;
            Dictionary<ClusterVmIdentifier, VirtualMachineBase> foundUnconfiguredVirtualMachines;

            using (IConfigUow uow = configProvider.GetConfigUow(true))
            {
                if (loadSchedules)
                {
                    // Only the active schedules (Get(false)) are loaded here. ToDictionary throws
                    // if two of them share an ID.
                    backupSchedules = uow.BackupSchedules.Get(false).ToDictionary(x => x.ID, x => x);
                }

                // These hosts are loaded before the machine match below, which uses them to
                // resolve clusters.
                hostsInConfig = uow.Hosts.GetHostDetailsOnly(HostType.VmwareHost).ToList();
                masterEncryptionKey = uow.MasterEncryptionKeys.Get();

                backupScheduleSubscriptions = uow.BackupSchedules.GetBackupScheduleSubscriptions();
                retentionPolicies = uow.RetentionPolicies.GetRetentionPolicies();
                resetFlags = uow.ResetFlags.Get();
                virtualMachinesMem = uow.VirtualMachines.GetVirtualMachinesBase();

                // Each downloaded machine is matched to a local machine on a host of the same
                // cluster. For example, a download entry with ClusterId "c1" and SystemId "vm-7"
                // collects the IDs of the hosts in hostsInConfig whose ClusterId is "c1". It then
                // takes the first local machine on one of those hosts whose system ID is "vm-7",
                // or null if there is none.
                virtualMachinesToUpdate = backupSettings
                    .VirtualMachines
                    .Select(x =>
                    {
                        ClusterVmIdentifier clusterVmIdentifier = new ClusterVmIdentifier()
                        {
                            ClusterId = x.ClusterId,
                            VirtualMachineSystemId = x.SystemId,
                        };

                        // Plain == is an ordinal, case-sensitive comparison, unlike the
                        // ignore-case matches used in CreateVirtualMachines and the apply loop.
                        List<string> hostsByCluster = hostsInConfig.Where(host => host.ClusterId == clusterVmIdentifier.ClusterId).Select(c => c.ID).ToList();
                        VirtualMachineBase virtualMachine =
                            virtualMachinesMem.FirstOrDefault(vm => hostsByCluster.Contains(vm.HostId) && vm.VirtualMachineSystemId == clusterVmIdentifier.VirtualMachineSystemId);

                        return new KeyValuePair<ClusterVmIdentifier, VirtualMachineBase>(clusterVmIdentifier, virtualMachine);
                    })
                    .ToDictionary(x => x.Key, x => x.Value);

                unconfiguredVirtualMachines = new List<VirtualMachineSummary>();

                // The null-valued entries are the downloaded machines with no local counterpart.
                foundUnconfiguredVirtualMachines =
                    virtualMachinesToUpdate
                        .Where(x => x.Value == null)
                        .ToDictionary(x => x.Key, x => x.Value);

                // The unconfigured summaries are fetched only when at least one machine is
                // missing.
                if (foundUnconfiguredVirtualMachines.Any())
                {
                    unconfiguredVirtualMachines = virtualMachineSummaryProvider.GetUnconfigured().ToList();
                }
            }

            // Creation runs only when there is both a missing machine and at least one summary to
            // build it from.
            if (foundUnconfiguredVirtualMachines.Any() && unconfiguredVirtualMachines.Any())
            {
                CreateVirtualMachines(foundUnconfiguredVirtualMachines, unconfiguredVirtualMachines);
            }

            if (virtualMachinesToUpdate.Any())
            {
                // Removes nulls left when no creation ran or when CreateVirtualMachines failed
                // before its own filter. This leaves only machines that exist locally.
                virtualMachinesToUpdate = virtualMachinesToUpdate.Where(x => x.Value != null).ToDictionary(x => x.Key, x => x.Value);
            }
        }

        /// <summary>
        /// Returns the template schedules that have no equal stored schedule, keyed by a fresh ID.
        /// Each new ID is also written back onto the template schedule object.
        /// MapScheduleSubscriptions later recognises a to-be-created schedule by looking up
        /// templateSchedule.Id in this result.
        /// </summary>
        private Dictionary<string, BackupSchedule> MapSchedulesToCreate()
        {
            Dictionary<string, BackupSchedule> backupSchedulesToCreate = new Dictionary<string, BackupSchedule>();

            foreach (ConfigTemplateBrief template in backupSettings.Templates)
            {
                foreach (ConfigTemplateScheduleBrief templateSchedule in template.Schedules)
                {
                    // Every template schedule gets a new ID on every run, including schedules that
                    // match a stored one.
                    templateSchedule.Id = Guid.NewGuid().ToString(); // No ID is created by CMC.
                    BackupSchedule mappedSchedule = BackupSettingTemplateMapper.Map(templateSchedule);

                    // Equality is decided by BackupSettingTemplateMapper.SchedulesEqual, not by
                    // ID, because the template's IDs are freshly generated.
                    KeyValuePair<string, BackupSchedule> matchedBackupSchedule =
                    backupSchedules.FirstOrDefault(x => BackupSettingTemplateMapper.SchedulesEqual(x.Value, mappedSchedule));

                    // If a match is not found, the schedule should be added to the database before subscription.
                    if (matchedBackupSchedule.Equals(default(KeyValuePair<string, BackupSchedule>)))
                    {
                        // Matching is only against stored schedules, so two equal schedules in
                        // different templates are both staged under their own new IDs.
                        backupSchedulesToCreate.Add(mappedSchedule.ID, mappedSchedule);
                    }
                }
            }

            return backupSchedulesToCreate;
        }

        /// <summary>
        /// Stages removal of this machine from every stored schedule that is a VmwareHost schedule,
        /// whose primary job is not FileLevelRestore, and whose subscriber list contains the
        /// machine ID (case-insensitive). Subscriptions are therefore rebuilt from scratch. Because
        /// the commit runs unsubscriptions before subscriptions, a schedule kept by the template
        /// ends up subscribed.
        /// </summary>
        private void MapScheduleUnsubscriptions(IIdentifiable virtualMachine)
        {
            foreach (KeyValuePair<BackupSchedule, List<string>> scheduleSubscription in backupScheduleSubscriptions)
            {
                if (scheduleSubscription.Key.PrimaryJobType.SubOperationType != JobSubOperationType.FileLevelRestore &&
                    scheduleSubscription.Key.ScheduleHostType == HostType.VmwareHost)
                {
                    if (scheduleSubscription.Value.Any(x => x.Equals(virtualMachine.ID, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Appends to the machine's existing list so that several schedules can be
                        // dropped for the same machine.
                        if (backupSchedulesForUnsubscription.ContainsKey(virtualMachine.ID))
                        {
                            backupSchedulesForUnsubscription[virtualMachine.ID].Add(scheduleSubscription.Key.ID);
                        }
                        else
                        {
                            backupSchedulesForUnsubscription.Add(virtualMachine.ID, new List<string> { scheduleSubscription.Key.ID });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each template schedule, subscribes the machine either to the new ID staged by
        /// MapSchedulesToCreate or to the equal stored schedule's ID.
        /// </summary>
        private void MapScheduleSubscriptions(ConfigTemplateBrief template, IIdentifiable virtualMachine)
        {
            foreach (ConfigTemplateScheduleBrief templateSchedule in template.Schedules)
            {
                // Schedules not found in DB have been added to this collection and returned to MapSchedulesToCreate(). Schedules generated in backup-commands will never be created here.
                // Schedules that are included in this collection do not need to be updated or subscribed to, only to have the subscription added in bulk once.
                if (backupSchedulesToCreate.ContainsKey(templateSchedule.Id))
                {
                    if (backupSchedulesForSubscription.ContainsKey(virtualMachine.ID))
                    {
                        backupSchedulesForSubscription[virtualMachine.ID].Add(templateSchedule.Id);
                    }
                    else
                    {
                        backupSchedulesForSubscription.Add(virtualMachine.ID, new List<string> { templateSchedule.Id });
                    }
                }
                else
                {
                    // The schedule is re-mapped so it can be compared with the stored schedules in
                    // the same way MapSchedulesToCreate did.
                    BackupSchedule mappedSchedule = BackupSettingTemplateMapper.Map(templateSchedule);

                    KeyValuePair<string, BackupSchedule> matchedBackupSchedule =
                    backupSchedules.FirstOrDefault(x => BackupSettingTemplateMapper.SchedulesEqual(x.Value, mappedSchedule));

                    if (!matchedBackupSchedule.Equals(default(KeyValuePair<string, BackupSchedule>)))
                    {
                        // A matched schedule that is disabled is enabled and staged for update.
                        // The ID check stops it from being staged again when several machines
                        // share it.
                        if (!matchedBackupSchedule.Value.Enabled && !backupSchedulesToUpdate.Any(x => x.ID.Equals(matchedBackupSchedule.Value.ID)))
                        {
                            matchedBackupSchedule.Value.Enabled = true;
                            backupSchedulesToUpdate.Add(matchedBackupSchedule.Value);
                        }

                        // A second matched schedule for the same machine is appended to the list
                        // already staged for that machine id.
                        if (backupSchedulesForSubscription.ContainsKey(virtualMachine.ID))
                        {
                            backupSchedulesForSubscription[virtualMachine.ID].Add(matchedBackupSchedule.Key);
                        }
                        else
                        {
                            backupSchedulesForSubscription.Add(virtualMachine.ID, new List<string> { matchedBackupSchedule.Key });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stages settings, retention and schedule changes for a machine that passed every check.
        /// It reports through the out flag when the template combines infinite primary retention
        /// with primary GFS archival. For example, RetentionDays 0 with GfsArchivalPolicy.Primary
        /// sets the flag and stages nothing, and the caller then records FailedToApply.
        /// </summary>
        private void MapTemplateApplication(IIdentifiable virtualMachine, VirtualMachineBackupSettingsDei mappedBackupSetting, ConfigTemplateBrief template, out bool neverDeleteWithGfsDetected)
        {
            neverDeleteWithGfsDetected = false;

            // In the case of infinite primary retention, check for GFS in the template
            if (template.Setting.RetentionDays <= 0 && mappedBackupSetting.GfsArchivalPolicy == GfsArchivalPolicy.Primary)
            {
                neverDeleteWithGfsDetected = true;
                return;
            }

            // Any status already staged for this machine takes precedence over the mapped
            // settings.
            if (!backupSettingsToUpsert.ContainsKey(virtualMachine.ID))
            {
                backupSettingsToUpsert.Add(virtualMachine.ID, mappedBackupSetting);
            }

            // Retention is staged once per machine. HandleRetentionPolicy is only reached for a
            // machine that has no retention entry yet.
            if (!retentionSettingsToUpsert.ContainsKey(virtualMachine.ID))
            {
                // Stored and staged policies both match on the GFS policy passed in, so the
                // returned policy's GfsArchivalPolicy equals
                // mappedBackupSetting.GfsArchivalPolicy.
                RetentionPolicy primaryMappedRetentionPolicy = HandleRetentionPolicy(template.Setting.RetentionDays, true, mappedBackupSetting.GfsArchivalPolicy);

                VirtualMachineBase virtualMachineFromUpdate = virtualMachinesToUpdate.Values.FirstOrDefault(x => x.ID == virtualMachine.ID);

                if (virtualMachineFromUpdate != null && virtualMachineFromUpdate.BackupSettings != null)
                {
                    // When the machine's stored secondary retention is immutable, its own
                    // secondary days are used to look up an immutable secondary policy. If one is
                    // found, its days are written into the template setting. The template object
                    // is shared, so that value is recorded below and is also seen by later
                    // machines using the same template.
                    if (virtualMachineFromUpdate.BackupSettings.SecondaryRetentionIsImmutable)
                    {
                        RetentionPolicy secondaryMappedRetentionPolicy = HandleRetentionPolicy(virtualMachineFromUpdate.BackupSettings.SecondaryRetentionDays, false, GfsArchivalPolicy.Undefined, true);

                        if (secondaryMappedRetentionPolicy != null)
                        {
                            template.Setting.SecondaryRetentionDays = secondaryMappedRetentionPolicy.RetentionDays;
                        }
                    }
                    else
                    {
                        // For a mutable secondary retention, the template's secondary days only
                        // ensure that a matching policy exists or is staged; the result is not
                        // needed.
                        HandleRetentionPolicy(template.Setting.SecondaryRetentionDays, false);
                    }
                }
                else
                {
                    HandleRetentionPolicy(template.Setting.SecondaryRetentionDays, false);
                }

                // Records [primary days, secondary days] plus the GFS policy.
                // CommitDatabaseChanges reads them back by index.
                retentionSettingsToUpsert.Add(virtualMachine.ID, new Tuple<List<int>, GfsArchivalPolicy>(new List<int> { template.Setting.RetentionDays, template.Setting.SecondaryRetentionDays }, primaryMappedRetentionPolicy.GfsArchivalPolicy));
            }

            // Schedules are re-mapped even when settings or retention were already staged for this
            // machine.
            MapScheduleUnsubscriptions(virtualMachine);
            MapScheduleSubscriptions(template, virtualMachine);
        }

        /// <summary>
        /// Used when a machine's template is no longer in the download. It records
        /// TemplateAppliedStatus.None unless another status is already staged, then removes the
        /// machine's VmwareHost schedules and adds none.
        /// </summary>
        private void UnassignBackupSettingsTemplate(VirtualMachineBase virtualMachine)
        {
            if (!backupSettingsToUpsert.ContainsKey(virtualMachine.ID))
            {
                backupSettingsToUpsert.Add(virtualMachine.ID, BackupSettingTemplateMapper.MapState(virtualMachine.BackupSettings, TemplateAppliedStatus.None));
            }

            MapScheduleUnsubscriptions(virtualMachine);
        }

        /// <summary>
        /// Returns false only for a non-null flag that is required, granted, and has one of the
        /// three reasons listed. In every other case, null included, it returns true. The reset
        /// code keeps those three reasons and may replace any other.
        /// </summary>
        private static bool OverrideResetReason(ResetFlag resetFlag)
        {
            // Do not reset for these reasons
            if (resetFlag != null && resetFlag.ResetRequired && resetFlag.ResetPermissionGranted)
            {
                if (resetFlag.ResetRequiredReason == ResetBackupReason.CdpWasDisabled ||
                    resetFlag.ResetRequiredReason == ResetBackupReason.ReadErrorForCdp ||
                    resetFlag.ResetRequiredReason == ResetBackupReason.ArchiveDisabledImmutableAgent)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a policy matching the given days, primary/secondary role and GFS policy, taken
        /// from the stored policies, from those already staged in this run, or newly staged.
        /// Example: a first call for 30 primary days with GfsArchivalPolicy.Undefined stages a new
        /// policy, and a later call for another machine returns that same staged object, so it is
        /// inserted once.
        /// </summary>
        private RetentionPolicy HandleRetentionPolicy(int retentionDays, bool isPrimary, GfsArchivalPolicy gfsArchivalPolicy = GfsArchivalPolicy.Undefined, bool IsImmutable = false)
        {
            // First, check if the policy already exists in the db and is a primary (assume Primary by default), if no, then secondary.
            RetentionPolicy mappedRetentionPolicy = null;
            // Only a secondary lookup with IsImmutable set searches immutable policies; every
            // other call searches mutable ones. SingleOrDefault throws if two stored policies
            // match.
            if (IsImmutable && !isPrimary)
            {
                mappedRetentionPolicy = retentionPolicies.SingleOrDefault(x => x.RetentionDays.Equals(retentionDays) && x.IsPrimary == isPrimary && x.GfsArchivalPolicy == gfsArchivalPolicy && x.IsImmutable);
            }
            else
            {
                mappedRetentionPolicy = retentionPolicies.SingleOrDefault(x => x.RetentionDays.Equals(retentionDays) && x.IsPrimary == isPrimary && x.GfsArchivalPolicy == gfsArchivalPolicy && !x.IsImmutable);
            }

            // Second, if it isn't already created for creation, then add it for creation
            if (mappedRetentionPolicy == null)
            {
                // Staged policies are searched before a new one is created, so repeated calls
                // within a run reuse one instance.
                RetentionPolicy retentionPolicyAlreadyAddedForCreation = retentionPoliciesToUpsert.SingleOrDefault(x => x.RetentionDays.Equals(retentionDays) && x.IsPrimary == isPrimary && x.GfsArchivalPolicy == gfsArchivalPolicy && !x.IsImmutable);

                // Third, if it is not already added for creation then added it for creation (imitate create in db to avoid CollectionModified error)
                if (retentionPolicyAlreadyAddedForCreation == null)
                {
                    // A fresh VirtualMachineBackupSettings supplies the default GFS monthly,
                    // weekly and yearly values for the new policy.
                    VirtualMachineBackupSettings vmSettings = new VirtualMachineBackupSettings();
                    mappedRetentionPolicy = new RetentionPolicy()
                    {
                        CanDelete = true,
                        IsDefault = false,
                        Id = Guid.NewGuid().ToString(),
                        GfsArchivalPolicy = gfsArchivalPolicy,
                        GfsArchiveMonthly = vmSettings.GfsArchiveMonthly,
                        GfsArchiveWeekly = vmSettings.GfsArchiveWeekly,
                        GfsArchiveYearly = vmSettings.GfsArchiveYearly,
                        IsPrimary = isPrimary,
                        RetentionDays = retentionDays
                    };

                    // Staged here rather than inserted, so the stored list is not modified during
                    // the run. CommitDatabaseChanges inserts the staged list in one call.
                    retentionPoliciesToUpsert.Add(mappedRetentionPolicy);
                }
                else
                {
                    mappedRetentionPolicy = retentionPolicyAlreadyAddedForCreation;
                }
            }

            return mappedRetentionPolicy;
        }

        /// <summary>
        /// Writes all staged changes in one writable unit of work and saves once at the end. It
        /// then sends the retention changes to the offsite servers, and only when some were staged.
        /// </summary>
        private void CommitDatabaseChanges()
        {
            // Collects one entry per machine whose retention was staged, for the offsite servers.
            List<RetentionPolicyUpdate> retentionPolicyUpdates = new List<RetentionPolicyUpdate>();
            using (IConfigUow uow = configProvider.GetConfigUow(false))
            {
                foreach (var item in backupSettingsToUpsert)
                {
                    // Each machine is upserted on its own with a one-element ID list, because each
                    // staged setting differs.
                    uow.VirtualMachines.UpsertBackupSettings(new List<string> { item.Key }, item.Value);
                }

                if (retentionPoliciesToUpsert.Any())
                {
                    // New policies are inserted before the per-machine retention settings below
                    // are written.
                    uow.RetentionPolicies.InsertRetentionPolicies(retentionPoliciesToUpsert);
                }

                foreach (var item in retentionSettingsToUpsert)
                {
                    List<string> list = new List<string> { item.Key };
                    List<int> value = item.Value.Item1;
                    GfsArchivalPolicy gfsArchivalPolicy = item.Value.Item2;
                    // Days come from value[0] (primary) and value[1] (secondary), as
                    // MapTemplateApplication stored them.
                    uow.VirtualMachines.UpsertBackupRetentionSettings(list, value[0], value[1], gfsArchivalPolicy, 0, 0, 0);
                    retentionPolicyUpdates.Add(new RetentionPolicyUpdate()
                    {
                        VirtualMachineDbIds = list,
                        RetentionDays = value[0],
                        SecondaryRetentionDays = value[1],
                        GfsArchivalPolicy = gfsArchivalPolicy
                    });
                }

                // New schedules are created before the subscriptions that reference their freshly
                // generated IDs.
                if (backupSchedulesToCreate != null && backupSchedulesToCreate.Any())
                {
                    uow.BackupSchedules.Create(backupSchedulesToCreate.Values);
                }

                foreach (var item in backupSchedulesToUpdate)
                {
                    uow.BackupSchedules.Update(item);
                }

                // Unsubscriptions run first, so a schedule that is both removed and re-added for a
                // machine ends up subscribed.
                foreach (var item in backupSchedulesForUnsubscription)
                {
                    foreach (string scheduleId in item.Value)
                    {
                        uow.VirtualMachines.Unsubscribe(item.Key, scheduleId);
                    }
                }

                foreach (var item in backupSchedulesForSubscription)
                {
                    foreach (string scheduleId in item.Value)
                    {
                        uow.VirtualMachines.Subscribe(item.Key, scheduleId);
                    }
                }

                foreach (ResetFlag resetFlag in resetFlagsToUpsert)
                {
                    uow.ResetFlags.Upsert(resetFlag);
                }

                // Machines with any staged unsubscription or subscription need their schedule
                // times recalculated.
                List<VirtualMachineBase> virtualMachinesToUpdateSchedulesFor = virtualMachinesToUpdate
                    .Where(x => backupSchedulesForUnsubscription.Keys.Contains(x.Value.ID))
                    .Select(x => x.Value)
                    .ToList();

                // A machine can appear in both lists. The entries are the same instances from
                // virtualMachinesToUpdate, so Distinct below collapses them.
                virtualMachinesToUpdateSchedulesFor.AddRange(virtualMachinesToUpdate
                    .Where(x => backupSchedulesForSubscription.Keys.Contains(x.Value.ID))
                    .Select(x => x.Value));

                if (virtualMachinesToUpdateSchedulesFor.Any())
                {
                    virtualMachinesToUpdateSchedulesFor = virtualMachinesToUpdateSchedulesFor.Distinct().ToList();

                    // Fetch subscriptions after unsubscribing and resubscribing occurs from the previous unconfigure or resubscribe operation.
                    // Cannot use backup schedules and subscriptions as mem reference because the subscription does not relate to the schedule. Only ids are available.
                    var subscriptionsAfterOperation = uow.BackupSchedules.GetBackupScheduleSubscriptions();

                    virtualMachineSummaryProvider.UpdateAllScheduleTimes(virtualMachinesToUpdateSchedulesFor, subscriptionsAfterOperation);
                }

                // Nothing written above is saved until this single call.
                uow.SaveChanges();
            }

            // When no retention setting was staged, the offsite servers are not contacted.
            if (!retentionPolicyUpdates.Any())
            {
                return;
            }

            // Runs only after the local save, so the offsite servers receive values already stored
            // locally.
            OffsiteServerConfigProxyHelper offsiteConfiguration = new OffsiteServerConfigProxyHelper(profileFolderProvider, configProvider, logProvider);

            // Send the updates to the offsite servers.
            offsiteConfiguration.SendRetentionPolciesToOffsiteServersAsync(retentionPolicyUpdates);
        }

        /// <summary>
        /// True only when the license edition is Free, Professional or Desktop. The license is
        /// looked up from the host's key first, then from the machine's own license ID. The host is
        /// found with First, so a host missing from hostsInConfig throws; the apply loop catches
        /// this and records FailedToApply. Each call opens its own read-only unit of work.
        /// </summary>
        private bool DeduplicationAllowed(string hostId, string subscriptionLicenseId)
        {
            bool allowed = false;
            using (IConfigUow uow = configProvider.GetConfigUow(true))
            {
                HostBase host = hostsInConfig.First(x => x.ID == hostId);

                // Try finding the license on the host key.
                LicenseDetails license = uow.Licenses.Get(host.LicenseKeyId, false);

                // If none is found then look on the subscription.
                // Scenario - host or vCenter is offline since configure, the latest host keys are replicated with the virtual machines and not with the hosts.
                if (license == null)
                {
                    license = uow.Licenses.Get(subscriptionLicenseId, false);
                }

                // Example: a Professional edition allows deduplication here, but CdpAllowed below
                // rejects it for CDP.
                if (license.Edition == LicenseKeyEdition.Free ||
                    license.Edition == LicenseKeyEdition.Professional ||
                    license.Edition == LicenseKeyEdition.Desktop)
                {
                    allowed = true;
                }
            }

            return allowed;
        }

        /// <summary>
        /// Same lookup as DeduplicationAllowed, but only the Free and Desktop editions allow CDP.
        /// </summary>
        private bool CdpAllowed(string hostId, string subscriptionLicenseId)
        {
            bool allowed = false;
            using (IConfigUow uow = configProvider.GetConfigUow(true))
            {
                HostBase host = hostsInConfig.First(x => x.ID == hostId);

                // Try finding the license on the host key.
                LicenseDetails license = uow.Licenses.Get(host.LicenseKeyId, false);

                // If none is found then look on the subscription.
                // Scenario - host or vCenter is offline since configure, the latest host keys are replicated with the virtual machines and not with the hosts.
                if (license == null)
                {
                    license = uow.Licenses.Get(subscriptionLicenseId, false);
                }

                if (license.Edition == LicenseKeyEdition.Free ||
                    license.Edition == LicenseKeyEdition.Desktop)
                {
                    allowed = true;
                }
            }

            return allowed;
        }

        /// <summary>
        /// Method will reach out to the CMC do download settings
        /// and then distribute those changes down to virtual machines
        /// </summary>
        /// <param name="progressContainers"> Used to determine if virtual machines are locked during changes </param>
        public void DownloadAndApplyBackupSettings(List<ProgressContainer> progressContainers)
        {
            try
            {
                //Use shared object (lock) against other messages that may take a while executing (like configuring/unconfiguring)
                lock (applyingLock)
                {
                    // The download is kept in a field that the private methods read.
                    backupSettings = mspProvider.DownloadBackupSettings();

                    // With no downloaded machines the method returns inside the lock without
                    // touching config, syncing, or forcing an update.
                    if (!backupSettings.VirtualMachines.Any())
                    {
                        return;
                    }

                    // Schedules are loaded and mapped only when at least one template has
                    // schedules.
                    bool loadSchedules = backupSettings.Templates.Any(x => x.Schedules.Any());

                    RetrieveConfigData(loadSchedules);

                    if (loadSchedules)
                    {
                        // Must run after RetrieveConfigData, which fills backupSchedules used for
                        // the match.
                        backupSchedulesToCreate = MapSchedulesToCreate();
                    }
                    else
                    {
                        backupSchedulesToCreate = null;
                    }

                    // Staging collections are replaced on every run so nothing from an earlier run
                    // is committed again.
                    backupSchedulesToUpdate = new List<BackupSchedule>();
                    backupSchedulesForUnsubscription = new Dictionary<string, List<string>>();
                    backupSchedulesForSubscription = new Dictionary<string, List<string>>();
                    backupSettingsToUpsert = new Dictionary<string, VirtualMachineBackupSettingsDei>();
                    retentionSettingsToUpsert = new Dictionary<string, Tuple<List<int>, GfsArchivalPolicy>>();
                    retentionPoliciesToUpsert = new List<RetentionPolicy>();
                    resetFlagsToUpsert = new List<ResetFlag>();

                    foreach (KeyValuePair<ClusterVmIdentifier, VirtualMachineBase> vmEntry in virtualMachinesToUpdate)
                    {
                        VirtualMachineBase virtualMachine = vmEntry.Value;
                        ClusterVmIdentifier clusterVmIdentifier = vmEntry.Key;

                        try
                        {
                            if (virtualMachine == null)
                            {
                                continue;
                            }

                            // Looks up the download entry ignoring case. SingleOrDefault throws if
                            // two entries match, which the per-machine catch turns into
                            // FailedToApply.
                            ConfigVirtualMachine cmcVirtualMachine = backupSettings
                                .VirtualMachines
                                .SingleOrDefault(x => x.SystemId.Equals(clusterVmIdentifier.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase) && x.ClusterId.Equals(clusterVmIdentifier.ClusterId, StringComparison.OrdinalIgnoreCase));

                            if (cmcVirtualMachine == null)
                            {
                                continue;
                            }

                            // Check subscription - unsubscribe, no apply block
                            string applyingTemplateId = cmcVirtualMachine.TemplateId;

                            // A missing or null template ID finds no template, so the machine is
                            // unassigned.
                            ConfigTemplateBrief applyingTemplate = backupSettings.Templates.SingleOrDefault(x => x.Id.Equals(applyingTemplateId, StringComparison.OrdinalIgnoreCase));
                            if (applyingTemplate == null)
                            {
                                UnassignBackupSettingsTemplate(virtualMachine);
                                continue;
                            }

                            // A null CdpEnabled counts as false.
                            bool preExistingCdpEnabled = virtualMachine.BackupSettings.CdpEnabled.GetValueOrDefault();

                            // Check CDP support on the host
                            if (applyingTemplate.Setting.CdpEnabled)
                            {
                                // A host not found in hostsInConfig skips this check. A
                                // HyperVStandAlone host or a Windows10 host gets CdpNotSupported,
                                // with the template version.
                                HostBase host = hostsInConfig.SingleOrDefault(x => x.ID.Equals(virtualMachine.HostId, StringComparison.OrdinalIgnoreCase));

                                if (host != null)
                                {
                                    if (host.HostType == HostType.HyperVStandAlone || host.HostOperatingSystemType == Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Windows10)
                                    {
                                        if (!backupSettingsToUpsert.ContainsKey(virtualMachine.ID))
                                        {
                                            backupSettingsToUpsert.Add(virtualMachine.ID, BackupSettingTemplateMapper.MapState(virtualMachine.BackupSettings, TemplateAppliedStatus.OverriddenByAutomaticProductCdpNotSupported, applyingTemplate.Version));
                                        }

                                        continue;
                                    }
                                }
                            }

                            // Blocks only a change that turns a feature on. Example: a template
                            // with UseDeduplication true on a machine with dedup off, under a
                            // license edition outside Free, Professional and Desktop, records
                            // OverriddenByAutomaticProductChanges. DeduplicationAllowed is
                            // evaluated first, so it runs for every machine that reaches this
                            // point.
                            if ((!DeduplicationAllowed(virtualMachine.HostId, virtualMachine.LicenseId) && applyingTemplate.Setting.UseDeduplication && !virtualMachine.BackupSettings.DedupEnabled) ||
                                (!CdpAllowed(virtualMachine.HostId, virtualMachine.LicenseId) && applyingTemplate.Setting.CdpEnabled && !preExistingCdpEnabled))
                            {
                                if (!backupSettingsToUpsert.ContainsKey(virtualMachine.ID))
                                {
                                    backupSettingsToUpsert.Add(virtualMachine.ID, BackupSettingTemplateMapper.MapState(virtualMachine.BackupSettings, TemplateAppliedStatus.OverriddenByAutomaticProductChanges, applyingTemplate.Version));
                                }

                                continue;
                            }

                            // Check dedup and encryption setting mismatch with backups in progress - no apply block
                            if ((applyingTemplate.Setting.UseDeduplication != virtualMachine.BackupSettings.DedupEnabled ||
                                 applyingTemplate.Setting.UseEncryption != virtualMachine.BackupSettings.UseEncryption) &&
                                 progressContainers.Any(x => x.Status != Contracts.Data.Controllers.OperationControllerStatus.Cancelled &&
                                 x.Job.VirtualMachineDbId == virtualMachine.ID))
                            {
                                if (!backupSettingsToUpsert.ContainsKey(virtualMachine.ID))
                                {
                                    backupSettingsToUpsert.Add(virtualMachine.ID, BackupSettingTemplateMapper.MapState(virtualMachine.BackupSettings, TemplateAppliedStatus.OverriddenByAutomaticProductChangesWhileJobInProgress, applyingTemplate.Version));
                                }

                                continue;
                            }

                            //Check for existing vm encryption key - no apply block
                            if (string.IsNullOrEmpty(masterEncryptionKey?.Key) && applyingTemplate.Setting.UseEncryption && !virtualMachine.BackupSettings.UseEncryption)
                            {
                                if (!backupSettingsToUpsert.ContainsKey(virtualMachine.ID))
                                {
                                    backupSettingsToUpsert.Add(virtualMachine.ID, BackupSettingTemplateMapper.MapState(virtualMachine.BackupSettings, TemplateAppliedStatus.OverriddenByAutomaticProductEncryptionKeyNotFound, applyingTemplate.Version));
                                }

                                continue;
                            }

                            // Reset settings check, if no reset then apply. Else (IE reset is needed) map to normal apply block (I.E. map to automatic product override)
                            List<ResetFlag> virtualMachineResetFlags = resetFlags.Where(x => x.VirtualMachineSystemId.Equals(cmcVirtualMachine.SystemId) && x.ClusterId.Equals(cmcVirtualMachine.ClusterId)).ToList();

                            // Besides the mapped settings, the mapper reports whether applying the
                            // template needs a reset and for what reason.
                            VirtualMachineBackupSettingsDei mappedBackupSetting = BackupSettingTemplateMapper.Map(virtualMachine, applyingTemplate, virtualMachineResetFlags, out ResetBackupReason resetBackupReason);

                            // With no reset needed, the template is applied directly.
                            if (resetBackupReason == ResetBackupReason.NoResetRequired)
                            {
                                MapTemplateApplication(virtualMachine, mappedBackupSetting, applyingTemplate, out bool neverDeleteWithGfsDetected);

                                if (neverDeleteWithGfsDetected)
                                {
                                    if (!backupSettingsToUpsert.ContainsKey(virtualMachine.ID))
                                    {
                                        backupSettingsToUpsert.Add(virtualMachine.ID, BackupSettingTemplateMapper.MapState(virtualMachine.BackupSettings, TemplateAppliedStatus.FailedToApply, applyingTemplate.Version));
                                    }
                                }
                            }
                            else
                            {
                                // If we have user start from scratch permission OR permission is already granted - reset - have to map into back to normal for reset to work.
                                if (cmcVirtualMachine.StartFromScratchGranted || virtualMachineResetFlags.All(x => x.ResetPermissionGranted && x.ResetRequired))
                                {
                                    // Flags are modified in place and queued for upsert; they are
                                    // written only when CommitDatabaseChanges runs.
                                    virtualMachineResetFlags.ForEach(x =>
                                    {
                                        x.ResetRequired = true;
                                        x.ResetPermissionGranted = true;

                                        // Example: a flag with reason CdpWasDisabled keeps that
                                        // reason even when the computed reason is
                                        // CdpChainSizeExceedsManageableLimit. Other reasons are
                                        // replaced only by the two CDP chain reasons.
                                        if (OverrideResetReason(x))
                                        {
                                            if (resetBackupReason == ResetBackupReason.CdpChainSizeExceedsManageableLimit || resetBackupReason == ResetBackupReason.CdpChainIsFragmentedOrNoLongerValid)
                                            {
                                                x.ResetRequiredReason = resetBackupReason;
                                            }
                                        }
                                    });

                                    resetFlagsToUpsert.AddRange(virtualMachineResetFlags);

                                    MapTemplateApplication(virtualMachine, mappedBackupSetting, applyingTemplate, out bool neverDeleteWithGfsDetected);

                                    if (neverDeleteWithGfsDetected)
                                    {
                                        if (!backupSettingsToUpsert.ContainsKey(virtualMachine.ID))
                                        {
                                            backupSettingsToUpsert.Add(virtualMachine.ID, BackupSettingTemplateMapper.MapState(virtualMachine.BackupSettings, TemplateAppliedStatus.FailedToApply, applyingTemplate.Version));
                                        }
                                    }
                                }
                                else
                                {
                                    // Without permission nothing is applied; only a pending state
                                    // with the template version is recorded.
                                    if (!backupSettingsToUpsert.ContainsKey(virtualMachine.ID))
                                    {
                                        backupSettingsToUpsert.Add(virtualMachine.ID, BackupSettingTemplateMapper.MapState(virtualMachine.BackupSettings, TemplateAppliedStatus.PendingResetPermission, applyingTemplate.Version));
                                    }
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            // The machine still gets a FailedToApply state with no template
                            // version, and the loop moves on.
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                            if (!backupSettingsToUpsert.ContainsKey(virtualMachine.ID))
                            {
                                backupSettingsToUpsert.Add(virtualMachine.ID, BackupSettingTemplateMapper.MapState(virtualMachine.BackupSettings, TemplateAppliedStatus.FailedToApply));
                            }
                        }
                    }

                    // Runs once, after every machine has been staged, still inside the lock.
                    CommitDatabaseChanges();

                    // Async sync configuration to the MSP, this request will be included in the last msgs queued now
                    // Any other messages queued from now on will be executed after this sync.
                    Task.Factory.StartNew(() => { configSync.SyncConfiguration(); });

                    // Force to update
                    virtualMachineSummaryProvider.ForceMspUpdate();
                }
            }
            catch (Exception exception)
            {
                // The lock is released when the exception leaves the lock block, and the exception
                // is then rethrown to the caller.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                throw;
            }
        }

        /// <summary>
        /// Method loops over the virtual machines passed in and checks if the user
        /// modified backup settings relating to the ones we assign centrally from CMC
        /// 
        /// If the user did modify some backup settings, we then remove the guid that
        /// indicates that backup settings were (automatically) configured by CMC.
        /// </summary>
        public void HandleVmsOverridenByUiChanges(IConfigUow uow, IEnumerable<IVirtualMachineBase> virtualMachines, out bool oneOrMoreVmsUpdated, List<string> overriddenByUserExcludeList = null)
        {
            // Works inside the caller's unit of work and does not save. The caller must call
            // SaveChanges.
            oneOrMoreVmsUpdated = false;
            foreach (IVirtualMachineBase vm in virtualMachines)
            {
                bool excludeVm = false;
                // A null or empty exclude list excludes no machine.
                if (overriddenByUserExcludeList != null && overriddenByUserExcludeList.Any())
                {
                    excludeVm = overriddenByUserExcludeList.Contains(vm.ID);
                }

                // Only machines with a template version GUID are touched. They are marked
                // OverriddenByAdminUser and the same GUID is passed to MapState.
                if (vm.BackupSettings.CmcConfigurationTemplateVersionGuid != null && !excludeVm)
                {
                    VirtualMachineBackupSettingsDei backupSettings = BackupSettingTemplateMapper.MapState(vm.BackupSettings, TemplateAppliedStatus.OverriddenByAdminUser, vm.BackupSettings.CmcConfigurationTemplateVersionGuid);

                    uow.VirtualMachines.UpsertBackupSettings(new List<string> { vm.ID }, backupSettings);
                    oneOrMoreVmsUpdated = true;
                }
            }
        }

        /// <summary>
        /// Method takes a dictionary of vm id and backup settings and checks if the user
        /// modified backup settings relating to the ones we assign centrally from CMC
        /// 
        /// If the user did modify some backup settings, we then remove the guid that
        /// indicates that backup settings were (automatically) configured by CMC.
        /// </summary>
        public void HandleBackupSettingsOverridenByUiChanges(IConfigUow uow, Dictionary<string, VirtualMachineBackupSettingsDei> virtualMachineBackupSettings)
        {
            // Every entry is upserted. Entries without a template version GUID are written as
            // given, and the rest are first mapped to OverriddenByAdminUser.
            foreach (KeyValuePair<string, VirtualMachineBackupSettingsDei> keyValuePair in virtualMachineBackupSettings)
            {
                if (keyValuePair.Value.CmcConfigurationTemplateVersionGuid == null)
                {
                    uow.VirtualMachines.UpsertBackupSettings(new List<string> { keyValuePair.Key }, keyValuePair.Value);
                }
                else
                {
                    VirtualMachineBackupSettingsDei backupSettings = BackupSettingTemplateMapper.MapState(keyValuePair.Value, TemplateAppliedStatus.OverriddenByAdminUser, keyValuePair.Value.CmcConfigurationTemplateVersionGuid);
                    uow.VirtualMachines.UpsertBackupSettings(new List<string> { keyValuePair.Key }, backupSettings);
                }
            }
        }

        /// <summary>
        /// Method takes a list of backups ettings and sets status to overridden by product change
        /// </summary>
        public void SetTemplateStatusToOverriddenByManualProductChanges(IConfigUow uow, List<string> backupSettingIds)
        {
            // Writes through the caller's unit of work and leaves saving to the caller.
            uow.VirtualMachines.SetTemplateStatusToOverriddenByManualProductChanges(backupSettingIds);
        }

        #region Locking Code

        /// <summary>
        /// Concurrency locking object
        /// </summary>
        private static volatile object applyingLock = new object();

        #endregion Locking Code
    }
}
