using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// A set of components that partition a realm, encodable as a string.
    /// </summary>
    public class Partition
    {
        /// <summary>
        /// The list of valid components for a Partition.
        /// </summary>
        public enum Component : uint
        {
            /// <summary>
            /// The cluster identification.
            /// </summary>
            ClusterId = 0,

            /// <summary>
            /// The machine identifier - this can be physical machine identifier or virtual machine identifier.
            /// </summary>
            VmId = 1,

            /// <summary>
            /// The dedup set.
            /// </summary>
            DedupSet = 3,

            /// <summary>
            /// The customer identification.
            /// </summary>
            CustomerId = 5,

            /// <summary>
            /// The key group identification.
            /// </summary>
            KeyGroupId = 6,

            /// <summary>
            /// The particular realm location. Supported by Backup-AsO.
            /// </summary>
            TargetLocation = 7,

            /// <summary>
            /// The hash and salt of the partition.
            /// </summary>
            HashAndSalt = 2
        }

        /// <summary>
        /// The location that this partition is in. Supported by Backup-AsO.
        /// </summary>
        public enum TargetLocations : uint
        {
            /// <summary>
            /// The backup's primary location.
            /// </summary>
            Primary = 0,

            /// <summary>
            /// The location is the backup's replica set is on a machine on the same local network.
            /// </summary>
            SecondaryLocal = 1,

            /// <summary>
            /// The location is the backup's replica set is not on the machine's local network.
            /// </summary>
            SecondaryRemote = 2,
            None = 3
        }

        /// <summary>
        /// Gets or sets whether this partition is in the Primary or a Secondary.
        /// </summary>
        public TargetLocations TargetLocation
        {
            get
            {
                // An absent TargetLocation component means Primary, because the setter removes the
                // component instead of storing "Primary".
                if (!components.TryGetValue(Component.TargetLocation, out string value))
                {
                    return TargetLocations.Primary;
                }

                // Values are stored by enum name (e.g. "SecondaryRemote"), so parsing by name
                // round-trips what the setter wrote.
                return (TargetLocations)Enum.Parse(typeof(TargetLocations), value);
            }

            set
            {
                AddOrReplaceComponent(Component.TargetLocation, value);
            }
        }

        /// <summary>
        /// Gets or sets the cluster identification.
        /// </summary>
        public string ClusterId
        {
            get
            {
                if (!components.TryGetValue(Component.ClusterId, out string value))
                {
                    return null;
                }

                return value;
            }

            set
            {
                AddOrReplaceComponent(Component.ClusterId, value);
            }
        }

        /// <summary>
        /// Gets or sets the machine identifier - this can be physical machine identifier or virtual machine identifier.
        /// </summary>
        public string VmId
        {
            get
            {
                if (!components.TryGetValue(Component.VmId, out string value))
                {
                    return null;
                }

                return value;
            }

            set
            {
                AddOrReplaceComponent(Component.VmId, value);
            }
        }

        /// <summary>
        /// Gets or sets the customer identification.
        /// </summary>
        public string CustomerId
        {
            get
            {
                if (!components.TryGetValue(Component.CustomerId, out string value))
                {
                    return null;
                }

                return value;
            }

            set
            {
                AddOrReplaceComponent(Component.CustomerId, value);
            }
        }

        /// <summary>
        /// Gets or sets the key group id.
        /// </summary>
        public string KeyGroupId
        {
            get
            {
                if (!components.TryGetValue(Component.KeyGroupId, out string value))
                {
                    return null;
                }

                return value;
            }

            set
            {
                AddOrReplaceComponent(Component.KeyGroupId, value);
            }
        }

        /// <summary>
        /// Gets or sets the DedupSet number. This is used when we want objects to be deduped but have completely independent realms.
        /// A DedupeSet value of null means deduplicate within this realm only, dedup test null and never explicitly set this value.
        /// Having a value means that multiple realm selectors should be treated as one when doing object dedup. When this is necessary
        /// This value should be generated by using DateTime.UTCNow.GetTicks();
        /// </summary>
        public long? DedupSet
        {
            get
            {
                if (!components.TryGetValue(Component.DedupSet, out string value) || value == null)
                {
                    return null;
                }
                // The value was written with long.ToString(), so a hand-edited encoded partition
                // holding a non-number throws FormatException here.
                return long.Parse(value);
            }

            set
            {
                // Assigning null throws InvalidOperationException from value.Value; use
                // TryRemoveComponent to clear the dedup set.
                AddOrReplaceComponent(Component.DedupSet, value.Value);
            }
        }

        /// <summary>
        /// Sorted by component number so Encode always emits keys in ascending order, e.g.
        /// {0:"bay",1:"21"} whatever order they were set in. The encoded string feeds the realm
        /// selector hash, so a stable order matters.
        /// </summary>
        private readonly SortedDictionary<Partition.Component, string> components = new SortedDictionary<Partition.Component, string>();

        /// <summary>
        /// Adds or replaces a particular partition component with the specified Key and corresponding Value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void AddOrReplaceComponent(Partition.Component key, Partition.TargetLocations value)
        {
            AddOrReplaceComponent(key, value.ToString());
        }

        /// <summary>
        /// Adds or replaces a particular partition component with the specified Key and corresponding Value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void AddOrReplaceComponent(Partition.Component key, long value)
        {
            AddOrReplaceComponent(key, value.ToString());
        }

        /// <summary>
        /// Adds or replaces a particular partition component with the specified Key and corresponding Value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void AddOrReplaceComponent(Component key, string value)
        {
            switch (key)
            {
                // String identifiers must not be null and are lower-cased, so "BAY" and "bay"
                // encode to the same partition.
                case Component.ClusterId:
                case Component.VmId:
                case Component.CustomerId:
                case Component.KeyGroupId:
                    if (value == null)
                    {
                        throw new ArgumentNullException(nameof(value), "Invalid null for : " + key.ToString());
                    }
                    value = value.ToLowerInvariant();
                    // After validation these fall through to the shared store step.
                    goto case Component.DedupSet;

                case Component.TargetLocation:
                    // Primary is the default, so it is removed rather than stored; this keeps the
                    // encoding of a primary partition identical to one that never set a location.
                    if (value == null || value == TargetLocations.Primary.ToString())
                    {
                        // Default setting, TargetLocation should not be set in the encoded partition.
                        components.Remove(key);
                        return;
                    }
                    goto case Component.DedupSet;

                // DedupSet is stored as given, including null, which is then encoded as the
                // literal null.
                case Component.DedupSet:
                    components[key] = value;
                    break;

                default:
                    // Unlisted numbers such as 2 or 4 reach here, so decoding a partition with an
                    // unknown key also throws.
                    throw new InvalidOperationException($"{key} is not supported");
            }
        }

        /// <summary>
        /// Try to remove a particular partition component.
        /// </summary>
        /// <param name="key">The key.</param>
        public bool TryRemoveComponent(Component key)
        {
            return components.Remove(key);
        }

        /// <summary>
        /// Encodes as a string the partition 
        /// For example:
        ///  { 0:"bay", 1:"21" } .
        /// </summary>
        /// <returns>The encoded string</returns>
        public string Encode()
        {
            // An empty partition encodes as an empty string rather than "{}", and Decode turns an
            // empty string back into an empty partition.
            if (components.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            const char componentSeparator = ':';
            const char keyValueSeparator = ',';
            sb.Append("{");
            bool firstParam = true;
            foreach (KeyValuePair<Partition.Component, string> component in components)
            {
                if (!firstParam)
                {
                    sb.Append(keyValueSeparator);
                }
                sb.Append((uint)component.Key);
                if (component.Value == null)
                {
                    sb.Append(componentSeparator + "null");
                }
                else
                {
                    sb.Append(componentSeparator + "\"");
                    // Backslash is escaped before the quote; reversing the order would double the
                    // backslash added for each quote.
                    string value = component.Value.Replace(@"\", @"\\").Replace("\"", "\\\"");
                    sb.Append(value);
                    sb.Append("\"");
                }
                firstParam = false;
            }
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Converts the partition to a string representation.
        /// </summary>
        /// <returns>
        /// A string that represents this partition object.
        /// </returns>
        public override string ToString()
        {
            return Encode();
        }

        /// <summary>
        /// Decode the supplied string and populates the partition - see encode 
        /// </summary>
        /// <param name="encodedValue">The encoded value.</param>
        public static Partition Decode(string encodedValue)
        {
            Partition decodedPartition = new Partition();
            const char componentSeparator = ':';
            const char keyValueSeparator = ',';
            // A null encodedValue throws NullReferenceException here; callers pass String.Empty
            // instead.
            string decoded = encodedValue.Trim();

            if (decoded.Length == 0)
            {
                return decodedPartition;
            }

            if (!decoded.StartsWith("{"))
            {
                throw new ArgumentException("Encoded partition start delimiter is incorrect");
            }

            if (!decoded.EndsWith("}"))
            {
                throw new ArgumentException("Encoded partition end delimiter is incorrect");
            }
            // From here on indices are relative to the text inside the braces.
            decoded = decoded.Substring(1, decoded.Length - 2); // Remove { }

            int nextPartIndex = 0;
            while (nextPartIndex < decoded.Length)
            {
                // We should be pointing just after the EOF or at the start of the next key
                int keyValueIndex = decoded.IndexOf(componentSeparator, nextPartIndex);
                // A separator at index 0 means an empty key, which is also rejected here.
                if (keyValueIndex > 0)
                {
                    // After the first pair, skip forward past the comma that ends the previous
                    // pair before reading the key.
                    if (nextPartIndex > 0)
                    {
                        nextPartIndex = decoded.IndexOf(keyValueSeparator, nextPartIndex);
                        if (nextPartIndex < 0)
                        {
                            throw new InvalidOperationException("Comma separator not found");
                        }

                        nextPartIndex++;
                    }

                    // We found our key
                    string keyString = decoded.Substring(nextPartIndex, keyValueIndex - nextPartIndex).Trim();
                    if (uint.TryParse(keyString, out uint key))
                    {
                        // Check if we have a null value and bypass the quotation check
                        char[] endStringCharacters = { '"', componentSeparator };
                        int startValueIndex = keyValueIndex + 1; // NOTE: Skip ':'
                        // The first quote or colon after the key's colon decides whether the value
                        // is quoted or the literal null.
                        int endValueIndex = decoded.IndexOfAny(endStringCharacters, startValueIndex);
                        string nullValueCheck;
                        if (endValueIndex < 0)
                        {
                            nullValueCheck = ":";
                        }
                        else
                        {
                            // A trimmed length of 1 means the value starts directly with the
                            // quote, i.e. a quoted string; anything longer is treated as a
                            // possible null.
                            nullValueCheck = decoded.Substring(startValueIndex, endValueIndex + 1 - startValueIndex).Trim();
                            if (nullValueCheck.Length > 1)
                            {
                                nullValueCheck = ":";
                            }
                        }

                        if (nullValueCheck.Equals(":"))
                        {
                            // We appear to have a null
                            int nextComponentIndex = decoded.IndexOf(keyValueSeparator, startValueIndex);
                            if (nextComponentIndex < 0)
                            {
                                nextComponentIndex = decoded.Length;
                            }

                            string nullValueString = decoded.Substring(startValueIndex, nextComponentIndex - startValueIndex).Trim();

                            if (nullValueString.Equals("null", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // NullValue found
                                decodedPartition.AddOrReplaceComponent((Component)key, (string)null);
                            }
                            else
                            {
                                throw new InvalidCastException("Incorrect null value found: " + nullValueString);
                            }
                            nextPartIndex = nextComponentIndex;
                        }
                        else
                        {
                            // Not null - lets start processing the value collecting the whole string as we go.
                            int endStringValueIndex = decoded.IndexOf('"', startValueIndex + 1);
                            string valueString = decoded.Substring(startValueIndex, endStringValueIndex + 1 - startValueIndex).Trim();

                            // A closing quote preceded by an odd number of backslashes is escaped
                            // content, so keep extending to the next quote. For example "a\"b"
                            // first stops after a\".
                            while (EndsWithEscapedQuote(valueString))
                            {
                                // We are at the end of a quoted string but it was not terminated -
                                // find the terminator or stop at the end of the string and let the error detection catch it.
                                int searchStart = endStringValueIndex + 1;
                                int nextQuoteIndex = decoded.IndexOf('"', searchStart);
                                if (nextQuoteIndex < 0)
                                {
                                    // No ending quotation so stop processing
                                    break;
                                }

                                valueString = decoded.Substring(startValueIndex, nextQuoteIndex + 1 - startValueIndex).Trim();
                                endStringValueIndex = nextQuoteIndex;
                            }

                            if (!valueString.StartsWith("\""))
                            {
                                throw new ArgumentException("Encoded partition value start delimiter is incorrect: " + valueString);
                            }

                            if (!valueString.EndsWith("\""))
                            {
                                throw new ArgumentException("Encoded partition value end delimiter is incorrect: " + valueString);
                            }

                            // Unescaping runs in reverse order of Encode so escaped sequences are
                            // restored exactly.
                            string value = valueString.Substring(1, valueString.Length - 2) // Remove " s
                                .Replace(@"\\", @"\") // Unescape the string
                                .Replace(@"\""", @"""");
                            decodedPartition.AddOrReplaceComponent((Component)key, value);
                            // Points just past the closing quote, so the next iteration must look
                            // for the comma.
                            nextPartIndex = endStringValueIndex + 1;
                        }
                    }
                    else
                    {
                        throw new InvalidCastException("Encoded Key is incorrect: " + keyString);
                    }
                }
                else
                {
                    throw new InvalidOperationException($"Unable to find Key Value separator for Index:: {nextPartIndex} Values:: {decoded}");
                }
            }

            return decodedPartition;
        }

        private static bool EndsWithEscapedQuote(string value)
        {
            int backslashes = 0;
            for (int i = value.Length - 2; i >= 0 && value[i] == '\\'; i--)
            {
                backslashes++;
            }

            return backslashes % 2 == 1;
        }
    }
}
