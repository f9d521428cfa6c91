/*
 * Azure data verification that keeps no blacklist: every query reports nothing found, every heal,
 * untrack, log or upload call does nothing, and blocks to track are returned unfiltered. The
 * constructor's store and configuration arguments are not kept, so instances hold no state.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Azure.Helpers;
using Lannoto.Store.Foundation.Providers.Azure.Session;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Contracts.RetentionPolicy;
using Microsoft.Azure.Storage.Blob;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    /// <summary>
    /// Defines Azure Store DataVerificationManager
    /// </summary>
    public class AzureDataVerificationManager : IDataVerificationManager
    {
        public IList<TrackBlockInfo> RemoveBlackBlocks(IList<TrackBlockInfo> blocksToTrack)
        {
            // The same list instance is returned, with no blocks removed.
            return blocksToTrack;
        }

        public bool CheckAndFixBlacklistedBlock(BlockInfo block)
        {
            // No blacklisted block is ever found or fixed.
            return false;
        }

        public string FetchOrCreateBlackListDatabase(CancellationToken cancellationToken)
        {
            // An empty string is returned and no database is fetched or created.
            return ""; // no-op
        }

        public void HealBlacklistBlocks(BlockInfo block, IEnumerable<BlockBlack> badBlocksThatMatchChecksum = null)
        {
        }

        public void LogBlocksInBlacklist()
        {
        }

        public AzureDataVerificationManager(IStore store, IConfigurationProvider configurationProvider)
        {
        }

        #region IDataVerificationManager Members

        /// <summary>
        /// No healed copy exists, so the block is never transformed.
        /// </summary>
        public bool TransformToHealedIfFound(BlockInfo block)
        {
            return false;
        }

        public void UntrackCorruptedBlocks(IList<Tuple<BlockShared, Exception>> corruptedBlocks, BackupOperationDescriptor backupDescriptor, IDeduplicationService dedupService, CancellationToken cancellationToken)
        {
        }

        public void UploadBlackListDatabase(CancellationToken cancellationToken)
        {
        }

        #endregion
    }
}
