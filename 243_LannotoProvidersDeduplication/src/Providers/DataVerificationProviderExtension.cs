/*
 * Loads the bad-block blacklist for a realm path and logs healed and unhealed counts. It throws
 * ThresholdReached when unhealed blocks exceed the configured maximum and otherwise returns the
 * whole list, healed blocks included.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Deduplication.Providers
{
    public static class DataVerificationProviderExtension
    {
        public static IList<BlockBlack> GetBlacklistEnforcingThreshold(this IDataVerificationProvider dataVerification, string realmBasePath, IConfigurationProvider cfg, ILogProvider logger)
        {
            // A null provider or a null blacklist gives an empty array, so the check below passes
            // with zero bad blocks.
            var blacks = dataVerification?.GetBlacklist(realmBasePath) ?? new BlockBlack[0];

            var bad = blacks.Count(block => !block.IsHealed);
            logger.Trace(dataVerification, MethodBase.GetCurrentMethod(), $"Loaded source blacklist, {blacks.Count} bad blocks found, {blacks.Count - bad} healed, {bad} unhealed");

            // The comparison is strictly greater: with a maximum of 5, five unhealed blocks pass
            // and six throw.
            if (bad > cfg.DataVerificationMaxBlackBlocks)
            {
                logger.Trace(dataVerification, MethodBase.GetCurrentMethod(), $"Exceeded threshold of {cfg.DataVerificationMaxBlackBlocks} unhealed bad blocks");
                throw new DedupException(DedupException.Codes.ThresholdReached);
            }

            return blacks;
        }
    }
}
