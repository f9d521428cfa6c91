/*
 * Builds a summary of replication-source block statistics in one of two modes. From per-thread
 * ReplicationSourceBlocksStatistics it records the min, max, population standard deviation and
 * mean of compress time and send-queue wait, plus totals of blocks compressed earlier. From
 * per-file summaries it merges their values and their transmitter summaries. The static Compute
 * overloads wrap the constructors and return null for empty or failing input. A private flag
 * records which constructor ran, and LogTo and RenderTo use it only to pick headings before
 * handing off to any attached transmitter summary.
 */
namespace Lannoto.Providers.Deduplication.Utils
{
	#region Using Directives
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;

	using Lannoto.Base.Utilities;
	using Lannoto.Base.Errors;
	using Lannoto.Common.Error;
	using Lannoto.Common.Tracing.Formatters;
	using Lannoto.Providers.Deduplication.Contracts;
	using Lannoto.Contracts.Data.Replication.Statistics;
	using Lannoto.Base.Utilities.String;
	using Lannoto.Contracts.Interfaces.Logging;
	#endregion Using Directives

	public class ReplicationSourceBlockStatisticsSummary: ILoggable, IRenderableAsProperties
	{
		#region Constructors(Public and Protected)

		/// <summary>
		/// Class method to create an instance of StatisticsSummary from compression-workers statistics
		/// </summary>
		/// <param name="allThreadsStatistics">A list of statistics from the compression-workers</param>
		/// <returns>A StatisticsSummary instance or null</returns>
		public static ReplicationSourceBlockStatisticsSummary Compute(IEnumerable<ReplicationSourceBlocksStatistics> allThreadsStatistics)
		{
			// Any exception is swallowed and null is returned, so callers must null-check the
			// result. This includes the ArgumentNullException from Any on a null sequence, an
			// OverflowException from summing the long totals, or any exception from the
			// constructor.
			try
			{
				// An empty sequence also ends in null, which keeps the constructor's Min and Max
				// from throwing on no items.
				if (allThreadsStatistics.Any())
				{
					return new ReplicationSourceBlockStatisticsSummary(allThreadsStatistics);
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Merges per-file summaries into one summary across all files, with the same null rules as
		/// the per-thread overload.
		/// </summary>
		public static ReplicationSourceBlockStatisticsSummary Compute(IEnumerable<ReplicationSourceBlockStatisticsSummary> allFilesStatistics)
		{
			try
			{
				if (allFilesStatistics.Any())
				{
					return new ReplicationSourceBlockStatisticsSummary(allFilesStatistics);
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Constructor method to create an instance of ReplicationSourceBlockStatisticsSummary from compression-workers statistics
		/// </summary>
		/// <param name="allThreadsStatistics">A list of statistics from the compression-workers</param>
		public ReplicationSourceBlockStatisticsSummary(IEnumerable<ReplicationSourceBlocksStatistics> allThreadsStatistics)
		{
			// Build Compression statistics
			MinTotalCompressTime = allThreadsStatistics.Min(x => x.TotalCompressTime);
			// For threads with compress times of 2 s, 5 s and 3 s, the min is 2 s and the max is 5
			// s. Called directly with an empty sequence, Min and Max throw
			// InvalidOperationException.
			MaxTotalCompressTime = allThreadsStatistics.Max(x => x.TotalCompressTime);

			// Each thread's total compress time goes in as ticks, and the statistic's results are
			// cast to long for TimeSpan.FromTicks.
			var aggrCompressTimes = new ConcurrentStatistic();
			// Min, Max, Sum and each foreach enumerate the sequence again, so a lazily built
			// sequence is re-evaluated on every pass.
			foreach (var threadStats in allThreadsStatistics)
			{
				aggrCompressTimes.AddValue(threadStats.TotalCompressTime.Ticks);
			}
			StdDeviationCompressTime = TimeSpan.FromTicks((long)aggrCompressTimes.PopulationStandardDeviation);
			MeanCompressTime = TimeSpan.FromTicks((long)aggrCompressTimes.Mean);

			MinTimeWaitingSendQueue = allThreadsStatistics.Min(x => x.TimeWaitingSendQueue);
			MaxTimeWaitingSendQueue = allThreadsStatistics.Max(x => x.TimeWaitingSendQueue);

			// A separate accumulator keeps the send-queue waits apart from the compress times.
			var aggrTimeWaitingToSend = new ConcurrentStatistic();
			foreach (var threadStats in allThreadsStatistics)
			{
				aggrTimeWaitingToSend.AddValue(threadStats.TimeWaitingSendQueue.Ticks);
			}
			StdDeviationTimeWaitingSendQueue = TimeSpan.FromTicks((long)aggrTimeWaitingToSend.PopulationStandardDeviation);
			MeanTimeWaitingSendQueue = TimeSpan.FromTicks((long)aggrTimeWaitingToSend.Mean);

			// Compressed Previously
			TotalCompressedByBackup = allThreadsStatistics.Sum(x => x.CompressedByBackup);
			// Enumerable.Sum over long is checked, so an overflowing total throws rather than
			// wraps.
			TotalCompressedByReplication = allThreadsStatistics.Sum(x => x.CompressedByReplication);

			// No transmitter summary is set in per-thread mode; one can be attached later with
			// AddReplicationTransmissionStatistics.
			ThreadsFilesMode = true;
		}

		/// <summary>
		/// Takes the min of the per-file minimums and the max of the per-file maximums, and sums
		/// the totals.
		/// </summary>
		public ReplicationSourceBlockStatisticsSummary(IEnumerable<ReplicationSourceBlockStatisticsSummary> allFilesStatistics)
		{
			// Build Compression statistics
			MinTotalCompressTime = allFilesStatistics.Min(x => x.MinTotalCompressTime);
			MaxTotalCompressTime = allFilesStatistics.Max(x => x.MaxTotalCompressTime);

			// Deviation and mean are not recomputed from samples; the per-file values are added
			// tick by tick, so files with means of 2 s and 3 s give 5 s.
			StdDeviationCompressTime = TimeSpan.FromTicks(allFilesStatistics.Sum(x => x.StdDeviationCompressTime.Ticks));
			MeanCompressTime = TimeSpan.FromTicks(allFilesStatistics.Sum(x => x.MeanCompressTime.Ticks));

			MinTimeWaitingSendQueue = allFilesStatistics.Min(x => x.MinTimeWaitingSendQueue);
			MaxTimeWaitingSendQueue = allFilesStatistics.Max(x => x.MaxTimeWaitingSendQueue);

			StdDeviationTimeWaitingSendQueue = TimeSpan.FromTicks(allFilesStatistics.Sum(x => x.StdDeviationTimeWaitingSendQueue.Ticks));
			MeanTimeWaitingSendQueue = TimeSpan.FromTicks(allFilesStatistics.Sum(x => x.MeanTimeWaitingSendQueue.Ticks));

			// Compressed Previously
			TotalCompressedByBackup = allFilesStatistics.Sum(x => x.TotalCompressedByBackup);
			TotalCompressedByReplication = allFilesStatistics.Sum(x => x.TotalCompressedByReplication);

			// Files without a transmitter summary are skipped, and if none remain the field stays
			// null.
			var aggregatedTransmitterStatistics = allFilesStatistics.Where(x=>x.transmitterStatistics != null)
				.Select(s => s.transmitterStatistics)
				.ToList();
			if(aggregatedTransmitterStatistics.Any())
				this.transmitterStatistics = new ReplicationDataTransmitterStatisticsSummary(aggregatedTransmitterStatistics);

			ThreadsFilesMode = false;
		}
		#endregion Constructors(Public and Protected)

		/// <summary>
		/// Replaces any held transmitter summary, including one merged by the per-file constructor;
		/// passing null removes that section from LogTo and RenderTo.
		/// </summary>
		public void AddReplicationTransmissionStatistics(ReplicationDataTransmitterStatisticsSummary fileTransmitterSummary)
		{
			transmitterStatistics = fileTransmitterSummary;
		}

		#region ILoggable
		/// <summary>
		/// Both branches print the same ten values and differ only in wording. Times are
		/// right-aligned in 12 characters, and counts use N0, which gives group separators and no
		/// decimals.
		/// </summary>
		public void LogTo(StringBuilder builder)
		{
			if (ThreadsFilesMode)
			{
				builder.AppendLine("\t\tReplication Statistics for source tube across all threads");
				builder.AppendLine("\t\t\tMin Compress time across threads:         {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(MinTotalCompressTime));
				builder.AppendLine("\t\t\tMax Compress time across threads:         {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(MaxTotalCompressTime));
				builder.AppendLine("\t\t\tStd Deviation Compress Time:              {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(StdDeviationCompressTime));
				builder.AppendLine("\t\t\tMean Compress Time:                       {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(MeanCompressTime));
				builder.AppendLine("\t\t\tMin waiting to send queue across threads: {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(MinTimeWaitingSendQueue));
				builder.AppendLine("\t\t\tMax waiting to send queue across threads: {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(MaxTimeWaitingSendQueue));
				builder.AppendLine("\t\t\tStd Deviation waiting to send queue:      {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(StdDeviationTimeWaitingSendQueue));
				builder.AppendLine("\t\t\tMean waiting to send queue:               {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(MeanTimeWaitingSendQueue));
				builder.AppendLine("\t\t\tTotal Compressed by backup:               {0,12:N0}", TotalCompressedByBackup);
				builder.AppendLine("\t\t\tTotal Compressed by replication:          {0,12:N0}", TotalCompressedByReplication);
			}
			else
			{
				builder.AppendLine("\t\tReplication Summary Statistics for all files");
				builder.AppendLine("\t\t\tMin Compress time across files:           {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(MinTotalCompressTime));
				builder.AppendLine("\t\t\tMax Compress time across files:           {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(MaxTotalCompressTime));
				builder.AppendLine("\t\t\tStd Deviation Compress Time:              {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(StdDeviationCompressTime));
				builder.AppendLine("\t\t\tMean Compress Time:                       {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(MeanCompressTime));
				builder.AppendLine("\t\t\tMin waiting to send queue across files:   {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(MinTimeWaitingSendQueue));
				builder.AppendLine("\t\t\tMax waiting to send queue across files:   {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(MaxTimeWaitingSendQueue));
				builder.AppendLine("\t\t\tStd Deviation waiting to send queue:      {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(StdDeviationTimeWaitingSendQueue));
				builder.AppendLine("\t\t\tMean waiting to send queue:               {0,12}", StringUtilities.FormatTimeSpanAsHumanReadable(MeanTimeWaitingSendQueue));
				builder.AppendLine("\t\t\tTotal Compressed by backup:               {0,12:N0}", TotalCompressedByBackup);
				builder.AppendLine("\t\t\tTotal Compressed by replication:          {0,12:N0}", TotalCompressedByReplication);
			}

			// When present, the transmitter summary appends its own section after these lines.
			transmitterStatistics?.LogTo(builder);
		}
		#endregion


		/// <summary>
		/// Each value is stored unformatted under a fixed key, replacing any existing entry.
		/// transmitterStatistics is stored even when null, so readers must handle null.
		/// </summary>
		public void RenderTo(IDictionary<string, object> props)
		{
			if (ThreadsFilesMode)
			{
				props["Title"] = "Replication Statistics for source tube across all threads";
			}
			else
			{
				props["Title"] = "Replication Summary Statistics for all files";
			}
			props["MinTotalCompressTime"] = MinTotalCompressTime;
			props["MaxTotalCompressTime"] = MaxTotalCompressTime;
			props["StdDeviationCompressTime"] = StdDeviationCompressTime;
			props["MeanCompressTime"] = MeanCompressTime;
			props["MinTimeWaitingSendQueue"] = MinTimeWaitingSendQueue;
			props["MaxTimeWaitingSendQueue"] = MaxTimeWaitingSendQueue;
			props["StdDeviationTimeWaitingSendQueue"] = StdDeviationTimeWaitingSendQueue;
			props["MeanTimeWaitingSendQueue"] = MeanTimeWaitingSendQueue;
			props["TotalCompressedByBackup"] = TotalCompressedByBackup;
			props["TotalCompressedByReplication"] = TotalCompressedByReplication;
			props["transmitterStatistics"] = transmitterStatistics;
		}


		#region Public Properties(Static and Instance)

		/// <summary>
		/// The sum of CompressedByBackup over all threads, or of these totals over all files.
		/// </summary>
		public long TotalCompressedByBackup;

		public long TotalCompressedByReplication;

		/// <summary>
		/// Set only by the constructors; it chooses headings, not which values are computed.
		/// </summary>
		private bool ThreadsFilesMode; // true = threads, false = files

		// Compression
		public TimeSpan MinTotalCompressTime = TimeSpan.Zero;
		public TimeSpan MaxTotalCompressTime = TimeSpan.Zero;
		public TimeSpan StdDeviationCompressTime = TimeSpan.Zero;
		public TimeSpan MeanCompressTime = TimeSpan.Zero;
		public TimeSpan MinTimeWaitingSendQueue = TimeSpan.Zero;
		public TimeSpan MaxTimeWaitingSendQueue = TimeSpan.Zero;
		public TimeSpan StdDeviationTimeWaitingSendQueue = TimeSpan.Zero;
		public TimeSpan MeanTimeWaitingSendQueue = TimeSpan.Zero;

		/// <summary>
		/// Set by the per-file constructor or by AddReplicationTransmissionStatistics; null means
		/// no transmitter section is logged.
		/// </summary>
		private ReplicationDataTransmitterStatisticsSummary transmitterStatistics = null;

	#endregion Public Properties(Static and Instance)
	}
}
