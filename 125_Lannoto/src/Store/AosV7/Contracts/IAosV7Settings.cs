/*
 * Declares a contract of settable counts, sizes and time spans, and by extending
 * IRenderableAsProperties asks every implementation to be renderable as properties too.
 */
namespace Lannoto.Store.AosV7.Contracts
{
    using System;
    using Lannoto.Common.Tracing.Formatters;

    public interface IAosV7Settings : IRenderableAsProperties
    {
        /// <summary>
        /// Each member has a public setter, so any holder of this interface can change a value
        /// after construction.
        /// </summary>
        int DegreeOfParallelism { get; set; }

        TimeSpan ConsecutiveFailedConnectionAttemptsTimeout { get; set; }

        int MaxConsecutiveFailedAosConnectionAttempts { get; set; }

        int MaxFailedAosConnectionAttempts { get; set; }

        TimeSpan ConsecutiveFailedConnectionAttemptsDelay { get; set; }

        TimeSpan EndSecondaryBackupTimeout { get; set; }

        TimeSpan EndWaitBeforeBusDispose { get; set; }

        TimeSpan SecondaryRemoteOffsiteInitTime { get; set; }

        TimeSpan KeepAliveDeafTimeout { get; set; }

        int RebuildWaitForOffsiteMaxRetries { get; set; }

        int BusMaxPayloadSize { get; set; }
    }
}
