using Lannoto.Common.Tracing;
using static Lannoto.Vmb.SharedContracts.Data.DataTransfer.Treatment;
using Lannoto.Base.IO;
using Lannoto.Providers.Deduplication.Contracts;
using System.Linq;
using System.Collections.Generic;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Deduplication.Utils
{
    public static class Estimate
    {
        /// <summary>
        /// Margin added on top of every estimate. At 16106127360 bytes it is exactly 15 GiB (15 ×
        /// 1024³).
        /// </summary>
        private const long SizeToBeLeftFreeOnTheTargetDrive = 16106127360L;
        /// <summary>
        /// Assumed compression ratio: stored size is taken as the plaintext size divided by this,
        /// so 3000 bytes are counted as 2000.
        /// </summary>
        private const double CompressionRatioEstimate = 1.5;

        #region Public Methods
                 
        /// <summary>
        /// Logs the result. Applying it twice divides twice, so callers should adjust a total only
        /// once.
        /// </summary>
        public static long AdjustSpaceRequiredForCompression(long sizeRequired)
        {            
            sizeRequired = AdjustSizeForCompression(sizeRequired);
            Tracer.Info(string.Format("Divided by compression estimate, size required = {0}", sizeRequired), typeof(Estimate), "AdjustSpaceRequiredForCompression");

            return sizeRequired;
        }

        /// <summary>
        /// Adds the fixed free-space margin. It does no overflow check, so a total near
        /// long.MaxValue would wrap negative.
        /// </summary>
        public static long AddLeewayToSpaceRequired(long sizeRequired)
        {
            sizeRequired += SizeToBeLeftFreeOnTheTargetDrive;
            Tracer.Info(string.Format("Added minimum free space, size required = {0}", sizeRequired), typeof(Estimate), "AddLeewayToSpaceRequired");

            return sizeRequired;
        }

        /// <summary>
        /// Sums the expected bytes to write for each source. Exact or NoChangeTrackingData sources
        /// count their change ranges, and every other type counts the whole source size. An empty
        /// sequence returns 0.
        /// </summary>
        public static long StorageSpaceRequired(IEnumerable<ExtendedStoreSourceDescriptor> sourceDescriptors, bool lenient)
        {
            long currentStorageSpaceRequired = 0;
            foreach (var sourceDescriptor in sourceDescriptors)
            {
                Tracer.Info("Processing: " + sourceDescriptor.OriginalPath, typeof(Estimate), "StorageSpaceRequired");

                // In lenient mode, an incremental source without exact change ranges is left out
                // entirely instead of being counted at full size.
                if (lenient && !sourceDescriptor.FirstBackup && sourceDescriptor.ChangeRangeType != ChangeRangeTypes.Exact)
                {
                    Tracer.Warn("Skipping file because no CBT is available on an incremental backup", typeof(Estimate), "StorageSpaceRequired");
                    continue;
                }

                // If the backup is incremental and we have no change ranges the file will be getting a Query Change Tracking Data (*) and the backup will be either complete or zero size
                // So we're not counting this anymore said storage space considering its either 0 or equal to the backup size.

                if (lenient && !sourceDescriptor.FirstBackup && sourceDescriptor.ChangeRangeType == ChangeRangeTypes.NoChangeTrackingData)
                {
                    Tracer.Info("Skipping file because CBT reverted to *", typeof(Estimate), "StorageSpaceRequired");
                    continue;
                }

                if (sourceDescriptor.ChangeRangeType == ChangeRangeTypes.NoChangeTrackingData ||
                    sourceDescriptor.ChangeRangeType == ChangeRangeTypes.Exact)
                {
                    // Sums only the range lengths (Value); the range starts (Key) play no part in
                    // the size.
                    long sizeChanged = sourceDescriptor.ChangeRanges.Sum(range => range.Value);

                    // A positive FreeSpaceExtraValue below the changed size replaces it as a lower
                    // figure. For example, ranges of 10 GB with an extra value of 4 GB count 4 GB.
                    if (sourceDescriptor.FreeSpaceExtraValue.HasValue
                        && sourceDescriptor.FreeSpaceExtraValue.Value > 0
                        && sourceDescriptor.FreeSpaceExtraValue.Value < sizeChanged)
                    {
                        Tracer.Info($"{sourceDescriptor.ChangeRangeType}: {sizeChanged}", typeof(Estimate), "StorageSpaceRequired");
                        Tracer.Info($"Adding FreeSpaceExtraValue: {sourceDescriptor.FreeSpaceExtraValue.Value}", typeof(Estimate), "StorageSpaceRequired");
                        sizeChanged = sourceDescriptor.FreeSpaceExtraValue.Value; 
                    }
                    else
                    {
                        Tracer.Info($"Adding {sourceDescriptor.ChangeRangeType}: {sizeChanged}", typeof(Estimate), "StorageSpaceRequired");
                    }

                    currentStorageSpaceRequired += sizeChanged;
                }
                else
                {
                    Tracer.Info($"Adding full backup size: {sourceDescriptor.SourceSize}", typeof(Estimate), "StorageSpaceRequired");
                    currentStorageSpaceRequired += sourceDescriptor.SourceSize;
                }
            }
            Tracer.Info($"Total size required = {currentStorageSpaceRequired}", typeof(Estimate), "StorageSpaceRequired");

            return currentStorageSpaceRequired;
        }

        /// <summary>
        /// Order matters: compression divides first, then the fixed margin is added, so the margin
        /// itself is never shrunk by the ratio.
        /// </summary>
        public static long StorageSpaceRequired(IEnumerable<ExtendedStoreSourceDescriptor> sourceDescriptors, bool lenient, bool adjustForComperssion, bool addLeeway)
        {
            long result = StorageSpaceRequired(sourceDescriptors, lenient);

            if (adjustForComperssion)
            {
                result = AdjustSpaceRequiredForCompression(result);
            }

            if (addLeeway)
            {
                result = AddLeewayToSpaceRequired(result);
            }

            return result;
        }


        /// <summary>
        /// Estimates the amount of free space that must exist for copying the list of files 
        /// </summary>
        /// <param name="files">The files to be copied</param>
        /// <param name="treatment">Whether the files should be copied as plain text or compressed</param>
        /// <returns>The space required to the involved operation to be considered valid</returns>
        public static long StorageSpaceRequired(IEnumerable<string> files, TreatmentType treatment)
        {
            // Unlike the descriptor overloads, this seed already includes the free-space margin,
            // so callers must not add leeway again.
            return files.Aggregate(
                SizeToBeLeftFreeOnTheTargetDrive,
                (current, file) => current + GetFileSize(file, treatment));
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Obtains the real storage space required for a file based on whether it has to be compressed or left as plaintext
        /// </summary>
        /// <param name="file">The file to be checked</param>
        /// <param name="treatment">Whether the file should be compressed or plaintext</param>
        /// <returns>The size of the file. Divided by the compression estimate if it is compressed. Untouched otherwise.</returns>
        private static long GetFileSize(string file, TreatmentType treatment)
        {
            // FileOp.GetFileSize is called with true whichever branch runs; only non-plaintext
            // treatments get the compression division.
            return IsPlaintext(treatment) ?
                FileOp.GetFileSize(file, true) :
                AdjustSizeForCompression(FileOp.GetFileSize(file, true));
        }

        private static long AdjustSizeForCompression(long size)
        {
            // Truncates toward zero, for example 10 / 1.5 = 6.67, which becomes 6.
            return (long) (size / CompressionRatioEstimate);
        }

        #endregion
    }
}
