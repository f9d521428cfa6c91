/*
 * Tracks one term: its operation and job IDs, the caller's data, its creation time, and its latest
 * access and heartbeat times, from which inactivity is derived. TermManager registers it under a
 * random token, sets that token once, and marks an access on each lookup; heartbeats are signalled
 * by callers. RenderTo exposes all of these values as trace properties.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Services.Server.Terms
{
    public sealed class TermInfo<T> : IRenderableAsProperties
    {
        public readonly Guid OperationId;
        public readonly Guid JobId;
        public readonly T TermData;
        public readonly DateTimeOffset CreationTime;

        public DateTimeOffset LastAccessed { get; private set; }
        public DateTimeOffset LastHeartbeat { get; private set; }

        public TermInfo(Guid operationId, Guid jobId, T termData)
        {
            OperationId  = operationId;
            JobId        = jobId;
            TermData     = termData;
            // Local-clock time; both activity stamps start equal to it, so a new term counts as
            // just active.
            CreationTime = DateTimeOffset.Now;
            
            LastAccessed = CreationTime;
            LastHeartbeat = CreationTime;
        }

        /// <summary>
        /// Internal, so access is marked by TermManager lookups, while SignalHeartbeat is public
        /// for callers.
        /// </summary>
        internal void SignalAccessed() => LastAccessed = DateTimeOffset.Now;
        public void SignalHeartbeat() => LastHeartbeat = DateTimeOffset.Now;

        /// <summary>
        /// The later of the two stamps. For example, with an access at 10:00 and a heartbeat at
        /// 10:05, LastActive is 10:05, and at 10:20 InactiveTime is 15 minutes.
        /// </summary>
        public DateTimeOffset LastActive => LastAccessed >= LastHeartbeat ? LastAccessed : LastHeartbeat;
        public TimeSpan InactiveTime => (DateTimeOffset.Now - LastActive);

        public TermKey TermKey { get; private set; }

        /// <summary>
        /// Term token must be set before being accessed 
        /// </summary>
        public ulong TermToken
        {
            get => (ulong)TermKey;
            set 
            {
                // The token can be set once; any second set throws, even with the same value.
                if (TermKey is null)
                {
                    TermKey = new TermKey(value);
                }
                else
                {
                    throw new InvalidOperationException("Cannot change token");
                }
            }
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(OperationId)] = OperationId;
            props[nameof(JobId)] = JobId;
            props[nameof(CreationTime)] = CreationTime;
            props[nameof(LastAccessed)] = LastAccessed;
            props[nameof(LastHeartbeat)] = LastHeartbeat;
            props[nameof(TermKey)] = TermKey;
            props[nameof(TermData)] = TermData;
            // InactiveTime is computed at render time, so it reflects the moment of tracing.
            props[nameof(InactiveTime)] = InactiveTime;
        }
    }
}
