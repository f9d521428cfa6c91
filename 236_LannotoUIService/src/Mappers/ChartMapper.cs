/*
 * Translates chart requests and history results between the UI DTOs and the history contract
 * types. An incoming query gets empty id lists turned into null and its date strings parsed.
 * Backup-size, trend and compression results are turned into pie slices, dated series points and
 * compression statistics. Series values are scaled to decimal gigabytes or minutes, and the
 * matching display text comes from the Utilities formatters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lannoto.UI.Service.Helpers;
using Dto = Lannoto.UI.Service.Interface.Dto;
using cmcDtoTypes = Lannoto.Contracts.Data.History;
namespace Lannoto.UI.Service.Mappers
{
    public static class ChartMapper
    {
        /// <summary>
        /// Each id list must be non-null, since Any() is called on it, and an empty list is sent as
        /// null. Dates are parsed with DateTime.Parse under the current culture, so unparseable
        /// text throws FormatException, while null or empty text leaves the bound unset.
        /// </summary>
        public static cmcDtoTypes.ChartQuery Map(Dto.ChartQueryBrief chartQueryBrief)
        {
            var query = new cmcDtoTypes.ChartQuery
            {
                BackupLocationIds = chartQueryBrief.BackupLocationIds.Any() ? chartQueryBrief.BackupLocationIds : null,
                ClusterIds = chartQueryBrief.ClusterIds.Any() ? chartQueryBrief.ClusterIds : null,
                HostIds = chartQueryBrief.HostIds.Any() ? chartQueryBrief.HostIds : null,
                VirtualMachineIds = chartQueryBrief.VirtualMachineIds.Any() ? chartQueryBrief.VirtualMachineIds : null
            };
            if (!string.IsNullOrEmpty(chartQueryBrief.DateFrom))
            {
                query.DateFrom = DateTime.Parse(chartQueryBrief.DateFrom);
            }
            if (!string.IsNullOrEmpty(chartQueryBrief.DateTo))
            {
                query.DateTo = DateTime.Parse(chartQueryBrief.DateTo);
            }
            return query;
        }
        /// <summary>
        /// Emits three slices, Free Space, Backup and Other, for each distinct LocationId in input
        /// order. A missing free-space figure gives a value of -1 and the text "-1".
        /// </summary>
        public static List<Dto.PieChartSliceBrief> Map(
            List<cmcDtoTypes.BackupSizePieChart> backupSizePieChart)
        {
            var pieSlices = new List<Dto.PieChartSliceBrief>();
            foreach (var sizePieChart in backupSizePieChart)
            {
                // Only the first entry for a LocationId is used, and later duplicates are skipped.
                // This check scans every slice built so far.
                if (!pieSlices.Any(x => x.SliceId == sizePieChart.LocationId))
                {
                    pieSlices.Add(new Dto.PieChartSliceBrief
                    {
                        Label = "Free Space",
                        ReadableValue = sizePieChart.FreeDriveSpace.HasValue ? Utilities.FormatBytesReadable(sizePieChart.FreeDriveSpace.Value) : "-1",
                        Value = sizePieChart.FreeDriveSpace.HasValue ? sizePieChart.FreeDriveSpace.Value : -1,
                        SliceId = sizePieChart.LocationId
                    });
                    pieSlices.Add(new Dto.PieChartSliceBrief
                    {
                        Label = "Backup",
                        ReadableValue = Utilities.FormatBytesReadable(sizePieChart.TotalBackupSize),
                        Value = sizePieChart.TotalBackupSize,
                        SliceId = sizePieChart.LocationId
                    });
                    // Other is total minus (free + backup), clamped at 0, or -1 when the total or
                    // free space is unknown. For example, total 500, free 100 and backup 150 gives
                    // 250, while total 500, free 200 and backup 350 gives -50, which is clamped to
                    // 0.
                    var otherByes = (sizePieChart.TotalDriveSpace.HasValue && sizePieChart.FreeDriveSpace.HasValue)
                        ? ((sizePieChart.TotalDriveSpace.Value - (sizePieChart.FreeDriveSpace.Value + sizePieChart.TotalBackupSize) >= 0) ? sizePieChart.TotalDriveSpace.Value - (sizePieChart.FreeDriveSpace.Value + sizePieChart.TotalBackupSize) : 0)
                         : -1;
                    pieSlices.Add(new Dto.PieChartSliceBrief
                    {
                        Label = "Other",
                        ReadableValue = (sizePieChart.TotalDriveSpace.HasValue && sizePieChart.FreeDriveSpace.HasValue) ? Utilities.FormatBytesReadable(otherByes
                        ) : "-1",
                        Value = otherByes,
                        SliceId = sizePieChart.LocationId
                    });
                }
            }
            return pieSlices;
        }

        /// <summary>
        /// One point per entry, in input order. The x value uses the invariant yyyy-MM-dd format,
        /// and y is in decimal gigabytes, so 2,500,000,000 bytes plots as 2.5.
        /// </summary>
        public static List<Dto.SerialChartBrief> Map(List<cmcDtoTypes.TrendBackupSizeChart> trendBackupSizeCharts)
        {
            var serialCharts = new List<Dto.SerialChartBrief>();
            foreach (var trendBackupSizeChart in trendBackupSizeCharts)
            {
                serialCharts.Add(new Dto.SerialChartBrief
                {
                    XAxisValue = trendBackupSizeChart.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ReadableXAxis = Utilities.FormatDateTime(trendBackupSizeChart.Date),
                    YAxisValue = trendBackupSizeChart.TotalBackupSize/1000000000.0,
                    ReadableYAxis = Utilities.FormatBytesReadable(trendBackupSizeChart.TotalBackupSize)
                });
            }
            return serialCharts;
        }

        /// <summary>
        /// Duration is in seconds and feeds both the plotted value and the readable TimeSpan. For
        /// example, 150 seconds plots as 2.5 and is formatted from a 2-minute 30-second span.
        /// </summary>
        public static List<Dto.SerialChartBrief> Map(List<cmcDtoTypes.TrendBackupDurationChart> trendBackupDurationCharts)
        {
            var serialCharts = new List<Dto.SerialChartBrief>();
            foreach (var trendBackupDurationChart in trendBackupDurationCharts)
            {
                serialCharts.Add(new Dto.SerialChartBrief
                {
                    XAxisValue = trendBackupDurationChart.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ReadableXAxis = Utilities.FormatDateTime(trendBackupDurationChart.Date),
                    YAxisValue = trendBackupDurationChart.Duration / 60.0, // Show minutes instead of seconds,
                    ReadableYAxis = Utilities.FormatTimeSpanReadable(new TimeSpan(0, 0,0,trendBackupDurationChart.Duration))
                });
            }
            return serialCharts;
        }

        /// <summary>
        /// Each entry yields two series on the same date: the line series is the processed size and
        /// the serial series is the original size, both in decimal gigabytes.
        /// </summary>
        public static List<Dto.SerialAndLineChartBrief> Map(List<cmcDtoTypes.TrendBackupTransferChart> trendBackupTransferCharts)
        {
            var serialCharts = new List<Dto.SerialAndLineChartBrief>();
            foreach (var trendBackupTransferChart in trendBackupTransferCharts)
            {
                serialCharts.Add(new Dto.SerialAndLineChartBrief
                {
                    LineXAxisValue = trendBackupTransferChart.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    LineReadableXAxis = Utilities.FormatDateTime(trendBackupTransferChart.Date),
                    LineYAxisValue = trendBackupTransferChart.ProcessedSizeTransferred / 1000000000.0,
                    LineReadableYAxis = Utilities.FormatBytesReadable(trendBackupTransferChart.ProcessedSizeTransferred),
                    SerialXAxisValue = trendBackupTransferChart.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    SerialReadableXAxis = Utilities.FormatDateTime(trendBackupTransferChart.Date),
                    SerialYAxisValue = trendBackupTransferChart.OriginalSizeTransferred / 1000000000.0,
                    SerialReadableYAxis = Utilities.FormatBytesReadable(trendBackupTransferChart.OriginalSizeTransferred)
                });
            }
            return serialCharts;
        }

        //Percentage savings of data = 100 - (compressed data in KB/original data in KB * 100)
        private static double CalculateCompressionRatio(long originalBytes, long compressedBytes)
        {
            // Stays 0 when either input is zero.
            double compressionRatio = 0;
            try
            {
                // A zero original would divide by zero. A zero compressed size would otherwise
                // report 100 percent savings, so both cases give 0 instead.
                if (originalBytes == 0 || compressedBytes == 0)
                {
                    return compressionRatio;
                }

                // For example, original 1000 and compressed 250 gives 100 - 25 = 75, rounded to
                // two decimals. A compressed size larger than the original would give a negative
                // value, which the calling Map prevents by clamping first.
                var savingsPercentage = (100 - (Convert.ToDouble(compressedBytes) / Convert.ToDouble(originalBytes) * 100));
                compressionRatio = Math.Round(savingsPercentage,2);
            }
            catch (Exception)
            {
                return compressionRatio;
            }
            return compressionRatio;
        }
        /// <summary>
        /// Storage and compressed byte counts are first clamped to their original sizes, which
        /// changes the passed compressionChart. This keeps both savings figures and both ratios
        /// from going negative. For example, original 800 and storage 1000 becomes storage 800,
        /// giving 0 savings and a 0 ratio. DeltaSize subtracts the clamped storage bytes from
        /// TotalBackupSize.
        /// </summary>
        public static Dto.CompressionStatsBrief Map(cmcDtoTypes.CompressionChart compressionChart)
        {
            if (compressionChart.TotalBackupStorageBytes > compressionChart.TotalOriginalBackupDataBytes)
            {
                compressionChart.TotalBackupStorageBytes = compressionChart.TotalOriginalBackupDataBytes;
            }
            if (compressionChart.CompressedBackupDataBytes > compressionChart.OriginalBackupDataBytes)
            {
                compressionChart.CompressedBackupDataBytes = compressionChart.OriginalBackupDataBytes;
            }
            return new Dto.CompressionStatsBrief
            {
                VmCompression = (int)compressionChart.VmCompression,
                AllBackedUpV6 = compressionChart.AllBackedUpVSix,
                DeltaSize = Utilities.FormatBytesReadable(compressionChart.TotalBackupSize - compressionChart.TotalBackupStorageBytes),
                TotalOriginalSize = Utilities.FormatBytesReadable(compressionChart.TotalOriginalBackupDataBytes),
                TotalCompressedSize = Utilities.FormatBytesReadable(compressionChart.TotalBackupStorageBytes),
                TotalCompressionRatio = CalculateCompressionRatio(compressionChart.TotalOriginalBackupDataBytes, compressionChart.TotalBackupStorageBytes),
                TotalSavings = Utilities.FormatBytesReadable(compressionChart.TotalOriginalBackupDataBytes - compressionChart.TotalBackupStorageBytes),
                ChangedOriginalSize = Utilities.FormatBytesReadable(compressionChart.OriginalBackupDataBytes),
                ChangedCompressedSize = Utilities.FormatBytesReadable(compressionChart.CompressedBackupDataBytes),
                ChangedCompressionRatio = CalculateCompressionRatio(compressionChart.OriginalBackupDataBytes, compressionChart.CompressedBackupDataBytes),
                ChangedSavings = Utilities.FormatBytesReadable(compressionChart.OriginalBackupDataBytes - compressionChart.CompressedBackupDataBytes)
            };
        }
    }
}
