/*
 * Tests two service pieces. The server's LockData must let readers share a lock and keep a writer
 * out until every reader has released it. The client Polly policies must each match their member:
 * a fallback to false, retries on timeouts, and no retry for the heartbeat.
 */
using System;
using System.ServiceModel;
using System.Threading;
using Lannoto.Store.Services.Client;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Locking;
using Polly;
using Xunit;

namespace Store.Tests
{
    public class StoreServicesTests
    {
        [Fact]
        public void ServerLockSharesReadersAndExcludesAWriterUntilTheyLeave()
        {
            using (var data = new LockData("group", "key"))
            {
                // With a zero timeout, two readers both get the lock at once.
                Assert.True(data.AcquireLock(LockMode.Read, TimeSpan.Zero, CancellationToken.None));
                Assert.True(data.AcquireLock(LockMode.Read, TimeSpan.Zero, CancellationToken.None));
                // A writer waits its 100 ms and gives up while the readers hold the lock.
                Assert.False(data.AcquireLock(LockMode.Write, TimeSpan.FromMilliseconds(100), CancellationToken.None));

                data.ReleaseLock(LockMode.Read);
                data.ReleaseLock(LockMode.Read);
                // Once both readers have released, the writer gets the lock.
                Assert.True(data.AcquireLock(LockMode.Write, TimeSpan.FromSeconds(5), CancellationToken.None));
            }
        }

        [Fact]
        public void ClientPoliciesFallBackRetryTimeoutsAndLeaveTheHeartbeatAlone()
        {
            var registry = new PollyRegistry();

            var restrict = (Policy<bool>)registry.GetPolicyForSblClient<IOperationServiceWcf>("TryToRestrictPPF");
            // The policy for TryToRestrictPPF catches a CommunicationException and returns false
            // instead of throwing.
            Assert.False(restrict.Execute(() => throw new CommunicationException()));

            int calls = 0;
            var general = (Policy)registry.GetPolicyForSblClient<IOperationServiceWcf>("UnrestrictPPF");
            // Two timeouts are retried and the third attempt succeeds, so there are three calls in
            // all.
            general.Execute(() => { if (++calls < 3) throw new TimeoutException(); });
            Assert.Equal(3, calls);

            calls = 0;
            var heartbeat = (Policy)registry.GetPolicyForSblClient<IOperationServiceWcf>(PollyRegistry.HeartbeatTimerMemberName);
            // The heartbeat policy makes one call and lets the timeout through, with no retry.
            Assert.Throws<TimeoutException>(() => heartbeat.Execute(() => { calls++; throw new TimeoutException(); }));
            Assert.Equal(1, calls);
        }
    }
}
