/*
 * Equality comparer that treats two volume bitmaps as equal when their compression algorithm,
 * format, bytes per bit and declared size match, ignoring the bits and the hash; one shared
 * instance is created lazily.
 */
namespace Lannoto.Providers.Snapshot.Operations
{
    using System.Collections.Generic;
    using Lannoto.Contracts.Data.DataStructures;
    using Lannoto.Contracts.Data.VSS;

    public class VolumeBitmapPropertiesComparer : IEqualityComparer<VolumeBitmap>
    {
        private static readonly object Locker = new object();
        private static VolumeBitmapPropertiesComparer internalInstance;

        public static VolumeBitmapPropertiesComparer Instance
        {
            get
            {
                // The outer null test skips locking once the instance exists; the inner test stops
                // two threads that both saw null from each creating one.
                if (internalInstance == null)
                {
                    lock (Locker)
                    {
                        if (internalInstance == null)
                        {
                            internalInstance = new VolumeBitmapPropertiesComparer();
                        }
                    }
                }
                return internalInstance;
            }
        }

        #region IEqualityComparer<VolumeBitmap> Members

        public bool Equals(VolumeBitmap x, VolumeBitmap y)
        {
            if (x == null && y == null)
            {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }

            // Bitmaps with different bits but the same four properties compare equal.
            return x.CompressionAlgo == y.CompressionAlgo
                   && x.Format == y.Format
                   && x.BytesPerBit == y.BytesPerBit
                   && x.SizeInBytes == y.SizeInBytes;
        }

        public int GetHashCode(VolumeBitmap obj)
        {
            // Hashes the same four properties that Equals compares, so equal bitmaps always hash
            // alike.
            return ObjectHash.CombineHashCodes(new[] { (int)obj.CompressionAlgo, (int)obj.Format, obj.BytesPerBit.GetHashCode(), obj.SizeInBytes });
        }

        #endregion
    }
}
