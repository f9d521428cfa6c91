/*
 * Holds the state for adding one volume snapshot's bitmap: the snapshot detail, an error flag, and
 * an event that starts unsignaled so waiting threads block until it is set.
 */
using System.Collections.Concurrent;
using System.Threading;

using Lannoto.Contracts.Data.VSS;


namespace Lannoto.Providers.Snapshot.Store
{
    internal class VolumeBitmapAddDetails
    {
        public VolumeSnapshotDetail VolumeSnaphotDetail;

        public bool ErrorOccured = false;

        public ManualResetEvent ManualResetEvent = new ManualResetEvent(false);


        public VolumeBitmapAddDetails(VolumeSnapshotDetail detail)
        {
            this.VolumeSnaphotDetail = detail;
        }
    }
}
