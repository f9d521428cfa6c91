namespace Lannoto.Store.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Reaches an origin location to check connectivity, list realms, delete them and honor
    /// cancellation.
    /// </summary>
    public interface IOriginLocationProvider
    {
        void TestConnection();

        IEnumerable<RealmDetails> GetRealmsDetails();

        void DeleteRealm(Guid realmID);

        void SetCancellationToken(CancellationToken cancellationToken);
    }
}
