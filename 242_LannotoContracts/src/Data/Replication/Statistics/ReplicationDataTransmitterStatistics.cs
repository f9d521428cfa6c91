/*
 * Accumulates send time, wait time, retry and byte counters for one transmitter, tagged with the
 * ThreadId passed in, and writes them as tab-indented text. Callers bracket each send with
 * StartSend and StopSend and each wait with StartWait and StopWait. Each Stop method adds the time
 * elapsed since its Start to a running total and then clears the start mark.
 * LastCallSendingTimeExceeded reports whether the latest completed send took longer than ten
 * minutes.
 */
using System;
using System.Text;
using Lannoto.Common.Core;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Data.Replication.Statistics
{
  public class ReplicationDataTransmitterStatistics : ILoggable
  {
    /// <summary>
    /// Ten-minute threshold that the duration of the last completed send is compared against.
    /// </summary>
    private static TimeSpan CallSendTimeLimit = TimeSpan.FromMinutes(value: 10);

    public int ThreadId { get; }

    public TimeSpan ThreadSendingTime = TimeSpan.Zero;

    public TimeSpan ThreadWaitingTime = TimeSpan.Zero;

    public TimeSpan LastCallSendingTime = TimeSpan.Zero;

    public long Retries = 0;

    public long TotalBytes = 0;

    private DateTime startSend;

    private DateTime startWait;

    /// <summary>
    /// Reads false while a send is in progress, because StartSend resets LastCallSendingTime to
    /// zero until StopSend stores the new duration.
    /// </summary>
    public bool LastCallSendingTimeExceeded
    {
      get
      {
        return this.LastCallSendingTime > CallSendTimeLimit;
      }
    }

    public ReplicationDataTransmitterStatistics(int threadId)
    {
      this.ThreadId = threadId;
    }

    public void StartSend()
    {
      this.startSend = DateTime.UtcNow;
      this.LastCallSendingTime = TimeSpan.Zero;
    }

    public void StopSend()
    {
      // Measures from the mark set by StartSend. Because the mark is reset to DateTime.MinValue
      // below, calling StopSend without a preceding StartSend measures from that value.
      this.LastCallSendingTime = DateTime.UtcNow - this.startSend;

      this.ThreadSendingTime =
        this.ThreadSendingTime.Add(ts: this.LastCallSendingTime);

      this.startSend = default(DateTime) ;
    }

    public void StartWait()
    {
      this.startWait = DateTime.UtcNow;
    }

    public void StopWait()
    {
      this.ThreadWaitingTime =
        this.ThreadWaitingTime.Add(ts: DateTime.UtcNow - this.startWait);

      this.startWait = default(DateTime) ;
    }

    public void IncrementRetries()
    {
      this.Retries++;
    }

    public void IncrementBytes(
      long bytes)
    {
      this.TotalBytes += bytes;
    }

    public void LogTo(
      StringBuilder builder)
    {
      builder.AppendLine(
        value:
        $"\t\tReplication Data Transmitter Statistics thread id {this.ThreadId}");

      builder.AppendLine(
        format: "\t\t\tTotal send transmission time:         {0,12}",
        arg0:
        this.ThreadSendingTime.FormatTimeSpanAsHumanReadable());

      builder.AppendLine(
        format: "\t\t\tTotal wait time to send:              {0,12}",
        arg0:
        this.ThreadWaitingTime.FormatTimeSpanAsHumanReadable());

      // The N0 format prints the retry count with group separators and no decimals, right-aligned
      // in twelve characters.
      builder.AppendLine(
        format: "\t\t\tRetries:                              {0,12:N0}",
        arg0: this.Retries);

      builder.AppendLine(
        format: "\t\t\tTotal Bytes:                          {0,12}",
        arg0: this.TotalBytes.FormatBytesAsHumanReadable());
    }
  }
}
