/*
 * Identifies a page store by PPF id and frame size and precomputes MaxSegmentSize from the frame
 * size through Page.GetMaxSegmentSize.
 */
using System;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    internal sealed class PageStoreInfo: IEquatable<PageStoreInfo>
    {
        /// <summary>
        /// Frame addresses are 24-bit numbers, written as 3 bytes.
        /// </summary>
        public const int AddressByteCount = 3;

        public readonly int PpfId;
        public readonly int FrameSize;
        public readonly int MaxSegmentSize;

        /// <summary>
        /// The frame size defaults to 65536 when not given.
        /// </summary>
        public PageStoreInfo(int ppfId, int frameSize = 65536)
        {
            this.PpfId = ppfId;
            this.FrameSize = frameSize;
            this.MaxSegmentSize = Page.GetMaxSegmentSize(frameSize);
        }

        /// <summary>
        /// Equality and hashing use only PpfId and FrameSize; MaxSegmentSize is derived from
        /// FrameSize, so it adds nothing.
        /// </summary>
        public bool Equals(PageStoreInfo other) => other != null && this.PpfId == other.PpfId && this.FrameSize == other.FrameSize;

        public override bool Equals(object obj) => this.Equals(obj as PageStoreInfo);

        public override int GetHashCode() => HashCode.Combine(this.PpfId, this.FrameSize);
    }
}
