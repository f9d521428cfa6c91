/*
 * Base state for a request awaiting its reply: an error code set from the start, and an
 * AutoResetEvent that starts unsignaled.
 */
using System.Threading;

namespace Lannoto.Providers.Deduplication.Service.PendingTransmission
{
    public class PendingTransmission
    {
        public string ErrorMessage = "ALTERR_DEDUPSERVICECLIENT_039";
        public AutoResetEvent ResetEvent = new AutoResetEvent(false);
    }

}
