namespace Lannoto.Providers.ControllersV7.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Collection of utility methods that manipulate the input enumerations to ensure uniqueness of their elements
    /// </summary>
    public class UniqueHelper
    {
        /// <summary>
        /// Takes a collection of current file names and returns a shortened, but still globally unique, list of names
        /// </summary>
        /// <param name="names">The full file names to shorten</param>
        /// <param name="minLength">The minimum length of the shortened names</param>
        /// <returns>A global-unique list of shortened names. Original names are the key, shortened names are the value</returns>
        public static IDictionary<string, string> ShortenNamesButKeepUnique(IEnumerable<string> names, int minLength = 3)
        {
            if (names == null)
            {
                return null;
            }

            var results = new Dictionary<string, string>();
            if (!names.Any())
            {
                return results;
            }

            var length = minLength;
            // Upper bound for the retry loop; beyond the longest name no further truncation can
            // separate duplicates.
            var longestName = names.Max(n => n.Length);

            // Because we use a length-based approach for the shortening, we use a set to remember the shortened names so far for O(1) insert, whereas a List.Contains would have resulted in O(N^2) operations for N input names
            var shortenedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            do
            {
                foreach (var name in names)
                {
                    // Names shorter than the current length are kept whole, e.g. "ab" stays "ab"
                    // at length 3.
                    var shortenedName = name.Substring(0, Math.Min(name.Length, length));
                    // Comparison ignores case, so "Abc" and "abc" count as the same shortened
                    // name.
                    if (shortenedNames.Add(shortenedName))
                    {
                        // Throws if the same input name appears twice, since Dictionary.Add
                        // rejects duplicate keys.
                        results.Add(name, shortenedName);
                    }
                    else
                    {
                        // This is a faster way to clean up everything and start from scratch with a larger minimum length
                        results.Clear();
                        shortenedNames.Clear();
                        // On any collision every name is truncated again one character longer,
                        // e.g. "report1" and "report2" collide at 3 and first differ at length 7.
                        length++;

                        // We have at least one duplicate, clear everything and start again
                        break;
                    }
                }
            }
            while (results.Count == 0 && length <= longestName);

            // The following will only ever happen if two of the inputs have the same content, ignoring case (i.e. names = [ "notname", "NotName" ]).
            if (results.Count == 0)
            {
                throw new ArgumentException("names");
            }

            return results;
        }
    }
}
