/*
 * Unit of work over one database context: the constructor opens the context in read-only or
 * writable mode and builds a repository provider over it, and each repository property asks that
 * provider for its type on every access. Since all repositories come from the one provider built
 * on this context, their changes are committed together by SaveChanges. Callers use repositories,
 * then call SaveChanges when writable, then Dispose, which releases the context.
 */
using System;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Enums.Types;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Factories;

namespace Lannoto.Providers.Config
{
    public class ConfigUow : IConfigUow
    {
        #region Properties
        #region Private properties
        /// <summary>
        /// Built in the constructor from the connection provider and this instance's context;
        /// GetRepo sends every repository lookup to it.
        /// </summary>
        private readonly IRepositoryProvider repositoryProvider;
        private readonly ITraceSource Tracer;

        #endregion
        #region Public properties
        /// <summary>
        /// Set once in the constructor and passed to GetContext; SaveChanges refuses to commit when
        /// true.
        /// </summary>
        public readonly bool ReadonlyMode;
        private IDatabaseContext dbContext;
        #endregion
        #region Representation of internal objects
        #region Hosts
        /// <summary>
        /// Each property below is a GetRepo call on access, so no repository is requested until the
        /// property is read.
        /// </summary>
        public IHosts Hosts => GetRepo<IHosts>();
        #endregion
        #region Clusters
        public IClusters Clusters => GetRepo<IClusters>();
        #endregion
        #region VirtualMachines
        public IVirtualMachines VirtualMachines => GetRepo<IVirtualMachines>();
        #endregion
        #region VmMasterEncryptionKeys
        public IMasterEncryptionKeys MasterEncryptionKeys => GetRepo<IMasterEncryptionKeys>();
        #endregion
        #region BackupLocationPools
        public IBackupLocationPools BackupLocationPools => GetRepo<IBackupLocationPools>();
        #endregion
        #region BackupLocations
        public IBackupLocations BackupLocations => GetRepo<IBackupLocations>();
        #endregion
        #region LannotoUsers
        public ILannotoUsers LannotoUsers => GetRepo<ILannotoUsers>();
        #endregion
        #region BackupSchedules
        public IBackupSchedules BackupSchedules => GetRepo<IBackupSchedules>();
        #endregion
        #region SandboxRestoreSettings
        public ISandboxRestoreSettings SandboxRestoreSettings => GetRepo<ISandboxRestoreSettings>();
        #endregion
        #region SuccessfulSandboxRestores
        public ISuccessfulSandboxRestores SuccessfulSandboxRestores => GetRepo<ISuccessfulSandboxRestores>();
        #endregion
        #region NotificationSettings
        public INotificationSettings NotificationSettings => GetRepo<INotificationSettings>();
        #endregion
        #region OffsiteCopySettings
        public IOffsiteCopySettings OffsiteCopySettings => GetRepo<IOffsiteCopySettings>();
        #endregion
        #region VirtualMachineOffsiteLocationPools
        public IVirtualMachineOffsiteLocationPools VirtualMachineOffsiteLocationPools => GetRepo<IVirtualMachineOffsiteLocationPools>();
        #endregion
        #region ProtectedDatas
        public IProtectedDatas ProtectedDatas => GetRepo<IProtectedDatas>();
        #endregion
        #region ProtectedDataExports
        public IProtectedDataExports ProtectedDataExports => GetRepo<IProtectedDataExports>();
        #endregion
        #region ResetFlags
        public IResetFlags ResetFlags => GetRepo<IResetFlags>();
        #endregion
        #region Credentials
        public ICredentials Credentials => GetRepo<ICredentials>();
        #endregion
        #region Globals
        /// <summary>
        /// Holds key/value rows; ConfigProvider keeps the schema version here under its
        /// SchemaVersion key.
        /// </summary>
        public IGlobals Globals => GetRepo<IGlobals>();
        #endregion
        #region Licenses
        public ILicenses Licenses => GetRepo<ILicenses>();
        #endregion
        #region VmwareGuestCredentials
        public IVmwareGuestCredential VmwareGuestCredentials => GetRepo<IVmwareGuestCredential>();
        #endregion
        #region BackupAgents
        public IBackupAgents BackupAgents => GetRepo<IBackupAgents>();
        #endregion
        #region RetentionPolicies
        public IRetentionPolicies RetentionPolicies => GetRepo<IRetentionPolicies>();
        #endregion
        #region MaintenanceRoutine
        public IMaintenanceRoutine MaintenanceRoutine => GetRepo<IMaintenanceRoutine>();
        #endregion
        #endregion
        #endregion
        #region Constructors
        public ConfigUow(IDatabase connectionProvider, ConnectionStringDetails connectionStringDetails, bool readonlyMode)
        {
            if (connectionProvider == null)
                throw new ArgumentNullException("database");
            if (connectionStringDetails == null)
                throw new ArgumentNullException("connectionStringDetails");

            ReadonlyMode = readonlyMode;
            // The tracer comes from the connection provider here, not from the opened context.
            Tracer = connectionProvider.Tracer;

            dbContext = connectionProvider.GetContext(connectionStringDetails, ReadonlyMode);
            // The repository provider receives this context, so repositories work on the same
            // context that SaveChanges commits.
            repositoryProvider = new RepositoryProvider(connectionProvider, dbContext);
        }
        #endregion
        #region SaveChanges
        public void SaveChanges()
        {
                // A read-only unit of work fails with the ALTERR_CONFIGCONTEXT_001 code text
                // instead of skipping the commit; ConfigContext uses the same code.
                if (ReadonlyMode)
            {
                //Readonly contextes are not allowed to save!
                throw new InvalidOperationException(ErrCodes.ALTERR_CONFIGCONTEXT_001.ToString());
            }
            else
            {
                dbContext.Commit();
            }
        }
        #endregion
        #region Repository factory
        /// <summary>
        /// Single path for every repository property; T is the repository interface and the
        /// provider resolves it.
        /// </summary>
        private T GetRepo<T>() where T : class
        {
            return repositoryProvider.GetRepository<T>();
        }
        #endregion
        #region Dispose
        /// <summary>
        /// After disposal the context field is null, so repeated Dispose calls do nothing, and
        /// SaveChanges has to be called before Dispose.
        /// </summary>
        public void Dispose()
        {
            if (dbContext != null)
            {
                dbContext.Dispose();
                dbContext = null;
            }
        }
        #endregion
    }
}
