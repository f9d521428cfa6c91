/*
 * Extends the base pending state with a next start index and a page of kill blocks.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using System.Collections.Generic;

namespace Lannoto.Providers.Deduplication.Service.PendingTransmission
{
    public class GetBlocksPendingTransmission : PendingTransmission
    {
        public long NextStartIndex;
        public IList<KillBlock> Blocks;
    }
}
