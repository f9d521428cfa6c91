/*
 * Reads and edits the on-disk setup of two profiles and the dedup service files stored under the
 * RENTEVAN profile folders. One profile is reached through a ProviderFactory built with false
 * (RENTEVAN) and the other through one built with true (AOS). Most queries first check that the
 * profile's config database file exists. They then open a context, create a unit of work with
 * true, query, and dispose both through using blocks. Writes create the unit of work with false
 * and commit with SaveChanges. Every method logs through the one Logger taken from the RENTEVAN
 * factory, so Close, which disposes it, must be the last call.
 */
namespace Lannoto.Apps.AttachConfig.Logic
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Lannoto.Apps.AttachConfig.Contracts;
    using Lannoto.Apps.AttachConfig.Factories;
    using Lannoto.Apps.AttachConfig.Tools;
    using Lannoto.Base.IO;
    using Lannoto.Base.Streams;
    using Lannoto.Base.Utilities.Networking;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.Config;
    using Lannoto.Contracts.Interfaces.Config.Repositories;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.OffsiteServer.Data.Config;
    using Lannoto.Providers.Deduplication.Service;
    using Lannoto.Providers.OffsiteServer.Config;

    /// <summary>
    /// Class OperationEnvironment.
    /// </summary>
    /// <seealso cref="IOperationEnvironment" />
    public class OperationEnvironment : IOperationEnvironment
    {
        #region Private Fields

        /// <summary>
        /// Factory built with false. It supplies the RENTEVAN properties, the shared Logger, every
        /// dedup service path and all RENTEVAN database access. It is exposed both as
        /// IProviderFactory and as IConfigRestoreProviderFactory.
        /// </summary>
        private readonly ProviderFactory rentevanProviderFactory;

        /// <summary>
        /// Factory built with true. Its ProfileFolderProvider.ConfigDatabasePath is the database
        /// that AosConfig opens, and its DefaultLogger is passed to each ConfigContext that
        /// AosConfig creates.
        /// </summary>
        private readonly ProviderFactory aosProviderFactory;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationEnvironment" /> class.
        /// </summary>
        public OperationEnvironment()
        {
            // Both factories are created eagerly, so profile paths and the logger are available as
            // soon as the instance exists. Settings is get-only, so this OperationSettings object
            // is the only one the instance ever uses.
            this.rentevanProviderFactory = new ProviderFactory(false);
            this.aosProviderFactory = new ProviderFactory(true);
            this.Settings = new OperationSettings();
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets the provider factory.
        /// </summary>
        /// <value>The provider factory.</value>
        public IProviderFactory RENTEVANProviderFactory => this.rentevanProviderFactory;

        /// <summary>
        /// Gets the config restore provider factory.
        /// </summary>
        /// <value>The config restore provider factory.</value>
        public IConfigRestoreProviderFactory RENTEVANConfigRestoreProviderFactory => this.rentevanProviderFactory;

        /// <summary>
        /// Same object as AOSConfigRestoreProviderFactory below, only typed through a different
        /// interface.
        /// </summary>
        public IProviderFactory AOSProviderFactory => this.aosProviderFactory;

        public IConfigRestoreProviderFactory AOSConfigRestoreProviderFactory => this.aosProviderFactory;

        /// <summary>
        /// UpdateBackupLocation opens this provider's DbContext for AOS writes, while the AOS reads
        /// in this class go through AosConfig instead.
        /// </summary>
        public Lannoto.Contracts.OffsiteServer.Interfaces.Config.IConfigProvider AOSConfigProvider =>
            this.aosProviderFactory.ConfigProvider;

        /// <summary>
        /// Gets the Logger.
        /// </summary>
        /// <value>The Logger.</value>
        public ILogProvider Logger => this.RENTEVANProviderFactory.DefaultLogger;

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <value>The settings.</value>
        public IOperationSettings Settings { get; }

        #endregion Public Properties

        #region Private Methods
        /// <summary>
        /// A missing AOS database file counts as a new profile. Otherwise the database is opened
        /// through AosConfig, and any stored backup location returns false at once. Example: 3
        /// locations gives false, 0 locations gives true.
        /// </summary>
        private bool IsNewAosProfile()
        {
            var methodBase = MethodBase.GetCurrentMethod();

            this.Logger.Trace(this, methodBase, $"AOS Config Database Path: {this.AOSProviderFactory.ProfileFolderProvider.ConfigDatabasePath}");

            int count;

            if (!File.Exists(this.AOSProviderFactory.ProfileFolderProvider.ConfigDatabasePath))
            {
                this.Logger.Trace(this, methodBase, "AOS Config Database missing.");
                count = 0;
            }
            else
            {
                this.Logger.Trace(this, methodBase, "AOS Config Database found.");
                // AosConfig builds a new ConfigContext on every get, so this using disposes
                // exactly the context created here.
                using (Lannoto.Contracts.OffsiteServer.Interfaces.Config.IConfigContext context = this.AosConfig)
                {
                    using (var uow = context.CreateUnitOfWork(true))
                    {
                        // Count() enumerates every location only to compare the total with zero.
                        count = uow.BackupLocations.Get().Count();
                        this.Logger.Trace(this, methodBase, $"AOS Configuration contains {count} backup locations");
                        if (count > 0)
                        {
                            return false;
                        }
                    }
                }
            }

            return count == 0;
        }

        /// <summary>
        /// A RENTEVAN profile counts as new when its database file is missing. If the file exists,
        /// it is new only when the database has no backup locations and no T6XOrLater host falls
        /// outside the local host's cluster. Example: 0 locations and one remote host in the local
        /// host's cluster gives true; a remote host in another cluster gives false.
        /// </summary>
        private bool IsNewRentevanProfile()
        {
            var methodBase = MethodBase.GetCurrentMethod();

            this.Logger.Trace(
                this,
                methodBase,
                $"RENTEVAN Config Database Path: {this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath}");

            int count;

            if (!File.Exists(this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath))
            {
                this.Logger.Trace(this, methodBase, "RENTEVAN Config Database missing.");
                count = 0;
            }
            else
            {
                this.Logger.Trace(this, methodBase, "RENTEVAN Config Database found.");

                // Opened from the factory's Config.DbContext, unlike the AOS check, which goes
                // through AosConfig.
                using (IConfigContext context = this.RENTEVANProviderFactory.Config.DbContext)
                {
                    using (var uow = context.CreateUnitOfWork(true))
                    {
                        count = uow.BackupLocations.Get().Count();
                        this.Logger.Trace(this, methodBase, $"Configuration contains {count} backup locations");
                        if (count > 0)
                        {
                            return false;
                        }

                        // Only T6XOrLater hosts are considered; ToList matches the List parameter
                        // of GetNonLocalHostsCount.
                        var hosts = uow.Hosts.Get(HostType.T6XOrLater).ToList();
                        var totalNonLocalHosts = this.GetNonLocalHostsCount(hosts);
                        this.Logger.Trace(
                            this,
                            methodBase,
                            $"Configuration contains {hosts.Count()} hosts, {totalNonLocalHosts} hosts are not localhost");

                        // A single remote host outside the local cluster is enough to treat the
                        // profile as already configured.
                        if (totalNonLocalHosts != 0)
                        {
                            return false;
                        }
                    }
                }
            }

            return count == 0;
        }
        
        /// <summary>
        /// Counts the non-local hosts whose ClusterId differs from that of the first local host.
        /// When no local host exists, localHost?.ClusterId is null, so each non-local host whose
        /// ClusterId is not null is counted. Example: local host in cluster A, remote hosts in A
        /// and B, result 1.
        /// </summary>
        private int GetNonLocalHostsCount(List<Host> hosts)
        {
            var localHost = hosts.FirstOrDefault(host => host.IsLocalHost());
            // Where is lazy, so IsLocalHost is evaluated again every time this sequence is
            // enumerated (Count and foreach).
            var nonLocalHost = hosts.Where(host => !host.IsLocalHost());
            var nonLocalhostCount = 0;

            if (nonLocalHost != null && nonLocalHost.Count() > 0)
            {
                foreach (var tempHost in nonLocalHost)
                {
                    if (localHost?.ClusterId != tempHost.ClusterId)
                    {
                        nonLocalhostCount++;
                    }
                }
            }

            return nonLocalhostCount;
        }

        /// <summary>
        /// A folder that does not exist is treated as empty, so a missing dedup folder never blocks
        /// the new-profile check.
        /// </summary>
        private bool IsFolderEmpty(string folder)
        {
            return !FolderOp.Exists(folder) ||
                   !FolderSearch.GetFilePatternRecursive(folder, "*").Any();
        }

        /// <summary>
        /// The dedup service counts as new only when the realm mapping file has no mappings and
        /// both the checksum and kill-list folders are empty. A missing mapping file is logged and
        /// does not by itself mark the service as configured. The checks run in order (mappings,
        /// checksum folder, kill-list folder), and the first populated source returns false.
        /// </summary>
        private bool IsNewDedupServiceProfile()
        {
            var dedupRealmsDbPath = this.RENTEVANProviderFactory.ProfileFolderProvider.DedupServiceRealmsMappingPath;

            // checksum dbs and maintenance dbs are within folders.. we can check those
            var dedupChecksumDbFolder = this.RENTEVANProviderFactory.ProfileFolderProvider.DedupServiceChecksumDbFolder;
            var dedupMaintenanceDbFolder = this.RENTEVANProviderFactory.ProfileFolderProvider.DedupServiceKillListFolder;

            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"DedupServiceRealmsMappingPath: {dedupRealmsDbPath}");
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"DedupServiceChecksumDbFolder:  {dedupChecksumDbFolder}");
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"DedupServiceKillListFolder:    {dedupMaintenanceDbFolder}");

            if (File.Exists(dedupRealmsDbPath))
            {
                // RealmMappings.Count is read directly from the deserialized data on the next
                // lines.
                var mappingData = new SafeJsonSerializer().DeserializeFromDiskSafe<MappingDetails>(dedupRealmsDbPath);

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Configuration contains {mappingData.RealmMappings.Count} realm mappings");

                if (mappingData.RealmMappings.Count > 0)
                {
                    return false;
                }
            }
            else
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Realm database does not exist");
            }

            // Checksum databases live inside this folder, so any file in it marks an existing
            // dedup setup.
            if (!IsFolderEmpty(dedupChecksumDbFolder))
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"ChecksumDb folder is not empty");
                return false;
            }

            // Same test for the kill-list (maintenance) folder, reached only when the checksum
            // folder was empty.
            if (!IsFolderEmpty(dedupMaintenanceDbFolder))
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Maintenance folder is not empty");
                return false;
            }

            return true;
        }

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Determines whether [is lannoto application data folder exists].
        /// </summary>
        /// <returns><c>true</c> if [is lannoto application data folder exists]; otherwise, <c>false</c>.</returns>
        public bool IsLannotoFolderExists()
        {
            // The application data folder check is the existence of the parent of the dedup
            // service folder. A missing folder is logged by FolderExists.
            return this.FolderExists(this.RENTEVANProviderFactory.ProfileFolderProvider.DedupServiceFolderParent);
        }

        /// <summary>
        /// Determines whether [is lannoto backup profile exists].
        /// </summary>
        /// <returns><c>true</c> if [is lannoto backup profile exists]; otherwise, <c>false</c>.</returns>
        public bool IsLannotoBackupProfileExists()
        {
            // Tests the parent of the RENTEVAN profile folder.
            return this.FolderExists(this.RENTEVANProviderFactory.ProfileFolderProvider.ProfileFolderParent);
        }

        /// <summary>
        /// Determines whether [is lannoto off-site server profile exists].
        /// </summary>
        /// <returns><c>true</c> if [is lannoto off-site server profile exists]; otherwise, <c>false</c>.</returns>
        public bool IsLannotoOffsiteServerProfileExists()
        {
            // Tests the parent of the AOS factory's profile folder, which is what the off-site
            // server check relies on.
            return this.FolderExists(this.AOSProviderFactory.ProfileFolderProvider.ProfileFolderParent);
        }

        /// <summary>
        /// Logs only on a miss, so an existing folder leaves no trace entry.
        /// </summary>
        private bool FolderExists(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                this.Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    $"Folder : {folderPath} doesn't exists.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether it is a new installation.
        /// </summary>
        /// <returns><c>true</c> if it is a new installation; otherwise, <c>false</c>.</returns>
        public bool IsNewInstallation(bool isAos)
        {
            // When SuppressCheckNewConfig is set, the method returns true without touching any
            // file. Otherwise the chosen profile check runs first, and because of &&, the dedup
            // files are read only when that profile looks new. Example: isAos true, AOS database
            // with 0 locations, empty dedup folders and no mappings gives true.
            var methodBase = MethodBase.GetCurrentMethod();

            this.Logger.Trace(
                this,
                methodBase,
                $"SuppressCheckNewConfig: {this.Settings.SuppressCheckNewConfig}");

            if (this.Settings.SuppressCheckNewConfig)
            {
                this.Logger.Trace(this, methodBase, "Skipping check");
                return true;
            }

            return (isAos ? this.IsNewAosProfile() : this.IsNewRentevanProfile()) && this.IsNewDedupServiceProfile();
        }

        /// <summary>
        /// Determines whether [is user interface open].
        /// </summary>
        /// <returns><c>true</c> if [is user interface open]; otherwise, <c>false</c>.</returns>
        public bool IsUiOpen(bool isAos)
        {
            // Returns true only when the chosen UI process is running and SuppressCheckUiClosed is
            // false. The process lookup still runs first, because the left operand of && is
            // evaluated before the setting. Example: process running with suppression on gives
            // false.
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"SuppressCheckUiClosed: {Settings.SuppressCheckUiClosed}");

            return (isAos ? IsAosUiOpen() : IsRentevanUiOpen()) && !this.Settings.SuppressCheckUiClosed;
        }

        /// <summary>
        /// The AOS variant looks the process up by OffsiteServerUserInterfaceProcessName from
        /// Settings.
        /// </summary>
        private bool IsAosUiOpen()
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"OffsiteServerUserInterfaceProcessName: {this.Settings.OffsiteServerUserInterfaceProcessName}");

            return ProcessHelper.IsProcessOpen(this.Settings.OffsiteServerUserInterfaceProcessName);
        }

        /// <summary>
        /// The RENTEVAN variant uses UserInterfaceProcessName from Settings.
        /// </summary>
        private bool IsRentevanUiOpen()
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"UserInterfaceProcessName: {this.Settings.UserInterfaceProcessName}");

            return ProcessHelper.IsProcessOpen(this.Settings.UserInterfaceProcessName);
        }

        /// <summary>
        /// Gets the aos hosts that require mapping. This will be any aos hosts on the local host.
        /// </summary>
        public IEnumerable<ReplicationHost> GetAosHostsThatRequireMapping()
        {
            var methodBase = MethodBase.GetCurrentMethod();

            if (!File.Exists(this.AOSProviderFactory.ProfileFolderProvider.ConfigDatabasePath))
            {
                yield break;
            }

            using (Lannoto.Contracts.OffsiteServer.Interfaces.Config.IConfigContext dbContext = this.AosConfig)
            {
                using (var uow = dbContext.CreateUnitOfWork(true))
                {
                    ReplicationHost[] hosts;
                    // C# forbids yield return inside a try that has a catch, so the hosts are
                    // materialized here and looped over outside. A failing query is logged and
                    // ends the sequence empty instead of throwing to the caller.
                    try
                    {
                        hosts = uow.ReplicationHosts.Get().ToArray();
                    }
                    catch (Exception ex)
                    {
                        this.Logger.Trace(
                            this,
                            methodBase,
                            $"AOS replication host retrieval failed {ex.Message}");
                        yield break;
                    }

                    this.Logger.Trace(this, methodBase, $"AOS Configuration contains {hosts.Length} hosts");

                    foreach (var host in hosts)
                    {
                        var hostAddress = host.HostAddress;
                        // isLocalhost is used only in the trace message; the yield decision rests
                        // on isLocalIpAddress alone.
                        var isLocalhost = false;
                        var isLocalIpAddress = false;

                        // Example: address "LocalHost" with a label that is not a local IP is
                        // yielded; an address such as "backup-host" is skipped whatever its label.
                        if (hostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) ||
                            hostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                        {
                            isLocalhost = true;

                            isLocalIpAddress = NetworkingUtilities.IsLocalIpAddress(host.HostLabel);

                            this.Logger.Trace(
                                this,
                                methodBase,
                                $"Host {host.HostAddress} '{host.HostLabel}' LocalHost={isLocalhost} LocalIpAddress={isLocalIpAddress} Type={host.HostType}");

                            if (!isLocalIpAddress)
                            {
                                yield return host;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the hosts.
        /// </summary>
        /// <returns>IEnumerable&lt;Host&gt;.</returns>
        public IEnumerable<Host> GetHosts()
        {
            // This iterator yields every T6XOrLater host of the RENTEVAN profile unfiltered; the
            // local flags are only logged. Like the AOS variant, it runs on enumeration, holds the
            // database open until then, and yields nothing when the file is missing.
            var methodBase = MethodBase.GetCurrentMethod();

            this.Logger.Trace(this, methodBase, $"ConfigDatabasePath: {this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath}");

            if (!File.Exists(this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath))
            {
                yield break;
            }

            using (IConfigContext dbContext = this.RENTEVANProviderFactory.Config.DbContext)
            {
                using (var uow = dbContext.CreateUnitOfWork(true))
                {
                    var hosts = uow.Hosts.Get(HostType.T6XOrLater).ToArray();

                    this.Logger.Trace(
                        this,
                        methodBase,
                        $"Configuration contains {hosts.Length} hosts");

                    foreach (var host in hosts)
                    {
                        var isLocalhost = host.IsLocalHost();
                        // Because of &&, IsLocalIpAddress is called only for hosts that
                        // IsLocalHost already accepted.
                        var isLocalIpAddress = isLocalhost && NetworkingUtilities.IsLocalIpAddress(host.HostLabel);

                        this.Logger.Trace(
                            this,
                            methodBase,
                            $"Host {host.HostAddress} '{host.HostLabel}' LocalHost={isLocalhost} LocalIpAddress={isLocalIpAddress} Type={host.HostType}");

                        yield return host;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the hosts that need host address mapping.
        /// Host "localhost" is reserved and will cause problems with Lannoto if it remains exported to another environment,
        /// this ensures this requirement is satisfied.
        /// </summary>
        /// <param name="hosts">The hosts if they are already known, otherwise null (then they are queried for).</param>
        /// <returns>IEnumerable&lt;Host&gt;.</returns>
        public IEnumerable<Host> GetHostsThatNeedHostAddressMapping(IEnumerable<Host> hosts = null)
        {
            // When hosts is null, GetHosts is queried, so passing an already loaded list avoids
            // opening the database again. Where is lazy, so the filter and any query run only when
            // the caller enumerates the result.
            return (hosts ?? this.GetHosts())
                .Where(h => h.IsLocalHost() && !NetworkingUtilities.IsLocalIpAddress(h.HostLabel));
        }

        /// <summary>
        /// Gets the dedup service id.
        /// </summary>
        /// <param name="configDetailsPath">Path to the ConfigDetails db file.</param>
        /// <returns>System.String.</returns>
        public string GetDedupServiceId(string configDetailsPath = null)
        {
            // A null or empty path falls back to the RENTEVAN profile's dedup connection details
            // file.
            if (string.IsNullOrEmpty(configDetailsPath))
            {
                configDetailsPath = this.RENTEVANProviderFactory.ProfileFolderProvider.DedupServiceConnectionDetailsPath;
            }

            this.Logger.Trace(
                this,
                MethodBase.GetCurrentMethod(),
                $"DedupServiceConnectionDetailsPath: {configDetailsPath}");

            if (!File.Exists(configDetailsPath))
            {
                this.Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    $"File {configDetailsPath} does not exist");

                // A missing file is logged and then raised as ApplicationException.
                throw new ApplicationException("A required file was not found");
            }

            var data = new SafeJsonSerializer().DeserializeFromDiskSafe<ConfigDetails>(configDetailsPath);
            this.Logger.Trace(
                this,
                MethodBase.GetCurrentMethod(),
                $"DedupService ID is {data.Id}");

            // The returned Id is never null or whitespace; a blank Id raises
            // InvalidOperationException.
            if (string.IsNullOrWhiteSpace(data.Id))
            {
                throw new InvalidOperationException("DedupService ID is null or empty");
            }

            return data.Id;
        }

        /// <summary>
        /// Sets the dedup service id.
        /// </summary>
        /// <param name="newDedupServiceId">The new dedup service id.</param>
        /// <param name="configDetailsPath">Path to the ConfigDetails db file.</param>
        public void SetDedupServiceId(string newDedupServiceId, string configDetailsPath = null)
        {
            // Uses the same fallback to the RENTEVAN dedup connection details file when no path is
            // given.
            if (string.IsNullOrEmpty(configDetailsPath))
            {
                configDetailsPath = this.RENTEVANProviderFactory.ProfileFolderProvider.DedupServiceConnectionDetailsPath;
            }

            // The file must already exist; this method never creates it.
            if (!File.Exists(configDetailsPath))
            {
                this.Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    "File does not exist");

                throw new ApplicationException("A required file was not found");
            }

            var serializer = new SafeJsonSerializer();
            var data = serializer.DeserializeFromDiskSafe<ConfigDetails>(configDetailsPath);

            this.Logger.Trace(
                this,
                MethodBase.GetCurrentMethod(),
                $"DedupService ID is {data.Id}");

            // The stored Id must be non-blank before it can be replaced; here a blank Id raises
            // InvalidDataException, not InvalidOperationException as in GetDedupServiceId.
            if (string.IsNullOrWhiteSpace(data.Id))
            {
                throw new InvalidDataException("DedupService ID is null or empty");
            }

            // Only Id changes; every other field read from the file is written back to the same
            // path. newDedupServiceId is stored as given.
            data.Id = newDedupServiceId;
            serializer.SerializeToDiskSafe(data, configDetailsPath);
        }

        /// <summary>
        /// Gets the configured backup locations.
        /// </summary>
        /// <returns>IList&lt;ConfigBackupLocation&gt;.</returns>
        public IList<ConfigBackupLocation> GetConfiguredBackupLocations()
        {
            // AOS locations are collected first, all labeled Secondary, and then RENTEVAN
            // locations are added and classified by virtual machine pools. A missing database is
            // skipped, so with both files missing the list is empty.
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"RENTEVANConfigDatabasePath: {this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath}");
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"AOSConfigDatabasePath: {this.AOSProviderFactory.ProfileFolderProvider.ConfigDatabasePath}");

            List<ConfigBackupLocation> backupLocations = new List<ConfigBackupLocation>();

            if (File.Exists(this.AOSProviderFactory.ProfileFolderProvider.ConfigDatabasePath))
            {
                using (Lannoto.Contracts.OffsiteServer.Interfaces.Config.IConfigContext dbContext = this.AosConfig)
                {
                    using (var uow = dbContext.CreateUnitOfWork(true))
                    {
                        // Every AOS location is added without any pool or virtual machine check.
                        foreach(var location in uow.BackupLocations.Get())
                        {
                            backupLocations.Add(new ConfigBackupLocation()
                            {
                                BackupLocation = location,
                                BackupLocationType = Contracts.BackupLocationType.Secondary
                            });
                        }
                    }
                }
            }

            if (File.Exists(this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath))
            {
                using (IConfigContext dbContext = this.RENTEVANProviderFactory.Config.DbContext)
                {
                    using (var uow = dbContext.CreateUnitOfWork(true))
                    {
                        var locations = uow.BackupLocations
                            .Get();
                        var vms = uow.VirtualMachines
                            .Get();

                        // RENTEVAN entries are appended after the AOS ones, so the AOS ones keep
                        // their leading positions in the returned list.
                        SeparatePrimaryAndSecondaryLocation(backupLocations, locations, vms);
                    }
                }
            }

            return backupLocations;
        }

        /// <summary>
        /// Gets the Notification Setting list.
        /// </summary>
        /// <returns>IList&lt;NotificationSetting&gt;.</returns>
        public IList<NotificationSetting> GetNotificationSettingList()
        {
            // Opens the RENTEVAN database without checking that its file exists; the empty list
            // created here is replaced by the query result.
            List<NotificationSetting> notificationSettingListList = new List<NotificationSetting>();

            using (IConfigContext dbContext = this.RENTEVANProviderFactory.Config.DbContext)
            {
                using (var uow = dbContext.CreateUnitOfWork(true))
                {
                    notificationSettingListList = (List<NotificationSetting>)uow.NotificationSettings.Get();
                }
            }

            return notificationSettingListList;
        }

        /// <summary>
        /// A RENTEVAN location can be added twice: as Primary when any virtual machine's primary
        /// pool ID equals its pool ID, and as Secondary when any virtual machine lists that pool
        /// among its secondary pools. A location used by neither is not added. Example: pool P is
        /// primary for VM1 and secondary for VM2, giving two entries.
        /// </summary>
        private void SeparatePrimaryAndSecondaryLocation(List<ConfigBackupLocation> backupLocations,
            IEnumerable<BackupLocation> locations,
            IEnumerable<VirtualMachine> vms)
        {
            foreach (var location in locations)
            {
                // The ?. lets virtual machines without a primary pool simply fail the match.
                if (vms.Any(x => x.PrimaryRepositoryPool?.ID == location.BackupLocationPoolId))
                    backupLocations.Add(
                        new ConfigBackupLocation()
                        {
                            BackupLocation = location,
                            BackupLocationType = Contracts.BackupLocationType.Primary
                        });
                if (vms.Any(
                    x => x.SecondaryRepositoryPools.Any(pool => pool.ID == location.BackupLocationPoolId)))
                    backupLocations.Add(
                        new ConfigBackupLocation()
                        {
                            BackupLocation = location,
                            BackupLocationType = Contracts.BackupLocationType.Secondary
                        });
            }
        }

        /// <summary>
        /// Updates the backup location.
        /// </summary>
        /// <param name="backupLocation">The backup location.</param>
        /// <param name="isAos">The is aos.</param>
        public void UpdateBackupLocation(BackupLocation backupLocation, bool isAos = false)
        {
            // For a network location, an empty credential ID is filled with a new GUID and the
            // credential is created before the location is updated. The AOS path calls
            // Update(backupLocation); the RENTEVAN path calls Update(backupLocation, true).
            // Nothing is stored until SaveChanges.
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"ConfigDatabasePath: {this.RENTEVANProviderFactory.ProfileFolderProvider.ConfigDatabasePath}");
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Updating: {backupLocation}");

            // The cast is guarded by LocationType, so network stays null for every other location
            // type and the credential step is skipped.
            var network = backupLocation.LocationType == LocationType.Network ? 
                (NetworkBackupLocation)backupLocation : null;

            if (isAos)
            {
                // aos config
                using (Lannoto.Contracts.OffsiteServer.Interfaces.Config.IConfigContext dbContext = this.AOSConfigProvider.DbContext)
                {
                    using (var uow = dbContext.CreateUnitOfWork(false))
                    {
                        if (network != null)
                        {
                            if (string.IsNullOrEmpty(network.Credential.ID))
                            {
                                // The GUID is assigned to the caller's object, so the caller sees
                                // the new credential ID afterwards.
                                network.Credential.ID = Guid.NewGuid().ToString();
                            }

                            uow.Credentials.Create(network.Credential);
                        }

                        uow.BackupLocations.Update(backupLocation);

                        uow.SaveChanges();
                    }
                }
            }
            else
            {
                // full config updating
                using (IConfigContext dbContext = this.RENTEVANProviderFactory.Config.DbContext)
                {
                    using (var uow = dbContext.CreateUnitOfWork(false))
                    {
                        if (network != null)
                        {
                            if (string.IsNullOrEmpty(network.Credential.ID))
                            {
                                network.Credential.ID = Guid.NewGuid().ToString();
                            }

                            uow.Credentials.Create(network.Credential);
                        }

                        uow.BackupLocations.Update(backupLocation, true);

                        uow.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Resets the location back-to-back share details, clearing them out so that
        /// the backup location can be validated and connected to a new host.
        /// </summary>
        /// <param name="backupLocation">Backup location to update</param>
        public void ResetBackupLocationSharing(BackupLocation backupLocation)
        {
            // Only Local locations are handled; any other type returns without touching the
            // database.
            var localBackupLocation = (backupLocation.LocationType == LocationType.Local)
                                            ? (LocalBackupLocation)backupLocation
                                            : null;

            if (localBackupLocation == null)
            {
                return;
            }

            // Stacked using blocks dispose the unit of work before its context, after SaveChanges
            // has committed the reset.
            using (IConfigContext dbContext = this.RENTEVANProviderFactory.Config.DbContext)
            using (var uow = dbContext.CreateUnitOfWork(false))
            {
                uow.BackupLocations.ResetSharingDetails(localBackupLocation);
                uow.SaveChanges();
            }

        }

        /// <summary>
        /// Connects a backup location to a new localhost.  Only changes 
        /// when the location was not initially configured to a host
        /// </summary>
        /// <param name="backupLocation">Backup location to update</param>
        /// <param name="newLocalhostId">The new localhost Id</param>
        public void ConnectBackupLocationsToNewLocalhost(BackupLocation backupLocation, string newLocalhostId)
        {
            // Only a Local location that has no ConnectedToHost is changed; everything else
            // returns without a database call.
            var localBackupLocation = (backupLocation.LocationType == LocationType.Local)
                                            ? (LocalBackupLocation)backupLocation
                                            : null;

            if (localBackupLocation == null)
            {
                return;
            }

            if (localBackupLocation.ConnectedToHost != null)
            {
                // Don't connect already connected devices
                return;
            }

            using (IConfigContext dbContext = this.RENTEVANProviderFactory.Config.DbContext)
            {
                using (var uow = dbContext.CreateUnitOfWork(false))
                {
                    // connect to the new host
                    localBackupLocation.ConnectedToHost = new BackupLocationParentHost() { ID = newLocalhostId };
                    uow.BackupLocations.Update(localBackupLocation, true);
                    uow.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close()
        {
            // Disposes the shared RENTEVAN DefaultLogger. Every method here logs through it, so no
            // call should follow Close. Contexts from AosConfig use the AOS factory's logger
            // instead.
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Application closed");
            ((IDisposable)this.Logger).Dispose();
        }

        /// <inheritdoc />
        /// <summary>
        /// Gets the offsite server configuration context.
        /// </summary>
        public Lannoto.Contracts.OffsiteServer.Interfaces.Config.IConfigContext AosConfig
        {
            // Each get builds a fresh ConfigContext on the AOS database path with foreign key
            // support off, using the AOS factory's database instance and logger. The caller owns
            // the context and must dispose it, as the using blocks in this class do.
            get
            {
                var connection = new Lannoto.Contracts.Data.Database.ConnectionStringDetails
                {
                    DataSource = this.AOSProviderFactory.ProfileFolderProvider.ConfigDatabasePath,
                    ForeignKeySupport = false,
                    Password = string.Empty
                };

                return new ConfigContext(
                    this.AOSProviderFactory.GetIDatabaseInstance(),
                    connection,
                    this.AOSProviderFactory.DefaultLogger);
            }
        }

        #endregion Public Methods
    }
}
