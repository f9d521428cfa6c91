using System;

namespace Lannoto.Base.Utilities.Comparers
{
    /// <summary>
    /// Compares dotted client version strings ("7.1.4", "7.1.4.1234") part by part as numbers; a
    /// missing part counts as 0, so "7.1" equals "7.1.0.0".
    /// </summary>
    public static class VersionComparing
    {
        /// <summary>
        /// 1 when the second version is newer than the first, -1 when it is older, 0 when they are
        /// the same, and -2 when either is no dotted number and the two cannot be compared.
        /// </summary>
        public static int CompareTwoClientVersions(string firstVersion, string secondVersion)
        {
            string[] first = (firstVersion ?? string.Empty).Trim().Split('.');
            string[] second = (secondVersion ?? string.Empty).Trim().Split('.');

            for (int i = 0; i < Math.Max(first.Length, second.Length); i++)
            {
                long a = 0, b = 0;
                if ((i < first.Length && !long.TryParse(first[i], out a)) || (i < second.Length && !long.TryParse(second[i], out b)))
                {
                    return -2;
                }
                if (a != b)
                {
                    return b > a ? 1 : -1;
                }
            }

            return 0;
        }
    }
}
