/*
 * Decides whether a cloud realm is bloated. It counts the entities the root info provider lists
 * for the realm and returns true once that count reaches the configured per-realm maximum, so a
 * count equal to the maximum already counts as bloated.
 */
using System.Linq;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.RealmSelection;

namespace Lannoto.Store.Foundation.Providers.Common;

public class CloudRealmLimitsProvider : IRealmLimitsProvider
{
    private readonly IRootInfoProvider _rootInfoProvider;
    private readonly IBackupOptions _backupOptions;

    public CloudRealmLimitsProvider(IRootInfoProvider rootInfoProvider, IBackupOptions backupOptions)
    {
        _rootInfoProvider = rootInfoProvider;
        _backupOptions = backupOptions;
    }

    public bool IsBloated(RealmDetails realmDetails)
    {
        return (_rootInfoProvider.ListEntities(realmDetails).Count() >= _backupOptions.MaxEntitiesPerCloudRealm);
    }
}
