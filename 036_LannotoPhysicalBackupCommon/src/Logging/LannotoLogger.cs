/*
 * Builds one log4net logger per component. The constructor creates a size-rolled file appender and
 * a console appender and attaches both to a named, non-additive logger at Trace level. It then
 * logs machine and service details. The instance keeps the file appender and current file name, so
 * CreateNewLogWithFileName and RenameLogFile can redirect or move the file later, and Dispose
 * closes that appender. Error and the exception overloads of Trace expand exceptions into a
 * multi-section text, while the other Trace overloads and the region markers write at Info level.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Lannoto.PhysicalBackup.Common.Logging
{
    public class LannotoLogger : Contracts.Interfaces.ILogger
    {
        private ILog log;
        /// <summary>
        /// Holds only the file name with its ".log" suffix, without the directory. RenameLogFile
        /// recombines it with the appender's directory.
        /// </summary>
        private string fileName;
        private RollingFileAppender rollingFileAppender;

        /// <summary>
        /// Takes a name without extension and keeps the current directory. For example, "Backup_2"
        /// is redirected to "&lt;current dir&gt;/Backup_2.log". On failure, a warning is logged and
        /// fileName keeps its old value.
        /// </summary>
        public void CreateNewLogWithFileName(string logFileName)
        {
            try
            {
                var directory = Path.GetDirectoryName(rollingFileAppender.File);

                //this is generally fine to hardcode since we always write files to .log
                logFileName += ".log";

                rollingFileAppender.File = Path.Combine(directory, logFileName);
                // log4net applies the changed File only when options are reactivated, which
                // reopens the appender at the new path.
                rollingFileAppender.ActivateOptions();

                fileName = logFileName;
            }
            catch (Exception ex)
            {
                log.Warn($"Failed to switch log path name to: {logFileName}. Error message: {ex} ");
            }
        }

        public void RenameLogFile(string newFileName)
        {
            // Starts empty so the warning text stays valid if the failure happens before the paths
            // are built.
            var logName = "";
            var newLogName = "";
            try
            {
                var oldFileName = this.GetFileName();
                var directory = Path.GetDirectoryName(rollingFileAppender.File);

                // for log4net archival status
                rollingFileAppender?.Close();

                logName = Path.Combine(directory, oldFileName);
                newLogName = Path.Combine(directory, newFileName + ".log");

                // File.Move throws when the target already exists or the source is missing, and
                // the catch below turns that into a warning. The appender is not reactivated here,
                // and fileName is not updated.
                File.Move(logName, newLogName);
            }
            catch (Exception ex)
            {
                log.Warn($"Failed to update and move log path name from: {logName} to {newLogName}. Error message: {ex} ");
            }
        }

        /// <summary>
        /// Without addTimestamp, "Backup" gives "&lt;log dir&gt;/Backup.log". With it, the name
        /// becomes "&lt;yyyy-MM-dd HH-mm-ss&gt;_Backup", which is then used for the file, the
        /// appender and the logger.
        /// </summary>
        public LannotoLogger(string componentName, string logPathOverride = null, bool addTimestamp = false)
        {
            var logPath = Paths.GetLogDir();
            
            if (addTimestamp)
                componentName = GetTimestampedLogName(componentName);

            if (logPathOverride != null)
                logPath = logPathOverride;
            
            // The process id is stored process-wide as hex, padded to at least 4 digits (4660
            // becomes "1234"), and read by %property{pid}.
            GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id.ToString("X4");

            var patternLayout = new HexPatternPatternLayout
            {
                ConversionPattern = "[%level - %date{yyyy-MM-dd-HH:mm:ss} - T%hex_thread/P%property{pid}] %message%newline%exception"
            };
            // A PatternLayout parses its ConversionPattern only on ActivateOptions, so this call
            // must follow the property setting.
            patternLayout.ActivateOptions();

            // The console pattern differs from the file pattern only by the leading [%logger]
            // field.
            var consolePatternLayout = new HexPatternPatternLayout
            {
                ConversionPattern = "[%logger][%level - %date{yyyy-MM-dd-HH:mm:ss} - T%hex_thread/P%property{pid}] %message%newline%exception"
            };
            consolePatternLayout.ActivateOptions();

            var logFileName = componentName + ".log";
            // Rolls at 250MB with no limit on backup count (-1). The active file keeps its static
            // name, and MinimalLock holds the file only during each write.
            rollingFileAppender = new RollingFileAppender
            {
                AppendToFile = true,
                File = Path.Combine(logPath, logFileName),
                Layout = patternLayout,
                MaxSizeRollBackups = -1,
                MaximumFileSize = "250MB",
                RollingStyle = RollingFileAppender.RollingMode.Size,
                StaticLogFileName = true,
                Name = componentName,
                Threshold = Level.All,
                LockingModel = new FileAppender.MinimalLock()
            };
            rollingFileAppender.ActivateOptions();

            var consoleAppender = new ConsoleAppender
            {
                Layout = consolePatternLayout,
                Threshold = Level.All
            };
            consoleAppender.ActivateOptions();

            // GetLogger returns the same logger for the same name. A second instance for one
            // component name therefore adds another pair of appenders to that logger.
            var localLog = LogManager.GetLogger(componentName);
            var localLogger = (Logger)localLog.Logger;
            // Events stay on this logger's appenders and are not passed up to the root logger's
            // appenders.
            localLogger.Additivity = false;
            localLogger.AddAppender(rollingFileAppender);
            localLogger.AddAppender(consoleAppender);
            localLogger.Level = Level.Trace;
            localLogger.Repository.Configured = true;

            fileName = logFileName;
            log = localLog;

            // Runs last because it needs log to be assigned.
            LogSystemInfo();
        }

        public void LogSystemInfo()
        {
            var osVersion           = Utilities.GetOsVersion();
            var machinename         = Utilities.GetMachineName();
            var servicename         = Utilities.GetServiceName();
            var serviceVersion      = Utilities.GetServiceVersion();
            var systemLanguage      = Utilities.GetSystemLanguage();
            var systemVersion       = Utilities.GetSystemVersion();
            var ipMacAddresses      = Utilities.GetIpMacAddresses();
            var dotNetFrameworkVersion = Utilities.GetDotNetFrameworkVersion();

            log.Info("Machine name: " + machinename);
            log.Info("Service Name: " + servicename);
            log.Info("Service Version: " + serviceVersion);
            log.Info("System Version: " + systemVersion);
            log.Info("System Language: " + systemLanguage);
            log.Info("OS Version: " + osVersion);
            log.Info(".NET Framework Version: " + dotNetFrameworkVersion);
            foreach (var pair in ipMacAddresses)
            {
                log.Info("IP: " + pair.Key + " MAC: " + pair.Value);
            }
        }

        /// <summary>
        /// Critical maps to log4net's Fatal level.
        /// </summary>
        public void Critical(string message)
        {
            log.Fatal(message);
        }

        public void Debug(string message)
        {
            log.Debug(message);
        }

        public void Error(string message, Exception ex = null)
        {
            if (ex != null)
                message += "\r\n\r\n-------------------\r\n*** EXCEPTION (TOP LEVEL) ***: \r\n" + GetExceptionString(ex, true);
            log.Error(message);
        }

        /// <summary>
        /// Walks the InnerException chain recursively and appends one section per inner exception,
        /// so A→B→C yields B then C. It returns "" when there is no inner exception. Without stack
        /// traces, each section is just the message on its own line.
        /// </summary>
        private static string AddInternalExceptions(Exception ex, bool addStackTrace)
        {
            if (ex.InnerException != null)
            {
                string MsgStackTrace = addStackTrace ? "\r\n\r\n" : "\r\n";
                MsgStackTrace += "[Inner Exception Message]: " + ex.InnerException.Message + (addStackTrace ? "\r\n"
                 + "[Inner Exception Type]: " + ex.InnerException.GetType() + "\r\n"
                 + "[Inner Exception Stacktrace]: " + ex.InnerException.StackTrace : "");
                MsgStackTrace += AddInternalExceptions(ex.InnerException, addStackTrace);
                return MsgStackTrace;
            }

            return "";
        }

        public string GetExceptionString(Exception ex, bool addStackTrace)
        {
            // The output first summarizes the top and inner messages, then gives top-level details
            // with type and stack trace, then repeats the inner exceptions with types and traces.
            var MsgStackTrace = "[Exception Message]: " + ex.Message;
            MsgStackTrace += AddInternalExceptions(ex, false);
            MsgStackTrace += "\r\n-------------------\r\n";
            MsgStackTrace += "*** EXCEPTION DETAILS (TOP LEVEL) *** :\r\n"
                             + "[Exception Message]: " + ex.Message + "\r\n"
                             + "[Exception Type]: " + ex.GetType() + "\r\n"
                             + "[Exception Stacktrace]: " + ex.StackTrace;
            MsgStackTrace += AddInternalExceptions(ex, true);
            MsgStackTrace += "\r\n-------------------\r\n";

            return MsgStackTrace;
        }

        public void Info(string message)
        {
            log.Info(message);
        }

        public void Trace(string typeName, string message)
        {
            string prefix = "";
            if (!string.IsNullOrEmpty(typeName))
                prefix = $"{typeName, -25}: ";

            message = prefix + message;

            // Trace messages are written at Info level, not Debug.
            log.Info(message);
        }

        public void Trace(string typeName, string message, params object[] obj)
        {
            // With params, a call with no extra arguments passes an empty array, so this throws
            // only for an explicit null.
            if (obj == null) { throw new ArgumentNullException("obj"); }

            // Throws FormatException when the message uses more placeholders than obj supplies.
            var traceMessage = string.Format(message, obj);
            log.Info(traceMessage);
        }

        public void Warning(string message)
        {
            log.Warn(message);
        }


        /// <summary>
        /// Uses local time. A null or blank prefix gives just the timestamp with no underscore, and
        /// "  Backup " gives "&lt;timestamp&gt;_Backup".
        /// </summary>
        public string GetTimestampedLogName(string prefix = "")
        {
            prefix = prefix ?? "";
            prefix = prefix.Trim();
            string Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");

            string Separator = string.IsNullOrEmpty(prefix) ? "" : "_";
            return Timestamp + Separator + prefix;
        }

        public string GetTypeMethodLabel(string typeName, string methodName, object[] parameters = null)
        {
            try
            {
                var parsedParams = "";
                if (parameters != null)
                {
                    // Every parameter is followed by ", ", including the last: [1, "a"] gives
                    // "Type.Method(1, a, )". A null element throws in ToString and falls to the
                    // catch.
                    parsedParams = parameters.Aggregate(parsedParams, (current, param) => current + param.ToString() + ", ");
                }

                return typeName + "." + methodName + "(" + parsedParams + ")";
            }
            catch
            {
                return typeName + "." + methodName + "(unknown-parameters)";
            }
        }

        public void Trace(string typeName, Exception ex)
        {
            string prefix = "";
            if (!string.IsNullOrEmpty(typeName))
                prefix = typeName + ": ";

            // Only the prefix is passed as the message, so the exception text supplies the
            // content.
            Error(prefix, ex);
        }

        public void Trace(string typeName, string message, Exception ex)
        {
            string prefix = "";
            if (!string.IsNullOrEmpty(typeName))
                prefix = typeName + ": ";

            Error(prefix + message, ex);
        }

        public void TraceDebug(string message)
        {
            log.Debug(message);
        }

        public void DebugLogFileList(string folderPath, string title)
        {
            // The region label is the method name, "DebugLogFileList". A null title throws here,
            // before the try.
            StartRegion(MethodBase.GetCurrentMethod().Name, title.ToUpper());
            try
            {
                var filesInDir = FolderSearch.GetFilePatternRecursive(folderPath, "*").ToList();
                var FileList = "\r\n\tFound " + filesInDir.Count + " files in " + folderPath;

                foreach (var fileName in filesInDir)
                {
                    FileTime.GetFileLastModTimeAndSize(fileName, out var LastModTime, out var FileSize);
                    // Sizes of up to 8 digits get two tabs so the file names stay roughly aligned.
                    FileList += "\r\n\tFILE: Date = " + LastModTime.ToString("yyyy-MM-dd HH-mm-ss") + "\tSize = " + FileSize + (FileSize.ToString().Length <= 8 ? "\t\t" : "\t") + fileName;
                }

                log.Info(FileList);
            }
            catch (Exception ex)
            {
                // The text is passed as typeName, so it becomes the prefix of the error entry.
                Trace("Cannot log file list!\r\n", ex);
            }
            finally
            {
                // Being in finally, the END marker is written even when listing fails.
                EndRegion(MethodBase.GetCurrentMethod().Name, title.ToUpper() + " (END)");
            }
        }

        public void StartRegion(string typeName, string message)
        {
            string prefix = "";
            if (!string.IsNullOrEmpty(typeName))
                prefix = typeName + ": ";
            string StartMarker = prefix + "--- START_REGION--- " + message;

            // Blank lines before and after make the marker stand out in the file.
            log.Info("");
            log.Info(StartMarker);
            log.Info("");
        }

        public void EndRegion(string typeName, string message)
        {
            string prefix = "";
            if (!string.IsNullOrEmpty(typeName))
                prefix = typeName + ": ";
            string EndMarker = prefix + "--- END_REGION--- " + message;

            log.Info("");
            log.Info(EndMarker);
            log.Info("");
        }

        public string GetFileName()
        {
            return fileName;
        }

        public string RotateLogFile()
        {
            return "";
        }

        public void Dispose()
        {
            // Closes only the file appender. The console appender stays attached to the named
            // logger.
            rollingFileAppender?.Close();
        }
    }
}
