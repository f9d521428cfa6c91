/*
 * Converts chart queries and backup-history records into the chart DTO shapes: a query brief, pie
 * slices, a daily size trend, a Gantt schedule, a daily transfer trend, compression statistics and
 * a deduplication gauge. Each public Map overload is stateless and stands alone, so the caller's
 * argument type picks the overload. The compression and deduplication overloads use the private
 * percentage helpers below. Several overloads modify their input objects in place (timestamps,
 * clamped byte counts), so callers should not reuse those inputs and expect the original values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Dto;
using Lannoto.Services.Agent.Worker.Helpers;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    /// <summary>
    /// Each public overload is chosen by its argument type, and no static state is kept between
    /// calls.
    /// </summary>
    public static class ChartMapper
    {
        /// <summary>
        /// Builds a query from the brief. Each id or edition list must be non-null, because Any()
        /// throws on null.
        /// </summary>
        public static ChartQuery Map(ChartQueryBrief chartQueryBrief)
        {
            // An empty list becomes null rather than an empty sequence, and a non-empty list is
            // passed through as the same reference. Editions are converted by numeric cast into
            // ChartQuery.Edition.
            var result = new ChartQuery
            {
                BackupLocationIds = chartQueryBrief.BackupLocationIds.Any() ? chartQueryBrief.BackupLocationIds : null,
                ClusterIds = chartQueryBrief.ClusterIds.Any() ? chartQueryBrief.ClusterIds : null,
                HostIds = chartQueryBrief.HostIds.Any() ? chartQueryBrief.HostIds : null,
                VirtualMachineIds = chartQueryBrief.VirtualMachineIds.Any() ? chartQueryBrief.VirtualMachineIds : null,
                Editions = chartQueryBrief.Editions.Any() ? chartQueryBrief.Editions.Select(x => (ChartQuery.Edition)x) : null
            };

            // A null or empty date leaves the property unset. Any other text goes through
            // DateTime.Parse with the current culture and throws if it cannot be parsed.
            if (!string.IsNullOrEmpty(chartQueryBrief.DateFrom))
            {
                result.DateFrom = DateTime.Parse(chartQueryBrief.DateFrom);
            }

            if (!string.IsNullOrEmpty(chartQueryBrief.DateTo))
            {
                result.DateTo = DateTime.Parse(chartQueryBrief.DateTo);
            }            

            return result;
        }

        /// <summary>
        /// Produces three slices per distinct LocationId, in the order Free Space, Backup and
        /// Other, for a pie chart per backup location.
        /// </summary>
        public static List<PieChartSliceBrief> Map(List<BackupSizePieChart> backupSizePieChart)
        {
            var result = new List<PieChartSliceBrief>();

            foreach (var sizePieChart in backupSizePieChart)
            {
                // Only the first record for a LocationId is used, because its slices are already
                // in the result. Later records with the same id are ignored.
                if (result.Any(x => x.SliceId == sizePieChart.LocationId) == false)
                {
                    // A missing FreeDriveSpace is reported as -1 in both Value and ReadableValue
                    // instead of being formatted.
                    result.Add(new PieChartSliceBrief()
                    {
                        Label = "Free Space",
                        ReadableValue = sizePieChart.FreeDriveSpace == null ? "-1" : Utilities.FormatBytesReadable((long)sizePieChart.FreeDriveSpace),
                        Value = sizePieChart.FreeDriveSpace == null ? -1 : (long)sizePieChart.FreeDriveSpace,
                        SliceId = sizePieChart.LocationId
                    });

                    result.Add(new PieChartSliceBrief()
                    {
                        Label = "Backup",
                        ReadableValue = Utilities.FormatBytesReadable(sizePieChart.TotalBackupSize),
                        Value = sizePieChart.TotalBackupSize,
                        SliceId = sizePieChart.LocationId
                    });

                    // Other is the total minus free minus backup, clamped at 0, or -1 when the
                    // total or free space is unknown. For example, total 1000, free 300 and backup
                    // 500 give 200. With free 600, the result would be -100 and becomes 0.
                    var otherSliceValue = sizePieChart.TotalDriveSpace != null && sizePieChart.FreeDriveSpace != null
                        ? sizePieChart.TotalDriveSpace - (sizePieChart.FreeDriveSpace + sizePieChart.TotalBackupSize) >= 0
                            ? sizePieChart.TotalDriveSpace - (sizePieChart.FreeDriveSpace + sizePieChart.TotalBackupSize) : 0
                        : -1;

                    // ReadableValue uses the string "-1" under the same null test that made
                    // otherSliceValue -1, so the formatter never receives the sentinel.
                    result.Add(new PieChartSliceBrief()
                    {
                        Label = "Other",
                        ReadableValue = sizePieChart.TotalDriveSpace == null || sizePieChart.FreeDriveSpace == null ? "-1" : Utilities.FormatBytesReadable((long)otherSliceValue),
                        Value = (long)otherSliceValue,
                        SliceId = sizePieChart.LocationId
                    });
                }
            }

            return result;
        }        

        /// <summary>
        /// Yields exactly 32 points, from 31 days ago through today, or an empty list when there
        /// are no records. Values are in GiB.
        /// </summary>
        public static List<SerialChartBrief> Map(List<TrendBackupSizeChart> trendBackupSizeCharts)
        {
            var serialChartBrief = new List<SerialChartBrief>();
            // Holds the last rounded GiB value seen. It starts at 0, so days before the first
            // record plot as 0.
            double lastTotalBackupSize = default;

            if (trendBackupSizeCharts.Any())
            {
                // Counting down from 31 to 0 keeps the points in chronological order, oldest
                // first.
                for (int day = 31; day >= 0; day--)
                {
                    var currentDay = DateTime.Now.AddDays(day * -1);
                    // Records are matched on the calendar date of the local clock. If two records
                    // fall on the same day, only the first one is plotted.
                    var trendBackupSizeChart = trendBackupSizeCharts.FirstOrDefault(x => x.Date.Date == currentDay.Date);

                    // A day with no record repeats the previous Y value so the line stays flat,
                    // while its readable label is formatted from zero bytes.
                    if (trendBackupSizeChart == null)
                    {
                        serialChartBrief.Add(new SerialChartBrief()
                        {
                            XAxisValue = currentDay.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            ReadableXAxis = Utilities.FormatDateTime(currentDay.Date),
                            YAxisValue = lastTotalBackupSize,
                            ReadableYAxis = Utilities.FormatBytesReadable(0)
                        });
                    }
                    else
                    {
                        // division by 1Gb
                        double value = trendBackupSizeChart.TotalBackupSize / (1024.0 * 1024 * 1024);
                        // Values above 10 GiB are rounded to whole numbers and smaller ones to two
                        // decimals. For example, 12.6 becomes 13 and 5.567 becomes 5.57.
                        double roundedValue = Math.Round(value, value > 10 ? 0 : 2);

                        lastTotalBackupSize = roundedValue;

                        serialChartBrief.Add(new SerialChartBrief()
                        {
                            XAxisValue = trendBackupSizeChart.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            ReadableXAxis = Utilities.FormatDateTime(trendBackupSizeChart.Date),
                            YAxisValue = roundedValue,
                            ReadableYAxis = Utilities.FormatBytesReadable(trendBackupSizeChart.TotalBackupSize)
                        });
                    }
                }
            }

            return serialChartBrief;
        }

        /// <summary>
        /// Builds one Gantt category per day label, with backup and offsite jobs drawn as
        /// time-of-day segments. Both query dates must be present, because DateTime.Parse throws on
        /// null.
        /// </summary>
        public static List<GanttChartCategoryBrief> Map(List<TrendBackupDurationChart> trendBackupDurationCharts, DateTime referenceDate, ChartQueryBrief chartQueryBrief)
        {
            var categories = new List<string>();

            // Walks back from DateTo to DateFrom inclusive, one "dd MMM" label per day, newest
            // first. A three-day range gives three labels. If DateTo is before DateFrom, no labels
            // are produced.
            for (var day = DateTime.Parse(chartQueryBrief.DateTo); day.Subtract(DateTime.Parse(chartQueryBrief.DateFrom)).TotalDays >= 0; day = day.AddDays(-1))
            {
                categories.Add(day.ToString("dd MMM", CultureInfo.InvariantCulture));
            }

            // These prefilled categories get no Segments list from this code. Adding to them
            // relies on GanttChartCategoryBrief providing one.
            var ganttChartCategoryBriefs = categories.Select(day => new GanttChartCategoryBrief
            {
                Category = day
            }).ToList();            

            // Jobs are handled newest start first, so segments inside a category are appended in
            // descending start order.
            foreach (var trendBackupDurationChart in trendBackupDurationCharts.OrderByDescending(x => x.StartTimestamp))
            {
                // Only AgentBackup and Offsite operations are drawn, and every other operation
                // type is skipped.
                if (trendBackupDurationChart.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.AgentBackup
                    || trendBackupDurationChart.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Offsite)
                {
                    // The input objects are overwritten with local-time values, so the caller's
                    // list changes.
                    trendBackupDurationChart.StartTimestamp = trendBackupDurationChart.StartTimestamp.ToLocalTime();
                    trendBackupDurationChart.EndTimestamp = trendBackupDurationChart.EndTimestamp.ToLocalTime();

                    // A job whose local end date is after its start date is split into two
                    // segments. The first is labelled with the start date and the second with the
                    // end date, even if the job spans more than one midnight.
                    if (trendBackupDurationChart.EndTimestamp.Date > trendBackupDurationChart.StartTimestamp.Date)
                    {
                        // Five minutes are added to the end before the second segment is built,
                        // which also moves its end time.
                        trendBackupDurationChart.EndTimestamp = trendBackupDurationChart.EndTimestamp.AddMinutes(5);

                        // Day 1
                        var categoryDayOneLabel = trendBackupDurationChart.StartTimestamp.ToString("dd MMM", CultureInfo.InvariantCulture);

                        // Every segment is placed on referenceDate's calendar day, keeping only
                        // the time of day, so bars from different days share one 24-hour axis. The
                        // start format writes "00" for seconds, and the first segment always ends
                        // at 23:59:59.
                        var ganttChartSegmentBriefDayOne = new GanttChartSegmentBrief
                        {
                            StartTimestamp = new DateTime(referenceDate.Year, referenceDate.Month, referenceDate.Day, trendBackupDurationChart.StartTimestamp.Hour, trendBackupDurationChart.StartTimestamp.Minute, trendBackupDurationChart.StartTimestamp.Second).ToString("yyyy-MM-ddTHH:mm:00zzz"),
                            EndTimestamp = new DateTime(referenceDate.Year, referenceDate.Month, referenceDate.Day, 23, 59, 59).ToString("yyyy-MM-ddTHH:mm:sszzz"),
                            Color = trendBackupDurationChart.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.AgentBackup ? "#428bca" : "#555",
                            Label = trendBackupDurationChart.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.AgentBackup ? "Backup" : "Offsite Copy"
                        };

                        // Labels are compared ordinally and ignore case. They carry no year, so
                        // the same day and month in different years share a category. A label
                        // outside the prefilled range is appended at the end as a new category.
                        if (ganttChartCategoryBriefs.All(x => !x.Category.Equals(categoryDayOneLabel, StringComparison.OrdinalIgnoreCase)))
                        {
                            var ganttChartCategoryBriefDayOne = new GanttChartCategoryBrief
                            {
                                Category = categoryDayOneLabel,
                                Segments = new List<GanttChartSegmentBrief>() { ganttChartSegmentBriefDayOne }
                            };

                            ganttChartCategoryBriefs.Add(ganttChartCategoryBriefDayOne);
                        }
                        else
                        {
                            var index = ganttChartCategoryBriefs.FindIndex(x => x.Category.Equals(categoryDayOneLabel, StringComparison.OrdinalIgnoreCase));

                            if (index > -1)
                                ganttChartCategoryBriefs[index].Segments.Add(ganttChartSegmentBriefDayOne);
                        }

                        // Day 2
                        var categoryDayTwoLabel = trendBackupDurationChart.EndTimestamp.ToString("dd MMM", CultureInfo.InvariantCulture);

                        // The second part always starts at midnight of referenceDate and ends at
                        // the job's extended end time.
                        var ganttChartSegmentBriefDayTwo = new GanttChartSegmentBrief
                        {
                            StartTimestamp = new DateTime(referenceDate.Year, referenceDate.Month, referenceDate.Day, 0, 0, 0).ToString("yyyy-MM-ddTHH:mm:sszzz"),
                            EndTimestamp = new DateTime(referenceDate.Year, referenceDate.Month, referenceDate.Day, trendBackupDurationChart.EndTimestamp.Hour, trendBackupDurationChart.EndTimestamp.Minute, trendBackupDurationChart.EndTimestamp.Second).ToString("yyyy-MM-ddTHH:mm:00zzz"),
                            Color = trendBackupDurationChart.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.AgentBackup ? "#428bca" : "#555",
                            Label = trendBackupDurationChart.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.AgentBackup ? "Backup" : "Offsite Copy"
                        };

                        if (ganttChartCategoryBriefs.All(x => !x.Category.Equals(categoryDayTwoLabel, StringComparison.OrdinalIgnoreCase)))
                        {
                            var ganttChartCategoryBriefDayTwo = new GanttChartCategoryBrief
                            {
                                Category = categoryDayTwoLabel,
                                Segments = new List<GanttChartSegmentBrief>() { ganttChartSegmentBriefDayTwo }
                            };

                            ganttChartCategoryBriefs.Add(ganttChartCategoryBriefDayTwo);
                        }
                        else
                        {
                            var index = ganttChartCategoryBriefs.FindIndex(x => x.Category.Equals(categoryDayTwoLabel, StringComparison.OrdinalIgnoreCase));

                            if (index > -1)
                                ganttChartCategoryBriefs[index].Segments.Add(ganttChartSegmentBriefDayTwo);
                        }
                    }
                    else
                    {
                        // A job that starts and ends on the same day becomes one segment under its
                        // start-date label.
                        var categoryLabel = trendBackupDurationChart.StartTimestamp.ToString("dd MMM", CultureInfo.InvariantCulture);

                        var ganttChartSegmentBrief = new GanttChartSegmentBrief
                        {
                            StartTimestamp = new DateTime(referenceDate.Year, referenceDate.Month, referenceDate.Day, trendBackupDurationChart.StartTimestamp.Hour, trendBackupDurationChart.StartTimestamp.Minute, trendBackupDurationChart.StartTimestamp.Second).ToString("yyyy-MM-ddTHH:mm:00zzz"),
                            EndTimestamp = new DateTime(referenceDate.Year, referenceDate.Month, referenceDate.Day, trendBackupDurationChart.EndTimestamp.Hour, trendBackupDurationChart.EndTimestamp.Minute, trendBackupDurationChart.EndTimestamp.Second).ToString("yyyy-MM-ddTHH:mm:00zzz"),
                            Color = trendBackupDurationChart.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.AgentBackup ? "#428bca" : "#555",
                            Label = trendBackupDurationChart.OperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.AgentBackup ? "Backup" : "Offsite Copy"
                        };

                        if (ganttChartCategoryBriefs.All(x => x.Category.Equals(categoryLabel, StringComparison.OrdinalIgnoreCase) == false))
                        {
                            var ganttChartCategoryBrief = new GanttChartCategoryBrief
                            {
                                Category = categoryLabel,
                                Segments = new List<GanttChartSegmentBrief>() { ganttChartSegmentBrief }
                            };

                            ganttChartCategoryBriefs.Add(ganttChartCategoryBrief);
                        }
                        else
                        {
                            var index = ganttChartCategoryBriefs.FindIndex(x => x.Category.Equals(categoryLabel, StringComparison.OrdinalIgnoreCase));

                            if (index > -1)
                                ganttChartCategoryBriefs[index].Segments.Add(ganttChartSegmentBrief);
                        }

                    }
                }
            }

            return ganttChartCategoryBriefs;
        }

        /// <summary>
        /// Yields 32 daily points, from 31 days ago through today, each holding processed and
        /// deduplicated lines plus an original-size series. It returns an empty list when there are
        /// no records.
        /// </summary>
        public static List<SerialAndLineChartBrief> Map(List<TrendBackupTransferChart> trendBackupTransferCharts)
        {
            var serialAndLineChartBriefs = new List<SerialAndLineChartBrief>();

            if (trendBackupTransferCharts.Any())
            {
                for (int day = 31; day >= 0; day--)
                {
                    var currentDay = DateTime.Now.AddDays(day * -1);
                    var trendBackupTransferChart = trendBackupTransferCharts.FirstOrDefault(x => x.Date.Date == currentDay.Date);

                    // A missing day is plotted as zero on all three series, and no earlier value
                    // is carried forward.
                    if (trendBackupTransferChart == null)
                    {
                        serialAndLineChartBriefs.Add(new SerialAndLineChartBrief()
                        {
                            LineXAxisValue = currentDay.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            LineReadableXAxis = Utilities.FormatDateTime(currentDay.Date),
                            LineYAxisValue = 0,
                            LineReadableYAxis = Utilities.FormatBytesReadable(0),

                            LineXAxisValue2 = currentDay.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            LineReadableXAxis2 = Utilities.FormatDateTime(currentDay.Date),
                            LineYAxisValue2 = 0,
                            LineReadableYAxis2 = Utilities.FormatBytesReadable(0),

                            SerialXAxisValue = currentDay.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            SerialReadableXAxis = Utilities.FormatDateTime(currentDay.Date),
                            SerialYAxisValue = 0,
                            SerialReadableYAxis = Utilities.FormatBytesReadable(0)
                        });
                    }
                    else
                    {
                        // This chart divides by 1,000,000,000 (decimal GB), while the size trend
                        // above divides by 1024³. For example, 1,500,000,000 bytes plots as 1.5
                        // here.
                        serialAndLineChartBriefs.Add(new SerialAndLineChartBrief()
                        {
                            LineXAxisValue = trendBackupTransferChart.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            LineReadableXAxis = Utilities.FormatDateTime(trendBackupTransferChart.Date),
                            LineYAxisValue = trendBackupTransferChart.ProcessedSizeTransferred / 1000000000.0,
                            LineReadableYAxis = Utilities.FormatBytesReadable(trendBackupTransferChart.ProcessedSizeTransferred),

                            LineXAxisValue2 = trendBackupTransferChart.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            LineReadableXAxis2 = Utilities.FormatDateTime(trendBackupTransferChart.Date),
                            LineYAxisValue2 = trendBackupTransferChart.DeduplicatedSizeTransferred / 1000000000.0,
                            LineReadableYAxis2 = Utilities.FormatBytesReadable(trendBackupTransferChart.DeduplicatedSizeTransferred),

                            SerialXAxisValue = trendBackupTransferChart.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            SerialReadableXAxis = Utilities.FormatDateTime(trendBackupTransferChart.Date),
                            SerialYAxisValue = trendBackupTransferChart.OriginalSizeTransferred / 1000000000.0,
                            SerialReadableYAxis = Utilities.FormatBytesReadable(trendBackupTransferChart.OriginalSizeTransferred),
                        });
                    }
                }
            }

            return serialAndLineChartBriefs;
        }

        /// <summary>
        /// Returns the percent of space saved, 100 minus compressed over original times 100,
        /// rounded to two decimals. For example, 200 bytes reduced to 50 gives 75.
        /// </summary>
        private static double CalculateCompressionRatio(long originalBytes, long compressedBytes)
        {
            double compressionRatio = 0.0;
            try
            {
                // A zero on either side returns 0 instead of dividing by zero or reporting a 100%
                // saving.
                if (originalBytes == 0 || compressedBytes == 0)
                {
                    return compressionRatio;
                }

                compressionRatio = Math.Round(100.0 - (Convert.ToDouble(compressedBytes) / Convert.ToDouble(originalBytes) * 100.0), 2);
            }
            catch (Exception)
            {
                return compressionRatio;
            }

            return compressionRatio;
        }

        /// <summary>
        /// Returns the whole-number percent saved from original to treated. A zero on either side
        /// returns 0, and so does a treated size larger than the original.
        /// </summary>
        private static double CalculateSpaceSavingPercentage(long originalBytes, long treatedBytes)
        {
            double spaceSavingPercentage = 0.0;

            try
            {
                if (originalBytes == 0 || treatedBytes == 0 || originalBytes < treatedBytes)
                {
                    return spaceSavingPercentage;
                }

                spaceSavingPercentage = Math.Round((Convert.ToDouble(Convert.ToDouble(originalBytes) - Convert.ToDouble(treatedBytes)) / Convert.ToDouble(originalBytes)) * 100, 0);
            }
            catch (Exception)
            {
                return spaceSavingPercentage;
            }

            // Results that round up to 100 are shown as 99. For example, 1000 reduced to 1 gives
            // 99.9, which rounds to 100 and becomes 99.
            if (spaceSavingPercentage >= 100)
                spaceSavingPercentage = 99;

            return spaceSavingPercentage;
        }

        private static string CalculateSpaceSaving(long originalBytes, long treatedBytes)
        {
            try
            {
                if (originalBytes == 0 || treatedBytes == 0 || originalBytes < treatedBytes)
                {
                    return Utilities.FormatBytesReadable(0);
                }

                return Utilities.FormatBytesReadable((long)Math.Round((Convert.ToDouble(originalBytes) - Convert.ToDouble(treatedBytes)), 0));
            }
            catch (Exception)
            {
                return Utilities.FormatBytesReadable(0);
            }
        }

        /// <summary>
        /// Builds total and changed-data statistics, each with formatted sizes, a compression ratio
        /// and formatted savings.
        /// </summary>
        public static CompressionStatsBrief Map(CompressionChart compressionChart)
        {
            // The stored and compressed sizes are clamped to their original sizes on the input
            // object itself, so savings are never negative and ratios never drop below 0.
            if (compressionChart.TotalBackupStorageBytes > compressionChart.TotalOriginalBackupDataBytes)
            {
                compressionChart.TotalBackupStorageBytes = compressionChart.TotalOriginalBackupDataBytes;
            }

            if (compressionChart.CompressedBackupDataBytes > compressionChart.OriginalBackupDataBytes)
            {
                compressionChart.CompressedBackupDataBytes = compressionChart.OriginalBackupDataBytes;
            }

            // DeltaSize is computed from the already clamped TotalBackupStorageBytes.
            var compressionStatsBrief = new CompressionStatsBrief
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

            return compressionStatsBrief;
        }

        /// <summary>
        /// Builds a two-ring gauge. The outer ring spans 0–100 for protected data, and the inner
        /// ring shows the share of data still stored after deduplication or compression.
        /// </summary>
        public static GaugeChartBrief Map(DeduplicationRatioChart deduplicationRatioChart)
        {
            var vmDataLabel = Utilities.FormatBytesReadable(deduplicationRatioChart.Original);
            var spaceSavingPercentage = CalculateSpaceSavingPercentage(deduplicationRatioChart.Original,
                deduplicationRatioChart.Treated);

            // The inner ring length is the complement of the saving. For example, original 1000
            // and treated 250 give a saving of 75, so the ring ends at 25.
            var noSpaceSavingPercentage = Math.Round(100.0 - spaceSavingPercentage, 0);
            var backupDataLabel = Utilities.FormatBytesReadable(deduplicationRatioChart.Treated);
            var spaceSavingLabel = string.Empty;

            var psvmDataChart = new GaugeChartBrief
            {
                Id = Guid.NewGuid().ToString(),
                BaloonText = "Protected VM Data: " + vmDataLabel,
                Label = "Protected VM Data: " + vmDataLabel,
                StartValue = 0,
                EndValue = 100,
                Radius = "100%",
                InnerRadius = "75%"
            };

            var fillLabel = $"{spaceSavingPercentage}%";

            // A null DeduplicationMode gets the same labels as true, and only false switches the
            // wording to compression.
            var fillLabelAltLabel = deduplicationRatioChart.DeduplicationMode != null ?
                ((bool)deduplicationRatioChart.DeduplicationMode == true ? "Deduplication:" : "Compression:") :
                "Deduplication:";

            var fillLabelShort = deduplicationRatioChart.DeduplicationMode != null ?
                ((bool)deduplicationRatioChart.DeduplicationMode == true ? "Saved by Deduplication & Compression" : "Saved by Compression") :
                "Saved by Deduplication & Compression";

            // When treated is not smaller than original, the saving helper returned 0. The label
            // then shows the treated size and the inner ring spans the full 100.
            if (deduplicationRatioChart.Original <= deduplicationRatioChart.Treated)
            {
                spaceSavingLabel = Utilities.FormatBytesReadable(deduplicationRatioChart.Treated);
            }

            // The inner ring's balloon and label text are identical. They show the treated size
            // and the remaining percentage, for example "Deduplication: <size> (25%)".
            var backupDataChart = new GaugeChartBrief
            {
                Id = Guid.NewGuid().ToString(),
                BaloonText = $"{fillLabelAltLabel} {(String.IsNullOrEmpty(spaceSavingLabel) ? backupDataLabel : spaceSavingLabel)} ({noSpaceSavingPercentage}%)",
                Label = $"{fillLabelAltLabel} {(String.IsNullOrEmpty(spaceSavingLabel) ? backupDataLabel : spaceSavingLabel)} ({noSpaceSavingPercentage}%)",
                StartValue = 0,
                EndValue = String.IsNullOrEmpty(spaceSavingLabel) ? noSpaceSavingPercentage : 100,
                Radius = "65%",
                InnerRadius = "40%"
            };

            // The parent Id encodes the mode as "1" for true, "0" for false, or null when it is
            // unknown, while each sub-ring gets a fresh random Guid on every call.
            var ganttChartBrief = new GaugeChartBrief
            {
                Id = deduplicationRatioChart.DeduplicationMode != null ? (bool)deduplicationRatioChart.DeduplicationMode == true ? "1" : "0" : null,
                FillLabel = fillLabel,
                FillLabelShort = fillLabelShort,
                Subs = new List<GaugeChartBrief> { psvmDataChart, backupDataChart }
            };

            return ganttChartBrief;
        }
    }
}
