namespace Lannoto.Contracts.Data.CBT
{
    using System;
    using System.Runtime.Serialization;
    using System.Text;
    using Lannoto.Contracts.Interfaces.Logging;

    /// <summary>
    ///     This holds the various timeout overrides for the Volume Bitmap Store
    /// </summary>
    /// <remarks>
    ///     These values are all overridable in the code via a registry key
    /// </remarks>
    [DataContract]
    public class VolumeBitmapStoreOverrides : ILoggable
    {
        /// <summary>
        ///     Maximum time to wait for uploading bitmaps to complete.
        /// </summary>
        [DataMember]
        public TimeSpan MaxUploadTime;

        /// <summary>
        ///     Maximum time to wait for merging bitmaps to complete.
        /// </summary>
        [DataMember]
        public TimeSpan MaxMergeTime;

        /// <summary>
        ///     Maximum time that a changeset bitmap can stay in memory.
        /// </summary>
        [DataMember]
        public TimeSpan MaxTimeSnapshotInMemory;

        /// <summary>
        ///     Maximum time that a bitmap can be left on disk after an unclean shutdown before being deleted.
        /// </summary>
        /// <remarks>
        /// All bitmaps should have been removed from disk when the backup job was deleted during the BackupCompleted
        /// callback.  However, if this fails to happen, some bitmaps may be left orphaned on disk.  This timeout
        /// will cause the bitmap store to delete those bitmaps if the creation date is older than this timeout.
        /// This cannot be performed by setting initial delete times, because the bitmap store does not know all
        /// the information at that time.
        /// </remarks>
        [DataMember]
        public TimeSpan MaxTimeBitmapOnDisk;

        /// <summary>
        /// Log all member fields to a string builder
        /// </summary>
        /// <param name="builder">Builder to log members to</param>
        public void LogTo(StringBuilder builder)
        {
            // The values use the default TimeSpan format, e.g. 01:30:00 for ninety minutes or
            // 2.00:00:00 for two days. The padding keeps the values lined up in one column.
            builder.AppendLine("\tMaxUploadTime:              " + this.MaxUploadTime.ToString());
            builder.AppendLine("\tMaxMergeTime:               " + this.MaxMergeTime.ToString());
            builder.AppendLine("\tMaxTimeSnapshotInMemory:    " + this.MaxTimeSnapshotInMemory.ToString());
            builder.AppendLine("\tMaxTimeBitmapOnDisk:        " + this.MaxTimeBitmapOnDisk.ToString());
        }
    }
}
