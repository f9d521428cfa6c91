using System.Collections;
using System.Collections.Generic;
using Lannoto.Store.Contracts.Intervals;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// Enumerates the used frames, the gaps between the free or reserved intervals it is given
    /// (highest first), also from the end of the file towards its start. Frame numbers span the
    /// 24-bit address range.
    /// </summary>
    internal sealed class UsedFrameEnumerator : IEnumerator<UInt32ClosedInterval>
    {
        private const ulong FrameCount = 1UL << (PageStoreInfo.AddressByteCount * 8);

        private readonly IEnumerator<UInt32ClosedInterval> _used;

        public UsedFrameEnumerator(IEnumerator<UInt32ClosedInterval> reservedOrFreeFrames)
        {
            var used = new List<UInt32ClosedInterval>();
            var above = FrameCount;
            using (reservedOrFreeFrames)
            {
                while (reservedOrFreeFrames.MoveNext())
                {
                    var interval = reservedOrFreeFrames.Current;
                    if ((ulong)interval.Right + 1 < above)
                    {
                        used.Add(new UInt32ClosedInterval(interval.Right + 1, (uint)(above - 1)));
                    }

                    above = interval.Left;
                }
            }

            if (above > 0)
            {
                used.Add(new UInt32ClosedInterval(0, (uint)(above - 1)));
            }

            _used = used.GetEnumerator();
        }

        public UInt32ClosedInterval Current => _used.Current;

        object IEnumerator.Current => Current;

        public bool MoveNext() => _used.MoveNext();

        public void Reset() => _used.Reset();

        public void Dispose() => _used.Dispose();
    }
}
