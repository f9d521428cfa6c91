/*
 * Keeps the last progress object it traced and when it traced it, and writes a debug line only
 * when progress has changed in a way worth logging. That limits a steady stream of updates to
 * about one line per interval.
 */
using System;
using System.Runtime.CompilerServices;
using Lannoto.Common.Tracing;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Providers.TracingLogProvider
{
  public class ProgressObjectTraceHelper
  {
    public static readonly TimeSpan DefaultTraceInterval = TimeSpan.FromMinutes(1);
    private BaseProgressObject? lastTracedProgress;
    private DateTime lastTraceTimeUtc;
    /// <summary>
    /// The parameterless constructor leaves this at one minute.
    /// </summary>
    private readonly TimeSpan TraceInterval = TimeSpan.FromMinutes(1);

    public ProgressObjectTraceHelper()
    {
    }

    public ProgressObjectTraceHelper(TimeSpan traceInterval)
    {
      TraceInterval = traceInterval;
    }

    public void TraceProgress(BaseProgressObject progressObject, object caller,
      [CallerMemberName] string? memberName = null)
    {
      // A trace is written when there is no earlier trace or the operation or sub-operation code
      // changed. It is also written when Current or Total changed and either the interval has
      // passed or a nonzero total has just been reached. Because && binds tighter than ||, the
      // time check applies only to count changes. For example, 500/1000 then 510/1000 ten seconds
      // later is skipped, but 1000/1000 is traced at once.
      if (lastTracedProgress == null ||
          lastTracedProgress.CurrentOperationCode != progressObject.CurrentOperationCode ||
          lastTracedProgress.CurrentSubOperationCode != progressObject.CurrentSubOperationCode ||
          (lastTracedProgress.Current != progressObject.Current ||
           lastTracedProgress.Total != progressObject.Total) &&
          (DateTime.UtcNow - lastTraceTimeUtc >= TraceInterval ||
           progressObject.Total > 0 &&
           progressObject.Current == progressObject.Total))
      {
        var utcNow = DateTime.UtcNow;
        // A total of zero means there are no counts, so only the codes are logged; this also
        // avoids dividing by zero in the percentage.
        if (progressObject.Total == 0)
        {
          Tracer.Debug(
            FormattableString.Invariant(
              $"Progress: {progressObject.CurrentOperationCode} - {progressObject.CurrentSubOperationCode}"),
            caller, memberName);
        }
        else
        {
          // The rate is 0 when there was no earlier trace or the codes or total differ from it.
          // Otherwise it is the count change over elapsed seconds: 6000 to 12000 over 60 s gives
          // 100/s.
          var ratePerSecond = lastTracedProgress == null ||
                              lastTracedProgress.CurrentOperationCode !=
                              progressObject.CurrentOperationCode ||
                              lastTracedProgress.CurrentSubOperationCode !=
                              progressObject.CurrentSubOperationCode ||
                              lastTracedProgress.Total != progressObject.Total
            ? 0
            : (progressObject.Current - lastTracedProgress.Current) /
              (utcNow - lastTraceTimeUtc).TotalSeconds;
          Tracer.Debug(
            FormattableString.Invariant(
              $"Progress: {progressObject.CurrentOperationCode} - {progressObject.CurrentSubOperationCode} - {progressObject.Current,15:N0} / {progressObject.Total,15:N0} {(double) progressObject.Current / progressObject.Total,5:P0}   Rate/s {ratePerSecond,15:N0}"),
            caller, memberName);
        }

        // Both are updated only when a line is written, so the interval and the rate are measured
        // from the last written trace.
        lastTracedProgress = progressObject;
        lastTraceTimeUtc = utcNow;
      }
    }
  }
}
