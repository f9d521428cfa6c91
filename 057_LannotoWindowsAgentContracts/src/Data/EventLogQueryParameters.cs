/*
 * Bundles the settings for an event log query: the log and its path type, the root node name,
 * optional filters and an optional start date. By default it targets the System log by name.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class EventLogQueryParameters
    {
        public const string DefaultRootNode = "System";
        public const string SystemEventLog = "System";

        // ReSharper disable once MemberCanBePrivate.Global
        public string LogPath = SystemEventLog;
        public IEnumerable<EventFilter>? EventFilters;
        // ReSharper disable once MemberCanBePrivate.Global
        public PathType PathType = PathType.LogName;
        // ReSharper disable once MemberCanBePrivate.Global
        public string RootNode = DefaultRootNode;

        public DateTime? DateFrom;

        /// <summary>
        /// One filter. The nullable members are optional, and EventId and Grouping, being value
        /// types, always hold a value.
        /// </summary>
        public class EventFilter
        {
            public uint EventId;
            public string? ProviderName;
            public Guid? ProviderGuid;
            public Levels? Level;
            public int Grouping;
        }

        /// <summary>
        /// The declared order gives these members the values 0 through 5.
        /// </summary>
        public enum Levels
        {
            Critical,
            Error,
            Warning,
            Information,
            Verbose,
            LogAlways
        }
    }
}
