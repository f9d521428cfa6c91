/*
 * Builds the service's providers on first request and caches each in a field, so later reads
 * return the same instance. The backup path and profile folder providers are built from the
 * ProductBrandManager property, so they share one brand manager, created first if needed.
 */
using Lannoto.Base.Drives;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Branding;
using Lannoto.Providers.Logging;
using Lannoto.Providers.PathBuilders;
using Lannoto.RestService.Interface;

namespace Lannoto.RestService.Library
{
    public class ProviderFactory : IProviderFactory
    {
        private readonly string logProviderPath;

        /// <summary>
        /// Each of these fields starts null and is filled on the first read of its property.
        /// </summary>
        private ILogProvider logProvider;
        private IProductBrandManager productBrandManager;
        private IBackupPathProvider backupPathProvider;
        private IProfileFolderProvider profileFolderProvider;

        public ProviderFactory()
        {
        }

        public ILogProvider LogProvider
        {
            get
            {
                // The assignment inside the null-coalescing expression stores the new instance, so
                // it is built once per factory.
                return this.logProvider ?? (this.logProvider = new LogProvider(this.logProviderPath));
            }
        }

        public IProductBrandManager ProductBrandManager
        {
            get
            {
                return this.productBrandManager ?? (this.productBrandManager = new ProductBrandManager(""));
            }
        }

        public IBackupPathProvider BackupPathProvider
        {
            get
            {
                // Reads the property rather than the field so the brand manager exists before it
                // is passed in.
                return this.backupPathProvider ?? (this.backupPathProvider = new BackupPathProvider(this.ProductBrandManager));
            }
        }

        public IProfileFolderProvider ProfileFolderProvider
        {
            get
            {
                return this.profileFolderProvider ?? (this.profileFolderProvider = new ProfileFolderProvider(this.ProductBrandManager));
            }
        }
    }
}
