// Stand-in for the store service program (not in the first commit): its locking, operation and dedup services.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using Lannoto.Store.Contracts.Intervals;
using BlockDedup = Lannoto.Store.Contracts.Blocks.BlockDedup;
using Lannoto.Store.Services.Contracts;

namespace StoreService
{
    /// <summary>
    /// The store service on this machine: net.tcp, no transport security (Mono has none), at
    /// net.tcp://127.0.0.1:{port}/SBL3/LockingService, the
    /// operation service on port + 1 and the dedup service on port + 2 (Mono shares no port). Locks are
    /// kept per key (shared reads, one writer); terms are accepted for any caller; the dedup
    /// service knows no blocks (every lookup misses) and never asks for a rebuild.
    /// </summary>
    public sealed class StoreServiceHost : IDisposable
    {
        private readonly List<ServiceHost> hosts = new List<ServiceHost>();

        public StoreServiceHost(int port)
        {
            Open(typeof(LockingService), typeof(ILockingServiceWcf), port, "LockingService");
            Open(typeof(OperationService), typeof(IOperationServiceWcf), port + 1, "OperationService");
            Open(typeof(DedupService), typeof(IDedupServiceWcf), port + 2, "DedupService");
        }

        private void Open(Type service, Type contract, int port, string name)
        {
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(contract, new NetTcpBinding(SecurityMode.None) { PortSharingEnabled = false }, $"net.tcp://127.0.0.1:{port}/SBL3/{name}");
            host.Open();
            hosts.Add(host);
        }

        public void Dispose()
        {
            foreach (var host in hosts) host.Close();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 36900;
            using (new StoreServiceHost(port))
            {
                Console.WriteLine($"Store service stand-in listening on 127.0.0.1:{port}-{port + 2}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    public abstract class TermService : ITermControl, IHeartBeat
    {
        private static long nextToken;

        public TermKey StartTerm(ServiceAuthDetails authDetails, TermParams startTermParams) =>
            new TermKey((ulong)Interlocked.Increment(ref nextToken));

        public void ResumeTerm(ServiceAuthDetails authDetails, ulong token) { }

        public void StopTerm(TermParams stopTermParams) { }

        public void HeartBeat() { }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class LockingService : TermService, ILockingServiceWcf
    {
        private static readonly object Sync = new object();
        // key -> holders (lock token -> mode)
        private static readonly Dictionary<string, Dictionary<ulong, LockMode>> Locks = new Dictionary<string, Dictionary<ulong, LockMode>>();

        public LockStatus AcquireLock(ulong lockToken, string key, LockMode lockMode, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            lock (Sync)
            {
                while (true)
                {
                    if (!Locks.TryGetValue(key, out var holders)) Locks[key] = holders = new Dictionary<ulong, LockMode>();
                    bool free = holders.Count == 0 || (lockMode == LockMode.Read && !holders.ContainsValue(LockMode.Write));
                    if (free)
                    {
                        holders[lockToken] = lockMode;
                        return LockStatus.Acquired;
                    }
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return LockStatus.NotAcquired;
                    Monitor.Wait(Sync, left);
                }
            }
        }

        public bool ReleaseLock(ulong lockToken)
        {
            lock (Sync)
            {
                bool released = false;
                foreach (var holders in Locks.Values) released |= holders.Remove(lockToken);
                Monitor.PulseAll(Sync);
                return released;
            }
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public sealed class OperationService : TermService, IOperationServiceWcf
    {
        private int restrictedPpf = -1;

        public bool TryToRestrictPPF(int ppfId)
        {
            restrictedPpf = ppfId;
            return true;
        }

        public void UnrestrictPPF() => restrictedPpf = -1;

        public int GetRestrictedPPFId() => restrictedPpf;
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public sealed class DedupService : TermService, IDedupServiceWcf
    {
        public BlockDedup LookupBlock(byte[] plaintextChecksum) => null;

        public void TrackBlock(TrackBlockInfo block, bool rebuilding) { }

        public void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding) { }

        public bool StartUntracking() => true;

        public bool StopUntracking() => true;

        public void UntrackBlocksByFreeSpace(int ppfId, IEnumerable<UInt32ClosedInterval> freeSpaceIntervals) { }

        public void UntrackBlocks(IEnumerable<TrackBlockInfo> blocks) { }

        public RebuildState CheckRealmRebuildStatus(bool canPerformRebuild) => RebuildState.NotRequired;

        public void RebuildCompleted(bool success) { }
    }
}
