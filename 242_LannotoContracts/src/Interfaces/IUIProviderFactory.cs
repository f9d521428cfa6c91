/*
 * Declares a smaller set of get-only providers. All of them also appear in IProviderFactory except
 * SupportProvider and ErrorReportUiManager.
 */
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Support;

namespace Lannoto.Contracts.Interfaces
{
    // ReSharper disable once InconsistentNaming
    public interface IUiProviderFactory
    {
        IProductBrandManager ProductBrandManager { get; }

        IProfileFolderProvider ProfileFolderProvider { get; }
        IDriveProvider DriveProvider { get; }
        IPasswordSecurity PasswordSecurity { get; }
        /// <summary>
        /// This is the same IBackupPathProviderV7 type that IProviderFactory exposes as
        /// BackupPathProviderV7, here under the name BackupPathProvider.
        /// </summary>
        IBackupPathProviderV7 BackupPathProvider { get; }
        ISupportProvider SupportProvider { get; }
        ICallbackProvider CallbackProvider { get; }
        
        IErrorReportProvider ErrorReportProvider { get; }
        IErrorReportUiManager ErrorReportUiManager { get; }
    }
}
