/*
 * Client-side connection options: maximum consecutive failed connection attempts, the delay
 * between them, and secondary-related timeouts.
 */
using System;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IOBSClientOptions : IOptions
    {
        int MaxConsecutiveFailedConnectionAttempts { get; }
        TimeSpan ConsecutiveFailedConnectionAttemptsDelay { get; }
        TimeSpan EndSecondaryBackupTimeout { get; }
        TimeSpan SecondaryRemoteOffsiteInitTime { get; }
    }
}
