using System;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.DriveManagement;
using Lannoto.Providers.Logging;
using Lannoto.Providers.PathBuilders;

namespace Lannoto.Tools.OptimizeStorageTool
{
    /// <summary>
    /// Provider factory of the storage optimization tool: it serves what the tool and the RDF
    /// optimization controller use (profile folders of the offsite server brand, the dedup provider,
    /// the data verification and RDF optimization providers, temporary folders). It implements both
    /// generations of IProviderFactory, so the controller can take it as either. The members that
    /// optimization does not use are in OptimizeStorageToolProviderFactory.Unused.cs.
    /// </summary>
    public partial class OptimizeStorageToolProviderFactory : Lannoto.Contracts.IProviderFactory, Lannoto.Contracts.Interfaces.IProviderFactory
    {
        private IProductBrandManager productBrandManager;
        private IProfileFolderProvider profileFolderProvider;
        private IPathTimestampProvider pathTimestampProvider;
        private IRotationManager rotationManager;

        /// <summary>
        /// The product version is the tool's assembly version. The default logger writes to
        /// "Lannoto.Tools.OptimizeStorageTool.log" in the log folder of the profile.
        /// </summary>
        public OptimizeStorageToolProviderFactory()
        {
            ProductVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            DefaultLogger = new LogProvider(Paths.Combine(ProfileFolderProvider.LogFolderParent,
                Assembly.GetExecutingAssembly().GetName().Name + ".log"));
            DriveProvider = new DirectDriveProvider();
            BackupLocationPoolManager = new BackupLocationPoolManager(DriveProvider);
        }

        public string ProductVersion { get; }

        public ILogProvider DefaultLogger { get; private set; }

        /// <summary>
        /// A null logger leaves the current one in place.
        /// </summary>
        public void SetDefaultLogger(ILogProvider logProvider)
        {
            if (logProvider != null)
            {
                DefaultLogger = logProvider;
            }
        }

        public IProductBrandManager ProductBrandManager
        {
            get
            {
                if (productBrandManager == null)
                {
                    productBrandManager = new ProductBrandManager();
                }

                return productBrandManager;
            }
        }

        public IProfileFolderProvider ProfileFolderProvider
        {
            get
            {
                if (profileFolderProvider == null)
                {
                    profileFolderProvider = new ProfileFolderProvider(ProductBrandManager);
                }

                return profileFolderProvider;
            }
        }

        public IPathTimestampProvider PathTimestampProvider
        {
            get
            {
                if (pathTimestampProvider == null)
                {
                    pathTimestampProvider = new PathTimestampProvider();
                }

                return pathTimestampProvider;
            }
        }

        /// <summary>
        /// The process-wide dedup provider: service clients, configuration and the saved dedup
        /// service details of the profile.
        /// </summary>
        public IDedupProvider DedupProvider => Lannoto.Providers.Deduplication.Providers.DedupProvider.Instance;

        public IDriveProvider DriveProvider { get; }

        public IBackupLocationPoolManager BackupLocationPoolManager { get; }

        /// <summary>
        /// A new provider on every call; the caller disposes it to remove its folder.
        /// </summary>
        public IDisposableTemporaryFolderProvider GetIDisposableTempFolderProvider(ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            return new DisposableTempFolderProvider(ProfileFolderProvider, logProvider, prefix, overrideGuid);
        }

        public IRotationManager GetIRotationManager()
        {
            return rotationManager ?? (rotationManager = new RotationManager());
        }

        /// <summary>
        /// The tool keeps no backup history, so the provider gets no history manager and no backup
        /// path provider.
        /// </summary>
        public IDataVerificationProvider GetDataVerificationProvider(IDedupService dedupService, IConfigurationProvider configurationProvider, string tempFolder, ILogProvider logger)
        {
            return new DataVerificationProvider(dedupService, configurationProvider, tempFolder, logger, null, null);
        }

        public IRdfOptimizationProvider GetRdfOptimizationProvider(IDedupService dedupService, IConfigurationProvider config, string tempFolder, IDataVerificationProvider verProvider,
            IControlEvents controlEvents, ILogProvider logger, Lannoto.Contracts.Data.Config.BackupLocation backupLocation, Guid realmId, string rootFolder)
        {
            return new RdfOptimizationProvider(dedupService, config, tempFolder, verProvider, controlEvents, logger, backupLocation, realmId, rootFolder);
        }
    }
}
