using System;

using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Messages;
namespace Lannoto.Contracts.Interfaces.Logging
{
    /// <summary>
    /// Interface for logging information.
    /// </summary>
    public interface ILogProvider: IDisposable
    {
        /// <summary>
        /// Used for centralized logging system. Logger checks this property before logging to save on overhead.
        /// </summary>
        LoggingTypes.LogLevel LogLevel { get; set; }

        /// <summary>
        /// Consistently gets the label for a type and method used in trace statements to identify items that started a trace log.
        /// </summary>
        string GetTypeMethodLabel(string typeName, string methodName, object[] parameters = null);

        /// <summary>
        /// Trace information.
        /// </summary>
        /// <param name="typeName">The type that the message is being traced for. Used to track where log information is coming from.</param>
        /// <param name="message">Message to add to the trace log.</param>
        void Trace(string typeName, string message);
        /// <summary>
        /// Overloads for exceptions, error messages and formatted text, each labelled with the
        /// calling type.
        /// </summary>
        void Trace(string typeName, Exception ex);
        void Trace(string typeName, ErrorMessage ex);
        void Trace(string typeName, string message, Exception ex);
        void Trace(string typeName, string message, params object[] o);

        void TraceDebug(string message);
        void DebugLogFileList(string folderPath, string title);

        /// <summary>
        /// StartRegion and EndRegion come in pairs with the same type name and message; TraceRegion
        /// keeps them matched.
        /// </summary>
        void StartRegion(string typeName, string message);

        void EndRegion(string typeName, string message);
        /// <summary>
        /// Returns a string representation of an exception.
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <param name="addStackTrace">Whether or not to append stack trace at the end of the string.</param>
        string GetExceptionString(Exception ex, bool addStackTrace);

        /// <summary>
        /// Path of the file this logger writes to; BlankLogProvider returns an empty string.
        /// </summary>
        string GetFileName();
        /// <summary>
        /// Marked obsolete; ILogRotationProvider and ILogRotator cover rotation.
        /// </summary>
        [Obsolete]
        string RotateLogFile();
    }
}
