namespace Lannoto.Providers.Config.Cache
{
    using Lannoto.Contracts.Interfaces.Cache;
    using Lannoto.Contracts.Interfaces.Config.Repositories;
    using Lannoto.Contracts.Interfaces.Database;
    using System;

    /// <summary>
    /// Initializes a new instance of <see cref="ConfigurationUow"/>
    /// </summary>
    public class ConfigurationUow : IConfigurationUow
    {
        /// <summary>
        /// Initializes a new instance of <see cref="ConfigurationUow"/>
        /// </summary>
        /// <param name="hosts">hosts repository</param>
        /// <param name="loader">database loader</param>
        /// <param name="clusters">clusters repository</param>
        /// <param name="virtualMachines">virtual machine repository</param>
        /// <param name="backupLocationPools">backup location pool repository</param>
        /// <param name="backupLocations">backup location repository</param>
        /// <param name="masterEncryptionKeys">master encryption keys repository</param>
        /// <param name="backupSchedules">backup schedules repository</param>
        /// <param name="sandboxRestoreSettings">sandbox restore settings repository</param>
        /// <param name="licenses">licences repository</param>
        /// <param name="globals">globals read repository</param>
        /// <param name="resetFlags">ResetFlags read repository</param>
        /// <param name="dedupConfig">DedupConfig read repository</param>
        /// <param name="vmwareGuestCredential">guest credetail operations for vmware</param>
        public ConfigurationUow(
            IHostsRead hosts,
            IDatabaseLoader<IConfigCacheDatabase> loader,
            IClustersRead clusters,
            IVirtualMachinesRead virtualMachines,
            IBackupLocationPoolsRead backupLocationPools,
            IBackupLocationsRead backupLocations,
            IMasterEncryptionKeysRead masterEncryptionKeys,
            IBackupSchedulesRead backupSchedules,
            ISandboxRestoreSettingsRead sandboxRestoreSettings,
            ILicensesRead licenses,
            IGlobalsRead globals,
            IResetFlagsReads resetFlags,
            IStoreServiceConfigRead dedupConfig,
            IVmwareGuestCredentialRead vmwareGuestCredential)
        {
            // Every repository except the guest credential one is required; a null argument fails
            // construction instead of failing on first use.
            if (hosts == null)
            {
                throw new ArgumentNullException("hosts");
            }

            if (loader == null)
            {
                throw new ArgumentNullException("loader");
            }

            if (clusters == null)
            {
                throw new ArgumentNullException("clusters");
            }

            if (virtualMachines == null)
            {
                throw new ArgumentNullException("virtualMachines");
            }

            if (backupLocationPools == null)
            {
                throw new ArgumentNullException("backupLocationPools");
            }

            if (backupLocations == null)
            {
                throw new ArgumentNullException("backupLocations");
            }

            if (masterEncryptionKeys == null)
            {
                throw new ArgumentNullException("masterEncryptionKeys");
            }

            if (backupSchedules == null)
            {
                throw new ArgumentNullException("backupSchedules");
            }

            if (sandboxRestoreSettings == null)
            {
                throw new ArgumentNullException("sandboxRestoreSettings");
            }

            if (licenses == null)
            {
                throw new ArgumentNullException("licenses");
            }

            if (globals == null)
            {
                throw new ArgumentNullException("globals");
            }

            if (resetFlags == null)
            {
                throw new ArgumentNullException("resetFlags");
            }

            if (dedupConfig == null)
            {
                throw new ArgumentNullException("dedupConfig");
            }

            this.Hosts = hosts;
            this.Loader = loader;
            this.Clusters = clusters;
            this.VirtualMachines = virtualMachines;
            this.BackupLocationPools = backupLocationPools;
            this.BackupLocations = backupLocations;
            this.MasterEncryptionKeys = masterEncryptionKeys;
            this.BackupSchedules = backupSchedules;
            this.SandboxRestoreSettings = sandboxRestoreSettings;
            this.Licenses = licenses;
            this.Globals = globals;
            this.ResetFlags = resetFlags;
            this.StoreConfig = dedupConfig;
            // This is the only dependency with no null check, so VmwareGuestCredential may be null
            // and callers must allow for that.
            this.VmwareGuestCredential = vmwareGuestCredential;
        }

        /// <summary>
        /// Gets the Hypervisors repository
        /// </summary>
        public IHostsRead Hosts { get; }

        /// <summary>
        /// Gets the database loader repository
        /// </summary>
        public IDatabaseLoader<IConfigCacheDatabase> Loader { get; }

        /// <summary>
        /// Gets the cluster repository
        /// </summary>
        public IClustersRead Clusters { get; }

        /// <summary>
        /// Gets the virtual machine repository
        /// </summary>
        public IVirtualMachinesRead VirtualMachines { get; }

        /// <summary>
        /// Gets the backup location pool repository
        /// </summary>
        public IBackupLocationPoolsRead BackupLocationPools { get; }

        /// <summary>
        /// Gets the backup location repository
        /// </summary>
        public IBackupLocationsRead BackupLocations { get; }

        /// <summary>
        /// Gets the master encryption keys repository
        /// </summary>
        public IMasterEncryptionKeysRead MasterEncryptionKeys { get; }

        /// <summary>
        /// Gets the backup schedules repository
        /// </summary>
        public IBackupSchedulesRead BackupSchedules { get; }

        /// <summary>
        /// Gets the sandbox restore settings repository
        /// </summary>
        public ISandboxRestoreSettingsRead SandboxRestoreSettings { get; }

        /// <summary>
        /// Gets the licenses repository
        /// </summary>
        public ILicensesRead Licenses { get; }

        /// <summary>
        /// Gets the globals repository
        /// </summary>
        public IGlobalsRead Globals { get; }
        
        /// <summary>
        /// Gets the ResetFlags repository
        /// </summary>
        public IResetFlagsReads ResetFlags { get; }

        /// <summary>
        /// Gets the store config repository
        /// </summary>
        public IStoreServiceConfigRead StoreConfig { get; }

        /// <summary>
        /// Gets vmware guest credetial
        /// </summary>
        public IVmwareGuestCredentialRead VmwareGuestCredential { get; }

        /// <summary>
        /// Nothing is owned here; the repositories are released by the factory that created this
        /// object, and the lock is freed by the context.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
