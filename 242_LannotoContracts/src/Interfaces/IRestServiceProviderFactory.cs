/*
 * Bundles the services a REST service provider needs: logging, product branding, backup paths,
 * profile folder and password security, each exposed as a get-only property.
 */
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Security;

namespace Lannoto.Contracts.Interfaces;
public interface IRestServiceProviderFactory
{
    ILogProvider LogProvider { get; }
    IProductBrandManager ProductBrandManager { get; }
    IBackupPathProviderV7 BackupPathProvider { get; }
    IProfileFolderProvider ProfileFolderProvider { get; }
    IPasswordSecurity PasswordSecurity { get; }
}
