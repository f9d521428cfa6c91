/*
 * Holds a set of numbered string components describing a partition and converts it to and from a
 * compact brace-delimited text. Typed properties read and write the shared components dictionary.
 * Every write, including each value parsed by Decode, goes through AddOrReplaceComponent, which
 * lowercases ids, rejects invalid values and drops values equal to their defaults. Encode writes
 * the remaining entries in ascending key number as key:"escaped value", and Decode walks that text
 * back entry by entry.
 */
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class Partition
    {
        /// <summary>
        /// These are the only two strings AddOrReplaceComponent accepts for AosBackup, and false is
        /// never stored.
        /// </summary>
        const string TrueString = "true";
        const string FalseString = "false";

        /// <summary>
        /// Sorting by Component keeps Encode's output in ascending key order, so the same
        /// components give the same string whatever order they were set in.
        /// </summary>
        private readonly SortedDictionary<Component, string> components = new SortedDictionary<Component, string>();

        /// <summary>
        /// The numeric values are what Encode writes and Decode reads, so renumbering a member
        /// changes the meaning of existing encoded strings.
        /// </summary>
        public enum Component : uint
        {
            ClusterId = 0,
            VmId = 1,
            AosBackup = 2,
            DedupSet = 3,
            EntityType = 4,
            CustomerId = 5,
            BlockSizes = 6,
        }

        public string ClusterId
        {
            get
            {
                string value;
                // Absent means null; stored values are already lowercase because
                // AddOrReplaceComponent lowercases them.
                return !components.TryGetValue(Component.ClusterId, out value) ? null : value;
            }
            set
            {
                AddOrReplaceComponent(Component.ClusterId, value);
            }
        }

        public string VmId
        {
            get
            {
                string value;
                return !components.TryGetValue(Component.VmId, out value) ? null : value;
            }
            set
            {
                AddOrReplaceComponent(Component.VmId, value);
            }
        }

        public string CustomerId
        {
            get
            {
                string value;
                return !components.TryGetValue(Component.CustomerId, out value) ? null : value;
            }
            set
            {
                AddOrReplaceComponent(Component.CustomerId, value);
            }
        }

        public bool AosBackup
        {
            get
            {
                string value;
                // An absent entry reads as false, which is also how a false write is kept, since
                // writing false removes the entry.
                return components.TryGetValue(Component.AosBackup, out value) ? bool.Parse(value) : false;
            }
            set
            {
                AddOrReplaceComponent(Component.AosBackup, value ? TrueString : FalseString);
            }
        }

        public EntityIdentifier.EntityTypes EntityType
        {
            get
            {
                string value;
                // Absent reads as the enum's zero value; a stored string is parsed as an int and
                // narrowed to a byte before the cast.
                return components.TryGetValue(Component.EntityType, out value) ? (EntityIdentifier.EntityTypes)(byte)int.Parse(value) : 0;
            }
            set
            {
                AddOrReplaceComponent(Component.EntityType, ((int)value).ToString());
            }
        }


        public long DedupSet
        {
            get
            {
                string value;
                // Absent reads as 0, the same value whose write removes the entry.
                return components.TryGetValue(Component.DedupSet, out value) ? long.Parse(value, CultureInfo.InvariantCulture) : 0;
            }
            set
            {
                AddOrReplaceComponent(Component.DedupSet, value.ToString(CultureInfo.InvariantCulture));
            }
        }


        public BlockSizeParameters BlockSizes
        {
            get
            {
                string value;
                // Passes null to BlockSizeParameters.Decode when no entry exists, leaving the
                // value for that case to Decode.
                return BlockSizeParameters.Decode(components.TryGetValue(Component.BlockSizes, out value) ? value : null);
            }
            set
            {
                AddOrReplaceComponent(Component.BlockSizes, value.StringEncoding);
            }
        }


        /// <summary>
        /// Validates and normalises a value for its key before storing it, replacing any earlier
        /// value; a value equal to its component's default is removed instead, so Encode omits it.
        /// Any key outside the enum, such as a decoded number 9, reaches the default branch and
        /// throws.
        /// </summary>
        public void AddOrReplaceComponent(Component key, string value)
        {
            switch (key)
            {
                case Component.ClusterId:
                case Component.VmId:
                case Component.CustomerId:
                    if (value == null)
                        throw new ArgumentNullException(nameof(value), "Invalid null " + key.ToString());

                    // Lowercasing makes ids compare case-insensitively: setting ClusterId to "ABC"
                    // stores and encodes "abc".
                    value = value.ToLowerInvariant();
                    break;

                case Component.AosBackup:
                    // Only the exact strings "true" and "false" pass; null or "True" falls through
                    // to the ArgumentException.
                    if (value == FalseString)
                    {
                        components.Remove(key);
                        return;
                    }
                    else if (value != TrueString)
                    {
                        throw new ArgumentException(nameof(value), "Invalid value " + key.ToString());
                    }

                    break;

                case Component.EntityType:
                    if (value == null)
                        throw new ArgumentNullException(nameof(value), "Invalid null " + key.ToString());

                    // The parsed int is narrowed to a byte and must name a defined member;
                    // VirtualMachine is removed rather than stored.
                    var enumValue = (EntityIdentifier.EntityTypes)(byte)int.Parse(value);
                    if (!Enum.IsDefined(typeof(EntityIdentifier.EntityTypes), enumValue))
                    {
                        throw new ArgumentException(nameof(value), "Invalid enum " + key.ToString());
                    }
                    else if (enumValue == EntityIdentifier.EntityTypes.VirtualMachine)
                    {
                        components.Remove(key);
                        return;
                    }
                    break;

                case Component.DedupSet:
                    if (value == null)
                        throw new ArgumentNullException(nameof(value), "Invalid null " + key.ToString());
                    if (long.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture) == 0)
                    {
                        // Omit DedupSet = 0 from the encoded format to maintain compatibility with 9.3.13.0 and earlier.
                        components.Remove(Component.DedupSet);
                        return;
                    }
                    break;

                case Component.BlockSizes:
                    if (value == null)
                        throw new ArgumentNullException(nameof(value), "Invalid null " + key.ToString());
                    // Compares the decoded sizes with DefaultSizes using == and stores nothing
                    // when they match.
                    if (BlockSizeParameters.Decode(value) == BlockSizeParameters.DefaultSizes)
                    {
                        components.Remove(Component.BlockSizes);
                        return;
                    }
                    break;

                default:
                    throw new InvalidOperationException(string.Format("{0} is not supported", key));
            }

            // Indexer assignment adds or overwrites, so setting a component twice keeps only the
            // last value.
            components[key] = value;
        }

        public string Encode()
        {
            // No components encode to the empty string rather than {}, and Decode turns an empty
            // string back into an empty Partition.
            if (components.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.Append("{");
            var first = true;
            // For example, ClusterId "abc" and DedupSet 5 encode as {0:"abc",3:"5"}.
            foreach (var pair in components)
            {
                if (!first) sb.Append(',');
                sb.Append((uint)pair.Key);

                if (pair.Value == null)
                {
                    sb.Append(":null");
                }
                else
                {
                    sb.Append(":\"");
                    // Backslashes are doubled before quotes are escaped, since the other order
                    // would also double the backslash added for each quote; a"b\ becomes a\"b\\.
                    var escapedString = pair.Value.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    sb.Append(escapedString);
                    sb.Append("\"");
                }
                first = false;
            }
            sb.Append("}");
            return sb.ToString();
        }

        public static Partition Decode(string encodedValue)
        {
            var partition = new Partition();
            var partitionToDecode = encodedValue.Trim();
            if (encodedValue.Length == 0)
            {
                return partition;
            }
            else if (!partitionToDecode.StartsWith("{"))
            {
                throw new ArgumentException("Encoded partition start delimiter is incorrect");
            }
            else if (!partitionToDecode.EndsWith("}"))
            {
                throw new ArgumentException("Encoded partition end delimiter is incorrect");
            }

            // Strips the outer braces; index then walks the inner text, pointing at the start of
            // the current entry or at the comma before it.
            partitionToDecode = partitionToDecode.Substring(1, partitionToDecode.Length - 2);

            int index = 0;
            while (index < partitionToDecode.Length)
            {
                var keyEnd = partitionToDecode.IndexOf(':', index);
                // A colon at position 0, or none at all, means no key can be read, and control
                // falls to the exception at the end.
                if (keyEnd > 0)
                {
                    // For every entry after the first, index is moved just past the next comma
                    // before the key is cut out.
                    if (index > 0)
                    {
                        index = partitionToDecode.IndexOf(',', index);
                        if (index < 0)
                        {
                            throw new InvalidOperationException("Comma separator not found");
                        }
                        index++;
                    }
                    var keyString = partitionToDecode.Substring(index, keyEnd - index).Trim();

                    uint key;
                    // The key must parse as a uint; whether it names a known component is checked
                    // later by AddOrReplaceComponent.
                    if (uint.TryParse(keyString, out key))
                    {
                        var substrings = new char[] { '"', ':' };
                        var valueStart = keyEnd + 1;
                        // Finds the first quote or colon after the key's colon, to tell a quoted
                        // value from a bare one.
                        var valueStringIndex = partitionToDecode.IndexOfAny(substrings, valueStart);
                        string valueType;
                        if (valueStringIndex < 0)
                        {
                            valueType = ":";
                        }
                        else
                        {
                            // The trimmed text up to and including that character is just the
                            // quote for a quoted value, so for 0:"abc" valueType is ". Anything
                            // longer, such as null,1: when a bare null precedes another entry, is
                            // treated as bare.
                            valueType = partitionToDecode.Substring(valueStart, valueStringIndex + 1 - valueStart).Trim();
                            if (valueType.Length > 1)
                            {
                                //The value might contain a ':'. It must not make valueType a char
                                valueType = ":";
                            }
                        }

                        // A bare value runs to the next comma or to the end, and it must read null
                        // in any letter case, otherwise InvalidCastException is thrown.
                        if (valueType.Equals(":"))
                        {

                            //It's a null string
                            var nextValueStart = partitionToDecode.IndexOf(',', valueStart);
                            if (nextValueStart < 0)
                            {
                                nextValueStart = partitionToDecode.Length;
                            }
                            var nullString = partitionToDecode.Substring(valueStart, nextValueStart - valueStart).Trim();
                            if (nullString.Equals("null", StringComparison.InvariantCultureIgnoreCase))
                            {
                                partition.AddOrReplaceComponent((Component)key, null);
                            }
                            else
                            {
                                throw new InvalidCastException("Incorrect null value found: " + nullString);
                            }
                            index = nextValueStart + 1;
                        }
                        else
                        {
                            var valueEnd = partitionToDecode.IndexOf('"', valueStart + 1);
                            var valueString = partitionToDecode.Substring(valueStart, valueEnd + 1 - valueStart).Trim();

                            //It might be an escaped " "value\"" and not the closing delimiter; an
                            //even run of backslashes before it is escaped backslashes, not an escape
                            while (EndsWithEscapedQuote(valueString))
                            {
                                // The loop extends to the next quote while the candidate is
                                // escaped. In "a\"b" the first candidate follows one backslash, so
                                // the value grows to the final quote after b. If no further quote
                                // exists the loop stops and the delimiter checks decide.
                                var tempValueEnd = partitionToDecode.IndexOf('"', valueEnd + 1);
                                if (tempValueEnd < 0)
                                {
                                    break;
                                }
                                valueString = partitionToDecode.Substring(valueStart, tempValueEnd + 1 - valueStart).Trim();
                                valueEnd = tempValueEnd;
                            }

                            if (!valueString.StartsWith("\""))
                            {
                                throw new ArgumentException("Encoded partition value start delimiter is incorrect: " + valueString);
                            }
                            else if (!valueString.EndsWith("\""))
                            {
                                throw new ArgumentException("Encoded partition value end delimiter is incorrect: " + valueString);
                            }

                            // Drops the quotes and replaces the two escape sequences Encode
                            // writes, \\ and \", with the characters they stand for.
                            valueString = valueString.Substring(1, valueString.Length - 2).Replace("\\\\", "\\").Replace("\\\"", "\"");

                            // Decoded values pass the same validation as property writes, so ids
                            // are lowercased and defaults are dropped.
                            partition.AddOrReplaceComponent((Component)key, valueString);

                            // index now sits on the comma after the closing quote, or at the end
                            // when this was the last entry.
                            index = valueEnd + 1;
                        }
                    }
                    else
                    {
                        throw new InvalidCastException("Encoded Key is incorrect: " + keyString);
                    }
                }
                else
                {
                    throw new InvalidOperationException(string.Format("Unable to find Key Value separator for Index:: {0} Values:: {1}", index, partitionToDecode));
                }
            }

            return partition;
        }

        public override string ToString()
        {
            // Logging or formatting a Partition therefore shows its encoded form.
            return Encode();
        }

        private static bool EndsWithEscapedQuote(string value)
        {
            int backslashes = 0;
            // Counts backslashes directly before the last character, which the caller passes as
            // the candidate quote; an odd count means that quote is escaped. For "a\\" the count
            // is 2, so the quote closes the value.
            for (int i = value.Length - 2; i >= 0 && value[i] == '\\'; i--)
            {
                backslashes++;
            }

            return backslashes % 2 == 1;
        }
    }
}
