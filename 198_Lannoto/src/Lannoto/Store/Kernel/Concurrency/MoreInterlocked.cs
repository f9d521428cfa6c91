using System.Threading;
namespace Lannoto.Store.Kernel.Concurrency
{
    public static class MoreInterlocked
    {
        /// <summary>
        /// Raises location to value only if value is larger; e.g. location 5 and value 9 gives 9,
        /// while value 3 leaves 5.
        /// </summary>
        public static void ExchangeIfGreaterThan(this ref int location, int value)
        {
            for (var current = location; current < value;)
            {
                // If 'current' is greater then value, the exchange does not happen
                // and the current value is returned. If 'q1' is smaller then value
                // then if location is still the same as current then the exchange happens
                // and current is returned otherwise we continue the loop.
                var q1 = Interlocked.CompareExchange(ref location, value, current);
                if (q1 == current)
                    break;
                // Another thread changed location in between, so the loop retries with the newly
                // seen value, and stops once that is already at least value.
                current = q1;
            }
        }
    }
}
