using System;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    /// <summary>
    /// This interface describes various parameters used by the dedup service
    /// </summary>
    public interface IDedupServiceOptions : IOptions, ITermServiceOptions
    {
        /// <summary>
        /// This is the time while the dedup service might block incoming block lookups.
        /// After the time has expired, it will allow an incoming block lookup regardless.
        /// </summary>
        TimeSpan WaitToForRebuildStateTimeout { get; set; }

        /// <summary>
        /// This regulates the idle prune frequency.
        /// </summary>
        TimeSpan PruneInterval { get; set; }

        /// <summary>
        /// This is the maximum number of block tracked in the dedup for the entire realm
        /// </summary>
        long MaxRealmTrackBlocks { get; set; }
    }
}
