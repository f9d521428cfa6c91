/*
 * Extends the base pending state with the next start index and kill blocks, matching
 * GetBlocksToKillForRdfResponse's fields.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using System.Collections.Generic;

namespace Lannoto.Providers.Deduplication.Service.PendingTransmission
{
    public class GetBlocksToKillForRdfPendingTransmission : PendingTransmission
    {
        public long NextStartIndex;
        public IList<KillBlock> Blocks;
    }
}
