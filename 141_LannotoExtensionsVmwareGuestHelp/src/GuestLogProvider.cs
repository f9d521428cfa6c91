/*
 * Writes timestamped, line-based log entries to one file through a QueueProvider that is built on
 * a read/write handle. Every public tracing method ends in MainTrace, which adds a timestamp
 * prefix and a trailing CRLF. MainTrace writes only while the handle is open and valid, so an
 * instance created with an empty file name accepts calls but writes nothing. The exception
 * overloads flatten the inner-exception chain recursively, and the region helpers bracket a group
 * of entries with blank lines and START/END markers. Dispose closes the handle; the finalizer path
 * closes it too but leaves the queue alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32.SafeHandles;

#nullable enable

namespace Lannoto.Extensions.VmwareGuestHelper
{
    public class GuestLogProvider :IDisposable
    {
        /// <summary>
        /// Null until OpenFile runs with a non-empty name, and set back to null once Dispose closes
        /// it. MainTrace checks it before every write.
        /// </summary>
        private SafeFileHandle? fileHandle;
        private string internalFileName = "";
        /// <summary>
        /// Created together with fileHandle in OpenFile, so it stays null when no file name was
        /// given.
        /// </summary>
        internal QueueProvider QueueProv;

        private bool disposed;

        public GuestLogProvider(string fileName = "")
        {
            OpenFile(fileName);
        }

        public string GetTypeMethodLabel(string typeName, string methodName)
        {
            return typeName + "." + methodName;
        }

        private void OpenFile(string fileName)
        {
            // An empty name, which is the default, skips opening. The provider then stays silent
            // instead of failing.
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }
            internalFileName = fileName;
            fileHandle = FileOp.Open(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, FileOp.FileAttrib.Normal);
            QueueProv = new QueueProvider(fileHandle, fileName);
        }

        public void Trace(string typeName, string message)
        {
            MainTrace(typeName + ": " + message);
        }

        /// <summary>
        /// Builds two sections. The first is a summary with only the top-level and inner messages;
        /// the second repeats them with stack traces. The whole text is written as one entry, so it
        /// gets a single timestamp.
        /// </summary>
        public void Trace(string typeName, string message, Exception ex)
        {
            var exceptionMessage = typeName + "\r\n\r\n-------------------" + "\r\n"
                                   + "*** EXCEPTION (TOP LEVEL) *** : " + "\r\n" + message + "\r\n[Exception Message]: " + ex.Message;
            exceptionMessage += AddInternalExceptions(ex, false) + "\r\n-------------------\r\n";

            exceptionMessage += "*** EXCEPTION DETAILS (TOP LEVEL) *** : " + message + "\r\n[Exception Message]: " + ex.Message +
                              "\r\n[Exception Stacktrace]: " + ex.StackTrace;

            exceptionMessage += AddInternalExceptions(ex, true) + "\r\n-------------------\r\n";
            MainTrace(exceptionMessage);
        }

        /// <summary>
        /// This overload is chosen when extra arguments follow the message; an Exception as the
        /// third argument binds to the overload above instead. For example ("T", "{0} files", 3)
        /// writes "3 files", and typeName is not part of the written text.
        /// </summary>
        public void Trace(string typeName, string message, params object[] o)
        {
            // o is null only when a caller passes a null array explicitly. An omitted params list
            // arrives as an empty array.
            if (o == null) { throw new ArgumentNullException(nameof(o)); }

            var msg = string.Format(message, o);
            MainTrace(msg);
        }

        public string GetExceptionString(Exception ex, bool addStackTrace)
        {
            return "[Exception Message]: " + ex.Message
                                           + (addStackTrace ? "\r\n[Exception Stacktrace]: " + ex.StackTrace : "")
                                           + AddInternalExceptions(ex, addStackTrace);
        }

        public string GetFileName()
        {
            return internalFileName;
        }

        /// <summary>
        /// The two blank entries before the marker separate the region from earlier output. Each
        /// blank entry still carries a timestamp, because MainTrace prefixes every message.
        /// </summary>
        public void StartRegion(string typeName, string message)
        {
            MainTrace("");
            MainTrace("");
            MainTrace(typeName + ": --- START_REGION--- " + message);
        }

        public void EndRegion(string typeName, string message)
        {
            MainTrace(typeName + ": --- END_REGION--- " + message);
            MainTrace("");
            MainTrace("");
        }

        private void MainTrace(string message)
        {
            if (fileHandle != null && !fileHandle.IsInvalid)
            {
                QueueProv.Write(QueueProvider.GetLogTimestamp() + message + "\r\n");
            }
        }

        /// <summary>
        /// Recurses down the InnerException chain and appends one entry per level. For A wrapping B
        /// wrapping C it yields B's message and then C's, and it returns an empty string when there
        /// is no inner exception. With stack traces, entries are separated by a blank line instead
        /// of a single line break.
        /// </summary>
        private static string AddInternalExceptions(Exception ex, bool addStackTrace)
        {
            if (ex.InnerException != null)
            {
                return (addStackTrace ? "\r\n\r\n" : "\r\n") + "[Inner Exception Message]: "
                                                      + ex.InnerException.Message
                                                      + (addStackTrace
                                                          ? "\r\n[Inner Exception Stacktrace]: " + ex.InnerException.StackTrace
                                                          : "")
                                                      + AddInternalExceptions(ex.InnerException, addStackTrace);
            }
            return "";
        }

        public void DebugLogFileList(string folderPath, string title)
        {
            // The region label is this method's own name. A null title throws here, before the
            // try, so no END marker is written in that case.
            StartRegion(MethodInfo.GetCurrentMethod().Name, title.ToUpper());
            try
            {
                IEnumerable<string> filesList = FileOp.GetFilePatternRecursive(folderPath, "*");
                var message = "";
                // All paths are joined into one string, so the listing becomes a single log entry
                // under one timestamp.
                foreach (var file in filesList)
                {
                    message += "\r\n\tFILE: " + file;
                }
                MainTrace(message);
            }
            catch (Exception)
            {
                // Listing failures are swallowed, but the finally block still writes the END
                // marker.
                return;
            }
            finally
            {
                EndRegion(MethodInfo.GetCurrentMethod().Name, title.ToUpper() + " (END)");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~GuestLogProvider()
        {
            Dispose(false);
        }

        /// <summary>
        /// QueueProv is disposed only on the explicit Dispose path; from the finalizer only the
        /// file handle is closed. The disposed flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                QueueProv.Dispose();
            }

            if (fileHandle != null && !fileHandle.IsInvalid)
            {
                FileOp.Close(fileHandle);
                fileHandle = null;
            }

            disposed = true;
        }
    }
}
