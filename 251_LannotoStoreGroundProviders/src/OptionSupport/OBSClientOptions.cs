/*
 * Holds OBS client connection-retry and secondary-backup timing options as a data contract.
 * Initialize sets ten attempts, a 20-second delay, a 12-hour end timeout and a 10-minute init
 * time. Validate requires at least one attempt and at least one second for each duration.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport;

[DataContract]
public class OBSClientOptions : BaseOptions, IOBSClientOptions
{
    [DataMember]
    public int MaxConsecutiveFailedConnectionAttempts { get; set; }

    [DataMember]
    public TimeSpan ConsecutiveFailedConnectionAttemptsDelay { get; set; }

    [DataMember]
    public TimeSpan EndSecondaryBackupTimeout { get; set; }

    [DataMember]
    public TimeSpan SecondaryRemoteOffsiteInitTime { get; set; }

    protected override void Initialize()
    {
        base.Initialize();
        MaxConsecutiveFailedConnectionAttempts = 10;
        ConsecutiveFailedConnectionAttemptsDelay = TimeSpan.FromSeconds(20);
        EndSecondaryBackupTimeout = TimeSpan.FromHours(12);
        SecondaryRemoteOffsiteInitTime = TimeSpan.FromMinutes(10);
    }

    protected override void Validate()
    {
        base.Validate();
        // A zero attempt count or any duration under one second is rejected, so every default
        // passes with room to lower it.
        CheckGreaterThanOrEqual(MaxConsecutiveFailedConnectionAttempts, 1, nameof(MaxConsecutiveFailedConnectionAttempts));
        CheckGreaterThanOrEqual(ConsecutiveFailedConnectionAttemptsDelay, TimeSpan.FromSeconds(1), nameof(ConsecutiveFailedConnectionAttemptsDelay));
        CheckGreaterThanOrEqual(EndSecondaryBackupTimeout, TimeSpan.FromSeconds(1), nameof(EndSecondaryBackupTimeout));
        CheckGreaterThanOrEqual(SecondaryRemoteOffsiteInitTime, TimeSpan.FromSeconds(1), nameof(SecondaryRemoteOffsiteInitTime));
    }
}
