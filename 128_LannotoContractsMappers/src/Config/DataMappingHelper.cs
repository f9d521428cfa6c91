using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Contracts.Mappers.Config
{
    public static class DataMappingHelper
    {
        /// <summary>
        /// Takes a comma delimited string and returns a list of enums
        /// </summary>
        public static List<T> MapCommaDelimitedStringToEnumList<T>(string commaDelimitedString) where T : struct, IConvertible
        {
            // The struct and IConvertible constraint cannot limit T to enums, so this is checked
            // at run time.
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T Must be an Enum");
            }

            List<T> enumList = new List<T>();

            if (string.IsNullOrWhiteSpace(commaDelimitedString))
            {
                return enumList;
            }

            List<string> commaDelimitedList = commaDelimitedString.Split(',').ToList();
            // Split always returns at least one element, so this branch never returns early.
            if (!commaDelimitedList.Any())
            {
                return enumList;
            }

            foreach (string item in commaDelimitedList)
            {
                try
                {
                    string enumAsString = item.Trim();

                    // Enum.Parse accepts names and numbers, for example "2" or " Daily " after
                    // trimming. A number with no matching member parses fine but is filtered out
                    // by IsDefined.
                    var enumItem = (T)Enum.Parse(typeof(T), enumAsString);
                    if (Enum.IsDefined(typeof(T), enumItem))
                    {
                        enumList.Add(enumItem);
                    }
                }
                catch
                {
                    // Don't crash in these mappers, just leave the enum out
                }
            }

            return enumList;
        }

        /// <summary>
        /// Takes a list of enums and returns a comma delimited string.
        /// </summary>
        public static string MapEnumListToCommaDelimitedString<T>(List<T> enumList) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T Must be an Enum");
            }

            if (enumList == null || !enumList.Any())
            {
                return string.Empty;
            }

            // Map the enums to a list of strings - so we can output it as one string
            List<string> enumListAsString = enumList.Select(enumToConvert => Convert.ToInt32(enumToConvert).ToString()).ToList();

            if (!enumListAsString.Any())
            {
                return string.Empty;
            }

            return string.Join(",", enumListAsString);
        }

        /// <summary>
        /// Does a list of enumerators contain the enumerator we pass in
        /// </summary>
        /// <returns><c>true</c>, if the enum is contained, <c>false</c> otherwise.</returns>
        /// <param name="enumerator">Enumerator.</param>
        /// <param name="enumList">Enum list.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public static bool ContainsEnum<T>(T enumerator, List<T> enumList) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T Must be an Enum");
            }

            // An undefined value never counts as contained, even if the list holds it. A null list
            // throws.
            return enumList.Any(
                value => Enum.IsDefined(typeof(T), enumerator)
                         && value.Equals(enumerator));
        }
    }
}
