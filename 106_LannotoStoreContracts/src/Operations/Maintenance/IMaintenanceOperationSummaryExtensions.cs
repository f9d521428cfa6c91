/*
 * Start timers whose elapsed time is passed to the summary's RecordTiming, with or without a PPF
 * id; the returned TimeRecorder reports when Record, RecordPeriodically or Dispose runs.
 */
namespace Lannoto.Store.Contracts.Operations.Maintenance
{
    public static class IMaintenanceOperationSummaryExtensions
    {
        public static TimeRecorder StartRecording(this IMaintenanceOperationSummary metrics, MaintenanceMetricKey key)
        {
            return new TimeRecorder(value => metrics.RecordTiming(key, value));
        }

        public static TimeRecorder StartRecording(this IMaintenanceOperationSummary metrics, int ppfId, MaintenanceMetricKey key)
        {
            return new TimeRecorder(value => metrics.RecordTiming(ppfId, key, value));
        }
    }
}
