/*
 * Implements ILogProvider as a logger that records nothing. Each trace, region and file-list call
 * discards its arguments, and the string members return empty text or null, so it can be passed
 * wherever an ILogProvider is required without producing output.
 */
using System;
using System.Diagnostics;

using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Messages;
namespace Lannoto.Contracts.Interfaces.Logging
{
    [DebuggerStepThrough]
    public class BlankLogProvider: ILogProvider
    {
        /// <summary>
        /// Shared instance. LogLevel is the class's only state, so setting it here affects every
        /// user of Instance.
        /// </summary>
        public static readonly BlankLogProvider Instance = new BlankLogProvider();
        public LoggingTypes.LogLevel LogLevel { get; set; }
        public string GetTypeMethodLabel(string typeName, string methodName, object[] parameters = null)
        {
            return "";
        }
        public void Trace(string typeName, string message) { }
        public void Trace(string typeName, Exception ex) { }
        public void Trace(string typeName, ErrorMessage ex) { }
        public void Trace(string typeName, string message, Exception ex) { }

        public void Trace(string typeName, string message, params object[] o) { }
        public void TraceDebug(string message) { }
        public void DebugLogFileList(string folderPath, string title) { }
        public void StartRegion(string typeName, string message) { }
        public void EndRegion(string typeName, string message) { }
        /// <summary>
        /// Returns null, unlike the empty string the other string members give, so callers must
        /// check for null.
        /// </summary>
        public string GetExceptionString(Exception ex, bool addStackTrace) { return null; }
        public string GetFileName() => "";

        public string RotateLogFile()
        {
            return $"";
        }

        public void Dispose()
        {
        }
    }
}
