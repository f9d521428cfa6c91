using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Provides a mechanism to enumerate the realms
    /// </summary>
    public interface IRealmEnumeratorProvider
    {
        /// <summary>
        /// Enumerates all the realms on the backup destination
        /// </summary>
        /// <param name="installationId">Optional parameter, if supplied will fetch realms only from that installation</param>
        IEnumerable<RealmDetails> GetRealmsDetails(Guid? installationId);
        /// <summary>
        /// Returns the details of a realm(if any) with the ids supplied
        /// </summary>
        RealmDetails GetRealmDetails(Guid installationId, Guid realmId);
        /// <summary>
        /// Calculates the total used space for an installation by adding up the used space of the realms
        /// </summary>
        long GetTrackedSize(Guid installationId);
    }
}
