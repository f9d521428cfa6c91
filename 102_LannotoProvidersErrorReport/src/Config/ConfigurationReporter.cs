/*
 * Builds plain-text summaries of the stored backup configuration and writes each non-empty one as
 * a file in a report subfolder under a directory the caller supplies. GenerateReport is the entry
 * point. It opens one configuration unit of work and runs one generator per topic: hosts, backup
 * locations, notifications, per-VM settings, schedules, retention, backup agents and maintenance
 * routines. It collects their texts keyed by file name, then hands them to
 * SaveConfigurationSummaries. The generators share instance state: the host list is loaded before
 * any of them runs, and the VM list is filled by the advanced-settings generator and read later by
 * the schedule and retention generators, so call order matters. Each generator catches its own
 * exceptions, traces them and returns an empty string, so one failing section leaves the rest of
 * the report intact.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.SandboxRestore;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.ErrorReport.Helpers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Vmb.SharedContracts.Interfaces;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using CloudBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.CloudBackupLocation;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using NetworkBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation;
using ResetFlag = Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag;
using S3BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.S3BackupLocation;
using ScheduleType = Lannoto.Vmb.SharedContracts.Data.Config.ScheduleType;
using ServerBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation;
using ServerBackupLocationType = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocationType;

namespace Lannoto.Providers.ErrorReport.Config
{
    /// <summary>
    /// Turns configuration data into text files. The fields below carry state between the section
    /// generators of a single GenerateReport call, so overlapping calls on one instance would
    /// overwrite each other's host, VM and logger references.
    /// </summary>
    public class ConfigurationReporter : IReporter
    {
        /// <summary>
        /// Configuration source given at construction. When it is null, GenerateReport returns null
        /// before doing any work. GenerateBackupScheduleInternal also opens extra units of work
        /// from it.
        /// </summary>
        private readonly IConfig _config;
        /// <summary>
        /// Logger used by every private generator. It is set at the start of GenerateReport, so the
        /// generators only log through the intended provider when reached through that method.
        /// </summary>
        private ILogProvider _logProvider = null;
        /// <summary>
        /// Hosts loaded once per report before the section generators run. Read by the host summary
        /// and by the per-pool VM listing, which shows each VM's host address.
        /// </summary>
        private IEnumerable<HostBase> _hosts;
        /// <summary>
        /// VMs loaded by GenerateAdvancedSettingsSummary and reused by
        /// GenerateBackupScheduleInternal and GenerateRetentionSummary, which is why those two run
        /// after it.
        /// </summary>
        private IEnumerable<VirtualMachine> _virtualMachines;

        /// <summary>
        /// Lists every backup agent under its own 'address:port' heading, one tab-indented property
        /// per line, with a blank line after each block. Unlike most generators, the trailing
        /// newlines are not trimmed. SaveConfigurationSummaries still skips the file when the
        /// result is only whitespace, for example when there are no agents.
        /// </summary>
        private string GenerateBackupAgentReport(IConfigUow unitOfWork)
        {
            try
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Configuration Reporter - Generating Backup Agent Report.");

                var resultBuilder = new System.Text.StringBuilder();
                foreach (var backupAgent in unitOfWork.BackupAgents.Get())
                {
                    resultBuilder.Append(GenerateHeading($"{backupAgent.Address}:{backupAgent.Port}"));

                    resultBuilder.AppendLine("\t" + "Id: " + backupAgent.Id);
                    resultBuilder.AppendLine("\t" + "Address: " + backupAgent.Address);
                    resultBuilder.AppendLine("\t" + "Port: " + backupAgent.Port);
                    // A missing or blank host reference is printed as the literal NULL, so the
                    // field is never left empty in the report.
                    resultBuilder.AppendLine("\t" + "RunsOnHostFK: " + (string.IsNullOrWhiteSpace(backupAgent.RunsOnHostId) ? "NULL" : backupAgent.RunsOnHostId));
                    // EnumListToString prints NONE for a null or empty operating system list.
                    resultBuilder.AppendLine("\t" + "SupportedOperatingSystems: " + EnumListToString(backupAgent.HostOsTypes));
                    resultBuilder.AppendLine("\t" + "ConnectionStatus: " + EnumToString(backupAgent.ConnectionStatus));

                    resultBuilder.AppendLine();
                }

                return resultBuilder.ToString();
            }
            catch (Exception ex)
            {
                // Any failure, including one while enumerating the agents, is traced here and the
                // section falls back to the empty string below, so no partial agent list is
                // written.
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Only stores the configuration source; nothing is loaded until GenerateReport runs.
        /// </summary>
        public ConfigurationReporter(IConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Produces all configuration summaries and returns the folder they were written to.
        /// Returns null if no configuration source was supplied or if any step outside the
        /// per-section handlers throws. destinationDirectory is combined with the fixed report
        /// folder name, and the folder is created when missing.
        /// </summary>
        public string GenerateReport(ILogProvider logProvider, string destinationDirectory)
        {
            try
            {
                // Stored first so that every private generator called below logs through the same
                // provider as this call.
                _logProvider = logProvider;

                if (_config == null)
                {
                    return null;
                }
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Configuration Reporter - Started.");

                var fileCreate = new Dictionary<string, string>();

                // One unit of work serves every section except the schedule groups, whose helper
                // opens its own. It is disposed before the files are written, so all data must
                // already be turned into strings by then.
                using (var uow = _config.GetConfigUow(true))
                {
                    // Loaded before the first section because both the host summary and the backup
                    // location VM listing read this field.
                    _hosts = uow.Hosts.GetBase(false, true);

                    // Dictionary.Add throws on a repeated key, so each file name constant must be
                    // distinct. A throw here reaches the outer catch, and the whole report returns
                    // null.
                    fileCreate.Add(Globals.ConfigFileHosts, GenerateHostSummary(uow));
                    fileCreate.Add(Globals.ConfigFileBackupLocations, GenerateBackupLocationSummary(uow));
                    fileCreate.Add(Globals.ConfigFileNotifications, GenerateNotificationSummary(uow));
                    // Must run before the schedule and retention sections: it fills
                    // _virtualMachines, which both of those read.
                    fileCreate.Add(Globals.ConfigFileAdvanced, GenerateAdvancedSettingsSummary(uow));
                    fileCreate.Add(Globals.ConfigFileSchedules, GenerateScheduleSummary(uow));
                    // Takes no unit of work; it works only from the VM list cached by the advanced
                    // settings section above.
                    fileCreate.Add(Globals.ConfigFileRetention, GenerateRetentionSummary());
                    fileCreate.Add(Globals.ConfigFileBackupAgent, GenerateBackupAgentReport(uow));
                    fileCreate.Add(Globals.ConfigFileMaintenanceRoutine, GenerateMaintenanceRoutineReport(uow));
                }

                var destinationfolder = Base.IO.Paths.Combine(destinationDirectory, Globals.ConfigReportFolder);
                if (!Base.IO.FolderOp.Exists(destinationfolder))
                {
                    Base.IO.FolderOp.Create(destinationfolder);
                }

                // Sections that produced empty or whitespace-only text are skipped there, so the
                // folder can hold fewer files than there are sections.
                SaveConfigurationSummaries(destinationfolder, fileCreate);

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Configuration Reporter - Finished.");

                return destinationfolder;
            }
            catch (Exception ex)
            {
                // Per-section failures are absorbed inside each generator. Only failures at this
                // level, such as creating the folder, end the report with null.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return null;
            }
        }

        /// <summary>
        /// Writes one block per host: name, licence details, identity and concurrency settings, and
        /// the cluster name when one is set. Returns empty when there are no hosts. Trailing line
        /// breaks of the final block are trimmed.
        /// </summary>
        private string GenerateHostSummary(IConfigUow unitofWork)
        {
            try
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Configuration Reporter - Generating Host Summary.");

                var resultBuilder = new System.Text.StringBuilder();

                // Reuses _hosts directly when it is already a list, so the query result is not
                // enumerated a second time.
                var hosts = _hosts as IList<HostBase> ?? _hosts.ToList();
                if (!hosts.Any())
                {
                    return string.Empty;
                }

                // Licences are fetched once and matched in memory for every host.
                var licenses = unitofWork.Licenses.Get(false).ToList();

                foreach (var host in hosts)
                {
                    const string indentor = "\t";

                    resultBuilder.AppendLine(host.HostName);

                    // SingleOrDefault throws if two licences share the host's key. The exception
                    // is caught below, and the entire host summary becomes empty.
                    var license = licenses.SingleOrDefault(x => x.LicenseKey.Equals(host.LicenseKeyId));
                    if (license != null)
                    {
                        // Either subscription flag overrides the edition: a licence with Spla2 set
                        // prints 'Edition: Subscription' whatever its Edition value.
                        resultBuilder.AppendLine(license.Spla || license.Spla2
                            ? $"{indentor}Edition: Subscription"
                            : $"{indentor}Edition: {Enum.GetName(typeof(LicenseKeyEdition), license.Edition)}");
                        resultBuilder.AppendLine($"{indentor}Signed License: {license.SignedLicenseKey}");
                    }
                    else
                    {
                        // A host without a directly assigned licence falls back to listing the
                        // subscription licences of its VMs. These are found by matching each VM's
                        // licence id against the licences fetched above.
                        var virtualMachineLicenses = unitofWork.VirtualMachines.GetBaseByHostId(host.ID).Select(x => x.LicenseId).ToList();
                        var virtualMachineLicenseKeys = licenses.Where(x => virtualMachineLicenses.Contains(x.LicenseId) && x.Type == LicenseType.Subscription).ToList();
                        // Only subscription-type licences are listed. When none of the host's VMs
                        // has one, no licence lines appear for this host at all.
                        if (virtualMachineLicenseKeys != null && virtualMachineLicenseKeys.Count() > 0)
                        {
                            resultBuilder.AppendLine($"{indentor}Subscription Licenses:");
                            foreach (var vmLicense in virtualMachineLicenseKeys)
                            {
                                resultBuilder.AppendLine($"{indentor}{indentor}Edition: {Enum.GetName(typeof(LicenseKeyEdition), vmLicense.Edition)}");
                                resultBuilder.AppendLine($"{indentor}{indentor}License Key: {vmLicense.LicenseKey}");
                            }
                        }
                    }

                    resultBuilder.AppendLine($"{indentor}Id: {host.ID}");
                    resultBuilder.AppendLine($"{indentor}Type: {Enum.GetName(typeof(HostType), host.HostType)}");
                    resultBuilder.AppendLine($"{indentor}Label: {host.HostLabel}");
                    resultBuilder.AppendLine($"{indentor}Address: {host.HostAddress}");
                    resultBuilder.AppendLine($"{indentor}HostOperatingSystem: {EnumToString(host.HostOperatingSystemType)}");
                    // Blank agent ids print as NULL, the same convention as in the backup agent
                    // report.
                    resultBuilder.AppendLine($"{indentor}ManagedByBackupAgentId: {(String.IsNullOrWhiteSpace(host.ManagedByBackupAgentId) ? "NULL" : host.ManagedByBackupAgentId)}");
                    resultBuilder.AppendLine($"{indentor}RestoreOnly: {host.RestoreOnly}");
                    resultBuilder.AppendLine($"{indentor}BackupConcurrency: {host.MaxConcurrency}");
                    resultBuilder.AppendLine($"{indentor}OffsiteCopyConcurrency: {host.MaxOffsiteConcurrency}");

                    // Check if host is cluster and grab the cluster name
                    var cluster = unitofWork.Clusters.Get(host.ClusterId, false);

                    // The cluster line is written only when a cluster was returned and its name is
                    // not empty.
                    if (cluster != null)
                    {
                        var clusterName = cluster.ClusterName;

                        if (!string.IsNullOrEmpty(clusterName))
                        {
                            resultBuilder.AppendLine($"{indentor}Cluster Name: {clusterName}");
                        }
                    }

                    resultBuilder.AppendLine();
                }

                // TrimEnd treats the newline's characters as a set, so any run of trailing
                // carriage returns and line feeds is removed, not just one newline. For example,
                // text ending in two CRLF pairs loses both.
                return resultBuilder.ToString().TrimEnd(Environment.NewLine.ToCharArray());
            }
            catch (Exception ex)
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }


        /// <summary>
        /// Sorts backup locations into primary and offsite sections by the pool each belongs to,
        /// ordered by pool id, and writes a detailed entry for each. Returns empty when no
        /// locations exist. A section heading appears only if that section has locations.
        /// </summary>
        private string GenerateBackupLocationSummary(IConfigUow unitOfWork)
        {
            try
            {

                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Configuration Reporter - Generating Backup Location Summary.");

                var resultBuilder = new System.Text.StringBuilder();

                var backupLocations = unitOfWork.BackupLocations.Get();
                var backupLocationsList = backupLocations as IList<BackupLocation> ?? backupLocations.ToList();
                if (!backupLocationsList.Any())
                {
                    return string.Empty;
                }

                // The two pool queries differ only in their flag, and the lists they return decide
                // which section each location goes to. A location whose pool is in neither list is
                // left out; one whose pool is in both appears twice.
                var primaryBackupLocationPools = unitOfWork.BackupLocationPools.Get(true);
                var offsiteBackupLocationPools = unitOfWork.BackupLocationPools.Get(false);

                var primaryLocations = backupLocationsList.Where(x => primaryBackupLocationPools.Any(y => y.ID == x.BackupLocationPoolId)).OrderBy(x => x.BackupLocationPoolId);
                var offsiteLocations = backupLocationsList.Where(x => offsiteBackupLocationPools.Any(y => y.ID == x.BackupLocationPoolId)).OrderBy(x => x.BackupLocationPoolId);

                if (primaryLocations.Any())
                {
                    resultBuilder.Append(GenerateHeading("Primary Locations"));
                }

                foreach (var backupLocation in primaryLocations)
                {
                    // Drive rotation is inferred from pool size. With two locations in the same
                    // pool, both entries report 'Drive Rotation: True'; a location alone in its
                    // pool reports False.
                    var numberOfBackupLocationsInPool = backupLocationsList.Count(x => x.BackupLocationPoolId.Equals(backupLocation.BackupLocationPoolId));

                    // Each entry already ends with a blank line and AppendLine adds another,
                    // leaving a visible gap between entries. The VM listing is built per location,
                    // so it repeats for every location in a shared pool.
                    resultBuilder.AppendLine(GenerateBackupLocationReport(unitOfWork, backupLocation, numberOfBackupLocationsInPool > 1));
                }

                if (offsiteLocations.Any())
                {
                    resultBuilder.Append(GenerateHeading("Offsite Locations"));
                }

                foreach (var backupLocation in offsiteLocations)
                {
                    var numberOfBackupLocationsInPool = backupLocationsList.Count(x => x.BackupLocationPoolId.Equals(backupLocation.BackupLocationPoolId));

                    resultBuilder.AppendLine(GenerateBackupLocationReport(unitOfWork, backupLocation, numberOfBackupLocationsInPool > 1));
                }

                return resultBuilder.ToString().TrimEnd(Environment.NewLine.ToCharArray());
            }
            catch (Exception ex)
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes one location entry: a title line and common fields chosen by LocationType, then
        /// type-specific fields, the drive rotation flag and the VMs that use the pool. Each case
        /// is guarded by a type pattern. A location whose runtime type does not match its
        /// LocationType, or whose LocationType is not listed, gets only the drive rotation line and
        /// the VM list.
        /// </summary>
        private string GenerateBackupLocationReport(IConfigUow unitOfWork, BackupLocation backupLocation, bool driveRotation)
        {
            try
            {
                var resultBuilder = new System.Text.StringBuilder();

                switch (backupLocation.LocationType)
                {
                    case LocationType.Local:

                        if (backupLocation is LocalBackupLocation localBackupLocation)
                        {
                            // Local and cloud entries are titled by the object's ToString, network
                            // entries by UNC path and server entries by address.
                            resultBuilder.AppendLine(localBackupLocation.ToString());
                            resultBuilder.AppendLine("\t" + "Id: " + localBackupLocation.ID);
                            resultBuilder.AppendLine("\t" + "Pool Id: " + localBackupLocation.BackupLocationPoolId);
                            resultBuilder.AppendLine("\t" + "Priority: " + localBackupLocation.Priority);
                            resultBuilder.AppendLine("\t" + "Type: " + Enum.GetName(typeof(LocationType), localBackupLocation.LocationType));

                            resultBuilder.AppendLine("\t" + "Volume Serial Number: " + localBackupLocation.VolumeSerialNumber);
                            resultBuilder.AppendLine("\t" + "Volume Name: " + localBackupLocation.VolumeName);
                            resultBuilder.AppendLine("\t" + "Device Id: " + localBackupLocation.DeviceId);
                            resultBuilder.AppendLine("\t" + "Filesystem: " + localBackupLocation.FileSystem);
                            resultBuilder.AppendLine("\t" + "Directory: " + localBackupLocation.Directory);
                            resultBuilder.AppendLine("\t" + "Shared As: " + localBackupLocation.SharedAsPath);
                            resultBuilder.AppendLine("\t" + "Size: " + localBackupLocation.Size);
                        }
                        break;

                    case LocationType.Network:

                        if (backupLocation is NetworkBackupLocation networkBackupLocation)
                        {
                            resultBuilder.AppendLine(networkBackupLocation.UncPath);
                            resultBuilder.AppendLine("\t" + "Id: " + networkBackupLocation.ID);
                            resultBuilder.AppendLine("\t" + "Pool Id: " + networkBackupLocation.BackupLocationPoolId);
                            resultBuilder.AppendLine("\t" + "Priority: " + networkBackupLocation.Priority);
                            resultBuilder.AppendLine("\t" + "Type: " + Enum.GetName(typeof(LocationType), networkBackupLocation.LocationType));
                        }

                        break;

                    case LocationType.Server:

                        if (backupLocation is ServerBackupLocation serverBackupLocation)
                        {
                            resultBuilder.AppendLine(serverBackupLocation.ServerAddress);
                            resultBuilder.AppendLine("\t" + "Id: " + serverBackupLocation.ID);
                            resultBuilder.AppendLine("\t" + "Pool Id: " + serverBackupLocation.BackupLocationPoolId);
                            resultBuilder.AppendLine("\t" + "Priority: " + serverBackupLocation.Priority);
                            resultBuilder.AppendLine("\t" + "Type: " + Enum.GetName(typeof(LocationType), serverBackupLocation.LocationType));

                            resultBuilder.AppendLine("\t" + "Control Port: " + serverBackupLocation.ControlPort);
                            resultBuilder.AppendLine("\t" + "Data Port: " + serverBackupLocation.DataPort);
                            resultBuilder.AppendLine("\t" + "Seeding Threshold: " + serverBackupLocation.SeedingThreshold);
                            resultBuilder.AppendLine("\t" + "Server Type: " + Enum.GetName(typeof(ServerBackupLocationType), serverBackupLocation.ServerType));
                        }

                        break;

                    case LocationType.Cloud:
                        if (backupLocation is CloudBackupLocation CloudBackupLocation)
                        {
                            resultBuilder.AppendLine(CloudBackupLocation.ToString());
                            resultBuilder.AppendLine("\t" + "Id: " + CloudBackupLocation.ID);
                            resultBuilder.AppendLine("\t" + "Pool Id: " + CloudBackupLocation.BackupLocationPoolId);
                            resultBuilder.AppendLine("\t" + "Priority: " + CloudBackupLocation.Priority);
                            resultBuilder.AppendLine("\t" + "Type: " + Enum.GetName(typeof(LocationType), CloudBackupLocation.LocationType));
                            resultBuilder.AppendLine("\t" + "Cloud Provider: " + Enum.GetName(typeof(CloudBackupLocation.CloudBackupLocationType), CloudBackupLocation.CloudType));
                        }
                        break;

                    case LocationType.S3:
                        if (backupLocation is S3BackupLocation s3BackupLocation)
                        {
                            resultBuilder.AppendLine(s3BackupLocation.ToString());
                            resultBuilder.AppendLine("\t" + "Id: " + s3BackupLocation.ID);
                            resultBuilder.AppendLine("\t" + "Pool Id: " + s3BackupLocation.BackupLocationPoolId);
                            resultBuilder.AppendLine("\t" + "Priority: " + s3BackupLocation.Priority);
                            resultBuilder.AppendLine("\t" + "LocationType: " + Enum.GetName(typeof(LocationType), s3BackupLocation.LocationType));
                            resultBuilder.AppendLine("\t" + "S3BackupLocationType: " + Enum.GetName(typeof(Lannoto.Store.Contracts.S3BackupLocationType), s3BackupLocation.S3Type));
                            resultBuilder.AppendLine("\t" + "Region: " + s3BackupLocation.Region);
                            resultBuilder.AppendLine("\t" + "BucketName: " + s3BackupLocation.BucketName);
                            resultBuilder.AppendLine("\t" + "IsImmutable: " + s3BackupLocation.IsImmutable);
                            resultBuilder.AppendLine("\t" + "RetentionPolicyId: " + s3BackupLocation.RetentionPolicyId);
                            // Retention days are shown only for immutable S3 locations; otherwise
                            // only the flag and the policy id are printed.
                            if (s3BackupLocation.IsImmutable)
                            {
                                resultBuilder.AppendLine("\t" + "ImmutableRetentionDays: " + s3BackupLocation.ImmutableRetentionDays);
                            }
                        }
                        break;
                }

                resultBuilder.AppendLine("\t" + "Drive Rotation: " + driveRotation);

                // The VM list depends only on the pool, not on this particular location.
                var backupLocationVmSummary = GenerateBackupLocationVirtualMachineSummary(unitOfWork, backupLocation.BackupLocationPoolId);

                if (!String.IsNullOrEmpty(backupLocationVmSummary))
                {
                    resultBuilder.AppendLine(backupLocationVmSummary);
                }

                // This trailing blank line separates the entry from the next one in the caller's
                // output.
                resultBuilder.AppendLine();

                return resultBuilder.ToString();
            }
            catch (Exception ex)
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Lists the VMs assigned to a pool with their host address, ids and any reset flags. The
        /// VM query takes its arguments from the pool itself plus showAllVms, which is true when
        /// any local location in the pool is attached to a host. Returns empty when the query
        /// yields no VMs.
        /// </summary>
        private string GenerateBackupLocationVirtualMachineSummary(IConfigUow unitOfWork, string backupLocationPoolId)
        {
            try
            {
                var resultBuilder = new System.Text.StringBuilder();

                var backupLocationPool = unitOfWork.BackupLocationPools.Get(backupLocationPoolId);
                // Reset flags are read once per pool and filtered per VM below.
                var resetFlags = unitOfWork.ResetFlags.Get();

                bool showAllVms = false;

                // Locations are filtered by LocationType before the cast, so the cast assumes
                // every Local entry is a LocalBackupLocation; if one is not, it throws and this
                // section is empty. The loop stops at the first attached location, since one is
                // enough.
                foreach (var location in backupLocationPool.BackupLocations.Where(x => x.LocationType == LocationType.Local))
                {
                    if (!string.IsNullOrEmpty(((Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation)location)
                            .ConnectedToHost?.ID))
                    {
                        showAllVms = true;
                        break;
                    }
                }
                var virtualMachines = unitOfWork.VirtualMachines.GetVmDetailsOnlyByBackupLocationPoolId(backupLocationPoolId, backupLocationPool.IsPrimary, showAllVms, backupLocationPool.IsDefault, false, null);
                var virtualMachinesList = virtualMachines as IList<VirtualMachineBase> ?? virtualMachines.ToList();
                if (!virtualMachinesList.Any())
                {
                    return string.Empty;
                }

                resultBuilder.AppendLine();
                resultBuilder.AppendLine("\t" + "Virtual Machines");
                resultBuilder.AppendLine();

                foreach (VirtualMachineBase virtualMachine in virtualMachinesList)
                {
                    var virtualMachineClosure = virtualMachine;
                    // Depends on _hosts having been loaded by GenerateReport. The host address is
                    // appended in parentheses only when exactly one host matches; a second match
                    // throws and empties the listing.
                    var virtualMachineHost = _hosts.SingleOrDefault(x => x.ID.Equals(virtualMachineClosure.HostId));

                    resultBuilder.AppendLine(virtualMachineHost != null
                        ? "\t" + virtualMachine.VirtualMachineName + " (" + virtualMachineHost.HostAddress + ")"
                        : "\t" + virtualMachine.VirtualMachineName);

                    resultBuilder.AppendLine("\t" + "\t" + "Id: " + virtualMachine.ID);
                    resultBuilder.AppendLine("\t" + "\t" + "System Id: " + virtualMachine.VirtualMachineSystemId);

                    // Flags are matched on system id ignoring case, so an id stored in a different
                    // case still matches.
                    List<ResetFlag> resetFlagsForVm = resetFlags.Where(x => String.Equals(x.VirtualMachineSystemId, virtualMachine.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (resetFlagsForVm.Count > 0)
                    {
                        resultBuilder.AppendLine("\t" + "\t" + "Reset flag information for vm:");
                        foreach (ResetFlag resetFlag in resetFlagsForVm)
                        {
                            resultBuilder.AppendLine("\t" + "\t" + "\t" + "ClusterId: " + resetFlag.ClusterId + " - BackupLocationId: " + resetFlag.BackupLocationId);
                        }
                    }
                    else
                    {
                        resultBuilder.AppendLine("\t" + "\t" + "No reset flag information found for vm.");
                    }

                    resultBuilder.AppendLine();
                }

                return resultBuilder.ToString().TrimEnd(Environment.NewLine.ToCharArray());
            }
            catch (Exception ex)
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes each notification setting by id with its flags and digest time, then details for
        /// every notification server attached to it. Email servers show SMTP settings and
        /// recipients, event log servers show their host address, and other server types show only
        /// their type line.
        /// </summary>
        private string GenerateNotificationSummary(IConfigUow unitOfWork)
        {
            try
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Configuration Reporter - Generating Notification Summary.");

                var resultBuilder = new System.Text.StringBuilder();

                foreach (var notificationSetting in unitOfWork.NotificationSettings.Get())
                {
                    resultBuilder.AppendLine(notificationSetting.ID);
                    resultBuilder.AppendLine("\t" + "Notification Type: " + Enum.GetName(typeof(NotificationType), notificationSetting.NotificationType));
                    resultBuilder.AppendLine("\t" + "Notify Error Message: " + notificationSetting.NotifyErrorMessage);
                    resultBuilder.AppendLine("\t" + "Notify Failure: " + notificationSetting.NotifyFailure);
                    resultBuilder.AppendLine("\t" + "Notify Restore Failure: " + notificationSetting.NotifyRestoreFailure);
                    resultBuilder.AppendLine("\t" + "Notify Restore Success: " + notificationSetting.NotifyRestoreSuccess);
                    resultBuilder.AppendLine("\t" + "Notify Success: " + notificationSetting.NotifySuccess);
                    resultBuilder.AppendLine("\t" + "Notify Warnings: " + notificationSetting.NotifyWarnings);
                    resultBuilder.AppendLine("\t" + "Daily Digest: " + notificationSetting.SendAsDailyDigest);
                    resultBuilder.AppendLine("\t" + "Daily Digest Hour: " + notificationSetting.SendAsDailyDigestHour);
                    resultBuilder.AppendLine("\t" + "Daily Digest Minute: " + notificationSetting.SendAsDailyDigestMinute);

                    foreach (var notificationServer in notificationSetting.NotificationServers)
                    {
                        resultBuilder.AppendLine();
                        resultBuilder.AppendLine("\t" + "Server Type: " + Enum.GetName(typeof(NotificationServerType), notificationServer.NotificationServerType));

                        switch (notificationServer.NotificationServerType)
                        {
                            case NotificationServerType.Email:

                                // The as-cast and null check skip the detail lines, rather than
                                // throwing, when the object is not the expected subtype.
                                var emailServer = notificationServer as EmailNotificationServer;
                                if (emailServer != null)
                                {
                                    resultBuilder.AppendLine("\t" + "SMTP Server: " + emailServer.SmtpServer);
                                    resultBuilder.AppendLine("\t" + "SMTP Port: " + emailServer.SmtpPort);
                                    resultBuilder.AppendLine("\t" + "Enable SSL: " + emailServer.SmtpEnableSsl);
                                    resultBuilder.AppendLine("\t" + "SMTP From: " + emailServer.SmtpFrom);
                                    resultBuilder.AppendLine();
                                    resultBuilder.AppendLine("\t" + "Recipients");
                                    resultBuilder.AppendLine();

                                    // Recipients are stored as one comma-separated string.
                                    // 'a@x,b@y' prints two lines, a null value prints one empty
                                    // line, and spaces around the commas are kept as written.
                                    foreach (var recipients in (emailServer.SmtpRecipients ?? string.Empty).Split(','))
                                    {
                                        resultBuilder.AppendLine("\t" + recipients);
                                    }
                                }

                                break;

                            case NotificationServerType.EventLog:

                                var eventLogServer = notificationServer as EventLogNotificationServer;
                                if (eventLogServer != null)
                                {
                                    resultBuilder.AppendLine("\t" + "Host Address: " + eventLogServer.HostAddress);
                                }
                                break;
                        }
                    }

                    resultBuilder.AppendLine();
                }

                return resultBuilder.ToString().TrimEnd(Environment.NewLine.ToCharArray());
            }
            catch (Exception ex)
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Joins enum names with ', ' in list order, or returns NONE for a null or empty list. For
        /// example, two values A and B give 'A, B'.
        /// </summary>
        private string EnumListToString<T>(List<T> values) where T : struct, IConvertible => values is null || !values.Any() ? "NONE" : string.Join(", ", values.Select(x => EnumToString(x)).ToArray());

        /// <summary>
        /// Enum.GetName returns null for a value with no named constant, which prints as nothing
        /// when concatenated.
        /// </summary>
        private string EnumToString<T>(T value) where T : struct, IConvertible => Enum.GetName(typeof(T), value);

        /// <summary>
        /// Writes each VM's backup settings in name order and caches the full VM list in
        /// _virtualMachines for the schedule and retention sections. Two labels invert their flags:
        /// Exclude ISOs is the opposite of BackupIsos, and Application-Consistent is the opposite
        /// of SkipVss.
        /// </summary>
        private string GenerateAdvancedSettingsSummary(IConfigUow unitOfWork)
        {
            try
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Configuration Reporter - Generating Advanced Settings Summary.");

                var resultBuilder = new System.Text.StringBuilder();

                // Assigned before any output is built, so the cache is set even if a later line in
                // this method throws. If the query itself throws, the field keeps its previous
                // value.
                _virtualMachines = unitOfWork.VirtualMachines.Get(false).ToList();
                var sortedVmList = _virtualMachines.ToList();
                // Names are lower-cased before comparison, so case differences do not affect the
                // order; the comparison itself is left to NaturalSort.
                sortedVmList.Sort((x, y) => new NaturalSort().Compare(x.VirtualMachineName.ToLower(), y.VirtualMachineName.ToLower()));

                foreach (var virtualMachine in sortedVmList)
                {
                    string backupVersionFormat = Enum.GetName(typeof(BackupVersionFormat), virtualMachine.BackupSettings.BackupVersionFormat);

                    resultBuilder.AppendLine(virtualMachine.VirtualMachineName);
                    resultBuilder.AppendLine("\t" + "Encryption: " + virtualMachine.BackupSettings.UseEncryption);
                    resultBuilder.AppendLine("\t" + "Exclude ISOs: " + !virtualMachine.BackupSettings.BackupIsos);
                    resultBuilder.AppendLine("\t" + "Application-Consistent: " + !virtualMachine.BackupSettings.SkipVss);
                    resultBuilder.AppendLine("\t" + "Truncation Logs: " + virtualMachine.BackupSettings.TruncateLogs);
                    resultBuilder.AppendLine("\t" + "Backup Version Format: " + backupVersionFormat);
                    resultBuilder.AppendLine("\t" + "Deduplication Enabled: " + virtualMachine.BackupSettings.DedupEnabled);
                    resultBuilder.AppendLine("\t" + "CDP Enabled: " + virtualMachine.BackupSettings.CdpEnabled);
                    resultBuilder.AppendLine("\t" + "CDP Frequency: " + EnumToString(virtualMachine.BackupSettings.CdpFrequency));
                    resultBuilder.AppendLine("\t" + "CDP App Consistency: " + EnumToString(virtualMachine.BackupSettings.CdpAppConsistency));
                    resultBuilder.AppendLine("\t" + "Replication Enabled: " + virtualMachine.BackupSettings.ReplicationEnabled);
                    resultBuilder.AppendLine("\t" + "Replication Active: " + virtualMachine.BackupSettings.ReplicationActive);
                    resultBuilder.AppendLine("\t" + "CBT Enabled: " + virtualMachine.BackupSettings.CbtEnabled);
                    resultBuilder.AppendLine("\t" + "HostId: " + virtualMachine.HostId);
                    resultBuilder.AppendLine("\t" + "SecondaryRetentionIsImmutable: " + virtualMachine.BackupSettings.SecondaryRetentionIsImmutable);

                    // The Excluded Drives block is added only when the list has entries.
                    if (virtualMachine.BackupSettings.ExcludedVirtualDiskList.Any())
                    {
                        resultBuilder.AppendLine();
                        resultBuilder.AppendLine("\t" + "Excluded Drives");
                        resultBuilder.AppendLine();

                        foreach (var disk in virtualMachine.BackupSettings.ExcludedVirtualDiskList)
                        {
                            resultBuilder.AppendLine("\t" + disk);
                        }
                    }

                    resultBuilder.AppendLine();
                }

                return resultBuilder.ToString().TrimEnd(Environment.NewLine.ToCharArray());
            }
            catch (Exception ex)
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Splits schedules into regular, verification and sandbox restore groups according to the
        /// sandbox restore setting that references each one. Each group is rendered by
        /// GenerateBackupScheduleInternal, and a heading is written only for groups with content. A
        /// schedule that no setting references counts as regular.
        /// </summary>
        private string GenerateScheduleSummary(IConfigUow unitOfWork)
        {
            try
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Configuration Reporter - Generating Schedules Summary.");

                var resultBuilder = new System.Text.StringBuilder();

                var backupSchedules = unitOfWork.BackupSchedules.Get(false);
                var sandboxRestoreSettings = unitOfWork.SandboxRestoreSettings.Get(false).ToList();

                var regularSchedules = new List<BackupSchedule>();
                var sandboxVerificationSchedules = new List<BackupSchedule>();
                var sandboxRestoreSchedules = new List<BackupSchedule>();

                foreach (var schedule in backupSchedules)
                {
                    // SingleOrDefault throws when two sandbox settings point at the same schedule,
                    // which empties the whole section.
                    var sandboxRestoreSetting = sandboxRestoreSettings.SingleOrDefault(x => x.BackupSchedule.ID.Equals(schedule.ID));

                    if (sandboxRestoreSetting == null)
                    {
                        regularSchedules.Add(schedule);
                        continue;
                    }

                    switch (sandboxRestoreSetting.SandboxRestoreType)
                    {
                        case SandboxRestoreType.TestRestore:
                            sandboxRestoreSchedules.Add(schedule);
                            break;

                        case SandboxRestoreType.Verification:
                            sandboxVerificationSchedules.Add(schedule);
                            break;

                        // Sandbox types other than TestRestore and Verification are reported with the
                        // regular schedules.
                        default:
                            regularSchedules.Add(schedule);
                            break;
                    }
                }

                // Each call opens its own unit of work to look up subscriptions, so three extra
                // units of work are used here even when a group is empty.
                var regularSchedulesSummary = GenerateBackupScheduleInternal(regularSchedules);
                var sandboxVerificationSchedulesSummary = GenerateBackupScheduleInternal(sandboxVerificationSchedules);
                var sandboxRestoreSchedulesSummary = GenerateBackupScheduleInternal(sandboxRestoreSchedules);

                if (!string.IsNullOrEmpty(regularSchedulesSummary))
                {
                    resultBuilder.Append(GenerateHeading("Backup Schedules"));
                    resultBuilder.AppendLine(regularSchedulesSummary);
                    resultBuilder.AppendLine();
                }

                if (!string.IsNullOrEmpty(sandboxVerificationSchedulesSummary))
                {
                    resultBuilder.Append(GenerateHeading("Verification Schedules"));
                    resultBuilder.AppendLine(sandboxVerificationSchedulesSummary);
                    resultBuilder.AppendLine();
                }

                // The last group gets no trailing blank line. Returning early here avoids writing
                // a heading for an empty group.
                if (string.IsNullOrEmpty(sandboxRestoreSchedulesSummary))
                {
                    return resultBuilder.ToString().TrimEnd(Environment.NewLine.ToCharArray());
                }

                resultBuilder.Append(GenerateHeading("Sandbox Restore Schedules"));
                resultBuilder.AppendLine(sandboxRestoreSchedulesSummary);

                return resultBuilder.ToString().TrimEnd(Environment.NewLine.ToCharArray());
            }
            catch (Exception ex)
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Renders a group of schedules: start time, enabled flag, type and type-specific days,
        /// then the names of subscribed VMs. Subscriptions for the whole group are fetched in one
        /// call through a fresh unit of work. VM names come from the _virtualMachines cache, so
        /// GenerateAdvancedSettingsSummary must have run first.
        /// </summary>
        private string GenerateBackupScheduleInternal(IEnumerable<BackupSchedule> backupSchedules)
        {
            try
            {
                var resultBuilder = new System.Text.StringBuilder();

                var backupScheduleList = backupSchedules as BackupSchedule[] ?? backupSchedules.ToArray();

                Dictionary<BackupSchedule, List<string>> subscriptions;

                using (var unitOfWork = _config.GetConfigUow(true))
                {
                    // The unit of work is disposed right after this lookup; only the returned
                    // dictionary is used afterwards.
                    subscriptions = unitOfWork.BackupSchedules.GetBackupScheduleSubscriptions(backupScheduleList.ToList());
                }

                foreach (var backupSchedule in backupScheduleList)
                {
                    resultBuilder.AppendLine(backupSchedule.StartTime.ToString());
                    resultBuilder.AppendLine("\t" + "Enabled: " + backupSchedule.Enabled);
                    resultBuilder.AppendLine("\t" + "Schedule Type: " + Enum.GetName(typeof(ScheduleType), backupSchedule.ScheduleType));

                    // Schedule types not listed below print only the three common lines above.
                    switch (backupSchedule.ScheduleType)
                    {
                        case ScheduleType.MonthlyDayOfMonth:

                            resultBuilder.AppendLine("\t" + "Day of Month: " + backupSchedule.DayOfMonth);

                            var monthlyScheduleResult = GeneratePrimaryAndSecondaryStrings(backupSchedule);

                            if (!string.IsNullOrEmpty(monthlyScheduleResult))
                            {
                                resultBuilder.AppendLine(monthlyScheduleResult);
                            }

                            break;

                        case ScheduleType.MonthlyWeekOfMonth:

                            // Values below 5 print as the occurrence number, so DayOfMonth 2
                            // prints '2'; 5 or more prints 'Last'.
                            resultBuilder.AppendLine("\t" + "Occurence: " + (backupSchedule.DayOfMonth < 5 ? backupSchedule.DayOfMonth.ToString(System.Globalization.CultureInfo.InvariantCulture) : "Last"));

                            var monthlyRelativeScheduleResult = GeneratePrimaryAndSecondaryStrings(backupSchedule);

                            if (!string.IsNullOrEmpty(monthlyRelativeScheduleResult))
                            {
                                resultBuilder.AppendLine(monthlyRelativeScheduleResult);
                            }

                            break;

                        case ScheduleType.Weekly:

                            var weeklyScheduleResult = GeneratePrimaryAndSecondaryStrings(backupSchedule);

                            if (!string.IsNullOrEmpty(weeklyScheduleResult))
                            {
                                resultBuilder.AppendLine(weeklyScheduleResult);
                            }

                            break;
                    }

                    var virtualMachines = new List<VirtualMachine>();
                    // The indexer throws if a schedule has no entry in the dictionary, which
                    // empties the whole group. Each subscription id is matched ignoring case, and
                    // an id with no cached VM adds nothing.
                    foreach (var subscription in subscriptions[backupSchedule])
                    {
                        virtualMachines.AddRange(_virtualMachines.Where(x => x.ID.Equals(subscription, StringComparison.OrdinalIgnoreCase)));
                    }
                    var filteredVirtualMachines = virtualMachines;

                    if (filteredVirtualMachines.Any())
                    {
                        resultBuilder.AppendLine();
                        resultBuilder.AppendLine("\t" + "Virtual Machines");
                        resultBuilder.AppendLine();
                    }

                    foreach (var virtualMachine in filteredVirtualMachines)
                    {
                        resultBuilder.AppendLine("\t" + virtualMachine.VirtualMachineName);
                    }

                    resultBuilder.AppendLine();
                }

                return resultBuilder.ToString().TrimEnd(Environment.NewLine.ToCharArray());
            }
            catch (Exception ex)
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Joins the primary and secondary day collections into space-separated strings, so two
        /// entries d1 and d2 give 'd1 d2', and writes a line for each non-empty one. Returns empty
        /// when both are empty, which lets callers skip the AppendLine.
        /// </summary>
        private string GeneratePrimaryAndSecondaryStrings(BackupSchedule schedule)
        {
            try
            {
                var resultBuilder = new System.Text.StringBuilder();

                var pDays = schedule.PrimaryDays.Aggregate(string.Empty, (current, day) => current + day + " ").Trim();
                var sDays = schedule.SecondaryDays.Aggregate(string.Empty, (current, day) => current + day + " ").Trim();

                if (!string.IsNullOrEmpty(pDays))
                {
                    resultBuilder.AppendLine("\t" + "Primary Days: " + pDays);
                }

                if (!string.IsNullOrEmpty(sDays))
                {
                    resultBuilder.AppendLine("\t" + "Secondary Days: " + sDays);
                }

                return resultBuilder.ToString().TrimEnd(Environment.NewLine.ToCharArray());
            }
            catch (Exception ex)
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes two grouped listings of the cached VMs, first by primary retention days and then
        /// by secondary retention days, each in ascending order. Returns empty when the cache holds
        /// no VMs. Relies on _virtualMachines having been set by GenerateAdvancedSettingsSummary.
        /// </summary>
        private string GenerateRetentionSummary()
        {
            try
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Configuration Reporter - Generating Retention Summary.");

                var resultBuilder = new System.Text.StringBuilder();

                // A copy, so sorting here does not reorder the cached list used elsewhere.
                var virtualMachines = _virtualMachines.ToList();
                if (!virtualMachines.Any())
                {
                    return string.Empty;
                }

                // List.Sort is not stable, so VMs with equal retention may appear in any order
                // within their group.
                virtualMachines.Sort((x, y) => x.BackupSettings.RetentionDays.CompareTo(y.BackupSettings.RetentionDays));

                resultBuilder.Append(GenerateHeading("Primary Retention Policies"));

                // -1 marks that no group has started yet, so the first group gets no leading blank
                // line. Example: retentions 7, 7 and 30 give '7 Days', a blank line, two VM lines,
                // a blank line, '30 Days', a blank line and one VM line.
                var currentRetention = -1;

                foreach (var virtualMachine in virtualMachines)
                {
                    if (currentRetention != virtualMachine.BackupSettings.RetentionDays)
                    {
                        if (currentRetention != -1)
                        {
                            resultBuilder.AppendLine();
                        }

                        currentRetention = virtualMachine.BackupSettings.RetentionDays;

                        resultBuilder.AppendLine(virtualMachine.BackupSettings.RetentionDays + " Days");
                        resultBuilder.AppendLine();
                    }

                    // The GFS flag is true only when the archival policy is ArchiveOldBackups.
                    resultBuilder.AppendLine($" {virtualMachine.VirtualMachineName} : GFS Enabled - {virtualMachine.BackupSettings.GfsArchivalPolicy == GfsArchivalPolicy.ArchiveOldBackups}");
                }

                // The same list is re-sorted by secondary retention and grouped the same way; the
                // counter is reset to -1 below for this second pass.
                virtualMachines.Sort((x, y) => x.BackupSettings.SecondaryRetentionDays.CompareTo(y.BackupSettings.SecondaryRetentionDays));
                resultBuilder.AppendLine();
                resultBuilder.Append(GenerateHeading("Secondary Retention Policies"));

                currentRetention = -1;

                foreach (var virtualMachine in virtualMachines)
                {
                    if (currentRetention != virtualMachine.BackupSettings.SecondaryRetentionDays)
                    {
                        if (currentRetention != -1)
                        {
                            resultBuilder.AppendLine();
                        }

                        currentRetention = virtualMachine.BackupSettings.SecondaryRetentionDays;

                        resultBuilder.AppendLine(virtualMachine.BackupSettings.SecondaryRetentionDays + " Days");
                        resultBuilder.AppendLine();
                    }

                    resultBuilder.AppendLine($" {virtualMachine.VirtualMachineName} : GFS Enabled - {virtualMachine.BackupSettings.GfsArchivalPolicy == GfsArchivalPolicy.ArchiveOldBackups}");
                    // Secondary entries add a second line per VM showing its immutability flag.
                    resultBuilder.AppendLine($" {virtualMachine.VirtualMachineName} : IsImmutable - {virtualMachine.BackupSettings.SecondaryRetentionIsImmutable}");
                }

                return resultBuilder.ToString().TrimEnd(Environment.NewLine.ToCharArray());
            }
            catch (Exception ex)
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the text framed by two lines of 50 dashes and followed by a blank line. Each
        /// dash line is built by mapping a 50-element array to '-' and concatenating the results.
        /// On failure the bare text is returned, so the caller still has a title.
        /// </summary>
        private string GenerateHeading(string text)
        {
            try
            {
                var headingBuilder = new System.Text.StringBuilder();

                headingBuilder.AppendLine(new string[50].Select(i => "-").Aggregate(string.Concat));
                headingBuilder.AppendLine(text);
                headingBuilder.AppendLine(new string[50].Select(i => "-").Aggregate(string.Concat));
                headingBuilder.AppendLine();

                return headingBuilder.ToString();
            }
            catch (Exception ex)
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return text;
        }

        /// <summary>
        /// Writes each non-blank summary to destinationDirectory under its dictionary key,
        /// overwriting any file of the same name. Each write has its own try block, so a failed
        /// file is traced and the remaining files are still written.
        /// </summary>
        private void SaveConfigurationSummaries(string destinationDirectory, Dictionary<string, string> fileCreate)
        {
            foreach (var kvp in fileCreate)
            {
                try
                {
                    // Whitespace-only texts, such as a section with no data, produce no file.
                    if (string.IsNullOrEmpty(kvp.Value.Trim()))
                    {
                        continue;
                    }

                    System.IO.File.WriteAllText(System.IO.Path.Combine(destinationDirectory, kvp.Key), kvp.Value);
                }
                catch (Exception ex)
                {
                    _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                }
            }
        }

        /// <summary>
        /// Writes one block per maintenance routine, ordered by the integer value of its operation
        /// type and headed by that type's name. Start uses the round-trip 'o' format, which keeps
        /// fractional seconds and time-zone information. A missing duration and blank settings
        /// print as NULL, and an empty day list prints as NONE.
        /// </summary>
        private string GenerateMaintenanceRoutineReport(IConfigUow unitOfWork)
        {
            try
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Configuration Reporter - Generating Maintenance Routine Report.");

                var resultBuilder = new System.Text.StringBuilder();

                var maintenanceRoutines = unitOfWork.MaintenanceRoutine.Get().OrderBy(x => (int)x.JobOperationType).ToList();
                foreach (var maintenanceRoutine in maintenanceRoutines)
                {
                    resultBuilder.Append(GenerateHeading(EnumToString(maintenanceRoutine.JobOperationType)));

                    resultBuilder.AppendLine("\t" + "Id: " + maintenanceRoutine.Id);
                    resultBuilder.AppendLine("\t" + "JobOperationType: " + EnumToString(maintenanceRoutine.JobOperationType));
                    resultBuilder.AppendLine("\t" + "Start: " + maintenanceRoutine.Start.ToString("o"));
                    resultBuilder.AppendLine("\t" + "MaxDuration: " + (!maintenanceRoutine.MaxDuration.HasValue ? "NULL" : maintenanceRoutine.MaxDuration.ToString()));
                    resultBuilder.AppendLine("\t" + "ScheduleType: " + EnumToString(maintenanceRoutine.ScheduleType));
                    resultBuilder.AppendLine("\t" + "ScheduleDays: " + EnumListToString(maintenanceRoutine.ScheduleDays));
                    resultBuilder.AppendLine("\t" + "Active: " + maintenanceRoutine.Active);

                    resultBuilder.AppendLine("\t" + "Settings: " + (string.IsNullOrWhiteSpace(maintenanceRoutine.Settings) ? "NULL" : maintenanceRoutine.Settings));
                    resultBuilder.AppendLine();
                }

                // The trailing blank line of the last block is not trimmed here; blank output is
                // still skipped when files are saved.
                return resultBuilder.ToString();
            }
            catch (Exception ex)
            {
                _logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return string.Empty;
        }
    }
}
