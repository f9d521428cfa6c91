/*
 * Picks the smaller or larger of two values by a comparer, or by Comparer<T>.Default when none is
 * given; on a tie both Min and Max return the first argument.
 */
using System.Collections.Generic;

namespace Lannoto.Base.Utilities
{
    public class Maths
    {
        public static T Min<T>(T t1, T t2)
        {
            return Min(t1, t2, Comparer<T>.Default);
        }

        public static T Min<T>(T t1, T t2, IComparer<T> comparer)
        {
            return comparer.Compare(t1, t2) <= 0 ? t1 : t2;
        }

        public static T Max<T>(T t1, T t2)
        {
            return Max(t1, t2, Comparer<T>.Default);
        }

        public static T Max<T>(T t1, T t2, IComparer<T> comparer)
        {
            return comparer.Compare(t1, t2) >= 0 ? t1 : t2;
        }
    }
}
