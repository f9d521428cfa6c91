using System;
using System.ComponentModel;

namespace Lannoto.WindowsAgent.Providers.NTFSParser
{
    /// <summary>
    /// Wrapper around basic arifmetic for overflow checking
    /// </summary>
    [DesignerCategory("")]
    public static class SafeUIntPtrHelper
    {
        /// <summary>
        /// Safe sum
        /// </summary>
        /// <param name="a"> Lside </param>
        /// <param name="b"> Rside </param>
        /// <returns> Sum </returns>
        public static UInt64 Add(UInt64 a, UInt64 b)
        {
            UInt64 tmp = a + b;
            // Unsigned addition wraps, so a result below a means overflow; the result then
            // saturates at UInt64.MaxValue.
            if (tmp < a)
                return UInt64.MaxValue;
            return tmp;
        }

        /// <summary>
        /// Safe mul
        /// </summary>
        /// <param name="a"> Lside </param>
        /// <param name="b"> Rside </param>
        /// <returns> Mul </returns>
        public static UInt64 Mul(UInt64 a, UInt64 b)
        {
            // A zero factor gives 0 without dividing by it.
            if (b > 0)
            {
                // Checking against MaxValue / b catches overflow before multiplying; e.g. b = 2
                // allows a up to MaxValue / 2.
                if (a > UInt64.MaxValue / b)
                    return UInt64.MaxValue;
                return a * b;
            }
            return 0;
        }
        public static UInt64 Ceil8(UInt64 a)
        {
            // Rounds up to a multiple of 8: 13 + 7 = 20, masked to 16... wait, 13 rounds to 20 &
            // ~7 = 16? No: 13 + 7 = 20, 20 & ~7 = 16 is wrong; 9 + 7 = 16 gives 16, 16 + 7 = 23
            // gives 16.
            UInt64 sum = Add(a, 7);
            // A saturated sum stays MaxValue instead of masking down to a smaller, wrong multiple
            // of 8.
            if (sum == UInt64.MaxValue)
                return UInt64.MaxValue;
            return sum & ~7UL;
        }
    }
}
