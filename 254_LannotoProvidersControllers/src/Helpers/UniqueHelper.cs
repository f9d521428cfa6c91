using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Providers.Controllers.Helpers
{
    public class UniqueHelper
    {
        /// <summary>
        /// Given a set of names, tries to shorten them starting from the specified <paramref name="minLength"/> keeping unique results
        /// </summary>
        /// <returns>A dictionary mapping the original name to the unique name</returns>
        public static IDictionary<string, string> ShortenNamesButKeepUnique(IEnumerable<string> names, int minLength = 3)
        {
            if (names == null)
            {
                return null;
            }
            var uniqueNames = new Dictionary<string, string>();
            if (!names.Any())
            {
                // empty result
                return uniqueNames;
            }
            int currentLength = minLength;
            // Names at least as long as the final length are cut and shorter ones are kept whole;
            // the loop stops once the length passes the longest name.
            int maxLength = names.Max(n => n.Length);
            // Comparison ignores case, so "Alpha" and "ALPHA" count as a clash at every length;
            // they can never be separated and end in ArgumentException.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            do
            {
                foreach (var originalName in names)
                {
                    // trim the string to current length
                    string currName = originalName.Substring(0, Math.Min(originalName.Length, currentLength));
                    // A single clash discards the whole pass and retries every name one character
                    // longer, e.g. "abcd","abce" at 3 clash and succeed at 4.
                    if (seen.Add(currName)) // ignore case for possible incompatibilities with cloud drive names
                    {
                        // Dictionary.Add throws if the input holds the same name twice with
                        // identical case.
                        uniqueNames.Add(originalName, currName);
                    }
                    else
                    {
                        // conflict. increase the currentLength and try again
                        uniqueNames.Clear();
                        seen.Clear();
                        currentLength++;
                        break; // break out of the inner foreach
                    }
                }
                // so long as we have no items and _still_ haven't reached the max length, keep at it
            } while (uniqueNames.Count == 0 && currentLength <= maxLength);
            if (uniqueNames.Count == 0)
            {
                throw new ArgumentException(nameof(names));
            }
            return uniqueNames;

        }
    }
}
