/*
 * Immutable key identifying one frame within one PPF, with equality and hashing over both fields
 * so it can key dictionaries and sets. Ordering sorts by PPF id, then by frame number, and null
 * sorts before any key.
 */
using System;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    public sealed class PpfFrameKey : IEquatable<PpfFrameKey>, IComparable<PpfFrameKey>
    {
        public readonly int PpfId;

        public readonly uint FrameNumber;

        public PpfFrameKey(int ppfId, uint frameNumber)
        {
            PpfId = ppfId;
            FrameNumber = frameNumber;
        }

        public int CompareTo(PpfFrameKey other)
        {
            if (other == null)
            {
                return 1;
            }

            var idCompare = PpfId - other.PpfId;
            return (idCompare != 0) ? idCompare : unchecked((int)(FrameNumber - other.FrameNumber));
        }

        public override string ToString() => $"Frame {FrameNumber} of PPF {PpfId}";

        public override bool Equals(object obj) => Equals(obj as PpfFrameKey);

        public bool Equals(PpfFrameKey other) => other != null && PpfId == other.PpfId && FrameNumber == other.FrameNumber;

        public override int GetHashCode() => HashCode.Combine(PpfId, FrameNumber);

        public static int Compare(PpfFrameKey x, PpfFrameKey y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            // A null x only reaches this check when y is non-null, because equal references
            // already returned 0 above; so null sorts first.
            if (x == null)
            {
                return -1;
            }

            return x.CompareTo(y);
        }
    }
}
