/*
 * A static facade that forwards every call to TraceContext.Current.Source, reading the current
 * context anew on each call. Besides the region, system-info and banner helpers, it offers one
 * overload group per level, each in four shapes: message only, with detail, with error, and with
 * both. Missing parts are passed as null. CallerMemberName fills memberName at the call site, so
 * traces record the calling member unless that argument is given.
 */
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Props;
using Lannoto.Common.Tracing.Sources;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Lannoto.Common.Tracing {
    public static class Tracer {

        /// <summary>
        /// These are the explicit-level forms. Because Exception is more specific than object, a
        /// call like Trace(level, msg, ex, this) binds to the error overload, and a null literal in
        /// that position binds there too. Cast an exception to object to record it as detail
        /// instead.
        /// </summary>
        public static void Trace(TraceLevel level, string message, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(level, message, null, null, caller, memberName);
        public static void Trace(TraceLevel level, string message, object detail, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(level, message, detail, null, caller, memberName);
        public static void Trace(TraceLevel level, string message, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(level, message, null, error, caller, memberName);
        public static void Trace(TraceLevel level, string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(level, message, detail, error, caller, memberName);

        /// <summary>
        /// Returns the current source's Region result unchanged; caller may be omitted, in which
        /// case it is null.
        /// </summary>
        public static IDisposable Region(string message, object caller = null, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Region(message, caller, memberName);

        /// <summary>
        /// The context is read again on each call, so if it changes between this check and a later
        /// trace call, the two may use different sources.
        /// </summary>
        public static bool IsEnabledFor(TraceLevel level) => TraceContext.Current.Source.IsEnabledFor(level);

        /// <summary>
        /// Both forms pass caller and memberName through; the second also hands addCustomInfo to
        /// the source unchanged.
        /// </summary>
        public static void TraceSystemInfo(object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.TraceSystemInfo(caller, memberName);
        public static void TraceSystemInfo(object caller, Action<IDictionary<string, object>> addCustomInfo, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.TraceSystemInfo(caller, addCustomInfo, memberName);

        /// <summary>
        /// Level defaults to Info, and memberName is forwarded so the banner records the member
        /// that called Tracer.Banner.
        /// </summary>
        public static void Banner(IEnumerable<string> bannerLines, object caller, TraceLevel level = TraceLevel.Info, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Banner(bannerLines, caller, level, memberName);
        public static void Banner(string banner, object caller, TraceLevel level = TraceLevel.Info, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Banner(banner, caller, level, memberName);

        /// <summary>
        /// Fatal group. Tracer applies no level filter of its own; whether an item is kept is left
        /// to the source's Trace.
        /// </summary>
        public static void Fatal(string message, object caller = null, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Fatal, message, null, null, caller, memberName);
        public static void Fatal(string message, object detail, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Fatal, message, detail, null, caller, memberName);
        public static void Fatal(string message, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Fatal, message, null, error, caller, memberName);
        public static void Fatal(string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Fatal, message, detail, error, caller, memberName);

        /// <summary>
        /// Error group. Within this group, only the message-only form lets caller be omitted; the
        /// detail and error forms require it.
        /// </summary>
        public static void Error(string message, object caller = null, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Error, message, null, null, caller, memberName);
        public static void Error(string message, object detail, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Error, message, detail, null, caller, memberName);
        public static void Error(string message, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Error, message, null, error, caller, memberName);
        public static void Error(string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Error, message, detail, error, caller, memberName);

        /// <summary>
        /// Warn group. With just two arguments, as in Warn(msg, ex), the second binds as caller
        /// even when it is an Exception, since every detail or error form needs a third argument.
        /// </summary>
        public static void Warn(string message, object caller = null, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Warn, message, null, null, caller, memberName);
        public static void Warn(string message, object detail, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Warn, message, detail, null, caller, memberName);
        public static void Warn(string message, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Warn, message, null, error, caller, memberName);
        public static void Warn(string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Warn, message, detail, error, caller, memberName);

        /// <summary>
        /// Info group. A detail argument of any type, strings included, is forwarded as object
        /// without formatting.
        /// </summary>
        public static void Info(string message, object caller = null, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Info, message, null, null, caller, memberName);
        public static void Info(string message, object detail, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Info, message, detail, null, caller, memberName);
        public static void Info(string message, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Info, message, null, error, caller, memberName);
        public static void Info(string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Info, message, detail, error, caller, memberName);

        /// <summary>
        /// Debug group. An explicit memberName argument replaces the compiler-filled name, which
        /// lets another wrapper pass along its own caller's name.
        /// </summary>
        public static void Debug(string message, object caller = null, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Debug, message, null, null, caller, memberName);
        public static void Debug(string message, object detail, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Debug, message, detail, null, caller, memberName);
        public static void Debug(string message, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Debug, message, null, error, caller, memberName);
        public static void Debug(string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Debug, message, detail, error, caller, memberName);

        /// <summary>
        /// Trace-level group. These share the name Trace with the explicit-level forms above: a
        /// TraceLevel first argument selects those, and a string first argument selects these with
        /// level Trace.
        /// </summary>
        public static void Trace(string message, object caller = null, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Trace, message, null, null, caller, memberName);
        public static void Trace(string message, object detail, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Trace, message, detail, null, caller, memberName);
        public static void Trace(string message, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Trace, message, null, error, caller, memberName);
        public static void Trace(string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Trace, message, detail, error, caller, memberName);

        /// <summary>
        /// Verbose group. Like every method here, these resolve TraceContext.Current when called,
        /// so a trace made under another context goes to that context's source.
        /// </summary>
        public static void Verbose(string message, object caller = null, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Verbose, message, null, null, caller, memberName);
        public static void Verbose(string message, object detail, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Verbose, message, detail, null, caller, memberName);
        public static void Verbose(string message, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Verbose, message, null, error, caller, memberName);
        public static void Verbose(string message, object detail, Exception error, object caller, [CallerMemberName] string memberName = null) => TraceContext.Current.Source.Trace(TraceLevel.Verbose, message, detail, error, caller, memberName);


    }
}
