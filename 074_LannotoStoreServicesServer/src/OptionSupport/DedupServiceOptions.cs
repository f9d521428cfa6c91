/*
 * Serialisable dedup-service options that add a rebuild-state wait timeout, a prune interval and a
 * realm track-block cap to the term options. Initialize sets defaults after the base class (30 s,
 * 10 min, 20,000,000), and Validate enforces minimums after the base checks.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Services.Server.OptionSupport
{
    [DataContract]
    public sealed class DedupServiceOptions : TermServiceOptions, IDedupServiceOptions
    {
        [DataMember]
        public TimeSpan WaitToForRebuildStateTimeout { get; set; }
        
        [DataMember]
        public TimeSpan PruneInterval { get; set; }
        
        [DataMember]
        public long MaxRealmTrackBlocks { get; set; }

        protected override void Initialize()
        {
            base.Initialize();
            WaitToForRebuildStateTimeout = TimeSpan.FromSeconds(30);
            PruneInterval = TimeSpan.FromMinutes(10);
            MaxRealmTrackBlocks = 20000000;
        }

        protected override void Validate()
        {
            base.Validate();
            CheckGreaterThanOrEqual(WaitToForRebuildStateTimeout, TimeSpan.FromSeconds(1), nameof(WaitToForRebuildStateTimeout));
            CheckGreaterThanOrEqual(PruneInterval, TimeSpan.FromSeconds(1), nameof(PruneInterval));
            // The cap must be at least 1,000,000, so the default of 20,000,000 passes.
            CheckGreaterThanOrEqual(MaxRealmTrackBlocks, 1000000L, nameof(MaxRealmTrackBlocks));
        }
    }
}
