/*
 * Adds to the base pending state the three result fields the delete-and-move response carries.
 */
namespace Lannoto.Providers.Deduplication.Service.PendingTransmission
{
    public class DeleteAndMoveKillBlocksPendingTransmission : PendingTransmission
    {
        public long NextStartIndex;
        public long MovedBlocks;
        public long CalculatedSequenceNumber;
    }
}
