/*
 * Immutable offset and length pair with value equality over both fields, so ranges compare and
 * hash by content.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Cbt
{
	using System.Diagnostics;

	[DebuggerDisplay("{Offset}, {Length}")]
	[DebuggerStepThrough]
	public struct VssTrackerRange
	{
		public readonly long Offset;

		public readonly long Length;

		public VssTrackerRange(long offset, long length)
		{
			this.Offset = offset;
			this.Length = length;
		}

		public override bool Equals(object obj)
		{
			// A null or any other type is unequal, so the cast below cannot fail.
			if (!(obj is VssTrackerRange))
			{
				return false;
			}

			VssTrackerRange other = ((VssTrackerRange)obj);
			return other.Offset == this.Offset && other.Length == this.Length;
		}

		public static bool operator ==(VssTrackerRange a, VssTrackerRange b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(VssTrackerRange a, VssTrackerRange b)
		{
			return !(a.Equals(b));
		}

		public override int GetHashCode()
		{
			// Both fields feed the hash, so ranges that Equals treats as equal also hash alike.
			return ObjectHash.CombineHashCodes(this.Offset.GetHashCode(), this.Length.GetHashCode());
		}
	}
}
