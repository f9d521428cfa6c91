/*
 * Declares adding timestamp extensions to names and reading them back. It also covers stripping
 * timestamps from strings and finding timestamped files under a path.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.PathBuilders
{
    public interface IPathTimestampProvider
    {
        string GetDateTimeExtension();
        string GetDateTimeExtension(string extension);
        string GetDateTimeExtension(DateTime timestamp);
        string GetDateTimeExtension(DateTime timestamp, string extension);
        string GetDateTimeExtension(string timestamp, string extension);
        DateTime ExtractTimestamp(string fullString);
        DateTime ConvertString(string timestampString);
        string StripTimestamp(string fullString);
        /// <summary>
        /// Returns both the newest timestamp and its file through out parameters.
        /// </summary>
        void GetLatestTimestamp(string filePath, string extension, out DateTime latestTimestamp, out string latestFile);
        /// <summary>
        /// The SortedList keeps results ordered by DateTime.
        /// </summary>
        SortedList<DateTime, string> GetAllTimestamps(string filePath);
    }
}
