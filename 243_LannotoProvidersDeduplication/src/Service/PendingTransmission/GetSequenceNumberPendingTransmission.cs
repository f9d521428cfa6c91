/*
 * Extends the base pending state with the current and previous sequence numbers.
 */
namespace Lannoto.Providers.Deduplication.Service.PendingTransmission
{
    public class GetSequenceNumberPendingTransmission : PendingTransmission
    {
        public long CurrentSequenceNumber;
        public long PreviousSequenceNumber;
    }
}
