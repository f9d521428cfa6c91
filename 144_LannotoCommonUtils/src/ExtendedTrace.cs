/*
 * Logs a recursive listing of a directory tree as one info trace message inside a trace region
 * named by the caller. DebugLogFileList builds tab-indented text in memory by calling
 * DebugFileListInDirectory. That method writes each file's last-write time, human-readable size
 * and name relative to its directory, then recurses into each subdirectory one indent level
 * deeper. Any exception, such as a missing path, is caught and logged as a warning, so callers
 * never see it.
 */
using System;
using System.Globalization;
using System.CodeDom.Compiler;
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;

namespace Lannoto.Common.Utils
{
    public static class ExtendedTrace
    {
        /// <summary>
        /// The quoted separators keep the timestamp layout fixed whatever the current culture.
        /// </summary>
        private const string DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss";

        private static void DebugFileListInDirectory(IndentedTextWriter indentedTextWriter, DirectoryInfo dir)
        {
            indentedTextWriter.Indent++;

            indentedTextWriter.WriteLine("Date\t\t\t\tSize");
            foreach (FileInfo file in dir.EnumerateFiles())
            {
                string size = StringUtilities.FormatBytesAsHumanReadable(file.Length);
                // The tabs after the size keep the name column aligned: a 3-character size gets
                // three tabs, a 5-character size two, and one of 8 or more characters one.
                indentedTextWriter.WriteLine(file.LastWriteTime.ToString(DateTimeFormat) + "\t" +
                                             size + (size.Length < 8 ? (size.Length < 4 ? "\t\t\t" : "\t\t") : "\t") +
                                             Paths.MakeRelative(file.FullName, dir.FullName));
            }

            foreach (DirectoryInfo subDir in dir.EnumerateDirectories())
            {
                indentedTextWriter.WriteLine(Paths.MakeRelative(subDir.FullName, dir.FullName) + "\\");
                DebugFileListInDirectory(indentedTextWriter, subDir);
            }

            indentedTextWriter.Indent--;
        }

        public static void DebugLogFileList(string path, string title)
        {
            try
            {
                using (Tracer.Region(title))
                {
                    using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
                    {
                        using (IndentedTextWriter indentedTextWriter = new IndentedTextWriter(stringWriter, "\t"))
                        {
                            DirectoryInfo info = new DirectoryInfo(path);

                            indentedTextWriter.WriteLine();

                            DebugFileListInDirectory(indentedTextWriter, info);

                            // Flush pushes any text still buffered in the IndentedTextWriter into
                            // the StringWriter before it is read.
                            indentedTextWriter.Flush();
                            string message = stringWriter.ToString();
                            // Trims the final newline left by the last WriteLine so the message
                            // does not end with an empty line.
                            if (message.EndsWith(stringWriter.NewLine))
                            {
                                message = message.Substring(0, message.Length - stringWriter.NewLine.Length);
                            }

                            Tracer.Info(message, typeof(ExtendedTrace));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to obtain File list in " + path, ex);
            }
        }
    }
}
