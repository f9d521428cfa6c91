using System;
using Lannoto.Providers.Snapshot.VssTracker.Data;

namespace Lannoto.Providers.Snapshot.VssTracker.Providers
{
	internal sealed partial class VssTracker
	{
		/// <summary>
		/// One bit per block of the volume, set where the block changed between the two snapshots.
		/// The first call asks the tracker for the size, the second fills the buffer.
		/// </summary>
		public unsafe byte[] VolumeChangesBitmap()
		{
			UInt64 size = 0;
			var errorCode = NativeMethods.VssTrackerGetDiffBitmap(handle, null, ref size);
			if (errorCode != VssTrackerErrorCode.Ok && errorCode != VssTrackerErrorCode.BufferIsNull && errorCode != VssTrackerErrorCode.BufferTooSmall)
				throw new VssTrackerException(errorCode);

			byte[] bitmap = new byte[size];
			fixed (byte* data = bitmap)
			{
				errorCode = NativeMethods.VssTrackerGetDiffBitmap(handle, data, ref size);
			}

			if (errorCode != VssTrackerErrorCode.Ok)
				throw new VssTrackerException(errorCode);

			Array.Resize(ref bitmap, (int)size);
			return bitmap;
		}
	}
}
