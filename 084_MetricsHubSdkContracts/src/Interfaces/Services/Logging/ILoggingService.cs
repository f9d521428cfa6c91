/*
 * Declares five severity levels: Debug, Info, Warn, Error and Fatal. Each level has the same four
 * overloads: message only, with an exception, with a detail object, or with both. Every overload
 * also takes the calling object and an optional member name that defaults to null.
 */
using System;

namespace Metrics.Hub.Sdk.Contracts.Interfaces.Services.Logging
{
    public interface ILoggingService
    {
        void Debug(string message, object caller, string memberName = null);
        void Debug(string message, Exception error, object caller, string memberName = null);
        /// <summary>
        /// An Exception argument binds to the error overload rather than this detail one, because
        /// Exception is more specific than object. For the same reason, a literal null second
        /// argument followed by a caller also picks the Exception overload.
        /// </summary>
        void Debug(string message, object detail, object caller, string memberName = null);
        void Debug(string message, object detail, Exception error, object caller, string memberName = null);
        void Info(string message, object caller, string memberName = null);
        void Info(string message, Exception error, object caller, string memberName = null);
        void Info(string message, object detail, object caller, string memberName = null);
        void Info(string message, object detail, Exception error, object caller, string memberName = null);
        void Warn(string message, object caller, string memberName = null);
        void Warn(string message, Exception error, object caller, string memberName = null);
        void Warn(string message, object detail, object caller, string memberName = null);
        void Warn(string message, object detail, Exception error, object caller, string memberName = null);
        void Error(string message, object caller, string memberName = null);
        void Error(string message, Exception error, object caller, string memberName = null);
        void Error(string message, object detail, object caller, string memberName = null);
        void Error(string message, object detail, Exception error, object caller, string memberName = null);
        void Fatal(string message, object caller, string memberName = null);
        void Fatal(string message, Exception error, object caller, string memberName = null);
        void Fatal(string message, object detail, object caller, string memberName = null);
        void Fatal(string message, object detail, Exception error, object caller, string memberName = null);
    }
}
