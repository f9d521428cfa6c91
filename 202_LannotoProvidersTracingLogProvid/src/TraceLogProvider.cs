/*
 * Adapts the ILogProvider interface onto a single ITraceSource. Typed trace calls map to Info,
 * Error or Debug, with the type name passed as the caller. StartRegion and EndRegion keep opened
 * regions on a stack, and Dispose closes any left open, innermost first, before disposing the
 * tracer unless LeaveTracerOpen is set. DebugLogFileList writes a recursive listing of a folder
 * with a file count and total size per folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Props;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Providers.TracingLogProvider
{
    public class TraceLogProvider : ILogProvider, IDisposable
    {
        public readonly ITraceSource Tracer;
        public readonly bool LeaveTracerOpen;

        /// <summary>
        /// Created on first StartRegion, so a provider that never opens regions skips it in
        /// Dispose.
        /// </summary>
        private Stack<IDisposable> regions;

        public LoggingTypes.LogLevel LogLevel { get; set; }

        public TraceLogProvider(ITraceSource traceSource, bool leaveTracerOpen = false)
        {
            Tracer = traceSource ?? throw new ArgumentNullException(nameof(traceSource));
            this.LeaveTracerOpen = leaveTracerOpen;
        }

        public void Trace(string typeName, string message)
        {
            Tracer.Info(message, typeName);
        }

        public void Trace(string typeName, Exception ex)
        {
            Tracer.Error(string.Empty, ex, typeName);
        }

        public void Trace(string typeName, ErrorMessage em)
        {
            Tracer.Error("ErrorMessage", em, typeName);
        }

        public void Trace(string typeName, string message, Exception ex)
        {
            Tracer.Error(message, ex, typeName);
        }

        public void Trace(string typeName, string message, params object[] messageParams)
        {
            // With a null parameter array the message is traced verbatim; string.Format would
            // throw on a null argument array.
            if (messageParams == null)
            {
                Trace(typeName, message);
                return;
            }

            Trace(typeName, string.Format(message, messageParams));
        }

        public void TraceDebug(string message)
        {
            Tracer.Debug(message);
        }

        /// <summary>
        /// Repeats the prefix; with "*\\" and 3 repetitions the result is three "*\" segments, and
        /// zero or less gives an empty string.
        /// </summary>
        private static string FormatPrefix(string prefix, int repetitions)
        {
            if (repetitions <= 0)
            {
                return string.Empty;
            }
            if (repetitions == 1)
            {
                return prefix;
            }
            var result = new StringBuilder();
            for (; repetitions > 0; repetitions--)
            {
                result.Append(prefix);
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the count and byte total of files in this folder and all subfolders beneath it.
        /// Errors while listing files or subfolders are written into the listing, and the walk
        /// continues.
        /// </summary>
        private static (long FileCount, long FileLength) FormatFolder(StringBuilder builder, string folder, int depth)
        {
            long fileCount = 0;
            long fileLength = 0;
            // The folder's header line is inserted at this position only after its contents are
            // known, so the totals appear above the entries they sum.
            int lenPrevious = builder.Length;
            string folderName = Path.GetFileName(folder);

            try
            {
                foreach (string filePath in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
                {
                    var file = new FileInfo(filePath);
                    // The date with its offset fills the 25-character "Date" column, for example
                    // 19 characters plus a six-character "+hh:mm" offset. The size is
                    // right-aligned in 12 characters. A file gets one more "*\" than its folder.
                    builder.AppendLine($"  {file.LastWriteTime:yyyy'-'MM'-'dd'T'HH':'mm':'ssK} {StringUtilities.FormatBytesAsHumanReadable(file.Length),12} {FormatPrefix("*\\",depth+1)}{file.Name}");
                    fileCount++;
                    fileLength += file.Length;
                }
            } catch (Exception ex)
            {
                // Two spaces plus 39 blanks put the message at column 41, where names start (2 +
                // 25 + 1 + 12 + 1).
                builder.AppendLine($"  {string.Empty,-39}{FormatPrefix("*\\", depth)}{folderName}\\ Cannot get files: {ex.Message} [{ex.GetType().FullName}]");
            }
            try
            {
                foreach (string subFolder in Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        (long subfolderFileCount, long subfolderFileLength) = FormatFolder(builder, subFolder, depth + 1);
                        fileCount += subfolderFileCount;
                        fileLength += subfolderFileLength;
                    } catch (Exception ex)
                    {
                        builder.AppendLine($"  {string.Empty,-39}{FormatPrefix("*\\", depth+1)}{subFolder} : {ex.Message} [{ex.GetType().FullName}]");
                    }
                }
            }
            catch (Exception ex)
            {
                builder.AppendLine($"  {string.Empty, -39}{FormatPrefix("*\\", depth)}{folderName}\\ Cannot get directories: {ex.Message} [{ex.GetType().FullName}]");
            }

            // Example: two files of 10 and 20 bytes plus a subfolder holding one file give a "3
            // file(s)" header whose size covers all three files.
            builder.Insert(lenPrevious, $"  {$"{fileCount} file(s)",25} {StringUtilities.FormatBytesAsHumanReadable(fileLength),12} {FormatPrefix("*\\", depth)}{folderName}\\{Environment.NewLine}");

            return (fileCount, fileLength);
        }

        public void DebugLogFileList(string folderPath, string title)
        {
            try
            {
                // The uppercased title names a region around the listing; any failure, including a
                // null title, is logged as a warning instead of being thrown.
                using (Tracer.Region(title.ToUpper(), this))
                {
                    var result = new StringBuilder();
                    result.AppendLine("Folder: " + folderPath);
                    result.AppendLine($"  {"Date",-25} {"Size",12} Name");
                    FormatFolder(result, folderPath, 0);
                    Tracer.Debug(result.ToString(), this);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to log file list for '" + folderPath + "'", ex, this);
            }
        }

        #region Region dispose operations

        public void Dispose()
        {
            if (regions != null)
            {
                // Popping closes the most recently started region first, the reverse of opening
                // order.
                while (regions.Count() > 0)
                {
                    regions.Pop().Dispose();
                }
            }
            if (!LeaveTracerOpen)
            {
                Tracer.Dispose();
            }
        }

        public void StartRegion(string typeName, string message)
        {
            if (regions == null)
            {
                regions = new Stack<IDisposable>();
            }
            regions.Push(Tracer.Region(message, typeName));
        }

        public void EndRegion(string typeName, string message)
        {
            // The arguments are ignored: the most recent region is closed, and a call with no open
            // region does nothing.
            if (regions != null && regions.Count() > 0)
            {
                regions.Pop().Dispose();
            }
        }

        #endregion

        public string GetExceptionString(Exception ex, bool addStackTrace)
        {
            throw new NotSupportedException();
        }

        public string GetFileName()
        {
            // Only works when the tracer has a string "Path" property; the directory part is
            // stripped off.
            if (Tracer.HasProperties && Tracer.Properties.ContainsKey("Path"))
            {
                return Path.GetFileName((string)Tracer.Properties["Path"]);
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Example: ("Foo", "Bar", [1, "x"]) gives "Foo.Bar(1,x)". An empty type name drops the
        /// dot, and a null or empty parameter array adds no parentheses.
        /// </summary>
        public string GetTypeMethodLabel(string typeName, string methodName, object[] parameters = null)
        {
            StringBuilder builder = new StringBuilder();
            if (!string.IsNullOrEmpty(typeName))
            {
                builder.Append(typeName);
            }
            if (!string.IsNullOrEmpty(methodName))
            {
                if (builder.Length > 0)
                {
                    builder.Append('.');
                }
                builder.Append(methodName);
            }
            if (parameters != null && parameters.Length > 0)
            {
                builder.Append('(');
                builder.Append(string.Join(",", parameters.Select(p => p.ToString())));
                builder.Append(')');
            }
            return builder.ToString();
        }

        public string RotateLogFile()
        {
            return string.Empty;
        }
    }
}
