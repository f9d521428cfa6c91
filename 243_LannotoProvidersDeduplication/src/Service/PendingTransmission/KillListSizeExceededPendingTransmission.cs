/*
 * Extends the base pending state with one flag that says whether capping was exceeded.
 */
namespace Lannoto.Providers.Deduplication.Service.PendingTransmission
{
    public class KillListSizeExceededPendingTransmission : PendingTransmission
    {
        public bool CappingExceeded;
    }
}
