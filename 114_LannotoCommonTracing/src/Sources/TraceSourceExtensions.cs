using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#if NETSTANDARD2_0 || NETFRAMEWORK
using System.Runtime.InteropServices;
#endif

using System.Runtime.CompilerServices;

using static System.FormattableString;

namespace Lannoto.Common.Tracing.Sources
{
    public static class TraceSourceExtensions
    {
        /// <summary>
        /// Perform a trace with the given trace level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="item">The TraceItem to be used for the source</param>
        public static void Trace(this TraceSource source, TraceItem item)
        {
            if (item != null && source.IsEnabledFor(item.Level))
            {
                source.Dangerous_UncheckedTrace(item);
            }
        }

        public static void Trace(this TraceSource source, TraceLevel level, string message, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(level))
            {
                var traceItem = new TraceItem(source, level, message, detail: null, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        public static void Trace(this ITraceSource source, TraceLevel level, string message, object detail, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(level))
            {
                var traceItem = new TraceItem(source, level, message, detail: detail, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        public static void Trace(this ITraceSource source, TraceLevel level, string message, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(level))
            {
                var traceItem = new TraceItem(source, level, message, detail: null, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        public static void Trace(this ITraceSource source, TraceLevel level, string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(level))
            {
                var traceItem = new TraceItem(source, level, message, detail: detail, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        public static IDisposable Region(this ITraceSource source, string message, object caller = null, [CallerMemberName] string memberName = null)
        {
            if (source == null) { throw new ArgumentNullException(nameof(source)); }

            return new ScopedRegion(source, message, caller, memberName);
        }

        public static void TraceSystemInfo(this ITraceSource source, object caller, Action<IDictionary<string, object>> addCustomInfo, [CallerMemberName] string memberName = null)
        {
            var now = DateTimeOffset.Now;
            var timezone = TimeZoneInfo.Local;
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            Dictionary<string, object> systemInfo;
            {
                systemInfo = new Dictionary<string, object>
                {
                    { "Process Name", System.Diagnostics.Process.GetCurrentProcess().ProcessName },
                    { "Process Id", System.Diagnostics.Process.GetCurrentProcess().Id.ToString() },
                    { "Process Architecture", RuntimeInformation.ProcessArchitecture },
                    { "OS Version", Environment.OSVersion },
                    { "OS Architecture", RuntimeInformation.OSArchitecture },
                    { "OS Description", RuntimeInformation.OSDescription },
                    { ".NET", RuntimeInformation.FrameworkDescription },
                    { "Local time", now },
                    { "UTC time", now.UtcDateTime },
                    { "Timezone", Invariant($"{timezone.DisplayName} [{(timezone.IsDaylightSavingTime(now) ? $"{timezone.DaylightName} (DST)" : $"{timezone.StandardName} (Standard)")}]") },
                    { "Culture", culture.DisplayName + " (" + culture.Name + "/" + culture.ThreeLetterISOLanguageName + "/" + culture.ThreeLetterWindowsLanguageName + "/" + $"{culture.LCID})" }
                };
            }

            var assemblies = new List<(string, string)>();
            try { assemblies.Add(("Executing", Assembly.GetExecutingAssembly().FullName)); } catch { }
            try { assemblies.Add(("Entry", Assembly.GetEntryAssembly().FullName)); } catch { }
            try { assemblies.Add(("Calling", Assembly.GetCallingAssembly().FullName)); } catch { }
            if (assemblies.Any()) { systemInfo.Add("Assemblies", assemblies.GroupBy(x => x.Item2).ToDictionary(
                                                            group => string.Join("/", group.Select(g => g.Item1)),
                                                            group => group.Key)); }

            try
            {
                //this is a potential failure information. be very careful writing code here
                addCustomInfo?.Invoke(systemInfo);
            }
            catch { }

            source.Info("System Information", systemInfo, caller, memberName);
        }

        public static void TraceSystemInfo(this ITraceSource source, object caller, [CallerMemberName] string memberName = null)
        {
            TraceSystemInfo(source, caller, null, memberName);
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Fatal"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Fatal(this ITraceSource source, string message, object caller = null, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Fatal))
            {
                var traceItem = new TraceItem(source, TraceLevel.Fatal, message, detail: null, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Fatal"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Fatal(this ITraceSource source, string message, object detail, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Fatal))
            {
                var traceItem = new TraceItem(source, TraceLevel.Fatal, message, detail: detail, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Fatal"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Fatal(this ITraceSource source, string message, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Fatal))
            {
                var traceItem = new TraceItem(source, TraceLevel.Fatal, message, detail: null, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Fatal"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Fatal(this ITraceSource source, string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Fatal))
            {
                var traceItem = new TraceItem(source, TraceLevel.Fatal, message, detail: detail, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Error"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Error(this ITraceSource source, string message, object caller = null, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Error))
            {
                var traceItem = new TraceItem(source, TraceLevel.Error, message, detail: null, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Error"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Error(this ITraceSource source, string message, object detail, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Error))
            {
                var traceItem = new TraceItem(source, TraceLevel.Error, message, detail: detail, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Error"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Error(this ITraceSource source, string message, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Error))
            {
                var traceItem = new TraceItem(source, TraceLevel.Error, message, detail: null, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Error"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Error(this ITraceSource source, string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Error))
            {
                var traceItem = new TraceItem(source, TraceLevel.Error, message, detail: detail, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Warn"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Warn(this ITraceSource source, string message, object caller = null, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Warn))
            {
                var traceItem = new TraceItem(source, TraceLevel.Warn, message, detail: null, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Warn"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Warn(this ITraceSource source, string message, object detail, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Warn))
            {
                var traceItem = new TraceItem(source, TraceLevel.Warn, message, detail: detail, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Warn"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Warn(this ITraceSource source, string message, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Warn))
            {
                var traceItem = new TraceItem(source, TraceLevel.Warn, message, detail: null, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Warn"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Warn(this ITraceSource source, string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Warn))
            {
                var traceItem = new TraceItem(source, TraceLevel.Warn, message, detail: detail, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Info"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Info(this ITraceSource source, string message, object caller = null, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Info))
            {
                var traceItem = new TraceItem(source, TraceLevel.Info, message, detail: null, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Info"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Info(this ITraceSource source, string message, object detail, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Info))
            {
                var traceItem = new TraceItem(source, TraceLevel.Info, message, detail: detail, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Info"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Info(this ITraceSource source, string message, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Info))
            {
                var traceItem = new TraceItem(source, TraceLevel.Info, message, detail: null, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Info"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Info(this ITraceSource source, string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Info))
            {
                var traceItem = new TraceItem(source, TraceLevel.Info, message, detail: detail, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Debug"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Debug(this ITraceSource source, string message, object caller = null, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Debug))
            {
                var traceItem = new TraceItem(source, TraceLevel.Debug, message, detail: null, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Debug"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Debug(this ITraceSource source, string message, object detail, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Debug))
            {
                var traceItem = new TraceItem(source, TraceLevel.Debug, message, detail: detail, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Debug"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Debug(this ITraceSource source, string message, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Debug))
            {
                var traceItem = new TraceItem(source, TraceLevel.Debug, message, detail: null, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Debug"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Debug(this ITraceSource source, string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Debug))
            {
                var traceItem = new TraceItem(source, TraceLevel.Debug, message, detail: detail, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Trace"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Trace(this ITraceSource source, string message, object caller = null, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Trace))
            {
                var traceItem = new TraceItem(source, TraceLevel.Trace, message, detail: null, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Trace"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Trace(this ITraceSource source, string message, object detail, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Trace))
            {
                var traceItem = new TraceItem(source, TraceLevel.Trace, message, detail: detail, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Trace"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Trace(this ITraceSource source, string message, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Trace))
            {
                var traceItem = new TraceItem(source, TraceLevel.Trace, message, detail: null, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Trace"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Trace(this ITraceSource source, string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Trace))
            {
                var traceItem = new TraceItem(source, TraceLevel.Trace, message, detail: detail, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Verbose"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Verbose(this ITraceSource source, string message, object caller = null, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Verbose))
            {
                var traceItem = new TraceItem(source, TraceLevel.Verbose, message, detail: null, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Verbose"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Verbose(this ITraceSource source, string message, object detail, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Verbose))
            {
                var traceItem = new TraceItem(source, TraceLevel.Verbose, message, detail: detail, caller: caller, memberName: memberName, error: null);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Verbose"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Verbose(this ITraceSource source, string message, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Verbose))
            {
                var traceItem = new TraceItem(source, TraceLevel.Verbose, message, detail: null, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        /// <summary>
        /// Perform a trace with <see cref="TraceLevel.Verbose"/> level.
        /// </summary>
        /// <param name="source">The tracing source that will be used.</param>
        /// <param name="message">The trace message.</param>
        /// <param name="detail">The associated object : can be a string, a dictonary, a predictabled object (POCO)</param>
        /// <param name="error">The Exception</param>
        /// <param name="caller">The instance that called this method. (passed automatically)</param>
        /// <param name="memberName">The method name of the caller. (passed automatically)</param>
        public static void Verbose(this ITraceSource source, string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null)
        {
            if (source.IsEnabledFor(TraceLevel.Verbose))
            {
                var traceItem = new TraceItem(source, TraceLevel.Verbose, message, detail: detail, caller: caller, memberName: memberName, error: error);
                source.Dangerous_UncheckedTrace(traceItem);
            }
        }

        private class ScopedRegion : IDisposable
        {
            private readonly ITraceSource tracer;
            private readonly string message;
            private readonly object caller;
            private readonly string memberName;
            private bool disposed;

            public ScopedRegion(ITraceSource tracer, string message, object caller, string memberName)
            {
                this.tracer = tracer;
                this.message = message;
                this.caller = caller;
                this.memberName = memberName;

                tracer.Info(string.Empty, caller, memberName);
                tracer.Info($"{{----- START_REGION -----}} {message}", caller, memberName);
                tracer.Info(string.Empty, caller, memberName);
            }

            void IDisposable.Dispose()
            {
                if (!this.disposed)
                {
                    tracer.Info(string.Empty, caller, memberName);
                    tracer.Info($"{{-----  END_REGION  -----}} {message}", caller, memberName);
                    tracer.Info(string.Empty, caller, memberName);

                    this.disposed = true;
                }
            }
        }
    }
}
