using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.RestService.Interface
{
    /// <summary>
    /// Provides access to the given providers.
    /// </summary>
    public interface IProviderFactory
    {
        /// <summary>
        /// Gets the log provider.
        /// </summary>
        ILogProvider LogProvider { get; }
        /// <summary>
        /// Gets the product brand manager.
        /// </summary>
        IProductBrandManager ProductBrandManager { get; }

        /// <summary>
        /// Gets Lannoto Backup Path builder
        /// </summary>
        IBackupPathProvider BackupPathProvider { get; }

        /// <summary>
        /// Gets the Profile Folder path provider
        /// </summary>
        IProfileFolderProvider ProfileFolderProvider { get; }
    }
}
