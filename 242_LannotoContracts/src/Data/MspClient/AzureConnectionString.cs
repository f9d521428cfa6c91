/*
 * Parses a delimiter-separated key=value string into an ordered list of field/value pairs, lets
 * callers read or replace a value by exact field name, and rebuilds the string from those pairs.
 * Parsing happens once in the constructor. GetParameterValue and UpdateParameterValue work on that
 * stored list, and ToString reflects any updates in the original entry order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Contracts.Data.MspClient
{
    public class AzureConnectionString
    {
        private AzureConnectionString()
        {
        }

        public AzureConnectionString(string connectionString, string delimiter = ";")
        {
            this.delimiter = delimiter;
            // Data is null when connectionString is null or empty, because SegmentConnectionString
            // returns null for that case.
            Data = SegmentConnectionString(connectionString, delimiter);
        }

        private List<List<string>> Data { get; }

        private string delimiter;

        private static List<List<string>> SegmentConnectionString(string connectionString, string delimiter)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return null;
            }

            var returnValue = new List<List<string>>();
            // Empty chunks are dropped here, so "A=1;;B" yields only "A=1" and "B".
            var dataSets = connectionString.Split(new[] {delimiter}, StringSplitOptions.RemoveEmptyEntries);
            foreach (var dataSet in dataSets)
            {
                if (string.IsNullOrEmpty(dataSet))
                    continue;
                // Split by equal
                int equalIndex = dataSet.IndexOf("=", StringComparison.OrdinalIgnoreCase);
                // IndexOf finds the first '=', so "B=x==" splits into field "B" and value "x==",
                // with no whitespace trimmed; a chunk with no '=' is stored with a null value.
                if (equalIndex <= -1)
                {
                    // This chunk does not contain assignment sign
                    returnValue.Add(new List<string> {dataSet, null});
                    continue;
                }

                // Assignment sign exists. Split by equal
                var field = dataSet.Substring(0, equalIndex);
                var value = dataSet.Substring(equalIndex + 1);
                returnValue.Add(new List<string> {field, value});
            }

            return returnValue;
        }

        public string GetParameterValue(string field)
        {
            string returnValue = null;
            for (int i = 0; i < Data.Count; i++)
            {
                // Matching is exact and case-sensitive, and the first matching entry wins; a
                // missing field or a value-less entry gives null.
                if (Data[i].Count <= 1 || !Data[i][0].Equals(field))
                    continue;
                returnValue = Data[i][1];
                break;
            }

            return returnValue;
        }

        /// <summary>
        /// Replaces the value of the first entry whose field matches exactly; an unknown field is
        /// ignored rather than added.
        /// </summary>
        public void UpdateParameterValue(string field, string newValue)
        {
            for (int i = 0; i < Data.Count; i++)
            {
                if (Data[i].Count <= 1 || !Data[i][0].Equals(field))
                    continue;
                Data[i][1] = newValue;
                return;
            }
        }

        public override string ToString()
        {
            string output = string.Empty;
            foreach (var item in Data)
            {
                for (int j = 0; j < item.Count; j++)
                {
                    if (j == 1)
                    {
                        // This should be the value. It can be null for boolean-style data chunks
                        output += item[j] == null ? "" : $"={item[j]}";
                    }
                    else
                    {
                        output += item[j];
                    }
                }

                // The delimiter follows every entry, including the last, so pairs parsed from
                // "A=1;B" are written back as "A=1;B;".
                output += delimiter;
            }

            return output;
        }
    }
}
