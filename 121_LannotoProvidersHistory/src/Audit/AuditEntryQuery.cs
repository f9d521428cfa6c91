/*
 * Pages through the audit entry table by row id, returning batches of mapped AuditEntry records
 * filtered by an optional time window, users, results and session types. GetNext asks BuildQuery
 * for a query bounded by the lowest or highest row id seen so far, runs it through a context from
 * the database provider, maps each row and widens the remembered bounds. Asking for newer items
 * before any fetch for older items throws. Each instance keeps its own pair of bounds, so repeated
 * calls continue where the last one stopped in either direction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Contracts.Data.Audit;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.History.Audit.Helpers;

namespace Lannoto.Providers.History.Audit
{
    public class AuditEntryQuery
    {
        private readonly IDatabase databaseProvider;
        private readonly ConnectionStringDetails connectionStringDetails;
        /// <summary>
        /// These are sentinels. int.MaxValue makes the first older page match every row id below
        /// it, and int.MinValue on the newest bound marks that nothing has been fetched yet.
        /// </summary>
        private long? oldestRowIdQueried = int.MaxValue;
        private long? newestRowIdQueried = int.MinValue;
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public AuditEntryQueryParameters AuditEntryQueryParameters { get; set; }

        public AuditEntryQuery(IDatabase databaseProvider, ConnectionStringDetails connectionStringDetails, DateTime? @from = null, 
            DateTime? to = null, AuditEntryQueryParameters auditEntryQueryParameters = null)
        {
            if (databaseProvider == null)
            {
                throw new ArgumentNullException("databaseProvider");
            }

            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException("connectionStringDetails");
            }

            this.databaseProvider = databaseProvider;
            this.connectionStringDetails = connectionStringDetails;
            From = @from;
            To = to;
            // When no parameters are given the property stays null, and BuildQuery then adds no
            // user, result or session-type filters.
            if (auditEntryQueryParameters != null)
            {
                AuditEntryQueryParameters = auditEntryQueryParameters;
            }
        }

        /// <summary>
        /// Gets the next.
        /// </summary>
        /// <param name="moreErrorsAvailable">Set by this method, is there more data available that we can fetch.</param>
        /// <param name="maxItems">The max items.</param>
        /// <param name="getNewerItems">if set to <c>true</c> [get newer items].</param>
        /// <returns></returns>
        /// <exception cref="Exception">
        /// ALTERR_HISTORYPROVIDER_004
        /// </exception>
        public List<AuditEntry> GetNext(out bool moreErrorsAvailable, int maxItems = int.MaxValue, bool getNewerItems = false)
        {
            // Newer items are counted from the newest row already returned, so at least one call
            // for older items must run first.
            if (getNewerItems && newestRowIdQueried ==  int.MinValue)
            {
                throw new Exception("ALTERR_HISTORYPROVIDER_004");
            }

            var auditEntries = new List<AuditEntry>();

            var max = 0;

            using (var context = this.databaseProvider.GetContext(this.connectionStringDetails, true))
            {
                var results = context.ExecuteQuery(BuildQuery(maxItems, getNewerItems));

                if (results.Rows.Count == 0)
                {
                    // An empty first fetch sets the newest bound to 0, so a later call for newer
                    // items is allowed and matches every row id above 0.
                    if (newestRowIdQueried == int.MinValue)
                    {
                        newestRowIdQueried = 0;
                    }

                    moreErrorsAvailable = false;
                    return auditEntries;
                }

                foreach (DataRow row in results.Rows)
                {
                    // Rows are counted to compare against maxItems. A page exactly maxItems long
                    // reports more available even when nothing follows, and the next call then
                    // returns an empty list with false.
                    max++;
                    var rowId = databaseProvider.ParseDataRowMember<long>(row, Schema.AuditEntry.RowId.Name);
                    var cfgEntry = Map.AuditEntry(row, this.databaseProvider);

                    auditEntries.Add(cfgEntry);

                    // Replace the highest/lowest row id
                    if (rowId > newestRowIdQueried)
                    {
                        newestRowIdQueried = rowId;
                    }

                    if (rowId < oldestRowIdQueried)
                    {
                        oldestRowIdQueried = rowId;
                    }
                }
            }

            // Newer pages are read oldest first; return them newest first like older pages.
            if (getNewerItems)
            {
                auditEntries.Reverse();
            }

            // If we reached the maximum amount then there is more to expect
            moreErrorsAvailable = max >= maxItems;
            return auditEntries;
        }

        private string BuildQuery(int maxItems = int.MaxValue, bool getNewerItems = false)
        {
            // The row id is selected ahead of every schema field so GetNext can read it and move
            // the bounds.
            var fields = new List<string> { Schema.AuditEntry.RowId.Name };
            fields.AddRange(Schema.AuditEntry.Fields.Select(field => field.Name));

            var query = this.databaseProvider.GetQueryBuilder();
            query.SelectColumns(fields.ToArray());
            query.SelectFromTable(Schema.AuditEntry.TableName);

            // For example, after pages covering ids 90 down to 81, an older page uses id < 81 and
            // a newer page uses id > 90.
            query.AddWhere(Schema.AuditEntry.RowId.FullName, getNewerItems ? Comparison.GreaterThan : Comparison.LessThan, getNewerItems ? newestRowIdQueried : oldestRowIdQueried, ComparisonMode.SqliteDefault);

            if (From.HasValue)
            {
                // Both bounds are converted to UTC and written in a fixed invariant text pattern,
                // and both are inclusive.
                query.AddWhere(Schema.AuditEntry.AuditTime.Name, Comparison.GreaterOrEquals, From.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }

            if (To.HasValue)
            {
                query.AddWhere(Schema.AuditEntry.AuditTime.Name, Comparison.LessOrEquals, To.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }
            
            if (AuditEntryQueryParameters != null && AuditEntryQueryParameters.Users != null)
            {
                // Each user is wrapped in single quotes and any quote inside is doubled, so ab'c
                // becomes 'ab''c' in the IN list.
                query.AddWhere(Schema.AuditEntry.User.Name, Comparison.In, string.Join(",", AuditEntryQueryParameters.Users.Select(x => ("'" + x.ToString(CultureInfo.InvariantCulture).Replace("'", "''") + "'")).ToArray()));
            }

            if (AuditEntryQueryParameters != null && AuditEntryQueryParameters.AuditResults != null)
            {
                // Enum values are sent as their integer values, joined by commas for the IN
                // filter.
                query.AddWhere(Schema.AuditEntry.Result.Name, Comparison.In, string.Join(",", AuditEntryQueryParameters.AuditResults.Select(x => Convert.ToInt32(x).ToString(CultureInfo.InvariantCulture)).ToArray()));
            }

            if (AuditEntryQueryParameters != null && AuditEntryQueryParameters.AuditSessionTypes != null)
            {
                query.AddWhere(Schema.AuditEntry.SessionType.Name, Comparison.In, string.Join(",", AuditEntryQueryParameters.AuditSessionTypes.Select(x => Convert.ToInt32(x).ToString(CultureInfo.InvariantCulture)).ToArray()));
            }

            // Older pages are sorted newest first and newer pages oldest first, so a limited page
            // holds the matching ids nearest the bound already seen.
            query.AddOrderBy(Schema.AuditEntry.RowId.FullName, getNewerItems ? Sorting.Ascending : Sorting.Descending);
            // With the default int.MaxValue the limit does not in practice cut the page short.
            query.LimitRecords = maxItems;

            return query.BuildQuery();
        }
    }
}
