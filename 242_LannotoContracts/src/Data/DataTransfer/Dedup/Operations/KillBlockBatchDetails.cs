/*
 * Holds a start index and a size for one batch of kill blocks.
 */
namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {
    public class KillBlockBatchDetails {
        public long StartIndex { get; set; }
        
        public long BatchSize  { get; set; }
    }
}
