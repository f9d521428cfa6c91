/*
 * Shared connection options: failure limits and timeout, keep-alive deafness timeout and check
 * interval, maximum bus payload size, the wait before disposing the bus, and secondary init
 * timings.
 */
using System;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IOBSCommonOptions : IOptions
    {
        TimeSpan ConsecutiveFailedConnectionAttemptsTimeout { get; }
        TimeSpan KeepAliveDeafTimeout { get; }
        int BusMaxPayloadSize { get; }
        TimeSpan EndWaitBeforeBusDispose { get; }
        TimeSpan CheckKeepAliveInterval { get; }
        TimeSpan SecondaryMainOperationInitTimeout { get; }
        TimeSpan SecondaryRemoteOffsiteInitStateChangeTime { get; }
        int MaxFailedConnectionAttempts { get; }
    }
}
