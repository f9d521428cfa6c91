using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.PathBuilders
{
    /// <summary>
    /// Formats and parses the "-yyyy-MM-dd HH-mm-ss[.ext]" postfix used in file names, and finds
    /// files by it.
    /// </summary>
    public class PathTimestampProvider : IPathTimestampProvider
    {
        #region IPathTimestampProvider Members

        /// <summary>
        /// Gets the timestamp
        /// </summary>
        /// <returns>string</returns>
        public string GetLogTimestamp()
        {
            // Local time with a trailing space, for example "12/03/2015 09:00:27.045 ".
            return DateTime.Now.Day.ToString("00") + "/" +
                DateTime.Now.Month.ToString("00") + "/" +
                DateTime.Now.Year.ToString("0000") + " " +
                DateTime.Now.Hour.ToString("00") + ":" +
                DateTime.Now.Minute.ToString("00") + ":" +
                DateTime.Now.Second.ToString("00") + "." +
                DateTime.Now.Millisecond.ToString("000") + " ";
        }


        /// <summary>
        /// Gets the postfix: creates extensions coresponds to the date
        /// format: -2011-04-11 09-53-30
        /// </summary>
        /// <returns>string</returns>
        public string GetDateTimeExtension()
        {
            // Uses local time, for example "-2015-03-12 09-00-27". The fixed digit formats keep it
            // sortable as text.
            return "-" + DateTime.Now.Year.ToString("0000") + "-" +
                DateTime.Now.Month.ToString("00") + "-" +
                DateTime.Now.Day.ToString("00") + " " +
                DateTime.Now.Hour.ToString("00") + "-" +
                DateTime.Now.Minute.ToString("00") + "-" +
                DateTime.Now.Second.ToString("00");
        }
        /// <summary>
        /// The dot is always added, so an empty extension gives "-2015-03-12 09-00-27.".
        /// </summary>
        public string GetDateTimeExtension(string extension)
        {
            return "-" + DateTime.Now.Year.ToString("0000") + "-" +
                DateTime.Now.Month.ToString("00") + "-" +
                DateTime.Now.Day.ToString("00") + " " +
                DateTime.Now.Hour.ToString("00") + "-" +
                DateTime.Now.Minute.ToString("00") + "-" +
                DateTime.Now.Second.ToString("00") + "." + extension;
        }

        /// <summary>
        /// Gets the postfix: creates extensions coresponds to the date
        /// format: -2011-04-11 09-53-30
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns>string</returns>
        public string GetDateTimeExtension(DateTime timestamp)
        {
            // A timestamp of 12 Mar 2015, 09:00:27 gives "-2015-03-12 09-00-27".
            return "-" + timestamp.Year.ToString("0000") + "-" +
                timestamp.Month.ToString("00") + "-" +
                timestamp.Day.ToString("00") + " " +
                timestamp.Hour.ToString("00") + "-" +
                timestamp.Minute.ToString("00") + "-" +
                timestamp.Second.ToString("00");
        }

        /// <summary>
        ///  Gets the postfix: creates extensions coresponds to the date. Adds the extensions.
        /// format: -2011-04-11 09-53-30.altlog
        /// </summary>
        /// <param name="timestamp"></param>
        /// <param name="extension"></param>
        /// <returns>string</returns>
        public string GetDateTimeExtension(DateTime timestamp, string extension)
        {
            // With "altlog" this gives "-2015-03-12 09-00-27.altlog".
            return "-" + timestamp.Year.ToString("0000") + "-" +
                timestamp.Month.ToString("00") + "-" +
                timestamp.Day.ToString("00") + " " +
                timestamp.Hour.ToString("00") + "-" +
                timestamp.Minute.ToString("00") + "-" +
                timestamp.Second.ToString("00") + "." + extension;
        }

        /// <summary>
        ///  Gets the postfix: creates extensions coresponds to the date. Adds the extensions.
        /// format: -2011-04-11 09-53-30.altlog
        /// </summary>
        /// <param name="timestamp"></param>
        /// <param name="extension"></param>
        /// <returns>string</returns>
        public string GetDateTimeExtension(string timestamp, string extension)
        {
            // Only "" drops the dot, and null still gives "-ts.". The timestamp is inserted
            // unchecked.
            if (extension != "")
                return "-" + timestamp + "." + extension;
            else
                return "-" + timestamp;
        }

        /// <summary>
        /// Extracts the timestamp from fullpath. Only works with patterns created with GetDateTimeExtension
        /// </summary>
        /// <param name="fullString">string (need that timestamp is a postfix)</param>
        /// <returns>DateTime</returns>
        public DateTime ExtractTimestamp(string fullString)
        {
            // altlog will always have extensions
            if (!fullString.Contains("."))
                return DateTime.MinValue;

            // remove file extension. LastIndexOf must be used in case there is "." before "-2011-06-27 12-24-29.altlog"
            fullString = fullString.Substring(0, fullString.LastIndexOf(".", StringComparison.Ordinal));

            // has to be at least 20 characters to contain a timestamp
            if (fullString.Length < 21)
                return DateTime.MinValue;

            // conver the string to datetime
            DateTime lastModified;
            // Parses the last 19 characters with the exact pattern. "Job-2011-06-27
            // 12-24-29.altlog" loses ".altlog", leaving "2011-06-27 12-24-29". Any mismatch
            // returns MinValue, never an exception.
            if (
                !DateTime.TryParseExact(fullString.Substring(fullString.Length - 19), "yyyy-MM-dd HH-mm-ss",
                    new CultureInfo("en-US"), DateTimeStyles.None, out lastModified))
                return DateTime.MinValue;
            return lastModified;
        }

        /// <summary>
        /// Converts a date string to datetime
        /// </summary>
        /// <param name="timestampString"></param>
        /// <returns></returns>
        public DateTime ConvertString(string timestampString)
        {
            // conver the string to datetime
            DateTime lastModified;
            // The input must be exactly the 19-character form without a leading dash. Anything
            // else returns MinValue.
            if (
                !DateTime.TryParseExact(timestampString, "yyyy-MM-dd HH-mm-ss",
                    new CultureInfo("en-US"), DateTimeStyles.None, out lastModified))
                return DateTime.MinValue;
            return lastModified;
        }

        /// <summary>
        /// Strips the postfix. Only works with patterns create with GetDateTimeExtension
        /// </summary>
        /// <param name="fullString"></param>
        /// <returns>string</returns>
        public string StripTimestamp(string fullString)
        {
            // remove file extension. LastIndexOf must be used in case there is "." before "-2011-06-27 12-24-29.altlog"
            fullString = fullString.Substring(0, fullString.LastIndexOf(".", StringComparison.Ordinal));

            // check if there is a datetimestamp "-2011-06-27 12-24-29" on the end of string
            if (fullString.Length <= 20)
                return fullString;
            // Cuts 20 characters, the dash plus 19 timestamp characters, without checking that
            // they form a timestamp. "Job-2011-06-27 12-24-29.altlog" gives "Job". The input must
            // contain a dot, or Substring throws.
            return fullString.Substring(0, fullString.Length - 20);
        }

        /// <summary>
        /// Returns the most recent file path
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <param name="latestTimestamp">latest timestamp</param>
        /// <param name="latestFile">latest file</param>
        public void GetLatestTimestamp(string filePath, string extension, out DateTime latestTimestamp,
                                      out string latestFile)
        {
            // initial values
            latestTimestamp = DateTime.MinValue;
            // When no file matches, the outputs stay "" and MinValue.
            latestFile = "";

            try
            {
                // create a dictionary of datetimes and files
                var allFiles = new SortedList<DateTime, string>();

                // get file directory and file name from path
                string filePathFolder = Paths.GetDirectoryName(filePath);
                // Matches files named name*extension in the same folder, so "Job" also matches
                // "JobOther-…".
                string filePathName = Paths.GetFileName(filePath);

                // loop through all files in folder which contain same name
                foreach (string filterFilePath in FolderSearch.GetFilePattern(filePathFolder, filePathName + "*" + extension))
                    // extract the datetime from the file
                {
                    // Files without a parsable timestamp are skipped. For equal timestamps, the
                    // first one enumerated wins.
                    DateTime timestamp = ExtractTimestamp(filterFilePath);

                    // if timestamp found
                    if ((timestamp != DateTime.MinValue) && (!allFiles.ContainsKey(timestamp)))
                        // add key and filepath to dictionary
                        allFiles.Add(timestamp, filterFilePath);
                }

                // if some file has been found
                if (allFiles.Count > 0)
                {
                    // set the datetime and file path
                    latestTimestamp = allFiles.Keys[allFiles.Count - 1];
                    // SortedList keeps keys ascending, so the last entry is the newest.
                    latestFile = allFiles.Values[allFiles.Count - 1];
                }
            }
            catch (Exception ex)
            {
                // rethrow error
                throw new Exception("ALTERR_BASE_PATHS_004|^|" + filePath, ex);
            }
        }

        /// <summary>
        /// Returns a pathdictionary sorted by the time
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public SortedList<DateTime, string> GetAllTimestamps(string filePath)
        {
            // create a list of all files
            var allFiles = new SortedList<DateTime, string>();


            try
            {
                //get file directory and file name from path
                var filePathFolder = Paths.GetDirectoryName(filePath);
                var filePathName = Paths.GetFileName(filePath);

                // loop through all files in folder which contain same name
                foreach (string filterFilePath in FolderSearch.GetFilePattern(filePathFolder, filePathName + "*"))
                    // extract the datetime from the file
                {
                    DateTime timestamp = ExtractTimestamp(filterFilePath);

                    // if timestamp found
                    if ((timestamp != DateTime.MinValue) && (!allFiles.ContainsKey(timestamp)))
                        // add key and filepath to dictionary
                        allFiles.Add(timestamp, filterFilePath);
                }


                // There is no extension filter here, and the list may be empty.
                return allFiles;
            }
            catch (Exception ex)
            {
                // rethrow error
                throw new Exception("ALTERR_BASE_PATHS_005|^|" + filePath, ex);
            }
        }

        #endregion
    }
}
