/*
 * Parses a semicolon-separated key=value connection string into an ordered list of [key, value]
 * pairs. Callers can read or overwrite a value by exact key and rebuild the string with ToString.
 * All three walk the same list in its original order, so a value changed with UpdateParameterValue
 * shows up in the next ToString.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class AzureConnectionString
    {

        private AzureConnectionString()
        {
        }

        public AzureConnectionString(string connectionString)
        {
            Data = SegmentConnectionString(connectionString);
        }
        
        /// <summary>
        /// Private and get-only, so only the public constructor fills it. Each inner list has the
        /// key at index 0 and, at index 1, the value, or null when the segment had no '='.
        /// </summary>
        List<List<string>> Data { get; }
        
        /// <summary>
        /// segment a connection string in a list
        /// source string = "DefaultEndpointsProtocol=https;AccountName=samplestorage;AccountKey=metakey==;EndpointSuffix=core.windows.net"
        ///
        /// list = "DefaultEndpointsProtocol, https
        ///         AccountName, samplestorage
        ///         AccountKey, metakey==
        ///         EndpointSuffix, core.windows.net"
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        private static List<List<string>> SegmentConnectionString(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return null;
            }
            List<List<string>> tempStorage = new List<List<string>>();
            // RemoveEmptyEntries drops empty segments, so a trailing ';' or ';;' adds no entry.
            string[] slice1 = connectionString.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string pair in slice1)
            {
                if (!string.IsNullOrEmpty(pair))
                {
                    // Splits at the first '=' only, so values may themselves contain '=': 'A=b=='
                    // gives idx 1, key 'A', value 'b=='.
                    int idx = pair.IndexOf("=", StringComparison.OrdinalIgnoreCase);
                    if (idx > -1)
                    {
                        string key = pair.Substring(0, idx);
                        string value = pair.Substring(idx + 1);
                        tempStorage.Add(new List<string> {key, value});
                    }
                    else
                    {
                        // A segment without '=' is kept as a key with a null value, so ToString
                        // writes it back without '='.
                        tempStorage.Add(new List<string > {pair, null});
                    }
                }
            }

            return tempStorage;
        }

        public string GetParameterValue(string field)
        {
            string value = null;
            for (int i = 0; i < Data.Count; i++)
            {
                // Keys match by case-sensitive ordinal Equals and the first hit wins; a key that
                // is not found yields null.
                if (Data[i].Count > 1 && Data[i][0].Equals(field))
                {
                    value = Data[i][1];
                    break;
                }
            }

            return value;
        }

        public void UpdateParameterValue(string field, string newValue)
        {
            for (int i = 0; i < Data.Count; i++)
            {
                // Changes only the first existing entry with that key; an unknown field is not
                // added.
                if (Data[i].Count > 1 && Data[i][0].Equals(field))
                {
                    Data[i][1] = newValue;
                    break;
                }
            }
        }

        public override string ToString()
        {
            string result = string.Empty;

            foreach (List<string> entry in Data)
            {
                for (int i = 0; i < entry.Count; i++)
                {
                    if (i == 1)
                    {
	                    // A null value writes the bare key; any other value writes '=value'.
	                    result += entry[i] == null ? "" : "=" + entry[i];
                    }
                    else
                    {
                        result += entry[i];
                    }
                }

                // Every entry, the last included, ends with ';': 'A=1;B' prints back as 'A=1;B;'.
                result += ";";
            }

            return result;
        }
    }
}
