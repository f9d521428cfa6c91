/*
 * Turns a set of event filters and an optional start time into an XPath query, runs it against a
 * Windows event log, and returns the matching records lazily while counting hits per filter
 * grouping. BuildXPath composes nested and/or clauses through ClauseBuilder, BuildAndExecuteQuery
 * reads the log with EventLogReader, and MatchFiltersToEventRecord rechecks each record against
 * every filter to find the groupings it satisfies. GetLogEvents seeds the counts dictionary before
 * the iterator starts, and that dictionary is only filled as the caller enumerates the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Interfaces;

namespace Lannoto.WindowsAgent.Providers.Controller
{
    public class EventLogQueryProvider : IEventLogQueryProvider
    {
        /// <summary>
        /// Joins clauses with one separator and caches the joined text until the next Add. One
        /// clause is returned bare and several are wrapped in parentheses, so a builder's output
        /// can be nested as a single operand in another. For example, EventID=7 and Level = 2 with
        /// the and separator give (EventID=7 and Level = 2), and no clauses give an empty string.
        /// </summary>
        private class ClauseBuilder
        {
            public const string AndSeparator = " and ";
            public const string OrSeparator = " or ";

            private readonly string separator;
            private readonly List<string> clauses = new System.Collections.Generic.List<string>();
            private string cachedClause;

            public ClauseBuilder(string separator)
            {
                this.separator = separator;
            }

            public void Add(string clause)
            {
                this.clauses.Add(clause);
                // Drops the cache so the next ToString rebuilds the text with the new clause.
                this.cachedClause = null;
            }

            public bool Any()
            {
                return this.clauses.Any();
            }

            public override string ToString()
            {
                if (this.cachedClause == null)
                {
                    if (!this.clauses.Any())
                    {
                        this.cachedClause = string.Empty;
                    }
                    else if (this.clauses.Count == 1)
                    {
                        this.cachedClause = this.clauses.First();
                    }
                    else
                    {
                        this.cachedClause = "(" + string.Join(this.separator, this.clauses.ToArray()) + ")";
                    }
                }

                return this.cachedClause;
            }
        }

        /// <summary>
        /// Maps each requested level to the numeric Level values it accepts, for both the XPath and
        /// the in-memory recheck. Information accepts 0 and 4, so it yields (Level = 0 or Level =
        /// 4). Single throws if a level has no entry.
        /// </summary>
        private static readonly Tuple<EventLogQueryParameters.Levels, uint[]>[] LevelMap =
        {
			// critical: Critical
			System.Tuple.Create<EventLogQueryParameters.Levels, uint[]>(EventLogQueryParameters.Levels.Critical, new uint[] { 1 }),

			// error: Error
			System.Tuple.Create<EventLogQueryParameters.Levels, uint[]>(EventLogQueryParameters.Levels.Error, new uint[] { 2 }),

			// warning: Warning
			System.Tuple.Create<EventLogQueryParameters.Levels, uint[]>(EventLogQueryParameters.Levels.Warning, new uint[] { 3 }),

			// information: Info, Verbose
			System.Tuple.Create<EventLogQueryParameters.Levels, uint[]>(EventLogQueryParameters.Levels.Information, new uint[] { 0, 4 }),

			// We do not intend to support LogAlways level properly, because it doesn't really make sense.
			System.Tuple.Create<EventLogQueryParameters.Levels, uint[]>(EventLogQueryParameters.Levels.LogAlways, new uint[] { 5 }),
        };

        /// <summary>
        /// Shared instance; the class keeps no instance state, so any caller can use it.
        /// </summary>
        public static EventLogQueryProvider Instance = new EventLogQueryProvider();

        public IEnumerable<EventRecord> GetLogEvents(EventLogQueryParameters constraints, out IDictionary<int, uint> hitCounts)
        {
            // Every grouping starts at zero so the increments in BuildAndExecuteQuery find an
            // existing key, and groupings with no hits still appear. Because the result is an
            // iterator, the counts reach their final values only once the caller has enumerated it
            // to the end.
            hitCounts = new System.Collections.Generic.Dictionary<int, uint>();
            foreach (var grouping in constraints.EventFilters.Select(f => f.Grouping).Distinct())
            {
                hitCounts[grouping] = 0;
            }

            return BuildAndExecuteQuery(constraints, hitCounts);
        }

        private static string BuildXPath(EventLogQueryParameters.EventFilter filter)
        {
            // Event logs are stored in XML and can be queried using XPath. XPath is different from the
            // SQL-like query we can give as input to the EventLogQuery class. First line below is the
            // SQL-like query (bool(EventId=1234 and Provider[@Name='provider'])), second line is the
            // corresponding XPath query (EventID=1234 and Provider[@Name='provider']).
            // Althuogh the two are very similar, there are a few small differences, most notably the lack
            // of a bool function.

            var clause = new ClauseBuilder(ClauseBuilder.AndSeparator);
            clause.Add($"EventID={filter.EventId}");

            if (filter.ProviderName != null)
            {
                clause.Add($"Provider[@Name='{filter.ProviderName}']");
            }

            if (filter.Level.HasValue)
            {
                var andClause = new ClauseBuilder(ClauseBuilder.OrSeparator);
                var foundMatchingLevel = LevelMap.Single(t => t.Item1 == filter.Level.Value).Item2;
                foreach (var level in foundMatchingLevel)
                {
                    andClause.Add($"Level = {level}");
                }

                clause.Add(andClause.ToString());
            }

            return clause.ToString();
        }

        /// <summary>
        /// Ors the per-filter clauses, ands in the optional start time, and wraps the result as
        /// *[Root[...]] with Root taken from RootNode. For two filters on EventIDs 7 and 9 and no
        /// date this gives *[Root[(EventID=7 or EventID=9)]]; with no filters and no date the inner
        /// brackets are empty.
        /// </summary>
        private static string BuildXPath(EventLogQueryParameters constraints)
        {
            var clause = new ClauseBuilder(ClauseBuilder.AndSeparator);

            if (constraints.EventFilters != null)
            {
                var orClause = new ClauseBuilder(ClauseBuilder.OrSeparator);
                foreach (var filter in constraints.EventFilters)
                {
                    var filterClause = BuildXPath(filter);
                    if (!string.IsNullOrEmpty(filterClause))
                    {
                        orClause.Add(filterClause);
                    }
                }

                if (orClause.Any())
                {
                    clause.Add(orClause.ToString());
                }
            }

            if (constraints.DateFrom != null)
            {
                // Seven fractional digits plus two literal zeros give nine digits, and K on a UTC
                // value writes Z, so the comparison is made in UTC.
                var date = constraints.DateFrom.Value.ToUniversalTime().ToString(
                    "yyyy-MM-ddTHH:mm:ss.fffffff00K",
                    CultureInfo.InvariantCulture);
                clause.Add($"TimeCreated[@SystemTime >= '{date}']");
            }

            return $"*[{constraints.RootNode}[{clause}]]";
        }

        /// <summary>
        /// Rechecks a read record against each filter in memory, including ProviderGuid, which the
        /// XPath does not contain. A filter with a level requires the record to have a level among
        /// that level's mapped values.
        /// </summary>
        private static IEnumerable<EventLogQueryParameters.EventFilter> MatchFiltersToEventRecord(IEnumerable<EventLogQueryParameters.EventFilter> filters, EventRecord record)
        {
            return filters.Where(
                f =>
                    f.EventId == (ulong)record.Id &&
                        (!f.Level.HasValue ||
                            (record.Level != null &&
                                LevelMap.Single(t => t.Item1 == f.Level.Value).Item2.Contains(record.Level.Value))) &&
                        (f.ProviderName == null ||
                            string.Equals(f.ProviderName, record.ProviderName, StringComparison.Ordinal)) &&
                        (f.ProviderGuid == null ||
                            (record.ProviderId != null && f.ProviderGuid.Value == (record.ProviderId.Value))));
        }

        private static IEnumerable<EventRecord> BuildAndExecuteQuery(EventLogQueryParameters constraints, IDictionary<int, uint> hitCounts)
        {
            var xPathQuery = BuildXPath(constraints);

            var eventLogQuery = new EventLogQuery(constraints.LogPath, constraints.PathType, xPathQuery);

            // The reader lives as long as the enumeration and is disposed when the loop ends or
            // the caller disposes the enumerator early.
            using (var reader = new EventLogReader(eventLogQuery))
            {
                var record = reader.ReadEvent();
                while (record != null)
                {
                    // A record counts once for each distinct grouping among its matching filters. A
                    // record that matches none is skipped, not counted and disposed.
                    var groupings = MatchFiltersToEventRecord(constraints.EventFilters, record).Select(f => f.Grouping).Distinct().ToList();
                    if (groupings.Count != 0)
                    {
                        foreach (var grouping in groupings)
                        {
                            ++hitCounts[grouping];
                        }
                        // Matching records reach the caller undisposed, so disposing them falls to
                        // the caller.
                        yield return record;
                    }
                    else
                    {
                        record.Dispose();
                    }

                    record = reader.ReadEvent();
                }
            }
        }
    }
}
