using System;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    /// <summary>
    /// Options for data verification ops.
    /// </summary>
    public interface IDataVerificationOptions : IOptions
    {
        /// <summary>
        /// The maximum number of reported  barely black blocks at the end of data verification.
        /// </summary>
        int DataVerificationMaxBlackBlocks { get; }

        /// <summary>
        /// The threshold for reporting barely black blocks in health check operation per PPF.
        /// </summary>
        int HealthCheckBlackBlockTreshold {get;}

        /// <summary>
        /// The timeout for the health monitor's initialization. The health monitor is initialized if the PPF is not being
        /// actively used by a wring for more than the given time-span.
        /// </summary>
        TimeSpan PPFIdleTimeBeforeHealthMonitor { get; }

        /// <summary>
        /// The time the health monitor will wait for a new PPF.
        /// </summary>
        TimeSpan CloudPPFIdleTimeBeforeHealthMonitor { get; }
        /// <summary>
        /// The extra time the health monitor will wait for a new PPF for each PPF in the realm.
        /// </summary>
        TimeSpan HealthMonitorExtraTimePerPPF { get; }
        /// <summary>
        /// The extra time delay the health monitor will wait when it's scanning the last PPF in the realm.
        /// </summary>
        TimeSpan HealthMonitorExtraTimeLastPPF { get; }
        /// <summary>
        /// This represents the time until the data verification wil suppress failing Logical Errors thrown due to missing blocks
        /// </summary>
        DateTime SuppressFailingLogicErrorsUntil { get; }
    }
}
