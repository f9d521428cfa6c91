/*
 * Writes timestamped text lines to a single log file through a QueueProvider that shares the
 * file's handle. The constructor opens the file and creates the queue only when a name is given.
 * Every public trace method builds one string and passes it to MainTrace. MainTrace discards the
 * text while no valid handle exists. Exception traces walk the inner-exception chain recursively.
 * Dispose tears down the queue before closing the handle it writes through.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using Microsoft.Win32.SafeHandles;

namespace Lannoto.Extensions.VmwareGuestHelper
{
    public class GuestLogProvider
    {
        /// <summary>
        /// Stays null when the constructor receives an empty name, and is set back to null once
        /// Dispose closes it; MainTrace checks it before every write.
        /// </summary>
        private SafeFileHandle? fileHandle;
        private string internalFileName = "";
        private bool disposed;
        /// <summary>
        /// Assigned only in OpenFile, so it is null whenever no file was opened; MainTrace reaches
        /// it only after the handle check passes.
        /// </summary>
        internal QueueProvider QueueProv;

        /// <summary>
        /// With the default empty name nothing is opened, and every trace call on this instance is
        /// silently dropped.
        /// </summary>
        public GuestLogProvider(string fileName = "")
        {
            OpenFile(fileName);
        }

        /// <summary>
        /// For example ("GuestHelper", "Main") gives "GuestHelper.Main".
        /// </summary>
        public string GetTypeMethodLabel(string typeName, string methodName)
        {
            return typeName + "." + methodName;
        }

        private void OpenFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return;

            internalFileName = fileName;
            fileHandle = FileOp.Open(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, FileOp.FileAttrib.Normal);
            // The queue is given the same handle, so the handle must outlive the queue; Dispose
            // keeps that order.
            QueueProv = new QueueProvider(fileHandle, fileName);
        }

        public void Trace(string typeName, string message)
        {
            MainTrace(typeName + ": " + message);
        }

        public void Trace(string typeName, string message, Exception ex)
        {
            // The report has two passes over the exception chain. The first lists only the
            // messages, and the second repeats them with stack traces. A reader therefore sees the
            // short summary of every nested exception before the detailed section.
            var finalMessage = typeName + "\r\n\r\n-------------------\r\n*** EXCEPTION (TOP LEVEL) *** : \r\n" + message + "\r\n[Exception Message]: " + ex.Message;
            finalMessage += AddInternalExceptions(ex, false)
                          + "\r\n-------------------\r\n";

            finalMessage += "*** EXCEPTION DETAILS (TOP LEVEL) *** : "
                          + message + "\r\n"
                          + "[Exception Message]: " + ex.Message + "\r\n"
                          + "[Exception Stacktrace]: " + ex.StackTrace;

            finalMessage += AddInternalExceptions(ex, true)
                          + "\r\n-------------------\r\n";

            MainTrace(finalMessage);
        }

        /// <summary>
        /// The message is a composite format string filled from o; for example "{0} of {1}" with 3
        /// and 5 writes "3 of 5". A null array is rejected up front, and placeholders beyond the
        /// array length make string.Format throw.
        /// </summary>
        public void Trace(string typeName, string message, params object[] o)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));

            var msg = string.Format(message, o);

            MainTrace(msg);
        }

        /// <summary>
        /// Builds the same message and inner-exception text as the trace overload without writing
        /// it, so callers can embed it in their own messages.
        /// </summary>
        public string GetExceptionString(Exception ex, bool addStackTrace)
        {
            var baseMsg = "[Exception Message]: " + ex.Message;

            if (addStackTrace)
            {
                baseMsg += "\r\n" + "[Exception Stacktrace]: " + ex.StackTrace;
            }

            baseMsg += AddInternalExceptions(ex, addStackTrace);

            return baseMsg;
        }

        public string GetFileName()
        {
            return internalFileName;
        }

        public void StartRegion(string typeName, string message)
        {
            // Each blank line still gets its own timestamp prefix from MainTrace, so a region
            // opens with two near-empty lines that set it apart visually.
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

        /// <summary>
        /// Every line is prefixed with a timestamp and ended with CRLF before being queued;
        /// multi-line messages get only one timestamp.
        /// </summary>
        private void MainTrace(string message)
        {
            if (fileHandle != null && !fileHandle.IsInvalid)
                QueueProv.Write(QueueProvider.GetLogTimestamp() + message + "\r\n");
        }

        /// <summary>
        /// Recurses down InnerException. For A wrapping B wrapping C, it appends B's entry and then
        /// C's, and returns an empty string at the innermost exception. The separator is a blank
        /// line when stack traces are included and a single line break otherwise.
        /// </summary>
        private static string AddInternalExceptions(Exception ex, bool addStackTrace)
        {
            if (ex.InnerException != null)
            {
                var mess = (addStackTrace ? "\r\n\r\n" : "\r\n") + "[Inner Exception Message]: " + ex.InnerException.Message +
                           (addStackTrace ? "\r\n[Inner Exception Stacktrace]: " + ex.InnerException.StackTrace : "");

                mess += AddInternalExceptions(ex.InnerException, addStackTrace);
                return mess;
            }

            return "";
        }

        /// <summary>
        /// Listing errors are swallowed, and the finally block still writes the END marker, so the
        /// region is always closed. The whole file list goes out as one trace call under one
        /// timestamp, one tab-indented line per file.
        /// </summary>
        public void DebugLogFileList(string folderPath, string title)
        {
            StartRegion(MethodInfo.GetCurrentMethod().Name, title.ToUpper());
            try
            {
                try
                {
                    var files = FileOp.GetFilePatternRecursive(folderPath, "*");
                    var fileList = "";
                    foreach (var file in files)
                    {
                        fileList += "\r\n\tFILE: " + file;
                    }

                    MainTrace(fileList);
                }
                catch (Exception)
                {
                }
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
        /// The disposed flag makes repeated calls do nothing. The queue is a managed object, so it
        /// is disposed only on the explicit path, not from the finalizer. The handle is closed
        /// afterwards in both cases, after the queue has finished with it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                QueueProv?.Dispose();
            }

            if (fileHandle != null && !fileHandle.IsInvalid)
            {
                FileOp.Close(fileHandle); //do this last
                fileHandle = null;
            }

            disposed = true;
        }
    }
}
