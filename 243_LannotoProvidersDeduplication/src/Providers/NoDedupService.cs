using System;
using System.Collections.Generic;
using System.Reflection;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class NoDedupService : IDedupService
    {
        public readonly ILogProvider Logger;

        /// <summary>
        /// The default is the enum's zero value, so state-checked methods throw until Start sets
        /// Started.
        /// </summary>
        private DedupServiceState state;

        /// <summary>
        /// Initializes a new instance of the <see cref="NoDedupService"/> class.
        /// </summary>
        /// <param name="dedupServiceId">The deduplication service id.</param>
        /// <param name="logger">An optional logging provider</param>
        public NoDedupService(string dedupServiceId, ILogProvider logger = null)
        {
            this.DedupServiceId = dedupServiceId;
            // Falls back to BlankLogProvider, so the Trace calls below never need a null check.
            Logger = logger ?? BlankLogProvider.Instance;
        }

        /// <summary>
        /// Marks the service as started.
        /// </summary>
        public void Start(Guid realmId)
        {
            this.state = DedupServiceState.StartedAndFunctional;
        }

        /// <summary>
        /// Marks the service as stopped.
        /// </summary>
        public void Stop()
        {
            this.state = DedupServiceState.Stopped;
        }

        /// <summary>
        /// Gets the deduplication service state.
        /// </summary>
        /// <value>The state.</value>
        public DedupServiceState ServiceState => this.state;

        #region Store Methods

        /// <summary>
        /// Marks the block as not found.
        /// </summary>
        /// <param name="block">The block.</param>
        /// <exception cref="System.InvalidOperationException">
        /// The service is not started.
        /// </exception>
        public void LookupBlock(BlockDedup block)
        {
            if (this.state != DedupServiceState.StartedAndFunctional)
            {
                throw new InvalidOperationException("Service not stared");
            }
            // NotFound makes the caller store the block's data itself, because nothing is ever
            // deduplicated.
            block.State = BlockDedup.Status.NotPresent;
        }

        /// <summary>
        /// Does not track the block.
        /// </summary>
        /// <param name="block">The block.</param>
        /// <exception cref="System.InvalidOperationException">
        /// The service is not started.
        /// </exception>
        public void TrackBlock(BlockDedup block, bool rebuildMode = false)
        {
            if (this.state != DedupServiceState.StartedAndFunctional)
            {
                throw new InvalidOperationException("Service not stared");
            }
        }

        /// <summary>
        /// These members take no state check and work even before Start.
        /// </summary>
        public void RebuildCompleted()
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Method ignored");
        }

        /// <summary>
        /// Always reports NotRequired, so callers never wait on a rebuild.
        /// </summary>
        public RebuildState CheckRealmRebuildStatus(bool canPerformRebuild)
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Method ignored");
            return RebuildState.NotRequired;
        }

        /// <summary>
        /// Returns at once, as there is nothing to rebuild.
        /// </summary>
        public void WaitForRebuild(TimeSpan? timeout = null)
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Method ignored");
        }

        /// <summary>
        /// Ignored, as there is no hash database.
        /// </summary>
        public void UnloadHashDb()
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Method ignored");
            return;
        }

        /// <summary>
        /// Ignored, as there are no data files.
        /// </summary>
        public void SaveData()
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Method ignored");
            return;
        }

        /// <summary>
        /// Ignored, as there is no realm data.
        /// </summary>
        /// <param name="rdfId">The raw data file id.</param>
        public void ClearRealmDataAndKillList(int rdfId)
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Method ignored");

            return;
        }

        /// <summary>
        /// Does not limit memory, as there is no hash db.
        /// </summary>
        /// <param name="maximumMemory">The maximum memory.</param>
        /// <exception cref="System.InvalidOperationException">
        /// The service is not started.
        /// </exception>
        public void SetMaximumMemory(long maximumMemory)
        {
            if (this.state != DedupServiceState.StartedAndFunctional)
            {
                throw new InvalidOperationException("Service not stared");
            }
        }

        /// <summary>
        /// gets or sets the realm id.
        /// </summary>
        public Guid RealmID { get; set; }

        /// <summary>
        /// Does not untrack the blocks.
        /// </summary>
        /// <param name="checksum">The checksum.</param>
        /// <param name="rawId">The raw identifier.</param>
        /// <param name="rawOffset">The raw offset.</param>
        /// <exception cref="System.InvalidOperationException">
        /// The service is not started.
        /// </exception>
        public void UntrackBlocksExact(List<byte[]> checksum, List<ushort> rawId, List<long> rawOffset)
        {
            if (this.state != DedupServiceState.StartedAndFunctional)
            {
                throw new InvalidOperationException("Service not stared");
            }
        }

        /// <summary>
        /// Gets Dedup Service Id
        /// </summary>
        public string DedupServiceId { get; }
        #endregion
    }
}
