using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace Lannoto.Contracts.Interfaces.Logging
{
    /// <summary>
    /// All public helpers except the params Trace overload, TraceRegion, GetTypeMethodLabel and
    /// LogTo swallow every exception, so logging never breaks the caller.
    /// </summary>
    [DebuggerStepThrough]
    public static class LogProviderExtension
    {
        public static void Trace(this ILogProvider logger, object caller, MethodBase method, string message)
        {
            try
            {
                logger.Trace(GetTypeMethodLabel(caller, method), message);
            }
            catch (Exception)
            {
                // Do nothing, this is popping up when we are shutting down the process and has an impact on automated tests.
            }
        }

        /// <summary>
        /// String.Format runs outside any try block, so a bad format string or a null format throws
        /// to the caller.
        /// </summary>
        public static void Trace(this ILogProvider logger, object caller, MethodBase method, string messageFormat, params object[] messageParams)
        {
            var message = String.Format(messageFormat, messageParams);
            Trace(logger, caller, method, message);
        }

        public static void Trace(this ILogProvider logger, object caller, MethodBase method,
            ILoggable classToLog, string message = null)
        {
            try
            {
                // With no message, the loggable's type name becomes the header line.
                message = message ?? classToLog.GetType().Name;
                var stringBuilder = new StringBuilder(message);
                stringBuilder.AppendLine();
                classToLog.LogTo(stringBuilder);
                // Drops the last newline, which assumes LogTo ended its output with AppendLine; if
                // it did not, real characters are cut off instead.
                stringBuilder.Remove(stringBuilder.Length - Environment.NewLine.Length, Environment.NewLine.Length);
                Trace(logger, caller, method, stringBuilder.ToString());
            }
            catch (Exception)
            {
                // Do nothing, this is popping up when we are shutting down the process and has an impact on automated tests.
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
                // Do nothing, this is popping up when we are shutting down the process and has an impact on automated tests.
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
                // Do nothing, this is popping up when we are shutting down the process and has an impact on automated tests.
            }
        }

        public static void TraceWarning(this ILogProvider logger, object caller, MethodBase method, string message, Exception ex)
        {
            try
            {
                // The warning marker always comes first; message and exception each go on their
                // own line only when present.
                var stringBuilder = new StringBuilder($"- Warning -");
                if (!String.IsNullOrEmpty(message))
                {
                    stringBuilder.AppendLine();
                    stringBuilder.Append(message);
                }
                if (ex != null)
                {
                    stringBuilder.AppendLine();
                    // Appends ex.ToString(), which includes the type, message and stack trace.
                    stringBuilder.Append(ex);
                }

                logger.Trace(GetTypeMethodLabel(caller, method), stringBuilder.ToString());
            }
            catch (Exception)
            {
                // Do nothing, this is popping up when we are shutting down the process and has an impact on automated tests.
            }
        }

        public static void TraceWarning(this ILogProvider logger, object caller, MethodBase method, Exception ex)
        {
            TraceWarning(logger, caller, method, null, ex);
        }

        public static void TraceWarning(this ILogProvider logger, object caller, MethodBase method, string message)
        {
            TraceWarning(logger, caller, method, message, null);
        }

        /// <summary>
        /// Dispose the result, usually with using, to write the matching EndRegion.
        /// </summary>
        public static IDisposable TraceRegion(this ILogProvider logger, object caller, MethodBase method, string message)
        {
            return new Region(logger, GetTypeMethodLabel(caller, method), message);
        }

        public static string GetTypeMethodLabel(object caller, MethodBase method)
        {
            // A string caller is used as the label directly; a null caller falls back to the
            // method's declaring type. Example: "Foo" and method Bar give "Foo.Bar" padded to 40
            // characters.
            var callerType = caller as string ?? (caller == null ? method.DeclaringType : caller.GetType()).Name;
            callerType += "." + method.Name;

            // Pad the end of the string for consistent logging columns.
            var result = callerType.PadRight(40);
            return result;
        }

        /// <summary>
        /// Writes StartRegion when built and EndRegion with the same label and message when
        /// disposed.
        /// </summary>
        private class Region: IDisposable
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

            public void Dispose()
            {
                logger.EndRegion(typeName, message);
            }
        }

        /// <summary>
        /// Objects that are not ILoggable are written through ToString on a line of their own; a
        /// null object throws.
        /// </summary>
        public static void LogTo(object objToLog, StringBuilder builder)
        {
            if (objToLog is ILoggable l)
            {
                l.LogTo(builder);
            }
            else
            {
                builder.AppendLine(objToLog.ToString());
            }
        }

        public static void LogExceptionMetaData(this ILogProvider logger, object caller, Exception exception, MethodBase method, string message)
        {
            try
            {
                if (exception.Data.Count > 0)
                {
                    // The label names this helper rather than the method passed in.
                    using (logger.TraceRegion(caller, MethodBase.GetCurrentMethod(), message))
                    {
                        foreach (var key in exception.Data.Keys)
                        {
                            logger.Trace(caller, MethodBase.GetCurrentMethod(),
                                $"[{key}] :: {exception.Data[key]}");
                        }
                    }
                }
                else
                {
                    logger.Trace(caller, MethodBase.GetCurrentMethod(), "No Meta data in exception");
                }
            }
            catch (Exception)
            {
                // Do nothing, this is popping up when we are shutting down the process and has an impact on automated tests.
            }
        }
    }
}
