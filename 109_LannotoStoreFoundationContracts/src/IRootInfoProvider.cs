/*
 * Declares queries at the root level above realms. They list RealmDetails, optionally filtered by
 * installation id, and return tracked size filtered by installation and/or realm. They also list
 * the entities of a realm and check for a start-from-scratch file.
 */
using System;
using System.Collections.Generic;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts
{
    public interface IRootInfoProvider
    {
        IEnumerable<RealmDetails> ListRealms(Guid? installationId = null);
        RealmDetails GetRealmDetails(Guid realmId);
        long GetTrackedSize(Guid? installationId = null, Guid? realmId = null);
        IEnumerable<EntityIdentifier> ListEntities(RealmDetails realmDetails);
        bool RootStartFromScratchFileExists();
    }
}
