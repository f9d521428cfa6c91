/*
 * Holds one trace call: level, message, optional detail and error, the caller object and member
 * name, plus the time and thread captured at construction. Every field except Source is readonly;
 * TraceSource overwrites Source with itself before publishing.
 */
using Lannoto.Common.Tracing.Props;
using Lannoto.Common.Tracing.Sources;
using System;
using System.Threading;

namespace Lannoto.Common.Tracing {
    public class TraceItem : TraceProperties {
        public ITraceSource Source;        
        public readonly TraceLevel Level;
        public readonly string Message;
        public readonly object Detail;
        public readonly object Caller;
        public readonly string MemberName;
        public readonly Exception Error;
        /// <summary>
        /// These are field initializers, so they record the moment and thread where the item was
        /// created.
        /// </summary>
        public readonly DateTimeOffset Time = DateTimeOffset.Now;
        public readonly Thread Thread = Thread.CurrentThread;
        public TraceItem(ITraceSource source, TraceLevel level, string message, object detail, object caller, string memberName, Exception error) {
            this.Source = source;
            this.Level = level;
            this.Message = message;
            this.Detail = detail;
            this.Caller = caller;
            this.MemberName = memberName;
            this.Error = error;
        }
    }
}
