/*
 * Declares operations that build date-time extension strings from the current moment, a given
 * DateTime or a timestamp string, parse timestamps back out of strings, and strip them.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.PathBuilders
{
    public interface IPathTimestampProvider
    {
        string GetDateTimeExtension();

        string GetDateTimeExtension(string @extension);

        string GetDateTimeExtension(DateTime timestamp);

        string GetDateTimeExtension(DateTime timestamp, string @extension);

        string GetDateTimeExtension(string timestamp, string @extension);

        DateTime ExtractTimestamp(string fullString);

        DateTime ConvertString(string timestampString);

        string StripTimestamp(string fullString);

        /// <summary>
        /// Gives back both results through out parameters instead of a return value.
        /// </summary>
        void GetLatestTimestamp(string filePath, string @extension, out DateTime latestTimestamp, out string latestFile);

        /// <summary>
        /// The SortedList is keyed by DateTime, so entries enumerate in ascending time order and no
        /// two can share a timestamp.
        /// </summary>
        SortedList<DateTime, string> GetAllTimestamps(string filePath);
    }
}
