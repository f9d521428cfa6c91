/*
 * Gives a configuration attach tool its view of two profiles, RENTEVAN and AOS, each reached
 * through its own ProviderFactory with its own default logger. Read paths check that a profile's
 * config database file exists, then open a read-only unit of work. They use it to decide whether
 * the profile is new, to list hosts whose address must be remapped, and to collect backup
 * locations tagged primary or secondary. Write paths open a writable unit of work, change
 * credentials or locations, and call SaveChanges once. AOS database access goes through AosConfig,
 * which builds a fresh config provider on each access instead of using the factory's own. Close
 * ends a session by disposing the shared logger.
 */
using Lannoto.Apps.AttachConfig.Contracts;
using Lannoto.Apps.AttachConfig.Factories;
using Lannoto.Apps.AttachConfig.Properties;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.OffsiteServer.Config;
using Lannoto.Providers.OffsiteServer.Config.Helpers;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lannoto.Apps.AttachConfig.Logic
{
    public class OperationEnvironment : IOperationEnvironment
    {
        /// <summary>
        /// Creates both factories first, because each logger comes from its factory's TraceManager.
        /// The RENTEVAN factory (flag false) and the AOS factory (flag true) get separate trace
        /// varieties, so their output can be told apart.
        /// </summary>
        public OperationEnvironment()
        {
            this.rentevanProviderFactory = new ProviderFactory(false);
            this.aosProviderFactory = new ProviderFactory(true);
            this.Settings = new OperationSettings();

            ILogProvider rentevanLogger = this.rentevanProviderFactory.TraceManager.GetLogProvider(AttachConfigTraceManager.Variety.AttachConfig);
            ILogProvider aosLogger = this.aosProviderFactory.TraceManager.GetLogProvider(AttachConfigTraceManager.Variety.OffsiteServerAttachConfig);
            this.rentevanProviderFactory.SetDefaultLogger(rentevanLogger);
            this.aosProviderFactory.SetDefaultLogger(aosLogger);
        }

        /// <summary>
        /// The RENTEVAN and AOS properties expose the same two factory objects through different
        /// interfaces. Restore code and provider code therefore share one instance per profile.
        /// </summary>
        public IProviderFactory RENTEVANProviderFactory => this.rentevanProviderFactory;

        public IConfigRestoreProviderFactory RENTEVANConfigRestoreProviderFactory => this.rentevanProviderFactory;

        public IProviderFactory AOSProviderFactory => this.aosProviderFactory;

        public IConfigRestoreProviderFactory AOSConfigRestoreProviderFactory => this.aosProviderFactory;

        public IConfigProvider AOSConfigProvider => this.aosProviderFactory.ConfigProvider;

        /// <summary>
        /// Every trace in this class goes through the RENTEVAN factory's default logger, including
        /// traces about the AOS profile.
        /// </summary>
        public ILogProvider Logger => RENTEVANProviderFactory.DefaultLogger;

        public IOperationSettings Settings { get; }

        /// <summary>
        /// Treats the AOS profile as new when its config database file is missing or when the
        /// database holds no backup locations. Hosts are not considered here, unlike the RENTEVAN
        /// check.
        /// </summary>
        private bool IsNewAosProfile()
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            this.Logger.Trace(this, currentMethod, $"AOS Config Database Path: {this.AOSProviderFactory.ProfileFolderProvider.ConfigDatabasePath}");
            var count = 0;
            if (!File.Exists(this.AOSProviderFactory.ProfileFolderProvider.ConfigDatabasePath))
            {
                this.Logger.Trace(this, currentMethod, $"AOS Config Database missing.");
                count = 0;
            }
            else
            {
                this.Logger.Trace(this, currentMethod, $"AOS Config Database found.");
                // Opens a read-only unit of work on the provider that AosConfig has just built.
                // The using block disposes the unit of work before the method returns.
                using (IConfigUow uow = this.AosConfig.GetConfigUow(true))
                {
                    count = uow.BackupLocations.Get(false).Count();
                    this.Logger.Trace(this, currentMethod, $"AOS Configuration contains {count} backup locations");

                    if (count > 0)
                    {
                        return false;
                    }
                }
            }

            return count == 0;
        }

        /// <summary>
        /// A RENTEVAN profile is new only if its database file is missing, or if it has no backup
        /// locations and no host that GetNonLocalHostsCount counts. For example, zero locations
        /// plus a single localhost entry gives true. One location, or one remote host in another
        /// cluster, gives false.
        /// </summary>
        private bool IsNewRentevanProfile()
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            this.Logger.Trace(this, currentMethod, $"VMB Config Database Path: {this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath}");
            var count = 0;
            if (!File.Exists(this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath))
            {
                this.Logger.Trace(this, currentMethod, $"VMB Config Database missing.");
                count = 0;
            }
            else
            {
                this.Logger.Trace(this, currentMethod, $"VMB Config Database found.");
                using (var uow = this.RENTEVANProviderFactory.Config.GetConfigUow(readOnly: true))
                {
                    count = uow.BackupLocations.Get().Count();
                    this.Logger.Trace(this, currentMethod, $"Configuration contains {count} backup locations");

                    if (count > 0)
                    {
                        return false;
                    }

                    // ToList loads the hosts while the unit of work is still open, so the count
                    // below does not read from a disposed context.
                    var hosts = uow.Hosts.GetBase(false, true).ToList();
                    var nonLocalHostsCount = this.GetNonLocalHostsCount(hosts);
                    this.Logger.Trace(this, currentMethod, $"Configuration contains {hosts.Count()} hosts, {nonLocalHostsCount} hosts are not localhost");

                    if (nonLocalHostsCount > 0)
                    {
                        return false;
                    }
                }
            }

            return count == 0;
        }

        /// <summary>
        /// Counts hosts that are not local and sit in a different cluster from the first local
        /// host. For example, with local host A in cluster 1 and other hosts B (cluster 1) and C
        /// (cluster 2), the result is 1. If the list has non-local hosts but no local host,
        /// every non-local host is counted.
        /// </summary>
        private int GetNonLocalHostsCount(List<HostBase> hosts)
        {
            var localHost = hosts.FirstOrDefault(host => host.IsLocalHost());
            var hostsThatNeedMapping = hosts.Where(host => !host.IsLocalHost());
            var count = 0;
            if (hostsThatNeedMapping != null && hostsThatNeedMapping.Count() > 0)
            {
                foreach (var host in hostsThatNeedMapping)
                {
                    if (localHost == null || localHost.ClusterId != host.ClusterId)
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// True when the parent profile folder exists for either profile. The RENTEVAN folder is
        /// checked first, and the AOS folder is checked only when the first one is absent.
        /// </summary>
        public bool IsLannotoFolderExists()
        {
            return this.IsLannotoBackupProfileExists() || this.IsLannotoOffsiteServerProfileExists();
        }

        public bool IsLannotoBackupProfileExists()
        {
            return this.FolderExists(this.RENTEVANProviderFactory.ProfileFolderProvider.ProfileFolderParent);
        }

        public bool IsLannotoOffsiteServerProfileExists()
        {
            return this.FolderExists(this.AOSProviderFactory.ProfileFolderProvider.ProfileFolderParent);
        }

        /// <summary>
        /// Traces only the missing case, so an existing folder produces no log line.
        /// </summary>
        private bool FolderExists(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Folder : {folderPath} doesn't exists.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// With SuppressCheckNewConfig set, the profile is reported as new without opening any
        /// database. This lets the attach go ahead regardless of existing configuration.
        /// </summary>
        public bool IsNewInstallation(bool isAos)
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"SuppressCheckNewConfig: {this.Settings.SuppressCheckNewConfig}");

            if (this.Settings.SuppressCheckNewConfig)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Skipping check");
                return true;
            }

            return isAos ? this.IsNewAosProfile() : this.IsNewRentevanProfile();
        }

        public bool IsUiOpen(bool isAos)
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"SuppressCheckUiClosed: {this.Settings.SuppressCheckUiClosed}");
            // The process lookup runs first and always executes. Only its result is then masked by
            // SuppressCheckUiClosed, so a suppressed check still returns false even while the UI
            // process is running.
            return (isAos ? this.IsAosUiOpen() : this.IsRentevanUiOpen()) && !Settings.SuppressCheckUiClosed;
        }

        private bool IsAosUiOpen()
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"OffsiteServerUserInterfaceProcessName: {this.Settings.OffsiteServerUserInterfaceProcessName}");
            return Tools.ProcessHelper.IsProcessOpen(this.Settings.OffsiteServerUserInterfaceProcessName);
        }

        private bool IsRentevanUiOpen()
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"UserInterfaceProcessName: {this.Settings.UserInterfaceProcessName}");
            return Tools.ProcessHelper.IsProcessOpen(this.Settings.UserInterfaceProcessName);
        }

        public IEnumerable<ReplicationHost> GetAosHostsThatRequireMapping()
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            if (!File.Exists(this.AOSProviderFactory.ProfileFolderProvider.ConfigDatabasePath)) { yield break; }

            List<ReplicationHost> hosts;
            // The host list is loaded inside the try and yielded after the block, because C# does
            // not allow yield return inside a try that has a catch. A retrieval failure is logged
            // and yields nothing, and it is not passed on to the caller.
            using (var uow = this.AosConfig.GetConfigUow(true))
            {
                try
                {
                    hosts = uow.ReplicationHosts.Get();
                }
                catch (Exception ex)
                {
                    this.Logger.Trace(this, currentMethod, "OBS replication host retrieval failed "+ ex.Message);
                    yield break;
                }
                this.Logger.Trace(this, currentMethod, $"OBS Configuration contains {hosts.Count} hosts");
            }

            foreach (var host in hosts)
            {
                var rawAddr = host.HostAddress;
                var isLocalHostHint = false;
                var isLocalAddr = false;

                if (rawAddr.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) || rawAddr.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                {
                    isLocalHostHint = true;
                    isLocalAddr = NetworkingUtilities.IsLocalIpAddress(host.HostLabel);

                    this.Logger.Trace(this, currentMethod,
                        $"Host {host.HostAddress} '{host.HostLabel}' LocalHost={isLocalHostHint} LocalIpAddress={isLocalAddr} Type={host.HostType}");

                    if (!isLocalAddr)
                        yield return host;

                }
            }
        }

        /// <summary>
        /// Lazily yields every RENTEVAN host, or nothing when the database file is missing. The
        /// hosts are loaded into a list before the unit of work is disposed. The local flags
        /// computed below feed the trace only and never filter the result.
        /// </summary>
        public IEnumerable<HostBase> GetHosts()
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            this.Logger.Trace(this, currentMethod, $"ConfigDatabasePath: {this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath}");
            if (!File.Exists(this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath)) { yield break; }

            List<HostBase> hosts;
            using (var uow = this.RENTEVANProviderFactory.Config.GetConfigUow(readOnly: true))
            {
                hosts = uow.Hosts.GetBase(false, true).ToList();
                this.Logger.Trace(this, currentMethod, $"Configuration contains {hosts.Count()} hosts");
            }

            foreach (var host in hosts)
            {
                var isLocalHostHint = host.IsLocalHost();
                // IsLocalIpAddress is called only for hosts that already claim to be localhost,
                // which skips a network lookup for every other host.
                var isLocalAddr = isLocalHostHint && NetworkingUtilities.IsLocalIpAddress(host.HostLabel);

                this.Logger.Trace(
                    this,
                    currentMethod,
                    $"Host {host.HostAddress} '{host.HostLabel}' LocalHost={isLocalHostHint} LocalIpAddress={isLocalAddr} Type={host.HostType}");

                yield return host;
            }
        }

        /// <summary>
        /// Keeps hosts that claim to be localhost but whose label is not a local IP address. When
        /// no list is passed, GetHosts is used. Because both are lazy, the database is read each
        /// time the returned sequence is enumerated.
        /// </summary>
        public IEnumerable<HostBase> GetHostsThatNeedHostAddressMapping(
            IEnumerable<HostBase> hosts = null)
        {
            return (hosts ?? this.GetHosts())
                .Where(h => h.IsLocalHost() && !NetworkingUtilities.IsLocalIpAddress(h.HostLabel));
        }

        /// <summary>
        /// Collects AOS locations first, every one tagged Secondary, and then RENTEVAN locations
        /// classified by the virtual machines that reference them. A RENTEVAN location can appear
        /// twice, once per role. A location referenced by no virtual machine is left out. A missing
        /// database file simply contributes nothing.
        /// </summary>
        public IList<ConfigBackupLocation> GetConfiguredBackupLocations()
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"VMBConfigDatabasePath: {this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath}");
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"OBSConfigDatabasePath: {this.AOSProviderFactory.ProfileFolderProvider.ConfigDatabasePath}");
            var backupLocations = new List<ConfigBackupLocation>();
            if (File.Exists(this.AOSProviderFactory.ProfileFolderProvider.ConfigDatabasePath))
            {

                using (var uow = this.AosConfig.GetConfigUow(true))
                {
                    foreach (var backupLocation in uow.BackupLocations.Get(false))
                    {
                        backupLocations.Add(new ConfigBackupLocation { BackupLocation = backupLocation, BackupLocationType = BackupLocationType.Secondary });
                    }
                }
            }
            if (File.Exists(this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath))
            {

                using (var uow = this.RENTEVANProviderFactory.Config.GetConfigUow(readOnly: true))
                {
                    var locations = uow.BackupLocations.Get();
                    var vms = uow.VirtualMachines.GetVirtualMachinesBase("", false);

                    this.SeparatePrimaryAndSecondaryLocation(backupLocations, locations, vms);
                }
            }
            return backupLocations;
        }

        /// <summary>
        /// The list is returned from inside the using block, so it is fetched before the unit of
        /// work is disposed.
        /// </summary>
        public IList<Lannoto.Contracts.Data.Config.NotificationSetting> GetNotificationSettingList()
        {
            using (var uow = this.RENTEVANProviderFactory.Config.GetConfigUow(readOnly: true))
            {
                return uow.NotificationSettings.Get();
            }
        }

        /// <summary>
        /// Matches on BackupLocationPoolId rather than location identity. Example: location with
        /// pool 7, VM A with primary 7, VM B with secondaries {7, 9}. Location 7 then gets one
        /// Primary entry and one Secondary entry. The two checks are independent, so both entries
        /// can be added.
        /// </summary>
        private void SeparatePrimaryAndSecondaryLocation(List<ConfigBackupLocation> backupLocations, IEnumerable<BackupLocation> locations, IEnumerable<VirtualMachineBase> vms)
        {

            foreach (var location in locations)
            {
                if (vms.Any(vm => vm.PrimaryBackupLocationId == location.BackupLocationPoolId))
                {
                    backupLocations.Add(new ConfigBackupLocation { BackupLocation = location, BackupLocationType = BackupLocationType.Primary });
                }

                if (vms.Any(vm => vm.SecondaryBackupLocationsIds.Any(pool => pool == location.BackupLocationPoolId)))
                {
                    backupLocations.Add(new ConfigBackupLocation { BackupLocation = location, BackupLocationType = BackupLocationType.Secondary });
                }
            }
        }

        public void UpdateBackupLocation(BackupLocation backupLocation, bool isAos = false)
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"ConfigDatabasePath: {this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath}");
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Updating: {backupLocation}");

            // Relies on every location whose LocationType is Network being a
            // NetworkBackupLocation. The cast throws if that does not hold.
            var networkLocation = backupLocation.LocationType == LocationType.Network ?
                (NetworkBackupLocation)backupLocation : null;

            if (isAos)
            {
                // Credential creation and the location update share one unit of work, so the
                // single SaveChanges commits them together. The AOS branch calls Update without
                // the extra flag that the RENTEVAN branch passes.
                using (var uow = this.AosConfig.GetConfigUow(false))
                {
                    // save credentials
                    if (networkLocation != null)
                    {
                        if (string.IsNullOrEmpty(networkLocation.Credential.ID))
                        {
                            // Assigns the new GUID to the caller's credential object itself, so
                            // the caller sees the same ID that is stored.
                            networkLocation.Credential.ID = Guid.NewGuid().ToString();
                        }
                        uow.Credentials.Create(networkLocation.Credential, "");
                    }

                    // save backupLocation
                    uow.BackupLocations.Update(backupLocation);
                    uow.SaveChanges();
                }
            }
            else
            {
                using (var uow = this.RENTEVANProviderFactory.Config.GetConfigUow(false))
                {
                    // save credentials
                    if (networkLocation != null)
                    {
                        if (string.IsNullOrEmpty(networkLocation.Credential.ID))
                        {
                            networkLocation.Credential.ID = Guid.NewGuid().ToString();
                        }
                        uow.Credentials.Create(networkLocation.Credential, "");
                    }

                    // save backupLocation
                    uow.BackupLocations.Update(backupLocation, true);
                    uow.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Locations of any other type return without opening the database. Local locations have
        /// their sharing details reset and saved in one writable unit of work.
        /// </summary>
        public void ResetBackupLocationSharing(BackupLocation backupLocation)
        {
            // only local locations can have sharing details
            if (backupLocation.LocationType != LocationType.Local) { return; }

            var localLocation = (LocalBackupLocation)backupLocation;
            using (var uow = this.RENTEVANProviderFactory.Config.GetConfigUow(false))
            {
                uow.BackupLocations.ResetSharingDetails(localLocation);
                uow.SaveChanges();
            }
        }

        /// <summary>
        /// Only a local location with no ConnectedToHost is changed. Locations of other types and
        /// locations that already have a host are left untouched.
        /// </summary>
        public void ConnectBackupLocationsToNewLocalhost(BackupLocation backupLocation, string newLocalhostId)
        {
            // only local locations can be connected to a host
            if (backupLocation.LocationType != LocationType.Local) { return; }

            var localLocation = (LocalBackupLocation)backupLocation;

            // already have a host id - skip
            if (localLocation.ConnectedToHost != null) { return; }

            using (var uow = this.RENTEVANProviderFactory.Config.GetConfigUow(readOnly: false))
            {
                // The caller's object is changed before SaveChanges, so it holds the new host link
                // even if saving then fails.
                localLocation.ConnectedToHost = new BackupLocationParentHost { ID = newLocalhostId };
                uow.BackupLocations.Update(localLocation, true);

                uow.SaveChanges();
            }
        }

        /// <summary>
        /// Disposes the RENTEVAN default logger, which this whole class logs through, so this call
        /// belongs at the end of a session.
        /// </summary>
        public void Close()
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Application closed");
            this.Logger.Dispose();
        }

        /// <summary>
        /// Each access builds a new database instance, data definition builder and config provider,
        /// with foreign key support off. Callers open units of work on the result and dispose them
        /// with using.
        /// </summary>
        public IConfigProvider AosConfig
        {
            get
            {
                // We need to create this as the ConfigProvider in factory use a connection string which does not allow creation of database
                // when we are doing config restore while factory is using it to create instance of config provider
                var connectionStringDetails = new ConnectionStringDetails
                {
                    DataSource = this.AOSProviderFactory.ProfileFolderProvider.ConfigDatabasePath,
                    ForeignKeySupport = false,
                    Password = ""
                };

                // A separate AttachConfigTraceManager supplies the trace source for the database
                // instance, using the same OffsiteServerAttachConfig variety as the AOS logger.
                var trace = new AttachConfigTraceManager();
                var db = this.AOSProviderFactory.GetIDatabaseInstance(trace.GetTraceSource(
                                        AttachConfigTraceManager.Variety.OffsiteServerAttachConfig));
                var dataDefinitionBuilder = new DataDefinitionBuilder(db, connectionStringDetails);
                return
                     new Lannoto.Providers.OffsiteServer.Config.ConfigProvider(db, dataDefinitionBuilder,
                          connectionStringDetails, this.AOSProviderFactory.DefaultLogger);
            }
        }
        /// <summary>
        /// Set once in the constructor. It backs all RENTEVAN interfaces and the shared Logger.
        /// </summary>
        private readonly ProviderFactory rentevanProviderFactory;

        /// <summary>
        /// Set once in the constructor. It backs all AOS interfaces and supplies the paths and
        /// logger that AosConfig uses.
        /// </summary>
        private readonly ProviderFactory aosProviderFactory;
    }
}
