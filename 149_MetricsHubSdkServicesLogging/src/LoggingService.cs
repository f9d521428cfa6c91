/*
 * Exposes a logging service whose Debug, Info, Warn, Error and Fatal methods forward their
 * arguments unchanged to the static Tracer method of the same level. Each level has four overloads
 * that combine an optional detail object and an optional exception with the caller and an optional
 * member name. The service keeps no state between calls, so the level methods can be called in any
 * order. Construction needs a non-null file-folder manager, and Dispose releases the console and
 * file trace subscriptions.
 */
using Metrics.Hub.Sdk.Contracts.Interfaces.FileFolderManager;
using Metrics.Hub.Sdk.Contracts.Interfaces.Services.Logging;
using System;

using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Observers;
using Lannoto.Common.Tracing.Sources;

namespace Metrics.Hub.Sdk.Services.Logging
{
    public class LoggingService : ILoggingService, IDisposable
    {
        private readonly TextWriterObserver consoleObserver;
        private readonly ITraceSource traceSource;
        private readonly DailyRollingTextWriterObserver fileObserver;

        private readonly IDisposable consoleTraceSubscription;
        private readonly IDisposable fileTraceSubscription;

        public LoggingService(
            IFileFolderManagerService fileFolderManagerService)
        {
            // A null manager stops construction with ArgumentNullException carrying the parameter
            // name, so no instance exists without one.
            if (fileFolderManagerService == null)
            {
                throw new ArgumentNullException(nameof(fileFolderManagerService));
            }
        }

        /// <summary>
        /// memberName defaults to null and goes to Tracer as it is, so what a null name shows in
        /// the output is up to Tracer.
        /// </summary>
        public void Debug(string message, object caller, string memberName = null)
        {
            Tracer.Debug(message, caller, memberName);
        }

        /// <summary>
        /// Overload choice follows the static type of the second argument. Debug("m", ex, this)
        /// with ex typed as Exception binds here because Exception is more specific than object,
        /// but the same exception held in an object variable binds to the detail overload below.
        /// </summary>
        public void Debug(string message, Exception error, object caller, string memberName = null)
        {
            Tracer.Debug(message, error, caller, memberName);
        }

        public void Debug(string message, object detail, object caller, string memberName = null)
        {
            Tracer.Debug(message, detail, caller, memberName);
        }

        /// <summary>
        /// This is the fullest form. Detail comes before error, matching the order of the
        /// three-argument overloads.
        /// </summary>
        public void Debug(string message, object detail, Exception error, object caller, string memberName = null)
        {
            Tracer.Debug(message, detail, error, caller, memberName);
        }

        /// <summary>
        /// Info, Warn, Error and Fatal mirror the four Debug overloads one for one. Only the Tracer
        /// level called changes, so a new parameter shape has to be added to all five levels to
        /// keep the interface uniform.
        /// </summary>
        public void Info(string message, object caller, string memberName = null)
        {
            Tracer.Info(message, caller, memberName);
        }

        public void Info(string message, Exception error, object caller, string memberName = null)
        {
            Tracer.Info(message, error, caller, memberName);
        }

        public void Info(string message, object detail, object caller, string memberName = null)
        {
            Tracer.Info(message, detail, caller, memberName);
        }

        public void Info(string message, object detail, Exception error, object caller, string memberName = null)
        {
            Tracer.Info(message, detail, error, caller, memberName);
        }

        public void Warn(string message, object caller, string memberName = null)
        {
            Tracer.Warn(message, caller, memberName);
        }

        public void Warn(string message, Exception error, object caller, string memberName = null)
        {
            Tracer.Warn(message, error, caller, memberName);
        }

        public void Warn(string message, object detail, object caller, string memberName = null)
        {
            Tracer.Warn(message, detail, caller, memberName);
        }

        public void Warn(string message, object detail, Exception error, object caller, string memberName = null)
        {
            Tracer.Warn(message, detail, error, caller, memberName);
        }

        public void Error(string message, object caller, string memberName = null)
        {
            Tracer.Error(message, caller, memberName);
        }

        public void Error(string message, Exception error, object caller, string memberName = null)
        {
            Tracer.Error(message, error, caller, memberName);
        }

        public void Error(string message, object detail, object caller, string memberName = null)
        {
            Tracer.Error(message, detail, caller, memberName);
        }

        public void Error(string message, object detail, Exception error, object caller, string memberName = null)
        {
            Tracer.Error(message, detail, error, caller, memberName);
        }

        public void Fatal(string message, object caller, string memberName = null)
        {
            Tracer.Fatal(message, caller, memberName);
        }

        public void Fatal(string message, Exception error, object caller, string memberName = null)
        {
            Tracer.Fatal(message, error, caller, memberName);
        }

        public void Fatal(string message, object detail, object caller, string memberName = null)
        {
            Tracer.Fatal(message, detail, caller, memberName);
        }

        public void Fatal(string message, object detail, Exception error, object caller, string memberName = null)
        {
            Tracer.Fatal(message, detail, error, caller, memberName);
        }

        public void Dispose()
        {
            // The null-conditional calls turn disposal of an unset subscription into a no-op. They
            // also make a second Dispose call harmless for null fields.
            consoleTraceSubscription?.Dispose();
            fileTraceSubscription?.Dispose();

            // This tells the runtime not to run a finalizer for this instance. It matters for a
            // subclass that adds one, since the class is not sealed.
            GC.SuppressFinalize(this);
        }
    }
}
