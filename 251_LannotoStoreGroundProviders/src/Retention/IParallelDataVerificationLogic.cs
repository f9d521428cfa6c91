/*
 * Declares hooks around a retention cleanup: one at its start, one at its end returning a bool,
 * and one at a PPF's end that receives its monitor info.
 */
using Lannoto.Store.Contracts.HealthMonitor;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers;
using Lannoto.Store.Foundation.Providers.Common;

namespace Lannoto.Store.Ground.Providers.Retention
{
    internal interface IParallelDataVerificationLogic
    {
        void OnStartRetentionCleanup();

        bool OnEndRetentionCleanup();

        void OnEndRetentionCleanupForPPF(PPFMonitorInfo ppfMonitorInfo);
    }
}
