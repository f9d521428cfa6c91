/*
 * Describes one combined-bitmap calculation between a "from" and a "to" snapshot, and compares
 * such requests by their four snapshot IDs only. A request counts as finished once a result bitmap
 * is set or the error flag is raised. Its event starts unsignaled, so waiting threads block until
 * the event is set. The comparer treats requests with the same IDs, in any letter case, as one,
 * whatever their result, error or finish time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.VSS;


namespace Lannoto.Providers.Snapshot.Store
{
    internal class VolumeBitmapCalculateCombinedDetails
    {
        public readonly string FromSetSnapshotSystemId;
        public readonly string ToSetSnapshotSystemId;
        public readonly string FromVolumeSnaphotSystemId;
        public readonly string ToVolumeSnaphotSystemId;

        public DateTime FinishTime;


        public bool ErrorOccured = false;

        public VolumeBitmap VolumeBitmap;

        /// <summary>
        /// True as soon as a bitmap has been assigned or ErrorOccured is set; either outcome on its
        /// own is enough.
        /// </summary>
        public bool ProcessingFinished
		{
			get
			{
				return this.VolumeBitmap != null || this.ErrorOccured;
			}
		}

        public ManualResetEvent ManualResetEvent = new ManualResetEvent(false);


		public VolumeBitmapCalculateCombinedDetails(string fromSetSnapshotSystemId, string toSetSnapshotSystemId, string fromVolumeSnaphotSystemId, string toVolumeSnaphotSystemId)
		{
			this.FromSetSnapshotSystemId = fromSetSnapshotSystemId;
			this.ToSetSnapshotSystemId = toSetSnapshotSystemId;
            this.FromVolumeSnaphotSystemId = fromVolumeSnaphotSystemId;
            this.ToVolumeSnaphotSystemId = toVolumeSnaphotSystemId;
		}
    }


    internal class VolumeBitmapCalculateCombinedDetailsComparer : IEqualityComparer<VolumeBitmapCalculateCombinedDetails>
    {
        /// <summary>
        /// One shared comparer, created on first use; Lazy's default mode makes that creation
        /// thread-safe.
        /// </summary>
        private static readonly Lazy<VolumeBitmapCalculateCombinedDetailsComparer> InternalInstance = new Lazy<VolumeBitmapCalculateCombinedDetailsComparer>(() =>
        {
            return new VolumeBitmapCalculateCombinedDetailsComparer();
        });


        public static VolumeBitmapCalculateCombinedDetailsComparer Instance
        {
            get { return InternalInstance.Value; }
        }


        public bool Equals(VolumeBitmapCalculateCombinedDetails x, VolumeBitmapCalculateCombinedDetails y)
        {
            // Ignore finishTime.
            if (x == null && y == null) return true;
            if (x == null || y == null) return false;
            // The From IDs must be non-null, since their instance Equals is called; the static
            // string.Equals used for the To IDs treats two nulls as equal.
            return x.FromSetSnapshotSystemId.Equals(y.FromSetSnapshotSystemId, StringComparison.OrdinalIgnoreCase) && x.FromVolumeSnaphotSystemId.Equals(y.FromVolumeSnaphotSystemId, StringComparison.OrdinalIgnoreCase)
                // toSetSnapshotId or tovolumeSnapshotId can be null
                && (string.Equals(x.ToSetSnapshotSystemId, y.ToSetSnapshotSystemId, StringComparison.OrdinalIgnoreCase) && string.Equals(x.ToVolumeSnaphotSystemId, y.ToVolumeSnaphotSystemId, StringComparison.OrdinalIgnoreCase));
        }

        public int GetHashCode(VolumeBitmapCalculateCombinedDetails obj)
        {
            // Null or empty To IDs hash to 0, so requests that differ only by null versus empty To
            // IDs share a hash while Equals still tells them apart.
            return ObjectHash.CombineHashCodes(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.FromSetSnapshotSystemId),
                                               StringComparer.OrdinalIgnoreCase.GetHashCode(obj.FromVolumeSnaphotSystemId),
                                               string.IsNullOrEmpty(obj.ToSetSnapshotSystemId) ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.ToSetSnapshotSystemId),
                                               string.IsNullOrEmpty(obj.ToVolumeSnaphotSystemId) ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.ToVolumeSnaphotSystemId));
        }
    }
}
