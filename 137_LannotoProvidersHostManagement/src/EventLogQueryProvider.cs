/*
 * Reads Windows event log records matching a set of event filters and an optional start time, and
 * counts how many returned records each filter grouping matched. GetLogEvents gives every grouping
 * a zero count and passes the shared dictionary to an iterator. The iterator builds one XPath
 * query from all filters, reads records, checks each again against the filters in code and
 * increments the counts. Because the iterator is lazy, the counts fill in only as the caller
 * enumerates the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.HostManagement;

namespace Lannoto.Providers.HostManagement
{
    public class EventLogQueryProvider : IEventLogQueryProvider
    {
        /// <summary>
        /// The constructor is private, so other code reaches the provider through this field.
        /// </summary>
        public static EventLogQueryProvider Instance = new EventLogQueryProvider();

        // maps the filter levels to the event log level values
        private static readonly LannotoTuple<EventLogQueryParameters.Levels, uint[]>[] LevelMap =
        {
            LannotoTuple.Create(EventLogQueryParameters.Levels.Critical, new uint[] { 1 }),
            LannotoTuple.Create(EventLogQueryParameters.Levels.Error, new uint[] { 2 }),
            LannotoTuple.Create(EventLogQueryParameters.Levels.Warning, new uint[] { 3 }),
            LannotoTuple.Create(EventLogQueryParameters.Levels.Information, new uint[] { 0, 4 }),
            LannotoTuple.Create(EventLogQueryParameters.Levels.Verbose, new uint[] { 5 })
        };

        private EventLogQueryProvider()
        {
        }

        #region Implementation of IEventLogQueryProvider

        public IEnumerable<EventRecord> GetLogEvents(EventLogQueryParameters constraints, out IDictionary<int, uint> hitCounts)
        {
            // Every grouping starts at zero so groupings that match nothing still appear; the
            // increment in the iterator also relies on each key already existing.
            hitCounts = new Dictionary<int, uint>();
            foreach (var grouping in constraints.EventFilters.Select(f => f.Grouping).Distinct())
            {
                hitCounts[grouping] = 0;
            }

            return BuildAndExecuteQuery(constraints, hitCounts);
        }

        #endregion

        /// <summary>
        /// Nothing is queried until the caller enumerates; the reader is disposed when enumeration
        /// ends or the enumerator is disposed, and hitCounts is complete only after full
        /// enumeration.
        /// </summary>
        private static IEnumerable<EventRecord> BuildAndExecuteQuery(EventLogQueryParameters constraints, IDictionary<int, uint> hitCounts)
        {
            var xPath = BuildXPath(constraints);
            var query = new EventLogQuery(constraints.LogPath, constraints.PathType, xPath);
            using var reader = new EventLogReader(query);

            for (var eventRecord = reader.ReadEvent(); eventRecord != null; eventRecord = reader.ReadEvent())
            {
                // The XPath match is checked again in code to find which filters matched; a record
                // counts once for each distinct grouping among its matching filters.
                var matchedGroupings = MatchFiltersToEventRecord(constraints.EventFilters, eventRecord).Select(f => f.Grouping).Distinct().ToList();
                if (matchedGroupings.Count == 0)
                {
                    // Records that no filter matches are disposed here; yielded records are left
                    // to the caller to dispose.
                    eventRecord.Dispose();
                    continue;
                }

                foreach (var grouping in matchedGroupings)
                    hitCounts[grouping]++;
                yield return eventRecord;
            }
        }

        private static string BuildXPath(EventLogQueryParameters constraints)
        {
            var clause = new ClauseBuilder(ClauseBuilder.AndSeparator);

            if (constraints.EventFilters != null)
            {
                var filterClause = new ClauseBuilder(ClauseBuilder.OrSeparator);
                foreach (var filter in constraints.EventFilters)
                {
                    var filterXPath = BuildXPath(filter);
                    if (!string.IsNullOrEmpty(filterXPath))
                        filterClause.Add(filterXPath);
                }

                if (filterClause.Any())
                    clause.Add(filterClause.ToString());
            }

            if (constraints.DateFrom.HasValue)
            {
                // The time is converted to UTC and formatted with the invariant culture, so the
                // result does not depend on the local time zone or culture.
                var dateFrom = constraints.DateFrom.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff00K", CultureInfo.InvariantCulture);
                clause.Add("TimeCreated[@SystemTime >= '" + dateFrom + "']");
            }

            return string.Format("*[{0}[{1}]]", constraints.RootNode, clause);
        }

        private static string BuildXPath(EventLogQueryParameters.EventFilter filter)
        {
            var clause = new ClauseBuilder(ClauseBuilder.AndSeparator);
            clause.Add(string.Format("EventID={0}", filter.EventId));

            if (filter.ProviderName != null)
                clause.Add("Provider[@Name=" + QuoteXPathLiteral(filter.ProviderName) + "]");

            if (filter.Level.HasValue)
            {
                var levelClause = new ClauseBuilder(ClauseBuilder.OrSeparator);
                // Single throws unless the level has exactly one LevelMap entry; Information
                // expands to (Level = 0 or Level = 4).
                foreach (var level in LevelMap.Single(t => t.Item1 == filter.Level.Value).Item2)
                {
                    levelClause.Add(string.Format("Level = {0}", level));
                }

                clause.Add(levelClause.ToString());
            }

            return clause.ToString();
        }

        private static string QuoteXPathLiteral(string value)
        {
            // Uses double quotes when the value holds an apostrophe, so a'b becomes "a'b", while
            // other values are wrapped in single quotes.
            return value.Contains("'") ? "\"" + value + "\"" : "'" + value + "'";
        }

        /// <summary>
        /// Repeats each filter's conditions in code so a record can be linked to the filters it
        /// satisfies. Provider names are compared ordinally, and a filter with a level or GUID only
        /// matches records that carry one.
        /// </summary>
        private static IEnumerable<EventLogQueryParameters.EventFilter> MatchFiltersToEventRecord(IEnumerable<EventLogQueryParameters.EventFilter> filters, EventRecord record)
        {
            return filters.Where(f =>
                f.EventId == record.Id
                && (!f.Level.HasValue || (record.Level.HasValue && LevelMap.Single(t => t.Item1 == f.Level.Value).Item2.Contains((uint)record.Level.Value)))
                && (f.ProviderName == null || string.Equals(f.ProviderName, record.ProviderName, StringComparison.Ordinal))
                && (!f.ProviderGuid.HasValue || (record.ProviderId.HasValue && f.ProviderGuid.Value == record.ProviderId.Value)));
        }

        /// <summary>
        /// ToString returns an empty string for no fragments and the bare fragment for one; for
        /// several it joins them in parentheses, e.g. a and b with and give (a and b).
        /// </summary>
        private class ClauseBuilder
        {
            public const string AndSeparator = " and ";
            public const string OrSeparator = " or ";

            private readonly string separator;
            private string cachedClause;
            private readonly List<string> clauses = new List<string>();

            public ClauseBuilder(string separator)
            {
                this.separator = separator;
            }

            public void Add(string clause)
            {
                clauses.Add(clause);
                // Clears the cache so the next ToString includes the new fragment.
                cachedClause = null;
            }

            public bool Any()
            {
                return clauses.Any();
            }

            public override string ToString()
            {
                if (cachedClause == null)
                {
                    if (!clauses.Any())
                        cachedClause = string.Empty;
                    else if (clauses.Count == 1)
                        cachedClause = clauses.First();
                    else
                        cachedClause = "(" + string.Join(separator, clauses.ToArray()) + ")";
                }

                return cachedClause;
            }
        }
    }
}
