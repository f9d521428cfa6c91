/*
 * Builds minimum, maximum, standard deviation and mean figures for send and wait times, plus a
 * byte total, and writes them as tab-indented, right-aligned lines. One constructor reduces a list
 * of per-thread transmitter statistics. The other combines a list of summaries already built,
 * adding their deviations and means together. A private flag records which constructor ran. LogTo
 * and RenderTo use that flag only to pick the "threads" or "files" wording, and both emit the same
 * values in the same order, LogTo to a StringBuilder and RenderTo to an IndentedTextWriter.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lannoto.Base.Utilities;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Data.Replication.Statistics
{
  public class ReplicationDataTransmitterStatisticsSummary
    : ILoggable, IRenderable
  {
    public TimeSpan MinThreadSendingTime = TimeSpan.Zero;

    public TimeSpan MaxThreadSendingTime = TimeSpan.Zero;

    public TimeSpan StdDeviationThreadSendingTime = TimeSpan.Zero;

    public TimeSpan MeanThreadSendingTime = TimeSpan.Zero;

    public TimeSpan MinThreadWaitingTime = TimeSpan.Zero;

    public TimeSpan MaxThreadWaitingTime = TimeSpan.Zero;

    public TimeSpan StdDeviationThreadWaitingTime = TimeSpan.Zero;

    public TimeSpan MeanThreadWaitingTime = TimeSpan.Zero;

    public long TotalBytes = 0;

    /// <summary>
    /// Set to true by the per-thread constructor and to false by the per-summary constructor; it
    /// selects the header and labels in the output.
    /// </summary>
    private bool ThreadsFilesMode;

    /// <summary>
    /// The list must hold at least one entry. Enumerable.Min and Max over an empty list of TimeSpan
    /// values throw InvalidOperationException, and a null list throws ArgumentNullException.
    /// </summary>
    public ReplicationDataTransmitterStatisticsSummary(
      List<ReplicationDataTransmitterStatistics> allThreadsStatistics)
    {
      // TimeSpan values compare directly, so threads that sent for 2 s, 7 s and 4 s give a minimum
      // of 2 s and a maximum of 7 s.
      this.MinThreadSendingTime = allThreadsStatistics
        .Min(
        selector:
        x => x.ThreadSendingTime);

      this.MaxThreadSendingTime = allThreadsStatistics
        .Max(
        selector:
        x => x.ThreadSendingTime);

      // Each thread's sending time is added as a tick count, so the PopulationStandardDeviation
      // and Mean read below are also in ticks.
      ConcurrentStatistic sendingStatistic = new ConcurrentStatistic();

      foreach (var datum in allThreadsStatistics)
      {
        sendingStatistic.AddValue(datum.ThreadSendingTime.Ticks);
      }

      // The cast to long truncates any fractional tick before the TimeSpan is built; for example,
      // 1234.9 ticks becomes 1234 ticks.
      this.StdDeviationThreadSendingTime = TimeSpan.FromTicks(
        value:
        (long) sendingStatistic.PopulationStandardDeviation);

      this.MeanThreadSendingTime = TimeSpan.FromTicks(
        value: (long) sendingStatistic.Mean);

      // Waiting times go through the same minimum, maximum, deviation and mean steps. They use a
      // separate statistic object so the sending and waiting series stay apart.
      this.MinThreadWaitingTime = allThreadsStatistics
        .Min(
        selector:
        x => x.ThreadWaitingTime);

      this.MaxThreadWaitingTime = allThreadsStatistics
        .Max(
        selector:
        x => x.ThreadWaitingTime);

      var waitingStatistic = new ConcurrentStatistic();

      foreach (var datum in allThreadsStatistics)
      {
        waitingStatistic.AddValue(datum.ThreadWaitingTime.Ticks);
      }

      this.StdDeviationThreadWaitingTime = TimeSpan.FromTicks(
        value:
        (long) waitingStatistic.PopulationStandardDeviation);

      this.MeanThreadWaitingTime = TimeSpan.FromTicks(
        value: (long) waitingStatistic.Mean);

      // Enumerable.Sum over long values throws OverflowException instead of wrapping if the
      // combined byte count exceeds long.MaxValue.
      this.TotalBytes = allThreadsStatistics.Sum(
        selector:
        x => x.TotalBytes);

      this.ThreadsFilesMode = true;
    }

    /// <summary>
    /// Combines summaries. Minima and maxima are taken across the inputs, while deviations, means
    /// and byte totals are added together tick by tick or byte by byte. An empty list makes Min and
    /// Max throw, as in the other constructor.
    /// </summary>
    public ReplicationDataTransmitterStatisticsSummary(
      List<ReplicationDataTransmitterStatisticsSummary> allFilesSummary)
    {
      this.MinThreadSendingTime = allFilesSummary
        .Min(
        selector:
        x => x.MinThreadSendingTime);
      this.MaxThreadSendingTime = allFilesSummary
        .Max(
        selector:
        x => x.MaxThreadSendingTime);
      // Adds the deviation ticks of every input, so summaries with deviations of 3 s and 5 s give
      // 8 s.
      this.StdDeviationThreadSendingTime = TimeSpan.FromTicks(
        value: allFilesSummary.Sum(
          selector:
          x => x.StdDeviationThreadSendingTime.Ticks));
      // Mean ticks are summed the same way, so inputs with means of 3 s and 5 s give 8 s.
      this.MeanThreadSendingTime = TimeSpan.FromTicks(
        value: allFilesSummary.Sum(
          selector:
          x => x.MeanThreadSendingTime.Ticks));
      this.MinThreadWaitingTime = allFilesSummary
        .Min(
        selector:
        x => x.MinThreadWaitingTime);
      this.MaxThreadWaitingTime = allFilesSummary
        .Max(
        selector:
        x => x.MaxThreadWaitingTime);
      // Waiting deviation and mean use the same tick sums as the sending fields above.
      this.StdDeviationThreadWaitingTime =
        TimeSpan.FromTicks(
          value: allFilesSummary.Sum(
            selector:
            x => x.StdDeviationThreadWaitingTime.Ticks));
      this.MeanThreadWaitingTime =
        TimeSpan.FromTicks(
          value: allFilesSummary.Sum(
            selector:
            x => x.MeanThreadWaitingTime.Ticks));
      // Sums the inputs' byte totals; each input total may already be a sum over threads.
      this.TotalBytes = allFilesSummary.Sum(
        selector:
        x => x.TotalBytes);

      this.ThreadsFilesMode = false;
    }

    /// <summary>
    /// Logs to.
    /// </summary>
    /// <param name="builder">The builder.</param>
    public void LogTo(StringBuilder builder)
    {
      // Both branches write a header and nine value lines in the same order. Only the header, the
      // "threads" or "files" wording, and the label of the byte line differ.
      if (this.ThreadsFilesMode)
      {
        builder.AppendLine(value: "\t\tReplication Statistics "
          + "for transmitter across all threads");
        // "{0,12}" right-aligns the formatted value in a twelve-character field. The space-padded
        // labels line those fields up in one column.
        builder.AppendLine(
          format: "\t\t\tMin send time across threads:             " + "{0,12}",
          arg0: this.MinThreadSendingTime.FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tMax send time across threads:             " + "{0,12}",
          arg0: this.MaxThreadSendingTime.FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tStd Deviation send time:                  " + "{0,12}",
          arg0: this.StdDeviationThreadSendingTime
            .FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tMean send time:                           " + "{0,12}",
          arg0: this.MeanThreadSendingTime.FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tMin waiting to send across threads:       " + "{0,12}",
          arg0: this.MinThreadWaitingTime.FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tMax waiting to send across threads:       " + "{0,12}",
          arg0: this.MaxThreadWaitingTime.FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tStd waiting to send time:                 " + "{0,12}",
          arg0: this.StdDeviationThreadWaitingTime
            .FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tMean waiting to send time:                " + "{0,12}",
          arg0: this.MeanThreadWaitingTime.FormatTimeSpanAsHumanReadable());
        // In thread mode the byte line is labelled "File Data transmitted"; the files branch
        // labels the same TotalBytes "Total Data transmitted".
        builder.AppendLine(
          format: "\t\t\tFile Data transmitted:                    " + "{0,12}",
          arg0: this.TotalBytes.FormatBytesAsHumanReadable());
      }
      else
      {
        // Reached only for summaries built from other summaries, so every min, max and total here
        // spans several inputs.
        builder.AppendLine(value: "\t\tReplication Statistics "
          + "for transmitter across all files");
        builder.AppendLine(
          format: "\t\t\tMin send time across files:               " + "{0,12}",
          arg0: this.MinThreadSendingTime.FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tMax send time across files:               " + "{0,12}",
          arg0: this.MaxThreadSendingTime.FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tStd Deviation send time:                  " + "{0,12}",
          arg0: this.StdDeviationThreadSendingTime
            .FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tMean send time:                           " + "{0,12}",
          arg0: this.MeanThreadSendingTime.FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tMin waiting to send across files:         " + "{0,12}",
          arg0: this.MinThreadWaitingTime.FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tMax waiting to send across files:         " + "{0,12}",
          arg0: this.MaxThreadWaitingTime.FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tStd waiting to send time:                 " + "{0,12}",
          arg0: this.StdDeviationThreadWaitingTime
            .FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tMean waiting to send time:                " + "{0,12}",
          arg0: this.MeanThreadWaitingTime.FormatTimeSpanAsHumanReadable());
        builder.AppendLine(
          format: "\t\t\tTotal Data transmitted:                   " + "{0,12}",
          arg0: this.TotalBytes.FormatBytesAsHumanReadable());
      }
    }
    /// <summary>
    /// Writes the statistics to the writer.
    /// </summary>
    /// <param name="writer">The writer.</param>
    public void RenderTo(IndentedTextWriter writer)
    {
      // Mirrors LogTo line for line. When a label changes or a field is added, both methods must
      // be updated, or the logged and rendered text will drift apart. The literal tabs are written
      // in addition to any indent the IndentedTextWriter puts at the start of each line.
      if (this.ThreadsFilesMode)
      {
        writer.WriteLine(
          value: "\t\tReplication Statistics " + "for transmitter across all threads");
        writer.WriteLine(
          format: "\t\t\tMin send time across threads:             " + "{0,12}",
          arg0: this.MinThreadSendingTime.FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tMax send time across threads:             " + "{0,12}",
          arg0: this.MaxThreadSendingTime.FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tStd Deviation send time:                  " + "{0,12}",
          arg0: this.StdDeviationThreadSendingTime
            .FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tMean send time:                           " + "{0,12}",
          arg0: this.MeanThreadSendingTime.FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tMin waiting to send across threads:       " + "{0,12}",
          arg0: this.MinThreadWaitingTime.FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tMax waiting to send across threads:       " + "{0,12}",
          arg0: this.MaxThreadWaitingTime.FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tStd waiting to send time:                 " + "{0,12}",
          arg0: this.StdDeviationThreadWaitingTime
            .FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tMean waiting to send time:                " + "{0,12}",
          arg0: this.MeanThreadWaitingTime.FormatTimeSpanAsHumanReadable());
        // Uses the same "File Data transmitted" label as the thread-mode branch of LogTo.
        writer.WriteLine(
          format: "\t\t\tFile Data transmitted:                    " + "{0,12}",
          arg0: this.TotalBytes.FormatBytesAsHumanReadable());
      }
      else
      {
        writer.WriteLine(
          value: "\t\tReplication Statistics " + "for transmitter across all files");
        writer.WriteLine(
          format: "\t\t\tMin send time across files:               " + "{0,12}",
          arg0: this.MinThreadSendingTime.FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tMax send time across files:               " + "{0,12}",
          arg0: this.MaxThreadSendingTime.FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tStd Deviation send time:                  " + "{0,12}",
          arg0: this.StdDeviationThreadSendingTime
            .FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tMean send time:                           " + "{0,12}",
          arg0: this.MeanThreadSendingTime.FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tMin waiting to send across files:         " + "{0,12}",
          arg0: this.MinThreadWaitingTime.FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tMax waiting to send across files:         " + "{0,12}",
          arg0: this.MaxThreadWaitingTime.FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tStd waiting to send time:                 " + "{0,12}",
          arg0: this.StdDeviationThreadWaitingTime
            .FormatTimeSpanAsHumanReadable());
        writer.WriteLine(
          format: "\t\t\tMean waiting to send time:                " + "{0,12}",
          arg0: this.MeanThreadWaitingTime.FormatTimeSpanAsHumanReadable());
        // The byte total goes through FormatBytesAsHumanReadable before it is padded to twelve
        // characters, as in LogTo.
        writer.WriteLine(
          format: "\t\t\tTotal Data transmitted:                   " + "{0,12}",
          arg0: this.TotalBytes.FormatBytesAsHumanReadable());
      }
    }
  }
}
