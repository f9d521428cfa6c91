/*
 * A mutable pair of current and previous starting sequence numbers.
 */
namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class SequenceNoDetails
    {
        public long CurrentStartSequenceNo;
        public long PreviousStartSequenceNo;
    }
}
