/*
 * Implements the program's ILogger on top of log4net. The constructor builds one named logger per
 * component that writes to a size-rolled file and to the console, tagging each line with hex
 * thread and process ids, and then logs machine details. The logging methods map onto log4net
 * levels; Error and the Trace overloads that take an exception expand the exception and its inner
 * chain into a text block. The appender and file name are kept in fields so
 * CreateNewLogWithFileName and RenameLogFile can later redirect or move the file, and Dispose
 * closes it.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.Logging;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using IInternalLogger = Lannoto.EndPointBackup.Contracts.Interfaces.ILogger;

namespace Lannoto.EndPointBackup.Common.Logging
{
    public class LannotoLogger : IInternalLogger
    {
        /// <summary>
        /// Assigned near the end of the constructor; every logging method, and the warnings in the
        /// catch blocks, write through it.
        /// </summary>
        private ILog log;
        /// <summary>
        /// The bare file name with .log and no directory; RenameLogFile combines it with the
        /// appender's directory to find the current file.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Kept so the file path can be changed, or the file closed, after construction.
        /// </summary>
        private RollingFileAppender rollingFileAppender;

        /// <summary>
        /// Points the file appender at a new file in the same directory, adding .log, so Backup_2
        /// becomes Backup_2.log next to the old file. ActivateOptions applies the new path.
        /// fileName changes only after that succeeds; on failure a warning is logged and fileName
        /// keeps its old value.
        /// </summary>
        public void CreateNewLogWithFileName(string logFileName)
        {
            try
            {
                var directoryName = Path.GetDirectoryName(rollingFileAppender.File);
                logFileName += ".log";
                rollingFileAppender.File = Path.Combine(directoryName, logFileName);
                rollingFileAppender.ActivateOptions();
                fileName = logFileName;
            }
            catch (Exception ex)
            {
                log.Warn($"Failed to switch log path name to: {logFileName}. Error message: {ex} ");
            }
        }
        /// <summary>
        /// Closes the file appender, then moves the current file, found through GetFileName, to
        /// newFileName plus .log in the same directory. It does not reopen the appender or update
        /// fileName.
        /// </summary>
        public void RenameLogFile(string newFileName)
        {
            // Starts empty so the warning can show whichever paths were built before a failure.
            string oldFile = "";
            string newFile = "";
            try
            {
                var oldFileName = GetFileName();
                var directoryName = Path.GetDirectoryName(rollingFileAppender.File);
                rollingFileAppender?.Close();
                oldFile = Path.Combine(directoryName, oldFileName);
                newFile = Path.Combine(directoryName, newFileName + ".log");
                // File.Move throws if the source is missing or the target already exists; the
                // catch turns that into a warning.
                File.Move(oldFile, newFile);
            }
            catch (Exception ex)
            {
                log.Warn($"Failed to update and move log path name from: {oldFile} to {newFile}. Error message: {ex} ");
            }
        }
        /// <summary>
        /// logPathOverride replaces the directory from Paths.GetLogDir when it is not null. The
        /// component name, possibly timestamped, names the file, the appender and the log4net
        /// logger; log4net returns the same logger for the same name.
        /// </summary>
        public LannotoLogger(string componentName, string logPathOverride = null, bool addTimestamp = false)
        {
            // Get a writeable log path
            string logPath = Paths.GetLogDir();
            if (addTimestamp)
            {
                // For example, Backup becomes yyyy-MM-dd HH-mm-ss_Backup, filled in with the
                // current local time.
                componentName = GetTimestampedLogName(componentName);
            }
            if (logPathOverride != null)
            {
                logPath = logPathOverride;
            }
            // A global property, so every logger in the process shares it. It is written in hex
            // with at least four digits, so process 6700 prints as P1A2C.
            GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id.ToString("X4");

            // %hex_thread only resolves because this layout type registers HexPatternConverter in
            // its constructor, before the object initializer sets the pattern.
            PatternLayout fileLayout = new HexPatternPatternLayout()
            {
                ConversionPattern =
                    "[%level - %date{yyyy-MM-dd-HH:mm:ss} - T%hex_thread/P%property{pid}] %message%newline%exception"
            };
            fileLayout.ActivateOptions(); // Must happen after the ConversionPattern is set

            // Console lines also begin with the logger name through %logger.
            PatternLayout consoleLayout = new HexPatternPatternLayout()
            {
                ConversionPattern =
                    "[%logger][%level - %date{yyyy-MM-dd-HH:mm:ss} - T%hex_thread/P%property{pid}] %message%newline%exception"
            };
            consoleLayout.ActivateOptions(); // Must happen after the ConversionPattern is set

            // Generate a new filename here
            var logFileName = componentName + ".log";

            // Write to a file on disk
            rollingFileAppender = new RollingFileAppender
            {
                AppendToFile = true,
                File = Path.Combine(logPath, logFileName),
                Layout = fileLayout,
                MaxSizeRollBackups = -1, // Don't delete older log files
                MaximumFileSize = "250MB", // Roll over after 250MB
                RollingStyle = RollingFileAppender.RollingMode.Size, // Default = Composite - means rollover after size rotation after new date
                StaticLogFileName = true, // Make the log have the same name across program runs
                Name = componentName, // Appenders have unique names within a repository
                Threshold = Level.All,
                LockingModel = new FileAppender.MinimalLock(),
            };

            // Applies the settings above. With MinimalLock the file is opened for each write
            // rather than held open between writes.
            rollingFileAppender.ActivateOptions();

            // Log errors and info to console
            var consoleAppender = new ConsoleAppender()
            {
                Layout = consoleLayout,
                Threshold = Level.All // Also set the log level of the logger below
            };

            consoleAppender.ActivateOptions();

            // The cast to Logger assumes log4net's default hierarchy repository.
            var log = LogManager.GetLogger(componentName);
            Logger hierarchy = (Logger)log.Logger;

            // Make sure the logger only uses the appenders defined above
            // Otherwise the default configuration might override ex when used inside CLR
            hierarchy.Additivity = false;
            hierarchy.AddAppender(rollingFileAppender);
            hierarchy.AddAppender(consoleAppender);

            // Trace sits below Debug, so every level these methods use passes both this level and
            // the appenders' Level.All thresholds.
            hierarchy.Level = Level.Trace;
            // Marks the repository as configured, since all setup here is done in code with no XML
            // configuration.
            hierarchy.Repository.Configured = true;

            fileName = logFileName;
            this.log = log;

            // Must run last because it writes through this.log, which is assigned on the line
            // before.
            LogSystemInfo();
        }

        /// <summary>
        /// Writes machine and runtime details at Info level. The machine name and each address go
        /// through Utilities' masking methods, and only the keys of the address map are logged.
        /// </summary>
        public void LogSystemInfo()
        {
            var osVersion = Utilities.GetOsVersion();
            var machineName = Utilities.GetMachineName();
            var serviceName = Utilities.GetServiceName();
            var serviceVersion = Utilities.GetServiceVersion();
            var systemLanguage = Utilities.GetSystemLanguage();
            var systemVersion = Utilities.GetSystemVersion();
            var ipMacAdresses = Utilities.GetIpMacAddresses();
            var dotNetFrameworkVersion = Utilities.GetDotNetFrameworkVersion();
            log.Info("Machine name: " + Utilities.MaskFirstLastCharacters(machineName));
            log.Info("Service Name: " + serviceName);
            log.Info("Service Version: " + serviceVersion);
            log.Info("System Version: " + systemVersion);
            log.Info("System Language: " + systemLanguage);
            log.Info("OS Version: " + osVersion);
            log.Info(".NET Framework Version: " + dotNetFrameworkVersion);
            foreach (var ipv4Address in ipMacAdresses)
            {
                log.Info("IP: " + Utilities.MaskIPAddress(ipv4Address.Key));
            }
        }

        public void Critical(string message)
        {
            // Critical maps onto log4net's Fatal level.
            log.Fatal(message);
        }

        public void Debug(string message)
        {
            log.Debug(message);
        }

        /// <summary>
        /// With an exception, appends a separator and the full text from GetExceptionString; with a
        /// null ex, the message is logged unchanged at Error level.
        /// </summary>
        public void Error(string message, Exception ex = null)
        {
            if (ex != null)
            {
                message += "\r\n\r\n-------------------\r\n*** EXCEPTION (TOP LEVEL) ***: \r\n" + GetExceptionString(ex, true);
            }

            log.Error(message);
        }

        /// <summary>
        /// Walks the InnerException chain recursively, outermost first, with one entry per inner
        /// exception. Without addStackTrace each entry is just the message on a new line; with it,
        /// a blank line, the message, the type and the stack trace. It returns empty when no inner
        /// exception remains, which ends the recursion.
        /// </summary>
        private static string AddInternalExceptions(Exception ex, bool addStackTrace)
        {
            if (ex.InnerException != null)
            {
                return ((addStackTrace ? "\r\n\r\n" : "\r\n") + "[Inner Exception Message]: " + ex.InnerException.Message + (addStackTrace ? ("\r\n[Inner Exception Type]: " + ex.InnerException.GetType() + "\r\n[Inner Exception Stacktrace]: " + ex.InnerException.StackTrace) : ""))+ AddInternalExceptions(ex.InnerException, addStackTrace);
            }
            return "";
        }

        /// <summary>
        /// Makes two passes over the chain: a summary of the top message and every inner message,
        /// then a detailed block with the type and stack trace of the top exception and of each
        /// inner one. For example, an exception with one inner gives two message lines, a
        /// separator, then two detailed entries.
        /// </summary>
        public string GetExceptionString(Exception ex, bool addStackTrace)
        {
            string r = "[Exception Message]: " + ex.Message;

            r = r + AddInternalExceptions(ex, false);
            r = r + "\r\n-------------------\r\n";

            r = r + "*** EXCEPTION DETAILS (TOP LEVEL) *** :\r\n[Exception Message]: " + ex.Message + "\r\n[Exception Type]: " + ex.GetType() + "\r\n[Exception Stacktrace]: " + ex.StackTrace;

            r = r + AddInternalExceptions(ex, true);
            r = r + "\r\n-------------------\r\n";

            return r;
        }

        public void Info(string message)
        {
            log.Info(message);
        }

        /// <summary>
        /// Logs at Info, not Debug. A non-empty typeName is left-aligned and padded to 25
        /// characters, so Scheduler is followed by 16 spaces before the colon.
        /// </summary>
        public void Trace(string typeName, string message)
        {
            string message_block = "";
            if (!string.IsNullOrEmpty(typeName))
            {
                message_block = string.Format("{0, -25}: ", typeName);
            }
            message_block = message_block + message;

            log.Info(message_block);
        }

        /// <summary>
        /// A null array throws ArgumentNullException. Otherwise string.Format fills the
        /// placeholders, so an index beyond the array throws FormatException, and the result is
        /// logged at Info.
        /// </summary>
        public void Trace(string typeName, string message, params object[] obj)
        {            
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            var traceMessage = string.Format(message,obj);
            log.Info(traceMessage);           
        }

        public void Warning(string message)
        {
            log.Warn(message);
        }

        /// <summary>
        /// The timestamp uses hyphens instead of colons so the result is valid inside a file name.
        /// A null or blank prefix yields only the timestamp, with no underscore.
        /// </summary>
        public string GetTimestampedLogName(string prefix = "")
        {
            prefix = prefix ?? "";
            prefix = prefix.Trim();
            {
                string connector = string.IsNullOrEmpty(prefix) ? "" : "_";
                return DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + connector + prefix;
            }
        }

        /// <summary>
        /// Builds labels such as Backup.Run(a, 5, ), where each parameter is followed by a comma
        /// and a space, including the last one. A null parameter makes ToString throw, and the
        /// catch then returns the unknown-parameters label.
        /// </summary>
        public string GetTypeMethodLabel(string typeName, string methodName, object[] parameters = null)
        {
            try
            {
                string parametersAreg = "";
                if (parameters != null)
                {
                    parametersAreg = parameters.Aggregate(parametersAreg, (current, param) => current + param.ToString() + ", ");
                }
                return typeName + "." + methodName + "(" + parametersAreg + ")";
            }
            catch
            {
                return typeName + "." + methodName + "(" + "unknown-parameters" + ")";
            }

        }

        /// <summary>
        /// Logs at Error level through Error, with typeName and a colon as the message text.
        /// </summary>
        public void Trace(string typeName, Exception ex)
        {
            string typeNameLabel = "";
            if (!string.IsNullOrEmpty(typeName))
            {
                typeNameLabel = typeName + ": ";
            }
            Error(typeNameLabel, ex);
        }

        public void Trace(string typeName, string message, Exception ex)
        {
            string typeNameLabel = "";
            if (!string.IsNullOrEmpty(typeName))
            {
                typeNameLabel = typeName + ": ";
            }
            Error(typeNameLabel + message, ex);
        }

        public void TraceDebug(string message)
        {
            log.Debug(message);
        }

        /// <summary>
        /// Writes a recursive listing of folderPath between start and end region markers labelled
        /// DebugLogFileList. Each file gets a tab-indented line with its modification time and
        /// size, and sizes of up to eight digits get an extra tab to keep the path column aligned.
        /// Any listing failure is logged at Error, and finally still writes the end marker.
        /// </summary>
        public void DebugLogFileList(string folderPath, string title)
        {
            StartRegion(MethodBase.GetCurrentMethod().Name, title.ToUpper());
            try
            {
                List<String> files = FolderSearch.GetFilePatternRecursive(folderPath, "*").ToList();
                string filesList = "\r\n\tFound " + files.Count.ToString() + " files in " + folderPath;
                foreach (var file in files)
                {
                    FileTime.GetFileLastModTimeAndSize(file, out DateTime dateModified, out long size);
                    filesList = filesList + "\r\n\tFILE: Date = " + dateModified.ToString("yyyy-MM-dd HH-mm-ss") + "\tSize = " + size.ToString() + (size.ToString().Length <= 8 ? "\t\t" : "\t") + file;
                }
                log.Info(filesList);
            }
            catch (Exception ex)
            {
                Trace("Cannot log file list!\r\n", ex);
            }
            finally
            {
                EndRegion(MethodBase.GetCurrentMethod().Name, title.ToUpper() + " (END)");
            }
        }

        /// <summary>
        /// Empty Info lines before and after the marker set the region apart in the file.
        /// </summary>
        public void StartRegion(string typeName, string message)
        {
            string typeNameLabel = "";
            if (!string.IsNullOrEmpty(typeName))
            {
                typeNameLabel = typeName + ": ";
            }
            var message_explode = typeNameLabel + "--- START_REGION--- " + message;
            log.Info("");
            log.Info(message_explode);
            log.Info("");
        }

        public void EndRegion(string typeName, string message)
        {
            string typeNameLabel = "";
            if (!string.IsNullOrEmpty(typeName))
            {
                typeNameLabel = typeName + ": ";
            }
            var message_explode = typeNameLabel + "--- END_REGION--- " + message;
            log.Info("");
            log.Info(message_explode);
            log.Info("");
        }

        /// <summary>
        /// Updated by the constructor and by CreateNewLogWithFileName, but not by RenameLogFile.
        /// </summary>
        public string GetFileName()
        {
            return fileName;
        }

        public string RotateLogFile()
        {
            return "";
        }


        /// <summary>
        /// Closes only the file appender; the console appender and the logger stay registered in
        /// log4net.
        /// </summary>
        public void Dispose()
        {
            rollingFileAppender?.Close();
        }
    }
}
