/*
 * Declares a read-only contract that gives callers one instance of each provider interface,
 * covering serialization, branding, profile folders, file protection, drives, password security,
 * backup paths, support, callbacks, logging and error reporting.
 */
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Serialization;
using Lannoto.Contracts.Interfaces.Support;

namespace Lannoto.UI.Service.Interface
{
    /// <summary>
    /// Only getters are declared, so callers cannot swap a provider through this interface; when
    /// and how each instance is created is left to the implementing class.
    /// </summary>
    public interface IProviderFactory
    {
        IDataSerializer DataSerializer { get; }
        IProductBrandManager ProductBrandManager { get; }
        IProfileFolderProvider ProfileFolderProvider { get; }
        IFileProtector FileProtector { get; }
        IDriveProvider DriveProvider { get; }
        IPasswordSecurity PasswordSecurity { get; }
        IBackupPathProvider BackupPathProvider { get; }
        ISupportProvider SupportProvider { get; }
        ICallbackProvider CallbackProvider { get; }
        ILogProvider LogProvider { get; }
        /// <summary>
        /// Error reporting is split between this provider and the separate UI manager below, so
        /// code needing both must read both properties.
        /// </summary>
        IErrorReportProvider ErrorReportProvider { get; }
        IErrorReportUiManager ErrorReportUiManager { get; }
    }
}
