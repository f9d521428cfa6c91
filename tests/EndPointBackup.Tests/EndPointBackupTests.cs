using System;
using System.IO;
using System.Linq;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.JsonWebToken;
using Lannoto.EndPointBackup.Providers.Security;
using Lannoto.EndPointBackup.Providers.StorageHistory;
using Xunit;

namespace EndPointBackup.Tests
{
    public class EndPointBackupTests
    {
        [Fact]
        public void WebTokenDecodesOnlyWithTheSigningKeyThatMadeIt()
        {
            var tokens = new TokenProvider(new CryptographyProvider(), "encryption-key-1", "signing-key-1");
            string token = tokens.EncodeJsonWebToken("user-1", "agent", "xsrf-1", out _);

            Assert.Equal("user-1", tokens.DecodeJsonWebToken(token).Item2.Subject);
            Assert.ThrowsAny<Exception>(() => new TokenProvider(new CryptographyProvider(), "encryption-key-1", "signing-key-2").DecodeJsonWebToken(token));
        }

        [Fact]
        public void StorageHistoryReportsTheLatestSizesOfALocation()
        {
            var history = new StorageHistoryProvider { DatabasePath = Path.Combine(Path.GetTempPath(), "ep-storage-" + Guid.NewGuid() + ".db") };
            history.InsertStorageEntry(new DateTime(2024, 1, 1), @"D:\Backups", BackupLocationTypeBrief.Local, 100, 200);
            Guid id = history.GetBackupLocationId(@"D:\Backups", BackupLocationTypeBrief.Local);
            history.InsertStorageEntry(new DateTime(2024, 1, 2), @"D:\Backups", BackupLocationTypeBrief.Local, 150, 300);

            Assert.Equal(id, history.GetBackupLocationId(@"D:\Backups", BackupLocationTypeBrief.Local));
            Assert.Contains(history.GetLatestStorageEntries(), e => e.ActualSize == 150 && e.OriginalSize == 300);
        }

        [Fact]
        public void PolicySettingsCarryTheDisabledStateAndKey()
        {
            Assert.Null(((EndpointPolicy)null).ToEndpointSettings(new EndpointInfo(), "key"));

            var removed = new EndpointPolicy().ToEndpointSettings(new EndpointInfo { DisabledState = EndpointDisabledState.AccessPolicyNotRemoved }, "key");
            Assert.True(removed.IsDisabled);

            var enabled = new EndpointPolicy().ToEndpointSettings(new EndpointInfo { DisabledState = EndpointDisabledState.NotDisabled }, "key");
            Assert.False(enabled.IsDisabled);
            Assert.Equal("key", enabled.EncryptionKey);
            Assert.True(new EndpointInfo { DisabledState = EndpointDisabledState.DisabledByCustomer }.IsEndpointDisabled());
        }
    }
}

namespace EndPointBackup.Tests
{
    using System;
    using System.IO;
    using Lannoto.EndPointBackup.Contracts.Data;
    using Lannoto.EndPointBackup.Providers.ResultStore;
    using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
    using Xunit;

    public class ResultStoreTests
    {
        [Fact]
        public void LatestSuccessfulBackupIsFoundAndRetentionDeletesVersions()
        {
            var store = new ResultStoreProvider { DatabasePath = Path.Combine(Path.GetTempPath(), "ep-results-" + Guid.NewGuid() + ".db") };
            var realm = Guid.NewGuid();
            var version = new DateTime(2024, 6, 1, 8, 0, 0, DateTimeKind.Utc);
            var location = new LocationDetails { Path = @"\\server\share" };
            var success = new BackupResultEntry { JobId = Guid.NewGuid(), RealmId = realm, Result = ResultType.Success, OperationTimeStamp = version, VersionTimestamp = version };
            store.AddResultEntry(success, true, "endpoint-1", "customer-1", JobOperationTypes.Backup, location);
            store.AddResultEntry(new BackupResultEntry { JobId = Guid.NewGuid(), RealmId = realm, Result = ResultType.Failed, OperationTimeStamp = version.AddHours(1), VersionTimestamp = version.AddHours(1) }, true, "endpoint-1", "customer-1", JobOperationTypes.Backup, location);

            Assert.Equal(ResultType.Success, store.GetLatestSuccessfulResult("endpoint-1", JobOperationTypes.Backup).ResultType);
            Assert.Equal(1, store.GetRetainedBackupVersions(-1, 0).TotalEntries);
            Assert.True(store.IsPrimaryBackupAvailable(realm));
        }
    }
}

namespace EndPointBackup.Tests
{
    using System.IO;
    using System.Runtime.Serialization;
    using Lannoto.EndPointBackup.Contracts.Data;
    using Xunit;

    public class EndpointDetailsTests
    {
        [Fact]
        public void EndpointDetailsKeepTheirPasswordThroughTheDataContractSerializer()
        {
            var details = new EndpointDetails { AccessKey = "key-1", AgentPassword = "secret-1" };
            var serializer = new DataContractSerializer(typeof(EndpointDetails));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, details);
                stream.Position = 0;
                var copy = (EndpointDetails)serializer.ReadObject(stream);

                Assert.Equal("secret-1", copy.AgentPassword);
            }
        }

        [Fact]
        public void EndpointDetailsWithoutTokensCompareByTheirFields()
        {
            var saved = new EndpointDetails { AccessKey = "key-1", AgentPassword = "secret-1" };

            Assert.True(EndpointDetailsEqualityComparer.Instance.Equals(saved, new EndpointDetails { AccessKey = "key-1", AgentPassword = "secret-1" }));
            Assert.False(EndpointDetailsEqualityComparer.Instance.Equals(saved, new EndpointDetails { AccessKey = "key-2", AgentPassword = "secret-1" }));
        }
    }
}
