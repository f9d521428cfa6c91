using System;
using System.IO;
using System.ServiceModel;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using BlockDedup = Lannoto.Store.Contracts.Blocks.BlockDedup;
using Lannoto.Store.Contracts.TraitDefinitions;
using Lannoto.Store.Services.Client;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Genesis;
using Xunit;

namespace Store.Tests
{
    /// <summary>
    /// The store server's inception as the engine and the offsite server set it up, hosting its
    /// session services on the endpoints of the tests' App.config, reached by 146's clients.
    /// </summary>
    public sealed class StoreServerTests : IDisposable
    {
        private readonly string profile = Path.Combine(Path.GetTempPath(), "StoreServerTests-" + Guid.NewGuid().ToString("N"));
        private readonly ServerInception inception;

        public StoreServerTests()
        {
            inception = new ServerInception(new Lannoto.Store.Kernel.ProfilePathProvider(profile, Path.Combine(profile, "Options")));
            inception.Setup();
        }

        public void Dispose()
        {
            inception.Release();
            if (Directory.Exists(profile)) Directory.Delete(profile, true);
        }

        /// <summary>A job's token, registered as the engine registers it for a job (SblAuthTokenManager).</summary>
        private ServiceAuthDetails RegisteredJob()
        {
            var authDetails = new ServiceAuthDetails(Guid.NewGuid(), Guid.NewGuid().ToString());
            using (var tokens = inception.CreateAuthTokenManager())
            {
                tokens.Component.AddToken(authDetails);
            }
            return authDetails;
        }

        private static WcfSblClient<T> Client<T>() where T : class
        {
            var client = new WcfSblClient<T>(string.Empty);
            client.Open();
            return client;
        }

        [Fact]
        public void TermWithATokenTheServerDidNotRegisterIsRefused()
        {
            var job = RegisteredJob();
            var client = Client<ILockingServiceWcf>();
            try
            {
                var fault = Assert.Throws<FaultException<StoreServiceFault>>(() => client.Channel.StartTerm(
                    new ServiceAuthDetails(job.JobId, Guid.NewGuid().ToString()), new TermLockGroupParams { LockGroupId = "location-1" }));
                Assert.Contains("Invalid authentication token", fault.Detail.InternalDetailMessage);
            }
            finally
            {
                client.Abort();
            }
        }

        /// <summary>A backup session's operation and dedup terms, as the store's backup session starts them.</summary>
        private static void BackupSession(ServiceAuthDetails job, Guid realmId, Action<IDedupServiceWcf> inSession)
        {
            var operation = Client<IOperationServiceWcf>();
            var dedup = Client<IDedupServiceWcf>();
            try
            {
                operation.Channel.StartTerm(job, new TermEntityOperationParams
                {
                    OpType = OperationTypeTraits.TargetBackup, Entity = new VirtualMachineIdentifier("100", "cluster-1"), RealmId = realmId
                });
                dedup.Channel.StartTerm(job, new TermOperationIdParams { OperationId = job.JobId });
                inSession(dedup.Channel);
                dedup.Channel.StopTerm(null);
                operation.Channel.StopTerm(new TermOperationStatusParams { OperationStatus = OperationStatusTraits.Success });
            }
            finally
            {
                dedup.Abort();
                operation.Abort();
            }
        }

        [Fact]
        public void BlockTrackedInOneSessionOfARealmIsFoundByALaterSession()
        {
            var realmId = Guid.NewGuid();
            var checksum = Guid.NewGuid().ToByteArray();
            BackupSession(RegisteredJob(), realmId, dedup =>
            {
                Assert.Null(dedup.LookupBlock(checksum));
                dedup.TrackBlock(new TrackBlockInfo(checksum, 3, new PageBlockAddress(42), false), false);
            });

            BlockDedup found = null;
            BackupSession(RegisteredJob(), realmId, dedup => found = dedup.LookupBlock(checksum));

            Assert.Equal(3, found.PPFId);
            Assert.Equal(new PageBlockAddress(42), found.BlockAddress);
        }
    }
}

namespace Store.Tests
{
    using Lannoto.Store.Services.Server.Deduplication;
    using Xunit;

    public class StreamAdaptorTests
    {
        [Fact]
        public void StreamAdaptorPassesDataAfterAnEmptyWriteAndDisposesUnread()
        {
            using (var adaptor = new StreamAdaptor(10))
            {
                adaptor.SetWriteMethod(() =>
                {
                    adaptor.Write(new byte[0], 0, 0);
                    adaptor.Write(new byte[] { 1, 2, 3 }, 0, 3);
                });
                var buffer = new byte[3];
                Assert.Equal(3, adaptor.Read(buffer, 0, 3));
                Assert.Equal(new byte[] { 1, 2, 3 }, buffer);
            }

            var unread = new StreamAdaptor(10);
            unread.SetWriteMethod(() => { });
            unread.Dispose();
        }
    }
}
