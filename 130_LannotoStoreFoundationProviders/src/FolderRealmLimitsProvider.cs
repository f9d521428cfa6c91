/*
 * Decides whether a folder realm is bloated by checking its tracked size against RealmSizeLimit
 * and its entity count against MaxEntitiesPerFolderRealm.
 */
using System.Linq;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.RealmSelection;

namespace Lannoto.Store.Foundation.Providers
{
  internal class FolderRealmLimitsProvider : IRealmLimitsProvider
  {
    private readonly IRootInfoProvider _rootInfoProvider;
    private readonly IBackupOptions _backupOptions;

    public FolderRealmLimitsProvider(IRootInfoProvider rootInfoProvider, IBackupOptions backupOptions)
    {
      _rootInfoProvider = rootInfoProvider;
      _backupOptions = backupOptions;
    }

    public bool IsBloated(RealmDetails realmDetails)
    {
      // Both limits are inclusive, and reaching either one is enough. Because || short-circuits,
      // entities are listed only when the size is still under its limit.
      return _rootInfoProvider.GetTrackedSize(realmId: realmDetails.RealmId) >= _backupOptions.RealmSizeLimit
        || _rootInfoProvider.ListEntities(realmDetails).Count() >= _backupOptions.MaxEntitiesPerFolderRealm;
    }
  }
}
