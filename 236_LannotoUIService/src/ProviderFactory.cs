/*
 * Creates, on first use, each provider the UI service needs, and caches it. Each property builds
 * its provider with ?? on first access, stores it in its field and returns that same instance
 * afterwards. Some properties depend on others: ProfileFolderProvider and BackupPathProvider use
 * ProductBrandManager, FileProtector uses DataSerializer, and the error report providers use
 * LogProvider and ProfileFolderProvider. Reading one of these properties can therefore build its
 * dependencies as well.
 */
using System.Security.Cryptography;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Serialization;
using Lannoto.Contracts.Interfaces.Support;
using Lannoto.Providers.Branding;
using Lannoto.Providers.Callbacks;
using Lannoto.Providers.DriveManagement;
using Lannoto.Providers.ErrorReport;
using Lannoto.Providers.Logging;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.Support;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;

namespace Lannoto.UI.Service
{
    public class ProviderFactory : IProviderFactory
    {
        /// <summary>
        /// Set once in the constructor and read later by the LogProvider property.
        /// </summary>
        readonly string logProviderPath;
        private IDataSerializer dataSerializer;
        private IProductBrandManager productBrandManager;
        private IProfileFolderProvider profileFolderProvider;
        private IFileProtector fileProtector;
        private IDriveProvider driveProvider;
        private IPasswordSecurity passwordSecurity;
        private IBackupPathProvider backupPathProvider;
        private ILogRotationProvider logRotationProvider;
        private ISupportProvider supportProvider;
        private ICallbackProvider callbackProvider;
        private IErrorReportProvider errorReportProvider;
        private IErrorReportUiManager errorReportUiManager;
        private ILogProvider logProvider;

        public ProviderFactory()
        {
            try
            {
                // Any exception while building the path is swallowed, so logProviderPath stays
                // null and LogProvider is later constructed with that null path.
                logProviderPath = Lannoto.Base.IO.Paths.Combine(ProfileFolderProvider.LogFolderParent, "UserInterfaceService.log");
            }
            catch
            {
            }
        }

        public IProductBrandManager ProductBrandManager => productBrandManager ?? (productBrandManager = new ProductBrandManager(""));
        /// <summary>
        /// The callback provider gets the value 10000 as its first argument and its own LogProvider
        /// with an empty path, not the shared LogProvider instance.
        /// </summary>
        public ICallbackProvider CallbackProvider => callbackProvider ?? (callbackProvider = new CallbackProvider(10 * 1000, new LogProvider(""), null));
        public IProfileFolderProvider ProfileFolderProvider => profileFolderProvider ?? (profileFolderProvider = new ProfileFolderProvider(ProductBrandManager));
        public ILogProvider LogProvider => logProvider ?? (logProvider = new LogProvider(logProviderPath));
        public IDataSerializer DataSerializer => dataSerializer ?? (dataSerializer = new JsonSerializer());
        /// <summary>
        /// LocalMachine scope ties the protected data to this machine rather than to one user
        /// account. The entropy comes from the Session singleton, so Session.Instance must be
        /// usable when this property is first read.
        /// </summary>
        public IFileProtector FileProtector => fileProtector ?? (fileProtector = new ProtectedDataFileProtector(DataSerializer, Session.Instance.Entropy, DataProtectionScope.LocalMachine));
        public IDriveProvider DriveProvider => driveProvider ?? (driveProvider = new DirectDriveProvider());
        public IPasswordSecurity PasswordSecurity => passwordSecurity ?? (passwordSecurity = new HashTools());
        public IBackupPathProvider BackupPathProvider => backupPathProvider ?? (backupPathProvider = new BackupPathProvider(ProductBrandManager));
        public ILogRotationProvider LogRotationProvider => logRotationProvider ?? (logRotationProvider = new LogRotationProvider());
        /// <summary>
        /// Like CallbackProvider, SupportProvider receives a separate LogProvider built with an
        /// empty path.
        /// </summary>
        public ISupportProvider SupportProvider => supportProvider ?? (supportProvider = new SupportProvider(new LogProvider(""), ProductBrandManager));
        /// <summary>
        /// The error report provider and UI manager share the cached LogProvider and
        /// ProfileFolderProvider instances.
        /// </summary>
        public IErrorReportProvider ErrorReportProvider => errorReportProvider ?? (errorReportProvider = new ErrorReportProvider(LogProvider, ProfileFolderProvider, null));
        public IErrorReportUiManager ErrorReportUiManager => errorReportUiManager ?? (errorReportUiManager = new ErrorReportUiManager(LogProvider, ProfileFolderProvider));
    }
}
