/*
 * Tests a folder backup location's connection using only BaseTestConnection's behavior, passing
 * the location manager, test path provider and backup location straight through to it.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Foundation.Providers
{
  internal class FolderTestConnection : BaseTestConnection
  {
    public FolderTestConnection(IBackupLocationManager backupLocationManager, TestConnectionPathProvider pathProvider, BackupLocation backupLocation)
      : base(backupLocationManager, pathProvider, backupLocation) { }
  }
}
