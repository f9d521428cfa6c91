/*
 * Walks both strings together, comparing other characters one at a time by code value and each
 * pair of digit runs as whole numbers, without parsing them.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.ErrorReport.Helpers
{
    /// <summary>
    /// Compares strings with runs of digits taken by value, so "vm2" sorts before "vm10".
    /// </summary>
    public class NaturalSort : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    // Leading zeros are dropped. The longer run is then the larger, and runs of
                    // equal length compare ordinally, so "2" sorts before "10" at any digit count,
                    // and "007" ties with "7".
                    string a = x.Substring(si, i - si).TrimStart('0'), b = y.Substring(sj, j - sj).TrimStart('0');
                    int c = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                    if (c != 0) return c;
                }
                else
                {
                    int c = x[i].CompareTo(y[j]);
                    if (c != 0) return c;
                    i++;
                    j++;
                }
            }

            // Once one string runs out, the one with more characters left sorts after, so "vm"
            // comes before "vm2".
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
