/*
 * Orders strings naturally by splitting both into alternating runs of digits and non-digits and
 * comparing the runs pairwise. Digit runs compare by numeric value, so "file2" comes before
 * "file10", where an ordinal comparison would put "file10" first.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Services.Agent.Worker.Helpers
{
    public class NaturalSort : IComparer<string>
    {
        /// <summary>
        /// Natural compare two stings, ex. 1 name 11 name 32 name
        /// </summary>
        public int Compare(string x, string y)
        {
            var lengthX = x.Length;
            var lengthY = y.Length;

            var positionX = 0;
            var positionY = 0;

            while (positionX < lengthX && positionY < lengthY)
            {
                var chunkX = x[positionX];
                var chunkY = y[positionY];

                // Each buffer is sized to its whole string, which guarantees a single run always
                // fits.
                var tempX = new char[lengthX];
                var tempY = new char[lengthY];


                var ipx = 0;
                var ipy = 0;

                // Collects characters while they match the first character's digit-or-not class,
                // stopping early at the end of the string.
                do
                {
                    tempX[ipx++] = chunkX;

                    positionX++;

                    if (positionX >= lengthX) break;
                    chunkX = x[positionX];
                }
                while (char.IsDigit(chunkX) == char.IsDigit(tempX[0]));

                do
                {
                    tempY[ipy++] = chunkY;

                    positionY++;

                    if (positionY >= lengthY) break;
                    chunkY = y[positionY];
                }
                while (char.IsDigit(chunkY) == char.IsDigit(tempY[0]));


                var stringX = new string(tempX, 0, ipx);
                var stringY = new string(tempY, 0, ipy);

                int result;

                // Only when both runs are digits is a numeric comparison tried. A digit run
                // against a text run, or two text runs, compares ordinally.
                if (char.IsDigit(tempX[0]) && char.IsDigit(tempY[0]))
                {
                    try
                    {
                        // Runs too long to fit in a long fail TryParse and fall back to ordinal
                        // comparison.
                        if (long.TryParse(stringX, out var longX) && long.TryParse(stringY, out var longY))
                        {
                            result = longX.CompareTo(longY);
                        }
                        else
                        {
                            result = string.Compare(stringX, stringY, StringComparison.Ordinal);
                        }
                    }
                    catch (Exception)
                    {
                        result = string.Compare(stringX, stringY, StringComparison.Ordinal);
                    }
                }
                else
                {
                    result = string.Compare(stringX, stringY, StringComparison.Ordinal);
                }

                if (result != 0)
                {
                    return result;
                }
            }

            // If every compared run was equal, the shorter string sorts first. For example, "02"
            // and "2" tie numerically, so "2" comes first by one character, and an empty string
            // sorts before any non-empty one.
            return lengthX - lengthY;
        }
    }
}
