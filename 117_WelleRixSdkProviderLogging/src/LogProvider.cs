/*
 * Writes timestamped log lines to one file through a TraceSource whose only listener is
 * CustomTextWriterTraceListener. The constructor creates the log directory, then builds the source
 * with every level enabled. Each logging method builds a heading from local time and managed
 * thread id, traces one event, then closes the source, which closes the listener and releases the
 * file until the next write reopens it in append mode. Exceptions inside the logging methods are
 * swallowed.
 */
namespace WelleRix.Sdk.Provider.Logging
{
    using Contracts.Interfaces.Logging;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;

    internal class LogProvider : ILogProvider
    {       
        private readonly TraceSource _traceSource;
        private readonly CustomTextWriterTraceListener _textWriterTraceListener;     

        /// <summary>
        /// The directory must exist before any write, because otherwise opening the file fails and,
        /// after its retries, the listener stops writing for good.
        /// </summary>
        internal LogProvider(string filePath)
        {
            this.PrepareLogDirectory(filePath);
            _traceSource = new TraceSource("Lannoto SDK");
            _textWriterTraceListener = new CustomTextWriterTraceListener(filePath);
            // The switch starts at Error but is raised to All below, so every event type, Verbose
            // included, is written.
            _traceSource.Switch = new SourceSwitch("sourceSwitch", "Error");
            // Drops the built-in default listener so entries go only to the file.
            _traceSource.Listeners.Remove("Default");
            _traceSource.Listeners.Add(_textWriterTraceListener);
            _traceSource.Switch.Level = SourceLevels.All;
        }

        private void PrepareLogDirectory(string filePath)
        {
            var dirPath = Path.GetDirectoryName(filePath);
            // A bare file name such as log.txt yields an empty directory, so nothing is created
            // and the file is placed in the working directory.
            if (string.IsNullOrWhiteSpace(dirPath)) return;

            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
        }

        private string GetMessageHeading()
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            
            // Thread 7 becomes 0007; ids above 9999 keep all their digits because PadLeft never
            // truncates.
            var mtpiString = Thread.CurrentThread.ManagedThreadId.ToString().PadLeft(4, '0');
            return $"{timestamp} {mtpiString}";
       
        }

        public string GetTypeMethodLabel(string typeName, string methodName, object[] parameters = null)
        {
            try
            {
                string paramTxt = "";
                if (parameters != null)
                {
                    // For parameters {1, "a"} this gives "1, a, " with a trailing separator; a
                    // null element throws and falls to the catch below.
                    paramTxt = parameters.Aggregate(paramTxt, (current, param) => current + param.ToString() + ", ");
                }           
                return $"{typeName}.{methodName}({paramTxt})";
            }
            catch
            {
                return $"{typeName}.{methodName}(unknown-parameters)";
            }
        }


        /// <summary>
        /// This is a high level trace of actions that are taking place.
        /// Should be more detailed than the performance, but may still bloat the log
        /// To show the current status of the operation in progress
        /// </summary>
        /// <param name="message"></param>
        /// <param name="methodName"></param>
        public void Info(string message, [CallerMemberName] string methodName = "")
        {
            try
            {
                _traceSource.TraceEvent(TraceEventType.Information, 0, $"{GetMessageHeading()} {methodName}: {message}");
                // Closing after each event flushes the entry and releases the file; the listener
                // reopens it on the next call.
                _traceSource.Close();
            }
            catch {}
        }

        public void Trace(string methodName, string message)
        {
            try
            {
                _traceSource.TraceEvent(TraceEventType.Verbose, 0, $"{GetMessageHeading()} {methodName}: {message}");
                _traceSource.Close();
            }
            catch {}
        }

        /// <summary>
        /// Errors that will prevent the running process.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="methodName"></param>
        public void Trace(Exception ex, string methodName, string message = null)
        {
            try
            {
                // A null ex throws here, and the catch drops the whole entry.
                var messageString = ex.ToString();
                string messageTxt;
                if (message != null)
                {
                    messageTxt = $"{GetMessageHeading()} {methodName}: {message}{Environment.NewLine}Exception: {messageString}";
                }
                else
                {
                    messageTxt =
                        $"{GetMessageHeading()} {methodName}{Environment.NewLine}Exception{messageString}";
                }

                // Error entries use event id 1; informational and verbose entries use 0.
                _traceSource.TraceEvent(TraceEventType.Error, 1, messageTxt);
                _traceSource.Close();
            }
            catch { }

        }


        public void Error(Exception ex, string message = null, [CallerMemberName] string methodName = "")
        {
            try
            {
                var messageString = ex.ToString();
                string messageTxt;
                if (message != null)
                {
                    messageTxt = $"{GetMessageHeading()} {methodName}: {message}{Environment.NewLine}Exception: {messageString}";
                }
                else
                {
                    messageTxt =
                        $"{GetMessageHeading()} {methodName}{Environment.NewLine}Exception{messageString}";
                }

                _traceSource.TraceEvent(TraceEventType.Error, 1, messageTxt);
                _traceSource.Close();
            }
            catch { }
        }

        /// <summary>
        /// Accepts the call and writes nothing, as does the overload below.
        /// </summary>
        public void Debug(string methodName, string message)
        {
            
        }

        public void Debug(Exception ex, string methodName, string message = null)
        {
            
        }
    }
}
