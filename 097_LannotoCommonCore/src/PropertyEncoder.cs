/*
 * Turns the pairs of an IPropertyProvider into one escaped string and back. Decode runs Parse,
 * lets the caller's factory choose the object from the parsed dictionary, then hands that same
 * dictionary to SetProperties, so the factory sees every pair before the object is filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lannoto.Common.Core
{
    /// <summary>
    /// Encodes the pairs of an <see cref="IPropertyProvider"/> as one string "key=value;key=value",
    /// keys in ordinal order so equal pairs give equal strings; '\', ';' and '=' are escaped with '\'.
    /// </summary>
    public static class PropertyEncoder
    {
        public static string Encode(IPropertyProvider provider)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));

            // A null key or value is written as an empty string, so it decodes as "" and not null.
            // Example: pairs b="x;y" and a="1" give "a=1;b=x\;y".
            return string.Join(";", provider.GetProperties()
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => Escape(pair.Key) + "=" + Escape(pair.Value)));
        }

        /// <summary>
        /// Parses the pairs, lets <paramref name="create"/> make the right object from them and fills
        /// it in through <see cref="IPropertyProvider.SetProperties"/>.
        /// </summary>
        public static T Decode<T>(string encoded, Func<IDictionary<string, string>, T> create) where T : IPropertyProvider
        {
            var pairs = Parse(encoded);
            T result = create(pairs);
            result.SetProperties(pairs);
            return result;
        }

        private static IDictionary<string, string> Parse(string encoded)
        {
            if (encoded == null)
                throw new ArgumentNullException(nameof(encoded));

            var pairs = new Dictionary<string, string>();
            var current = new StringBuilder();
            string key = null;
            // One step past the end reads a virtual ';' so the last pair is stored without a
            // trailing separator. A backslash takes the next character literally, except as the
            // last character, where it is kept as itself.
            for (int i = 0; i <= encoded.Length; i++)
            {
                char c = i < encoded.Length ? encoded[i] : ';';
                if (c == '\\' && i + 1 < encoded.Length)
                {
                    current.Append(encoded[++i]);
                }
                else if (c == '=' && key == null)
                {
                    // Only the first unescaped '=' ends the key; later ones become part of the
                    // value, so "a=b=c" gives a="b=c".
                    key = current.ToString();
                    current.Clear();
                }
                else if (c == ';')
                {
                    // A later duplicate key overwrites an earlier one. Empty segments, as in
                    // "a=1;;b=2", and an empty input are skipped. A segment with text but no '='
                    // throws FormatException.
                    if (key != null)
                        pairs[key] = current.ToString();
                    else if (current.Length > 0)
                        throw new FormatException($"Property without '=' in \"{encoded}\"");
                    key = null;
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            return pairs;
        }

        private static string Escape(string text)
        {
            return (text ?? string.Empty).Replace("\\", "\\\\").Replace(";", "\\;").Replace("=", "\\=");
        }
    }
}
