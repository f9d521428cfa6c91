/*
 * A byte range given by offset and length, with value equality over both fields and a hash built
 * from both.
 */
using System;
using System.Diagnostics;
using Lannoto.Contracts.Data.DataStructures;


namespace Lannoto.Providers.Snapshot.VssTracker.Data
{
    /// <summary>
    /// The debugger shows the range as "offset, length", and DebuggerStepThrough keeps the debugger
    /// from stepping into its members.
    /// </summary>
    [DebuggerDisplay("{Offset}, {Length}")]
    [DebuggerStepThrough]
    public struct VssTrackerRange
    {
        public readonly long Offset;
        public readonly long Length;

        public VssTrackerRange(long offset, long length)
        {
            Offset = offset;
            Length = length;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is VssTrackerRange))
            {
                return false;
            }

            return ((VssTrackerRange) obj).Offset == this.Offset && ((VssTrackerRange) obj).Length == this.Length;
        }

        /// <summary>
        /// The operators call Equals, which boxes the argument because it takes an object.
        /// </summary>
        public static bool operator ==(VssTrackerRange a, VssTrackerRange b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(VssTrackerRange a, VssTrackerRange b)
        {
            return !a.Equals(b);
        }

        public override int GetHashCode()
        {
            return ObjectHash.CombineHashCodes(this.Offset.GetHashCode(), this.Length.GetHashCode());
        }
    }
}
