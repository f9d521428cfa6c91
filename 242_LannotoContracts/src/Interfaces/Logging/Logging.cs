/*
 * Defines the logging contract and the helpers built on it. ILogProvider receives the log lines,
 * and BlankLogProvider is a shared implementation that accepts every call and does nothing.
 * LogProviderExtension adds Trace overloads that build a fixed-width "Type.Method" label from a
 * caller and a MethodBase, then pass it to the provider's own Trace. Most of these overloads
 * swallow any exception, so a logging failure does not reach the caller. ILoggable lets an object
 * write its own fields into a StringBuilder, and TraceRegion returns an IDisposable that brackets
 * work between StartRegion and EndRegion.
 */
using System;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Contracts.Interfaces.Logging
{
    /// <summary>
    /// The first string argument of these members is the label; the extension methods below build
    /// it with GetTypeMethodLabel.
    /// </summary>
    public interface ILogProvider : IDisposable
    {
        LoggingTypes.LogLevel LogLevel { get; set; }
        string GetTypeMethodLabel(string typeName, string methodName, object[] parameters = null);
        void Trace(string typeName, string message);
        void Trace(string typeName, Exception ex);
        void Trace(string typeName, ErrorMessage ex);
        void Trace(string typeName, string message, Exception ex);
        void Trace(string typeName, string message, params object[] o);
        void TraceDebug(string message);
        void DebugLogFileList(string folderPath, string title);
        void StartRegion(string typeName, string message);
        void EndRegion(string typeName, string message);
        string GetExceptionString(Exception ex, bool addStackTrace);
        string GetFileName();
        [Obsolete]
        string RotateLogFile();
    }

    public interface ILogRotator
    {
        void Start();

        void Stop();
    }
    public interface ILogProviderFactory
    {
        /// <summary>
        /// Create a new logger
        /// </summary>
        ILogProvider CreateLogProvider(string filePath);

        /// <summary>
        /// If you know it is no longer needed, call this method to release your logger
        /// </summary>
        void Release(ILogProvider logProvider);
    }

    public interface ILogRotationProvider
    {
        void RotateLogs();
    }

    /// <summary>
    /// DebuggerStepThrough makes the debugger step over these empty members.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    public class BlankLogProvider : ILogProvider
    {
        #region ILogProvider Members

        /// <summary>
        /// One shared instance. Its only state is LogLevel, which stays Normal unless set, because
        /// Normal is the enum's zero value.
        /// </summary>
        public static readonly BlankLogProvider Instance = new BlankLogProvider();
        public LoggingTypes.LogLevel LogLevel { get; set; }

        public string GetTypeMethodLabel(string typeName, string methodName, object[] parameters = null)
        {
            return string.Empty;
        }

        public void Trace(string typeName, string message)
        {
        }

        public void Trace(string typeName, Exception ex)
        {
        }

        public void Trace(string typeName, ErrorMessage ex)
        {
        }

        public void Trace(string typeName, string message, Exception ex)
        {
        }

        public void Trace(string typeName, string message, params object[] o)
        {
        }

        public void TraceDebug(string message)
        {
        }

        public void DebugLogFileList(string folderPath, string title)
        {
        }

        public void StartRegion(string typeName, string message)
        {
        }

        public void EndRegion(string typeName, string message)
        {
        }

        public string GetExceptionString(Exception ex, bool addStackTrace)
        {
            // Returns null, while the other string members return empty strings, so callers of
            // this member need to handle null.
            return null;
        }

        public string GetFileName()
        {
            return string.Empty;
        }

        public string RotateLogFile()
        {
            return string.Empty;
        }

        public void Dispose()
        {
        }

        #endregion
    }

    /// <summary>
    /// Implementations append their fields, each line ending with a line break, as VmDescriptor
    /// does. The ILoggable Trace overload below strips that final break.
    /// </summary>
    public interface ILoggable
    {
        void LogTo(StringBuilder builder);
    }

    [System.Diagnostics.DebuggerStepThrough]
    public static class LogProviderExtension
    {
        /// <summary>
        /// Calls StartRegion as soon as it is built and EndRegion when disposed, with the same
        /// label and message. Inside a using block, the two calls stay paired even when the body
        /// throws.
        /// </summary>
        class Region : IDisposable
        {
            private readonly ILogProvider logger;
            private readonly string typeName;
            private readonly string message;

            public Region(ILogProvider logger, string typeName, string message)
            {
                this.logger = logger;
                this.typeName = typeName;
                this.message = message;
                logger.StartRegion(typeName, message);
            }

            #region IDisposable Members

            public void Dispose()
            {
                logger.EndRegion(this.typeName, this.message);
            }

            #endregion
        }

        /// <summary>
        /// Exceptions from building the label or from the provider are swallowed. A null logger or
        /// method therefore loses only this line.
        /// </summary>
        public static void Trace(this ILogProvider logger, object caller, MethodBase method, string message)
        {
            try
            {
                logger.Trace(GetTypeMethodLabel(caller, method), message);
            }
            catch (Exception)
            {
                // Ignore it but move on
            }
        }

        public static void Trace(this ILogProvider logger, object caller, MethodBase method, string messageFormat, params object[] messageParams)
        {
            // string.Format runs outside any try block, so a FormatException from a mismatched
            // format escapes to the caller. Failures inside the delegated Trace are still
            // swallowed.
            logger.Trace(caller, method, string.Format(messageFormat, messageParams));
        }

        public static void Trace(this ILogProvider logger, object caller, MethodBase method, ILoggable classToLog, string message = null)
        {
            try
            {
                // Without a message, the header is the runtime type name of the object, such as a
                // VmDescriptor subclass's name. The object's own lines follow on the next line.
                message = message ?? classToLog.GetType().Name;
                StringBuilder builder = new StringBuilder(message);
                builder.AppendLine();
                classToLog.LogTo(builder);
                // Removes the last NewLine.Length characters, which is the break left by the final
                // AppendLine in LogTo, so the traced text doesn't end with an empty line.
                builder.Remove(builder.Length - Environment.NewLine.Length, Environment.NewLine.Length);

                logger.Trace(caller, method, builder.ToString());
            }
            catch (Exception)
            {
                // Ignore it but move on
            }
        }

        public static void Trace(this ILogProvider logger, object caller, MethodBase method, Exception ex)
        {
            try
            {
                logger.Trace(GetTypeMethodLabel(caller, method), ex);
            }
            catch (Exception)
            {
                // Ignore it but move on
            }
        }

        public static void Trace(this ILogProvider logger, object caller, MethodBase method, string message, Exception ex)
        {
            try
            {
                logger.Trace(GetTypeMethodLabel(caller, method), message, ex);
            }
            catch (Exception)
            {
                // Ignore it but move on
            }
        }
        public static void TraceWarning(this ILogProvider logger, object caller, MethodBase method, string message, Exception ex)
        {
            try
            {
                
                // With message "disk busy" and a null ex, the text is "- Warning -", a line break,
                // then "disk busy". An exception is added on its own line through its ToString,
                // which includes its type, message and stack trace.
                StringBuilder msg = new StringBuilder("- Warning -");
                if (!string.IsNullOrEmpty(message))
                {
                    msg.AppendLine();
                    msg.Append(message);
                }

                if (ex != null)
                {
                    msg.AppendLine();
                    msg.Append(ex);
                }
                
                logger.Trace(GetTypeMethodLabel(caller, method), msg.ToString());
            }
            catch (Exception) {}
        }

        public static void TraceWarning(this ILogProvider logger, object caller, MethodBase method, Exception ex)
        {
            // Passes a null message, so the output holds only the warning header and the
            // exception.
            logger.TraceWarning(caller, method, null, ex);
        }

        public static IDisposable TraceRegion(this ILogProvider logger, object caller, MethodBase method, string message)
        {
            // The label is built before the Region starts. Unlike the Trace helpers, nothing here
            // catches exceptions.
            return new Region(logger, GetTypeMethodLabel(caller, method), message);
        }

        /// <summary>
        /// A string caller is used as is. A null caller uses the method's DeclaringType, and any
        /// other caller uses its runtime type name. For example, a null caller with method Run
        /// declared on Worker gives "Worker.Run" padded with spaces to 40 characters. PadRight
        /// never truncates, so a label longer than 40 characters is kept whole.
        /// </summary>
        public static string GetTypeMethodLabel(object caller, MethodBase method)
        {
            string callerName = caller as string;
            if (callerName == null)
            {
                callerName = (caller == null ? method.DeclaringType : caller.GetType()).Name;
            }

            callerName += "." + method.Name;
            // Always return same text length regardless of method name lengths
            return callerName.PadRight(40);
        }

        /// <summary>
        /// Objects that implement ILoggable write themselves. Any other object is appended as its
        /// ToString plus a line break.
        /// </summary>
        public static void LogTo(object objToLog, StringBuilder builder)
        {
            var loggable = objToLog as ILoggable;
            if (loggable == null)
            {
                builder.AppendLine(objToLog.ToString());
                return;
            }

            loggable.LogTo(builder);
        }
        /// <summary>
        /// Logs each Data entry as "[key] :: value" inside a region titled with the message; with
        /// no entries, it logs a single line saying so. GetCurrentMethod returns this method, so
        /// each line is labelled with the caller plus ".LogExceptionMetaData". A null exception is
        /// caught like any other failure.
        /// </summary>
        public static void LogExceptionMetaData(this ILogProvider logger, object caller, Exception exception, MethodBase method, string message)
        {
            try
            {
                if (exception.Data.Count > 0)
                {
                    using (logger.TraceRegion(caller, MethodBase.GetCurrentMethod(), message))
                    {
                        // Enumerating an IDictionary yields DictionaryEntry values, hence the
                        // casts.
                        foreach (var key in exception.Data)
                        {
                            logger.Trace(caller, MethodBase.GetCurrentMethod(),
                                string.Format("[{0}] :: {1}", ((System.Collections.DictionaryEntry)key).Key, ((System.Collections.DictionaryEntry)key).Value));
                        }

                    }
                }
                else
                {
                    logger.Trace(caller, MethodBase.GetCurrentMethod(),
                                 $"No Meta data in exception");
                }
            }
            catch (Exception)
            {
                // Ignore it but move on
            }
        }
    }
}
