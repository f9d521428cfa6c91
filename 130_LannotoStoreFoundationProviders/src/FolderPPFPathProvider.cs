/*
 * Builds absolute paged payload file paths by asking the realm folder path provider for a relative
 * path and prefixing the backup location's base path. BasePath is read on every call, so a changed
 * base path is reflected in later results.
 */
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Foundation.Providers
{
  internal class FolderPPFPathProvider : IFolderPPFPathProvider
  {
    private readonly RealmFolderPathProvider _realmPathProvider;
    private readonly IBackupLocationManager _backupLocationManager;

    public FolderPPFPathProvider(IRealmPathProvider realmPathProvider, IBackupLocationManager backupLocationManager)
    {
      // The cast throws InvalidCastException if the supplied provider is not a
      // RealmFolderPathProvider.
      _realmPathProvider = (RealmFolderPathProvider)realmPathProvider;
      _backupLocationManager = backupLocationManager;
    }

    public string GetPagedPayloadFilePath(int ppfId)
    {
      return PathHelpers.Combine(_backupLocationManager.BasePath, _realmPathProvider.GetPagedPayloadFilePath(ppfId));
    }

    public string GetPagedPayloadFileHeaderPath(FileMetadata fileMetadata)
    {
      return PathHelpers.Combine(_backupLocationManager.BasePath, _realmPathProvider.GetPagedPayloadFileHeaderPath(fileMetadata));
    }

    public string GetPagedPayloadFileMetadataPath(FileMetadata fileMetadata, int copyNumber)
    {
      return PathHelpers.Combine(_backupLocationManager.BasePath, _realmPathProvider.GetPagedPayloadFileMetadataPath(fileMetadata, copyNumber));
    }
  }
}
