/*
 * Compares a date with a nullable date, refusing to compare two values whose Kind differs.
 */
namespace Lannoto.Providers.Deduplication.Utils
{
	using System;

	public static class DateTimeComparer
	{
		#region Methods

		public static int CompareToWithKind(this DateTime value1, DateTime? value2)
		{
		    if (value2.HasValue)
		    {
		        if (value1.Kind != value2.Value.Kind)
		        {
		            throw new InvalidOperationException($"Cannot compare 2 dates with different kinds. Got {value1.Kind}, {value2.Value.Kind}");
		        }
		    }

            // A null value2 boxes to null, so CompareTo returns a positive result.
            return value1.CompareTo(value2);
		}

		#endregion
	}
}
