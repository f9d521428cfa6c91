namespace Lannoto.Store.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Reaches an origin location to check connectivity, list realms, delete them and honor
    /// cancellation. It also keeps origin files: standard files stored as they are, outside any
    /// realm, in sets named by product and Key1; Key2 names a file within its set.
    /// </summary>
    public interface IOriginLocationProvider
    {
        void TestConnection();

        IEnumerable<RealmDetails> GetRealmsDetails();

        void DeleteRealm(Guid realmID);

        void SetCancellationToken(CancellationToken cancellationToken);

        void PutOriginFile(OriginFileKey key, Stream data, CancellationToken cancellationToken);

        void FetchOriginFile(OriginFileKey key, Stream data, CancellationToken cancellationToken);

        bool DeleteOriginFileSet(string product, Guid key1);

        IEnumerable<OriginFileKey> EnumerateOriginFiles(string product, Guid key1);
    }
}
