/*
 * Bridges the snapshot provider to the VSS tracker. It builds a whole-volume change bitmap between
 * two snapshots, reads a file's system identifier as JSON, and turns a stored volume bitmap plus a
 * file path into sorted changed byte ranges. The JSON identifier returned for a file is what a
 * later change calculation receives as the previous identifier. Each public operation logs its
 * failure and rethrows a plain Exception carrying only a short hint code, without the original as
 * an inner exception.
 */
namespace Lannoto.Providers.Snapshot.Pelvevia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Security;
    using Lannoto.Base.IO;
    using Lannoto.Base.Utilities;
    using Lannoto.Base.Streams;
    using Lannoto.Contracts.Data.VSS;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.VSS;
    using Lannoto.Providers.Snapshot.VssTracker.Data;
    using Lannoto.Providers.Snapshot.VssTracker.Interfaces;
    using Lannoto.Providers.Snapshot.VssTracker.Providers;
    using Microsoft.Win32.SafeHandles;

    public class VolumeBitmapManager : IVolumeBitmapManager
    {
        private readonly IVssTrackerProvider vssTrackerFactory;

        public VolumeBitmapManager(IVssTrackerProvider vssTrackerFactory)
        {
            this.vssTrackerFactory = vssTrackerFactory;
        }

        #region IVolumeBitmapManager

        public byte[] BuildVolumeBitmap(VolumeSnapshotDetail volumeSnaphot, ulong bitBlockSize, ILogProvider logger)
        {
            try
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), 
                    "Current volume snapshot id:  " + volumeSnaphot.SystemId);
                logger.Trace(this, MethodInfo.GetCurrentMethod(), 
                    "Previous volume snapshot id: " + (volumeSnaphot.PreviousVolumeSnapshot?.SystemId));
                Guid vssTo = Guid.Parse(volumeSnaphot.SystemId);
                // PreviousVolumeSnapshot must be set and both ids must parse as GUIDs; a null
                // previous snapshot or a bad id ends in the catch below like any other failure.
                Guid vssFrom = Guid.Parse(volumeSnaphot.PreviousVolumeSnapshot.SystemId);
                VssTrackerBlockSize blockSize = ConvertBitBlockSize(bitBlockSize);
                // The tracker is disposed as soon as the bitmap array is returned.
                using (IVssTracker vssTracker = vssTrackerFactory.CreateVssTracker(vssFrom, vssTo, blockSize))
                {
                    return vssTracker.VolumeChangesBitmap();
                }
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Failed building volume bitmap", ex);
                var helpPageTargetHint = "ALTERR_VBM_001";
                // The caller sees only the hint code; the cause survives only in the trace log.
                throw new Exception(helpPageTargetHint);
            }
        }

        public string GetFileSystemId(string vssFilePath, ILogProvider logger)
        {
            try
            {
                // Shared read/write access lets the file be opened even while another handle has
                // it open for writing.
                using (SafeFileHandle file = FileOp.Open(
                    vssFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite,
                    FileOp.FileAttrib.OpenNoRecall | FileOp.FileAttrib.OpenReparseFollowSymlink))
                {
                    SystemFileIdentifier prevFileId = NativeMethods.GetFileIdentifier(file);
                    // The identifier is serialized to JSON so it can be kept as a string and
                    // deserialized back in CalculateCbtChanges.
                    string fileIdString = SafeJsonSerializer.SerializeToString(prevFileId);
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), 
                        $"File id:          {fileIdString} ({vssFilePath})");
                    return fileIdString;
                }
            }
            catch (Exception ex)
            {
                logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), 
                    "Failed get file system id for " + vssFilePath, ex);
                var helpPageTargetHint = "ALTERR_VBM_002";
                throw new Exception(helpPageTargetHint);
            }
        }

        public SortedList<long, long> CalculateCbtChanges(string vssFilePath,
                                                          string currentVolumeSnapshotId,
                                                          VolumeBitmap bitmap,
                                                          string prevFileSystemId,
                                                          out string currentFileSystemId,
                                                          ILogProvider logger)
        {
            try
            {
                Guid vssSnapshotId = Guid.Parse(currentVolumeSnapshotId);
                // Granularity comes from the bitmap's own BytesPerBit, so a bitmap stored with a
                // size outside VssTrackerBlockSize fails here.
                VssTrackerBlockSize blockSize = ConvertBitBlockSize(bitmap.BytesPerBit);
                // A failure inside GetFileSystemId is rethrown with ALTERR_VBM_002 and then
                // wrapped again by this method's catch, so callers see ALTERR_VBM_003.
                currentFileSystemId = GetFileSystemId(vssFilePath, logger);
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Previous file id: " + prevFileSystemId);
                // The previous identifier must be JSON in the form GetFileSystemId produces.
                var prevFileId = SafeJsonSerializer.DeserializeFromString<SystemFileIdentifier>(prevFileSystemId);
                IVssFileCbtProvider vssFileCbtProvider =
                    vssTrackerFactory.CreateVssFileCbtProvider(vssSnapshotId,
                                                               bitmap.Bits,
                                                               blockSize);
                string deviceRoot;
                string filePath;
                try
                {
                    // Only the relative part is passed to FileChanges; the device root is used
                    // just for logging.
                    NativeMethods.SplitVssFilePath(vssSnapshotId, vssFilePath, out deviceRoot, out filePath);
                }
                catch (Exception)
                {
                    LogProviderExtension.Trace(logger, this, MethodInfo.GetCurrentMethod(), "Failed to split path: " + (vssFilePath ?? "<null>"));
                    // Rethrows with its stack intact after logging the path, and the outer catch
                    // then converts it.
                    throw;
                }
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Device root:      " + deviceRoot);
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Relative path:    " + filePath);
                var sortedOutput = new SortedList<long, long>();
                foreach (VssTrackerRange vssFileRange in vssFileCbtProvider.FileChanges(filePath, prevFileId))
                {
                    // Keyed by offset, so ranges come out in ascending order; a repeated offset
                    // makes Add throw, which also ends in ALTERR_VBM_003.
                    sortedOutput.Add(vssFileRange.Offset, vssFileRange.Length);
                }
                logger.Trace(this, MethodInfo.GetCurrentMethod(), $"{sortedOutput.Count} change ranges");
                return sortedOutput;
            }
            catch (Exception ex)
            {
                logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), "Failed to calculate CBT changes for " + vssFilePath, ex);
                var helpPageTargetHint = "ALTERR_VBM_003";
                throw new Exception(helpPageTargetHint);
            }
        }

        #endregion

        /// <summary>
        /// Accepts only byte counts defined in VssTrackerBlockSize: 16384 becomes K16, while 8192
        /// throws ArgumentException.
        /// </summary>
        public static VssTrackerBlockSize ConvertBitBlockSize(ulong bitBlockSize)
        {
            if (!Enum.IsDefined(typeof(VssTrackerBlockSize), bitBlockSize))
            {
                throw new ArgumentException($"Illegal bit-block-size {bitBlockSize}", nameof(bitBlockSize));
            }
            return (VssTrackerBlockSize)Enum.ToObject(typeof(VssTrackerBlockSize), bitBlockSize);
        }
    }
}
