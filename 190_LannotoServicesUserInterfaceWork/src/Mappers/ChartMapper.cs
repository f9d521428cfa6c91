/*
 * Converts a chart request from the UI contract into a history query, and turns history query
 * results into the shapes the UI charts draw: pie slices, 32-day bar series, Gantt day rows,
 * compression figures and nested gauges. Each public Map overload stands alone and shares no state
 * with the others. The only links are the private calculators, which the compression and gauge
 * overloads call, and Utilities, which every chart overload uses to format bytes and dates.
 * Several overloads change the objects passed in, either converting timestamps to local time or
 * clamping byte counts, so callers see those changes afterwards.
 */
using Lannoto.Contracts.Data.History;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class ChartMapper
    {
        public static ChartQuery Map(ChartQueryBrief chartQueryBrief)
        {
            // An empty id or edition list becomes null rather than an empty collection. Editions
            // are cast one by one to the ChartQuery enum through a deferred Select, so the cast
            // runs only when the query is enumerated.
            ChartQuery chartQuery = new ChartQuery
            {
                BackupLocationIds = chartQueryBrief.BackupLocationIds.Any() ? chartQueryBrief.BackupLocationIds : null,
                ClusterIds = chartQueryBrief.ClusterIds.Any() ? chartQueryBrief.ClusterIds : null,
                HostIds = chartQueryBrief.HostIds.Any() ? chartQueryBrief.HostIds : null,
                VirtualMachineIds = chartQueryBrief.VirtualMachineIds.Any() ? chartQueryBrief.VirtualMachineIds : null,
                Editions = chartQueryBrief.Editions.Any() ? chartQueryBrief.Editions.Select(x => (ChartQuery.Edition)x) : null
            };

            // When the date string is null or empty, DateFrom keeps whatever default ChartQuery
            // gives it. Otherwise DateTime.Parse reads the string with the current culture and
            // throws FormatException on text it cannot read.
            if (!String.IsNullOrEmpty(chartQueryBrief.DateFrom))
            {
                chartQuery.DateFrom = DateTime.Parse(chartQueryBrief.DateFrom);
            }

            if (!String.IsNullOrEmpty(chartQueryBrief.DateTo))
            {
                chartQuery.DateTo = DateTime.Parse(chartQueryBrief.DateTo);
            }

            return chartQuery;
        }

        /// <summary>
        /// Builds three slices per backup location, in this order: free space, backup and other.
        /// Only the first record seen for a LocationId produces slices, and any later record with
        /// the same id is skipped.
        /// </summary>
        public static List<PieChartSliceBrief> Map(List<BackupSizePieChart> backupSizePieChart)
        {
            List<PieChartSliceBrief> slices = new List<PieChartSliceBrief>();

            foreach (BackupSizePieChart sizePieChart in backupSizePieChart)
            {
                // Scans the slices built so far for each record, so duplicate locations are
                // dropped at a cost that grows with the list.
                if (!slices.Any(x => x.SliceId == sizePieChart.LocationId))
                {
                    slices.Add(new PieChartSliceBrief
                    {
                        Label = "Free Space",
                        ReadableValue = sizePieChart.FreeDriveSpace != null ? Utilities.FormatBytesReadable(sizePieChart.FreeDriveSpace.Value) : "-1",
                        Value = sizePieChart.FreeDriveSpace ?? -1,
                        SliceId = sizePieChart.LocationId
                    });

                    slices.Add(new PieChartSliceBrief
                    {
                        Label = "Backup",
                        ReadableValue = Utilities.FormatBytesReadable(sizePieChart.TotalBackupSize),
                        Value = sizePieChart.TotalBackupSize,
                        SliceId = sizePieChart.LocationId
                    });

                    // Other is the drive total minus free space and backup size, floored at 0, or
                    // -1 when total or free is unknown. For example, total 1000, free 300 and
                    // backup 500 gives 200, but with backup 800 the result would be -100, so 0 is
                    // used.
                    long bytesAmount = sizePieChart.TotalDriveSpace != null && sizePieChart.FreeDriveSpace != null
                        ? (sizePieChart.TotalDriveSpace.Value - (sizePieChart.FreeDriveSpace.Value + sizePieChart.TotalBackupSize) >= 0
                            ? sizePieChart.TotalDriveSpace.Value - (sizePieChart.FreeDriveSpace.Value + sizePieChart.TotalBackupSize)
                            : 0)
                        : -1;

                    slices.Add(new PieChartSliceBrief
                    {
                        Label = "Other",
                        ReadableValue = sizePieChart.TotalDriveSpace != null && sizePieChart.FreeDriveSpace != null
                            ? Utilities.FormatBytesReadable(bytesAmount)
                            : "-1",
                        Value = bytesAmount,
                        SliceId = sizePieChart.LocationId
                    });
                }
            }

            return slices;
        }

        /// <summary>
        /// Returns an empty list when there is no input at all. Otherwise it returns exactly 32
        /// points, one per day from 31 days before the server's local today up to today, oldest
        /// first.
        /// </summary>
        public static List<SerialChartBrief> Map(List<TrendBackupSizeChart> trendBackupSizeCharts)
        {
            List<SerialChartBrief> trendBackupSizes = new List<SerialChartBrief>();
            // Despite its name, this holds the last Y value taken from real data. Days with no
            // record repeat it, so the line stays flat across gaps instead of dropping to zero,
            // and it starts at 0 before the first record.
            double lastXAxisValue = 0;

            if (trendBackupSizeCharts.Any())
            {
                for (int i = 31; i >= 0; i--) //32 bars - 0 as reference value
                {
                    DateTime currentday = DateTime.Now.AddDays(i * -1);
                    // Matches on calendar date only, and only the first record for a day is used.
                    var data = trendBackupSizeCharts.FirstOrDefault(x => x.Date.Date == currentday.Date);

                    if (data is null)
                    {
                        trendBackupSizes.Add(new SerialChartBrief()
                        {
                            XAxisValue = currentday.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            ReadableXAxis = Utilities.FormatDateTime(currentday.Date, ""),
                            YAxisValue = lastXAxisValue, 
                            ReadableYAxis = Utilities.FormatBytesReadable(0)
                        });
                    }
                    else
                    {
                        // Converts bytes to binary gigabytes (1024^3), unlike the transfer chart,
                        // which divides by 10^9.
                        double backupSize = data.TotalBackupSize / 1024.0 / 1024.0 / 1024.0;

                        // Values above 10 are rounded to whole numbers and smaller ones keep two
                        // decimals. For example, 12.6 becomes 13 and 3.456 becomes 3.46.
                        // Math.Round uses banker's rounding on exact midpoints.
                        var yAxisValue = Math.Round(backupSize, backupSize > 10 ? 0 : 2);
                        lastXAxisValue = yAxisValue;

                        trendBackupSizes.Add(new SerialChartBrief()
                        {
                            XAxisValue = data.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            ReadableXAxis = Utilities.FormatDateTime(data.Date, ""),
                            YAxisValue = yAxisValue,
                            ReadableYAxis = Utilities.FormatBytesReadable(data.TotalBackupSize)
                        });
                    }
                }
            }

            return trendBackupSizes;
        }

        /// <summary>
        /// Every segment is pinned to the calendar day of referenceDate and keeps only its time of
        /// day, so all rows share one 24-hour axis. Each row stands for a real day through its "dd
        /// MMM" label. Both query dates must be parseable, because DateTime.Parse throws on null or
        /// bad text.
        /// </summary>
        public static List<GanttChartCategoryBrief> Map(List<TrendBackupDurationChart> trendBackupDurationCharts, DateTime referenceDate, ChartQueryBrief chartQueryBrief)
        {
            var days = new List<string>();

            //generate the day labels from DateTo back to DateFrom
            for (DateTime transform = DateTime.Parse(chartQueryBrief.DateTo); transform.Subtract(DateTime.Parse(chartQueryBrief.DateFrom)).TotalDays >= 0; transform = transform.AddDays(-1))
            {
                // Rows run newest first, from DateTo down to DateFrom inclusive, and none are made
                // when DateTo is earlier than DateFrom. Labels carry no year, so the same day and
                // month in two years share one row.
                days.Add(transform.ToString("dd MMM", CultureInfo.InvariantCulture));
            }

            //convert List<string> into a GanttChartCategory List
            List<GanttChartCategoryBrief> trendBackupDurations = days.Select(day => new GanttChartCategoryBrief
            {
                Category = day
            }).ToList();

            //fill the day categories with the Segments data
            foreach (var trendBackupDuration in trendBackupDurationCharts.OrderByDescending(x => x.StartTimestamp))
            {
                // Only Backup and Backup_v2 operations are plotted. Backup is drawn in "#428bca"
                // and labelled "Backup", while Backup_v2 is drawn in "#555" and labelled "Offsite
                // Copy".
                if (trendBackupDuration.OperationType != Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup &&
                    trendBackupDuration.OperationType != Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup_v2)
                {
                    continue;
                }

                // Converts the caller's records in place. ToLocalTime treats an Unspecified kind
                // as UTC, and the local dates it yields decide which row each segment joins.
                trendBackupDuration.StartTimestamp = trendBackupDuration.StartTimestamp.ToLocalTime();
                trendBackupDuration.EndTimestamp = trendBackupDuration.EndTimestamp.ToLocalTime();

                // A run that crosses midnight is split into two segments. For example, a run from
                // 22:10 on 03 Mar to 01:20 on 04 Mar becomes 22:10–23:59:59 under "03 Mar" and
                // 00:00:00–01:25 under "04 Mar", after the five extra minutes are added. A run
                // spanning more than two days gets segments only on its first and last day.
                if (trendBackupDuration.EndTimestamp.Date > trendBackupDuration.StartTimestamp.Date)
                {
                    // The five minutes are added before the day-two label is taken. An end time
                    // within five minutes of midnight therefore moves to the following day's row.
                    trendBackupDuration.EndTimestamp = trendBackupDuration.EndTimestamp.AddMinutes(5);

                    //Duration Day One - From @Start to 23:59:59
                    var categoryDayOneLabel = trendBackupDuration.StartTimestamp.ToString("dd MMM", CultureInfo.InvariantCulture);
                    // The start and end formats write "00" for seconds, so the run's own times are
                    // cut to the minute. The fixed day bounds keep real seconds, and zzz adds the
                    // local offset.
                    var segmentDayOne = new GanttChartSegmentBrief
                    {
                        StartTimestamp = new DateTime(referenceDate.Year, referenceDate.Month, referenceDate.Day, trendBackupDuration.StartTimestamp.Hour, trendBackupDuration.StartTimestamp.Minute, trendBackupDuration.StartTimestamp.Second).ToString("yyyy-MM-ddTHH:mm:00zzz"),
                        EndTimestamp = new DateTime(referenceDate.Year, referenceDate.Month, referenceDate.Day, 23, 59, 59).ToString("yyyy-MM-ddTHH:mm:sszzz"),
                        Color = trendBackupDuration.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup ? "#428bca" : "#555",
                        Label = trendBackupDuration.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup ? "Backup" : "Offsite Copy"
                    };

                    // A day outside the DateFrom–DateTo range gets a new row appended at the end
                    // of the list, out of date order. Labels are compared without regard to case.
                    if (trendBackupDurations.All(x => !x.Category.Equals(categoryDayOneLabel, StringComparison.OrdinalIgnoreCase)))
                    {
                        var newDayOne = new GanttChartCategoryBrief
                        {
                            Category = categoryDayOneLabel,
                            Segments = new List<GanttChartSegmentBrief>() { segmentDayOne }
                        };

                        trendBackupDurations.Add(newDayOne);
                    }
                    else
                    {
                        // This lookup always succeeds here, because the All check above has just
                        // shown that a matching row exists.
                        int dayIndex = trendBackupDurations.FindIndex(x => x.Category.Equals(categoryDayOneLabel, StringComparison.OrdinalIgnoreCase));
                        if (dayIndex > -1)
                        {
                            trendBackupDurations[dayIndex].Segments.Add(segmentDayOne);
                        }
                    }

                    //Duration Day Two - From 00:00 to @End
                    var categoryDayTwoLabel = trendBackupDuration.EndTimestamp.ToString("dd MMM", CultureInfo.InvariantCulture);
                    // Day two always starts at midnight on referenceDate and ends at the adjusted
                    // end time.
                    var segmentDayTwo = new GanttChartSegmentBrief
                    {
                        StartTimestamp = new DateTime(referenceDate.Year, referenceDate.Month, referenceDate.Day, 0, 0, 0).ToString("yyyy-MM-ddTHH:mm:sszzz"),
                        EndTimestamp = new DateTime(referenceDate.Year, referenceDate.Month, referenceDate.Day, trendBackupDuration.EndTimestamp.Hour, trendBackupDuration.EndTimestamp.Minute, trendBackupDuration.EndTimestamp.Second).ToString("yyyy-MM-ddTHH:mm:00zzz"),
                        Color = trendBackupDuration.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup ? "#428bca" : "#555",
                        Label = trendBackupDuration.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup ? "Backup" : "Offsite Copy"
                    };

                    if (trendBackupDurations.All(x => !x.Category.Equals(categoryDayTwoLabel, StringComparison.OrdinalIgnoreCase)))
                    {
                        var newDayTwo = new GanttChartCategoryBrief
                        {
                            Category = categoryDayTwoLabel,
                            Segments = new List<GanttChartSegmentBrief>() { segmentDayTwo }
                        };

                        trendBackupDurations.Add(newDayTwo);
                    }
                    else
                    {
                        int dayIndex = trendBackupDurations.FindIndex(x => x.Category.Equals(categoryDayTwoLabel, StringComparison.OrdinalIgnoreCase));
                        if (dayIndex > -1)
                        {
                            trendBackupDurations[dayIndex].Segments.Add(segmentDayTwo);
                        }
                    }
                }
                else
                {
                    // A run that starts and ends on the same local date becomes a single segment
                    // in that day's row.
                    var categoryLabel = trendBackupDuration.StartTimestamp.ToString("dd MMM", CultureInfo.InvariantCulture);
                    var segment = new GanttChartSegmentBrief
                    {
                        StartTimestamp = new DateTime(referenceDate.Year, referenceDate.Month, referenceDate.Day, trendBackupDuration.StartTimestamp.Hour, trendBackupDuration.StartTimestamp.Minute, trendBackupDuration.StartTimestamp.Second).ToString("yyyy-MM-ddTHH:mm:00zzz"),
                        EndTimestamp = new DateTime(referenceDate.Year, referenceDate.Month, referenceDate.Day, trendBackupDuration.EndTimestamp.Hour, trendBackupDuration.EndTimestamp.Minute, trendBackupDuration.EndTimestamp.Second).ToString("yyyy-MM-ddTHH:mm:00zzz"),
                        Color = trendBackupDuration.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup ? "#428bca" : "#555",
                        Label = trendBackupDuration.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup ? "Backup" : "Offsite Copy"
                    };

                    if (trendBackupDurations.All(x => !x.Category.Equals(categoryLabel, StringComparison.OrdinalIgnoreCase)))
                    {
                        var newCategory = new GanttChartCategoryBrief
                        {
                            Category = categoryLabel,
                            Segments = new List<GanttChartSegmentBrief>() { segment }
                        };

                        trendBackupDurations.Add(newCategory);
                    }
                    else
                    {
                        int dayIndex = trendBackupDurations.FindIndex(x => x.Category.Equals(categoryLabel, StringComparison.OrdinalIgnoreCase));
                        if (dayIndex > -1)
                        {
                            trendBackupDurations[dayIndex].Segments.Add(segment);
                        }
                    }
                }
            }

            return trendBackupDurations;
        }

        /// <summary>
        /// Uses the same 32-day window as the size trend, but missing days are plain zeros with
        /// nothing carried forward. Values are decimal gigabytes (10^9) and are not rounded.
        /// </summary>
        public static List<SerialAndLineChartBrief> Map(List<TrendBackupTransferChart> trendBackupTransferCharts)
        {
            List<SerialAndLineChartBrief> trendBackupTransferSizes = new List<SerialAndLineChartBrief>();

            if (trendBackupTransferCharts.Any())
            {
                for (int i = 31; i >= 0; i--) //32 bars - 0 as reference value
                {
                    DateTime currentday = DateTime.Now.AddDays(i * -1);
                    var data = trendBackupTransferCharts.FirstOrDefault(x => x.Date.Date == currentday.Date);

                    if (data is null)
                    {
                        // Each point carries three series that share one date: the Line series
                        // holds processed bytes, Line2 holds deduplicated bytes and Serial holds
                        // original bytes.
                        trendBackupTransferSizes.Add(new SerialAndLineChartBrief()
                        {
                            LineXAxisValue = currentday.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            LineReadableXAxis = Utilities.FormatDateTime(currentday.Date, ""),
                            LineYAxisValue = 0,
                            LineReadableYAxis = Utilities.FormatBytesReadable(0),

                            LineXAxisValue2 = currentday.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            LineReadableXAxis2 = Utilities.FormatDateTime(currentday.Date, ""),
                            LineYAxisValue2 = 0,
                            LineReadableYAxis2 = Utilities.FormatBytesReadable(0),

                            SerialXAxisValue = currentday.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            SerialReadableXAxis = Utilities.FormatDateTime(currentday.Date, ""),
                            SerialYAxisValue = 0,
                            SerialReadableYAxis = Utilities.FormatBytesReadable(0)
                        });
                    }
                    else
                    {
                        trendBackupTransferSizes.Add(new SerialAndLineChartBrief()
                        {
                            LineXAxisValue = data.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            LineReadableXAxis = Utilities.FormatDateTime(data.Date, ""),
                            LineYAxisValue = (double)data.ProcessedSizeTransferred / (1000.0 * 1000 * 1000),
                            LineReadableYAxis = Utilities.FormatBytesReadable(data.ProcessedSizeTransferred),

                            LineXAxisValue2 = data.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            LineReadableXAxis2 = Utilities.FormatDateTime(data.Date, ""),
                            LineYAxisValue2 = (double)data.DeduplicatedSizeTransferred / (1000.0 * 1000 * 1000),
                            LineReadableYAxis2 = Utilities.FormatBytesReadable(data.DeduplicatedSizeTransferred),

                            SerialXAxisValue = data.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            SerialReadableXAxis = Utilities.FormatDateTime(data.Date, ""),
                            SerialYAxisValue = (double)data.OriginalSizeTransferred / (1000.0 * 1000 * 1000),
                            SerialReadableYAxis = Utilities.FormatBytesReadable(data.OriginalSizeTransferred)
                        });
                    }
                }
            }

            return trendBackupTransferSizes;
        }

        /// <summary>
        /// Returns the share of the original that was saved, as a percentage with two decimals. For
        /// example, original 200 and compressed 50 gives 100 − 25 = 75. A zero on either side
        /// returns 0, and a compressed size larger than the original would give a negative value.
        /// </summary>
        private static double CalculateCompressionRatio(long originalBytes, long compressedBytes)
        {
            double compressionRatio = 0;
            try
            {
                if (originalBytes == 0 || compressedBytes == 0)
                {
                    return compressionRatio;
                }

                compressionRatio = Math.Round(100 - (Convert.ToDouble(compressedBytes) / Convert.ToDouble(originalBytes) * 100), 2);
            }
            catch (Exception)
            {
                return compressionRatio;
            }

            return compressionRatio;
        }

        /// <summary>
        /// This will indicate the total amount of space we saved + added to compression
        /// </summary>
        /// <param name="originalBytes">VB365 Protected Data</param>
        /// <param name="treatedBytes">VB365 Treated Data</param>
        private static double CalculateSpaceSavingPercentage(long originalBytes, long treatedBytes)
        {
            double compressionRatio = 0;
            try
            {
                if (originalBytes == 0 || treatedBytes == 0 || originalBytes < treatedBytes)
                {
                    return compressionRatio;
                }

                // For example, original 1000 and treated 3 gives 99.7, which rounds to 100.
                compressionRatio = Math.Round((Convert.ToDouble(Convert.ToDouble(originalBytes) - Convert.ToDouble(treatedBytes)) / Convert.ToDouble(originalBytes)) * 100, 0);
            }
            catch (Exception)
            {
                return compressionRatio;
            }


            // A result of 100 is shown as 99, so some data is always shown as kept whenever
            // treated is non-zero.
            return compressionRatio >= 100 ? 99 : compressionRatio;
        }

        /// <summary>
        /// Formats original minus treated as readable bytes, falling back to zero bytes under the
        /// same conditions as the percentage calculation.
        /// </summary>
        private static string CalculateSpaceSaving(long originalBytes, long treatedBytes)
        {
            try
            {
                if (originalBytes == 0 || treatedBytes == 0 || originalBytes < treatedBytes)
                {
                    return Utilities.FormatBytesReadable(0);
                }

                return Utilities.FormatBytesReadable((long)Math.Round(Convert.ToDouble(originalBytes) - Convert.ToDouble(treatedBytes), 0));
            }
            catch (Exception)
            {
                return Utilities.FormatBytesReadable(0);
            }
        }

        /// <summary>
        /// Clamps the caller's byte counts in place before any figure is computed.
        /// </summary>
        public static CompressionStatsBrief Map(CompressionChart compressionChart)
        {
            // Stored size is capped at the original size so the ratio and savings never go
            // negative. A stored 120 against an original 100 becomes 100, which gives a ratio of 0
            // and savings of 0.
            if (compressionChart.TotalBackupStorageBytes > compressionChart.TotalOriginalBackupDataBytes)
            {
                compressionChart.TotalBackupStorageBytes = compressionChart.TotalOriginalBackupDataBytes;
            }

            if (compressionChart.CompressedBackupDataBytes > compressionChart.OriginalBackupDataBytes)
            {
                compressionChart.CompressedBackupDataBytes = compressionChart.OriginalBackupDataBytes;
            }

            // DeltaSize is computed after the clamp above, so the capped storage value feeds it as
            // well.
            return new CompressionStatsBrief()
            {
                VmCompression = (int)compressionChart.VmCompression,

                DeltaSize = Utilities.FormatBytesReadable(compressionChart.TotalBackupSize - compressionChart.TotalBackupStorageBytes),

                TotalOriginalSize = Utilities.FormatBytesReadable(compressionChart.TotalOriginalBackupDataBytes),
                TotalCompressedSize = Utilities.FormatBytesReadable(compressionChart.TotalBackupStorageBytes),
                TotalCompressionRatio = CalculateCompressionRatio(compressionChart.TotalOriginalBackupDataBytes, compressionChart.TotalBackupStorageBytes),
                TotalSavings = Utilities.FormatBytesReadable(compressionChart.TotalOriginalBackupDataBytes - compressionChart.TotalBackupStorageBytes),

                ChangedOriginalSize = Utilities.FormatBytesReadable(compressionChart.OriginalBackupDataBytes),
                ChangedCompressedSize = Utilities.FormatBytesReadable(compressionChart.CompressedBackupDataBytes),
                ChangedCompressionRatio = CalculateCompressionRatio(compressionChart.OriginalBackupDataBytes, compressionChart.CompressedBackupDataBytes),
                ChangedSavings = Utilities.FormatBytesReadable(compressionChart.OriginalBackupDataBytes - compressionChart.CompressedBackupDataBytes),
            };

        }

        /// <summary>
        /// VB365 - This value represents how much space on the disk the compressed version
        /// of the protected data takes in relation to the size of the original protected data. 
        /// Example: If the value is 7% it means the data is compressed down to 7% 
        /// of its original size, which indicates a very high level of compression.
        /// </summary>
        /// <param name="deduplicationRatioChart"></param>
        /// <remarks>
        /// Exemple of minimum compression on VB365 Protected Data - The first line indicates Protected Data and the second the Repository
        /// 154 MB Protected VM Data
        /// 52.1 GB Repository Size
        /// Equals compression of ~ 0.28%
        /// </remarks>
        public static GaugeChartBrief Map(DeduplicationRatioChart deduplicationRatioChart)
        {
            string originalVmDataFormatted = Utilities.FormatBytesReadable(deduplicationRatioChart.Original);
            double spaceSavingPercentage = CalculateSpaceSavingPercentage(deduplicationRatioChart.Original, deduplicationRatioChart.Treated);
            // The inner gauge fills to the share of data kept. For example, a saving of 93 fills
            // it to 7, and the cap at 99 leaves at least 1.
            double spaceGaugeEndValue = Math.Round(100 - spaceSavingPercentage, 0);
            string treatedVmBytesFormatted = Utilities.FormatBytesReadable(deduplicationRatioChart.Treated);
            // Stays empty unless the treated size is at least the original. In that case it forces
            // the inner gauge to fill to 100.
            string shortedLabel = String.Empty;

            var singleGauge = new GaugeChartBrief
            {
                Id = Guid.NewGuid().ToString(),
                BaloonText = "Protected VM Data: " + originalVmDataFormatted,
                Label = "Protected VM Data: " + originalVmDataFormatted,
                StartValue = 0,
                EndValue = 100,
                Radius = "100%",
                InnerRadius = "75%"
            };

            // A missing DeduplicationMode is labelled as deduplication, and the same default
            // applies to fillLabelShort.
            string savingModeLabel = deduplicationRatioChart.DeduplicationMode.HasValue
                ? (deduplicationRatioChart.DeduplicationMode.Value ? "Deduplication:" : "Compression:")
                : "Deduplication:";

            string fillLabelShort = deduplicationRatioChart.DeduplicationMode.HasValue
                ? (deduplicationRatioChart.DeduplicationMode.Value ? "Saved by Deduplication & Compression" : "Saved by Compression")
                : "Saved by Deduplication & Compression";

            if (deduplicationRatioChart.Original <= deduplicationRatioChart.Treated)
            {
                shortedLabel = Utilities.FormatBytesReadable(deduplicationRatioChart.Treated);
            }

            // The text pairs the treated size with the kept percentage, for example
            // "Deduplication: <treated size> (7%)". Both branches of the ternary format the same
            // Treated value.
            var nestedGauge = new GaugeChartBrief
            {
                Id = Guid.NewGuid().ToString(),
                BaloonText = $"{savingModeLabel} {(String.IsNullOrEmpty(shortedLabel) ? treatedVmBytesFormatted : shortedLabel)} ({spaceGaugeEndValue}%)",
                Label = $"{savingModeLabel} {(String.IsNullOrEmpty(shortedLabel) ? treatedVmBytesFormatted : shortedLabel)} ({spaceGaugeEndValue}%)",
                StartValue = 0,
                EndValue = String.IsNullOrEmpty(shortedLabel) ? spaceGaugeEndValue : 100,
                Radius = "65%",
                InnerRadius = "40%"
            };

            // The outer Id records the mode as "1" for deduplication, "0" for compression, or null
            // when unknown. The two sub-gauges get fresh GUIDs on every call, so their Ids differ
            // between calls. FillLabel shows the saving percentage, not the kept one.
            return new GaugeChartBrief
            {
                Id = deduplicationRatioChart.DeduplicationMode.HasValue
                    ? (deduplicationRatioChart.DeduplicationMode.Value ? "1" : "0")
                    : null,
                FillLabel = $"{spaceSavingPercentage}%",
                FillLabelShort = fillLabelShort,
                Subs = new List<GaugeChartBrief>
                {
                    singleGauge,
                    nestedGauge
                }
            };
        }
    }
}
