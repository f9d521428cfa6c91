/*
 * Holds data-verification and health-monitor options as a data contract: black-block limits, idle
 * times before health monitoring, per-PPF extra time, and a cutoff for suppressing failing logic
 * errors. Initialize sets the defaults. Validate checks the ranges, including that the cutoff is
 * UTC and not before a fixed minimum. The last-PPF extra time is stored separately and falls back
 * to the per-PPF value while negative.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport;

[DataContract]
public class DataVerificationOptions : BaseOptions, IDataVerificationOptions
{
    [DataMember]
    public Int32 DataVerificationMaxBlackBlocks { get; set; }

    [DataMember]
    public Int32 HealthCheckBlackBlockTreshold { get; set; }

    [DataMember]
    public TimeSpan PPFIdleTimeBeforeHealthMonitor { get; set; }

    [DataMember]
    public TimeSpan CloudPPFIdleTimeBeforeHealthMonitor { get; set; }

    [DataMember]
    public TimeSpan HealthMonitorExtraTimePerPPF { get; set; }

    /// <summary>
    /// Serialized backing value. A negative value, such as LinkedWithHealthMonitorExtraTimePerPPF,
    /// makes the getter below return HealthMonitorExtraTimePerPPF instead.
    /// </summary>
    [DataMember]
    private TimeSpan _healthMonitorExtraTimeLastPPF { get; set; }

    public TimeSpan HealthMonitorExtraTimeLastPPF
    {
        // With the defaults the stored value is -1 second, so this returns
        // HealthMonitorExtraTimePerPPF, which is two minutes. Setting it to 30 seconds makes it
        // independent of the per-PPF value.
        get => _healthMonitorExtraTimeLastPPF >= TimeSpan.Zero
            ? _healthMonitorExtraTimeLastPPF
            : HealthMonitorExtraTimePerPPF;
        set => _healthMonitorExtraTimeLastPPF = value;
    }

    [DataMember]
    public DateTime SuppressFailingLogicErrorsUntil { get; set; }

    public static readonly DateTime DefaultSuppressFailingLogicErrorsUntil = new(2024, 4, 1, 0, 0, 0, DateTimeKind.Utc);
    public static readonly DateTime MinSuppressFailingLogicErrorsUntil = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// One million days stays inside TimeSpan's range of roughly 10.6 million days. It serves as
    /// the default cloud idle time.
    /// </summary>
    public static readonly TimeSpan InfinitePPFIdleTimeBeforeHealthMonitorDuration = TimeSpan.FromDays(1000000);
    public static readonly TimeSpan DefaultCloudPPFIdleTimeBeforeHealthMonitorDuration = TimeSpan.FromDays(90);
    public static readonly TimeSpan LinkedWithHealthMonitorExtraTimePerPPF = TimeSpan.FromSeconds(-1);


    protected override void Initialize()
    {
        base.Initialize();
        DataVerificationMaxBlackBlocks = 512;
        HealthCheckBlackBlockTreshold = 1000000;
        PPFIdleTimeBeforeHealthMonitor = TimeSpan.FromDays(30);
        CloudPPFIdleTimeBeforeHealthMonitor = InfinitePPFIdleTimeBeforeHealthMonitorDuration;
        HealthMonitorExtraTimePerPPF = TimeSpan.FromMinutes(2);
        HealthMonitorExtraTimeLastPPF = LinkedWithHealthMonitorExtraTimePerPPF;
        SuppressFailingLogicErrorsUntil = DefaultSuppressFailingLogicErrorsUntil;
    }

    protected override void Validate()
    {
        base.Validate();
        CheckGreaterThanOrEqual(DataVerificationMaxBlackBlocks, 0, nameof(DataVerificationMaxBlackBlocks));
        CheckGreaterThanOrEqual(HealthCheckBlackBlockTreshold, 1, nameof(HealthCheckBlackBlockTreshold));
        CheckGreaterThanOrEqual(PPFIdleTimeBeforeHealthMonitor, TimeSpan.Zero, nameof(PPFIdleTimeBeforeHealthMonitor));
        CheckGreaterThanOrEqual(CloudPPFIdleTimeBeforeHealthMonitor, TimeSpan.Zero, nameof(CloudPPFIdleTimeBeforeHealthMonitor));
        CheckGreaterThanOrEqual(HealthMonitorExtraTimePerPPF, TimeSpan.Zero, nameof(HealthMonitorExtraTimePerPPF));
        // Reads through the getter, so the negative sentinel never fails here. This check can only
        // fail when the stored value is negative and HealthMonitorExtraTimePerPPF is also
        // negative, which the line above already rejects.
        CheckGreaterThanOrEqual(HealthMonitorExtraTimeLastPPF, TimeSpan.Zero, nameof(HealthMonitorExtraTimeLastPPF));
        CheckDateTimeKind(SuppressFailingLogicErrorsUntil, nameof(SuppressFailingLogicErrorsUntil), DateTimeKind.Utc);
        CheckGreaterThanOrEqual(SuppressFailingLogicErrorsUntil, MinSuppressFailingLogicErrorsUntil, nameof(SuppressFailingLogicErrorsUntil));
    }
}
