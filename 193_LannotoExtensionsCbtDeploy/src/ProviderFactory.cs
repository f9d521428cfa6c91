/*
 * Lazily creates and caches the shared services this deployment extension uses: a file logger, a
 * brand manager, a profile-folder provider built on that brand manager, and a Windows service
 * provider. Each getter builds its object on first read and returns that same instance on every
 * later read. VhdxUtils can be set from outside.
 */
using System;
using System.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Branding;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.Logging;
using Lannoto.Providers.PathBuilders;

namespace Lannoto.Extensions.CbtDeploy
{
    public partial class ProviderFactory : IProviderFactory
    {
        /// <summary>
        /// Stays null until DefaultLogger is first read, which creates the logger and stores it
        /// here.
        /// </summary>
        private ILogProvider defaultLogger;
        private IWindowsServiceProvider windowsServiceProvider;
        private IProfileFolderProvider profileFolderProvider;
        private IProductBrandManager productBrandManager;
        public IVhdxUtils VhdxUtils { get; set; }

        public ProviderFactory()
        {
        }

        public ILogProvider DefaultLogger
        {
            get
            {
                if (defaultLogger == null)
                {
                    // The log folder sits under the machine-wide common application data folder
                    // rather than a per-user folder.
                    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lannoto\LannotoBackupProfile\Logs");

                    if (!Directory.Exists(@root))
                    {
                        Directory.CreateDirectory(@root);
                    }

                    // The folder is created before the logger so that the log file has an existing
                    // parent directory.
                    defaultLogger = new LogProvider(Path.Combine(@root, "cbtdeploy.log"));
                }

                return defaultLogger;
            }
        }

        public IProductBrandManager ProductBrandManager
        {
            get
            {
                if (productBrandManager == null)
                {
                    productBrandManager = new ProductBrandManager("");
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
                    // Reading the ProductBrandManager property here builds the brand manager first
                    // if needed, so both properties can be read in either order.
                    profileFolderProvider = new ProfileFolderProvider(this.ProductBrandManager);
                }
                return profileFolderProvider;
            }
        }

        public IWindowsServiceProvider WindowsServiceProvider
        {
            get
            {
                if (windowsServiceProvider == null)
                {
                    windowsServiceProvider = new WindowsServiceProvider();
                }
                return windowsServiceProvider;
            }
        }

        public Lannoto.Contracts.Interfaces.History.IErrorRepositoryProvider2 ErrorRepositoryProvider2 { get; private set; }

        public IMspProvider MspProvider { get; private set; }
    }
}
