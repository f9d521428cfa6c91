using System;
using System.IO;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Xunit;

namespace OffsiteServer.Tests
{
    /// <summary>
    /// The realm database of a repository (RepositoryProvider.SelectRealm): realms that differ only
    /// in their encryption key are told apart.
    /// </summary>
    public class RealmDatabaseTests
    {
        [Fact]
        public void LookupFindsTheRealmOfTheGivenKey()
        {
            string path = Path.Combine(Path.GetTempPath(), "realm-" + Guid.NewGuid() + ".db");
            using (var db = new RealmDatabase(path, null))
            {
                db.Open(FileMode.CreateNew);
                var first = db.CreateRealm(new RealmSelector { DedupServiceId = "svc", Compression = CompressionAlgorithm.None, EncryptionAlgo = EncryptionAlgorithm.Aes256, KeyCheckValue = 1 });
                var second = db.CreateRealm(new RealmSelector { DedupServiceId = "svc", Compression = CompressionAlgorithm.None, EncryptionAlgo = EncryptionAlgorithm.Aes256, KeyCheckValue = 2 });

                Assert.Equal(second, db.LookupRealm("svc", null, CompressionAlgorithm.None, EncryptionAlgorithm.Aes256, 2));
                Assert.Equal(first, db.LookupRealm("svc", null, CompressionAlgorithm.None, EncryptionAlgorithm.Aes256, 1));
            }
        }
    }
}
