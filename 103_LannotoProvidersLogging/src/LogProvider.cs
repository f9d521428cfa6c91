/*
 * Writes one log file per instance through NLog. The constructor adds a file target, wrapped for
 * asynchronous writing, to the process-wide LogManager configuration, together with a rule that
 * routes only this instance's logger to it. The Trace overloads and the region helpers format text
 * and send it to that logger. Exception messages walk the inner-exception chain and append
 * resource translations for "ALTERR_" codes. Dispose flushes the queue, then removes the target
 * and rule again. Configuration and disposal share one static lock because all instances edit the
 * same global configuration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using Strings = Lannoto.Resources.Strings.Exceptions;

namespace Lannoto.Providers.Logging
{
    [DebuggerStepThrough]
    public class LogProvider : ILogProvider, IDisposable
    {
        /// <summary>
        /// Static because every instance changes the single global LogManager.Configuration; both
        /// configuration and Dispose take this lock.
        /// </summary>
        private static readonly object SyncRoot = new object();

        private NLog.Logger logger;

        /// <summary>
        /// Kept so that GetFileName can return it and Dispose can rebuild the target name
        /// "{path}-ASYNC" used at registration.
        /// </summary>
        private string filePath;

        private LoggingRule fileLoggingRule;

        private AsyncTargetWrapper asyncTargetWrapper;

        public LogProvider(string filePath)
        {
            this.filePath = filePath;
            this.logger = this.ConfigureAndRetrieveLogger(filePath, false);
        }

        /// <summary>
        /// Registers the target and rule and returns the logger under one lock, so concurrent
        /// constructors cannot interleave edits to the shared configuration.
        /// </summary>
        private NLog.Logger ConfigureAndRetrieveLogger(string loggerFilePath, bool logToConsole = false)
        {
            lock (SyncRoot)
            {
                if (LogManager.Configuration == null)
                {
                    LogManager.Configuration = new LoggingConfiguration();
                }

                // The layout yields a timestamp with milliseconds, the thread id zero-padded to
                // four digits (thread 7 gives "0007"), then the message. KeepFileOpen false makes
                // NLog reopen the file for each write.
                var fileTarget = new FileTarget
                                 {
                                     Name = loggerFilePath,
                                     FileName = loggerFilePath,
                                     Layout =
                                         "${date:format=yyyy-MM-dd HH\\:mm\\:ss.fff} ${pad:padCharacter=0:padding=4:inner=${threadid}} ${message}",
                                     KeepFileOpen = false,
                                     Encoding = Encoding.UTF8
                                 };

                this.asyncTargetWrapper = new AsyncTargetWrapper($"{loggerFilePath}-ASYNC", fileTarget);
                // Caps the in-memory queue of pending events at 50000.
                this.asyncTargetWrapper.QueueLimit = 50000;

                // The first argument is a logger-name pattern equal to the name later passed to
                // GetLogger, so only this instance's logger reaches this file, from Trace level
                // up.
                this.fileLoggingRule = new LoggingRule($"{loggerFilePath}-ASYNC", NLog.LogLevel.Trace, this.asyncTargetWrapper);

                LogManager.Configuration.AddTarget($"{loggerFilePath}-ASYNC", this.asyncTargetWrapper);
                LogManager.Configuration.LoggingRules.Add(this.fileLoggingRule);

                // The constructor passes false, so this branch is not taken from it. When taken,
                // at most one colored console target is added, and its "*" rule matches every
                // logger.
                if (logToConsole && !LogManager.Configuration.AllTargets.OfType<ColoredConsoleTarget>().Any())
                {
                    var consoleTarget = new ColoredConsoleTarget
                    {
                        Layout = "${date:format=yyyy-MM-dd HH\\:mm\\:ss.fff} ${pad:padCharacter=0:padding=4:inner=${threadid}} ${message}"
                    };

                    var asyncConsoleTargetWrapper = new AsyncTargetWrapper("console", consoleTarget);

                    var consoleLoggingRule = new LoggingRule("*", NLog.LogLevel.Trace, asyncConsoleTargetWrapper);

                    LogManager.Configuration.AddTarget("console", asyncConsoleTargetWrapper);
                    LogManager.Configuration.LoggingRules.Add(consoleLoggingRule);
                }

                // Reapplies the rules to loggers that already exist so that the new rule takes
                // effect.
                LogManager.ReconfigExistingLoggers();

                return LogManager.GetLogger($"{loggerFilePath}-ASYNC");
            }
        }

        public LoggingTypes.LogLevel LogLevel { get; set; }

        /// <summary>
        /// Builds a label like "A.B(1, x, )" for parameters {1, "x"}; each parameter is followed by
        /// ", ". A null parameter makes ToString throw, and then the "(unknown-parameters)" form is
        /// returned.
        /// </summary>
        public string GetTypeMethodLabel(string typeName, string methodName, object[] parameters = null)
        {
            try
            {
                var parametersString = "";
                if (parameters != null)
                    parametersString =
                        parameters.Aggregate(parametersString, (current, param) => current + param.ToString() + ", ");
                return typeName + "." + methodName + "(" + parametersString + ")";
            }
            catch
            {
                return typeName + "." + methodName + "(unknown-parameters)";
            }
        }

        public void Trace(string typeName, string message)
        {
            // Plain messages go out at Info level, prefixed with the type name.
            this.logger?.Info(typeName + ": " + message);
        }

        /// <summary>
        /// Builds two sections. The first holds the message with its translation and the inner
        /// messages; the second repeats the message and adds the type, the stack trace and the
        /// inner details. It is logged at Error.
        /// </summary>
        public void Trace(string typeName, Exception ex)
        {
            var msg = typeName + "\r\n" +
                      "\r\n-------------------\r\n" +
                      "*** EXCEPTION (TOP LEVEL) *** : " + "\r\n" +
                      "[Exception Message]: " + ex.Message + AppendTranslation(ex.Message);

            msg += AddInternalExceptions(ex, false);

            msg += "\r\n-------------------\r\n";

            msg +=
                "*** EXCEPTION DETAILS (TOP LEVEL) *** :" + "\r\n" + "[Exception Message]: " + ex.Message + "\r\n" +
                "[Exception Type]: " + ex.GetType() + "\r\n" +
                "[Exception Stacktrace]: " + ex.StackTrace;

            msg += AddInternalExceptions(ex, true);

            msg += "\r\n-------------------\r\n";

            this.logger?.Error(msg);
        }

        /// <summary>
        /// Lists the message's header fields, then each item's error code with any translation and
        /// one "Param:" line per parameter.
        /// </summary>
        public void Trace(string typeName, ErrorMessage ex)
        {
            var msg = typeName + "\r\n" +
                      "\r\n-------------------\r\n" +
                      "*** ERROR MESSAGE *** : ";

            msg += "\r\n" +
                   "\r\nVM Name: " + ex.VmName +
                   "\r\nVM Guid: " + ex.VmGuid +
                   "\r\nOperation Type: " + ex.OperationType +
                   "\r\nSeverity: " + ex.Severity +
                   "\r\nJobId: " + ex.JobId;

            msg += "\r\n\r\nError Message Items:";

            foreach (var emItem in ex.Items)
            {
                msg += "\r\n" + emItem.ErrorCode + AppendTranslation(emItem.ErrorCode);

                msg = emItem.ErrorParameters.Aggregate(msg, (current, errorParam) => current + ("\r\nParam: " + errorParam));
            }

            this.logger?.Error(msg);
        }

        /// <summary>
        /// Same layout as the exception-only overload, with the caller's message and its
        /// translation added to both sections.
        /// </summary>
        public void Trace(string typeName, string message, Exception ex)
        {
            // ReSharper disable once LocalizableElement
            var msg = typeName + "\r\n" +
                      "\r\n-------------------\r\n" +
                      "*** EXCEPTION (TOP LEVEL) *** : " + "\r\n" +
                      message + AppendTranslation(message) + "\r\n" +
                      "[Exception Message]: " + ex.Message + AppendTranslation(ex.Message);

            msg += AddInternalExceptions(ex, false);

            msg += "\r\n-------------------\r\n";

            msg +=
                "*** EXCEPTION DETAILS (TOP LEVEL) *** : " + message + "\r\n" + "[Exception Message]: " + ex.Message +
                "\r\n" +
                "[Exception Type]: " + ex.GetType() + "\r\n" +
                "[Exception Stacktrace]: " + ex.StackTrace;

            msg += AddInternalExceptions(ex, true);

            msg += "\r\n-------------------\r\n";

            this.logger?.Error(msg);
        }

        public void Trace(string typeName, string message, params object[] objects)
        {
            // string.Format would also fail on a null array; rejecting it here gives a clear
            // parameter name. Placeholders without a matching argument still throw
            // FormatException.
            if (objects == null)
            {
                throw new ArgumentNullException(nameof(objects));
            }
            var msg = string.Format(message, objects);

            this.logger?.Info(msg);
        }

        public void TraceDebug(string message)
        {
            // Debug text is written only when LogLevel is exactly Debug.
            if (this.LogLevel != LoggingTypes.LogLevel.Debug)
            {
                return;
            }

            this.logger?.Debug(message);
        }

        public void DebugLogFileList(string folderPath, string title)
        {
            // title is upper-cased before the try block, so a null title throws before any region
            // is opened.
            this.StartRegion(MethodBase.GetCurrentMethod().Name, title.ToUpper());
            try
            {
                var files = FolderSearch.GetFilePatternRecursive(folderPath, "*").ToList();
                var msg = "\r\n\tFound " + files.Count + " files in " + folderPath;
                msg += "\r\n\tDate\t\t\t\tSize";
                // This loop variable hides the field of the same name; the field is not changed.
                foreach (var filePath in files)
                {
                    FileTime.GetFileLastModTimeAndSize(filePath, out var date, out long byteCount);
                    var size = StringUtilities.FormatBytesAsHumanReadable(byteCount);
                    // Pads the size column with tabs: a size string under 4 characters gets three
                    // tabs, under 8 gets two, and longer gets one. For example, a 5-character size
                    // gets two.
                    msg += "\r\n\t" + date.ToString("yyyy-MM-dd HH-mm-ss") + "\t" + size +
                          (size.Length < 8 ? (size.ToString().Length < 4 ? "\t\t\t" : "\t\t") : "\t") +
                          Paths.MakeRelative(filePath, folderPath);
                }

                this.logger?.Debug(msg);
            }
            catch (Exception ex)
            {
                // A failed listing is logged as an exception, and the finally block still closes
                // the region.
                this.Trace("Cannot log file list!" + "\r\n", ex);
            }
            finally
            {
                this.EndRegion(MethodBase.GetCurrentMethod().Name, title.ToUpper() + " (END)");
            }
        }

        public void StartRegion(string typeName, string message)
        {
            // The two blank lines before the start marker, and the two after the end marker in
            // EndRegion, set regions apart in the file.
            this.logger?.Info("");
            this.logger?.Info("");
            this.logger?.Info(typeName + ": " + "--- START_REGION--- " + message);
        }

        public void EndRegion(string typeName, string message)
        {
            this.logger?.Info(typeName + ": " + "--- END_REGION--- " + message);
            this.logger?.Info("");
            this.logger?.Info("");
        }

        /// <summary>
        /// The stack trace appears only when addStackTrace is set; inner exceptions are appended in
        /// the same mode.
        /// </summary>
        public string GetExceptionString(Exception ex, bool addStackTrace)
        {
            return "[Exception Message]: " + ex.Message +
                   (addStackTrace ? "\r\n" + "[Exception Stacktrace]: " + ex.StackTrace : "") +
                   AddInternalExceptions(ex, addStackTrace);
        }

        public string GetFileName()
        {
            return this.filePath;
        }

        public string RotateLogFile()
        {
            return string.Empty;
        }

        /// <summary>
        /// Recurses once per inner exception. With an outer exception holding I1, which holds I2,
        /// two entries are produced, for I1 then I2. Without stack traces, each entry is the
        /// message plus its translation; with them, each is the message, type and stack trace after
        /// a blank line.
        /// </summary>
        private static string AddInternalExceptions(Exception ex, bool addStackTrace)
        {
            if (ex.InnerException != null)
            {
                return (addStackTrace ? "\r\n\r\n" : "\r\n") + "[Inner Exception Message]: " + ex.InnerException.Message +
                       (addStackTrace
                           ? "\r\n" + "[Inner Exception Type]: " + ex.InnerException.GetType() + "\r\n" +
                             "[Inner Exception Stacktrace]: " + ex.InnerException.StackTrace
                           : AppendTranslation(ex.InnerException.Message)) +
                       AddInternalExceptions(ex.InnerException, addStackTrace);
            }

            return "";
        }

        /// <summary>
        /// Only messages starting with "ALTERR_" get a lookup. Text after the first "|" is dropped,
        /// so "ALTERR_X|detail" looks up the key "ALTERR_X". A null message throws inside the try
        /// and yields an empty string.
        /// </summary>
        private static string AppendTranslation(string message)
        {
            try
            {
                if (!message.StartsWith("ALTERR_"))
                {
                    return string.Empty;
                }

                if (message.Contains("|"))
                {
                    message = message.Substring(0, message.IndexOf("|", StringComparison.Ordinal));
                }

                var translation = Strings.ResourceManager.GetString(message);

                if (string.IsNullOrEmpty(translation))
                {
                    return string.Empty;
                }

                    // Line breaks are turned into spaces so that the translation stays on the
                    // message's line.
                    translation = translation.Replace("\r\n", " ");

                return " (TRANSLATION: " + translation + ")";
            }
            catch
            {
                return string.Empty;
            }
        }

        public void Dispose()
        {
            lock (SyncRoot)
            {
                try
                {
                    // A null logger means Dispose has already run, so later calls return without
                    // doing anything.
                    if (this.logger == null)
                    {
                        return;
                    }

                    // Cleared first so that Trace calls made during teardown are skipped by the
                    // null-conditional calls.
                    this.logger = null;

                    var manualEvent = new ManualResetEvent(false);

                    // The flush callback signals the event once the queued events are written. The
                    // wait is capped at 300000 ms, that is five minutes, so teardown cannot block
                    // forever.
                    this.asyncTargetWrapper.Flush(x =>
                    {
                        manualEvent.Set();
                    });

                    manualEvent.WaitOne(300000);

                    this.asyncTargetWrapper.WrappedTarget.Dispose();
                    this.asyncTargetWrapper.Dispose();

                    // Removes the target and rule under the same names they were registered with,
                    // then reapplies the rules so other loggers stop using them.
                    LogManager.Configuration.RemoveTarget($"{this.filePath}-ASYNC");
                    LogManager.Configuration.LoggingRules.Remove(this.fileLoggingRule);
                    this.fileLoggingRule = null;
                    this.filePath = null;

                    LogManager.ReconfigExistingLoggers();
                }
                catch (Exception)
                {
                    //eh just catch it, can't log it
                }
            }
        }
    }
}
