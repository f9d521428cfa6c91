/*
 * Reports whether a realm, given its RealmDetails, counts as bloated.
 */
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts.RealmSelection
{
    public interface IRealmLimitsProvider
    {
        bool IsBloated(RealmDetails realmDetails);
    }
}
