/*
 * Retention cleanup settings: elapsed time, locations to run on, and parallelism per realm and per
 * location.
 */
using System;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public interface IRetentionCleanupControllerOptions : IOptions
    {
        TimeSpan DefaultElapsedTime { get; }
        /// <summary>
        /// RunRetentionLocations is the only writable member.
        /// </summary>
        string[] RunRetentionLocations { get; set; }
        int RealmDegreeOfParallelism { get; }
        int LocationDegreeOfParallelism { get; }
        TimeSpan MasterEncKeyRetentionPeriod { get; }
    }
}
