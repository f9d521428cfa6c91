/*
 * Reads paged error history records from the error messages table through the injected IDatabase
 * abstraction. Get and GetProper each take a filter and build one query builder from it, adding
 * exclusion, VM name search, host, operation type and date clauses in that order. Each runs a
 * count query with that builder first, and only when the count is non-zero does it reuse the same
 * builder, adding column selection, sorting and a limit clause, to fetch one page. Get maps rows
 * through ToErrorHistory into an ErrorHistoryResult, while GetProper maps them through
 * ToErrorHistoryProper into a list and returns the count through an out parameter. Both methods
 * rewrite the filter's date bounds in place.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.History.Errors.Helpers.Schema;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.History;
using JobOperationType = WelleRix.Contracts.Dto.Enums.Common.JobOperationType;

#endregion

namespace Lannoto.Providers.History.Errors
{
    /// <summary>
    ///     Who are you?
    ///     I am a proper ErrorRepositoryProvider.
    /// </summary>
    public class ErrorRepositoryProvider2 : IErrorRepositoryProvider2
    {
        #region Member Variables

        /// <summary>
        ///     The database
        /// </summary>
        private readonly IDatabase database;

        /// <summary>
        ///     The connection string details
        /// </summary>
        private readonly ConnectionStringDetails connectionStringDetails;

        /// <summary>
        /// The log provider
        /// </summary>
        private readonly ILogProvider logProvider;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="ErrorRepositoryProvider2" /> class.
        /// </summary>
        /// <param name="database">The database.</param>
        /// <param name="connectionStringDetails">The connection string details.</param>
        /// <param name="logProvider">The log provider.</param>
        /// <exception cref="ArgumentNullException">
        ///     database
        ///     or
        ///     connectionStringDetails
        /// </exception>
        public ErrorRepositoryProvider2(IDatabase database, ConnectionStringDetails connectionStringDetails, ILogProvider logProvider = null)
        {
            // The database and connection details are required because every query opens its
            // context from them, and a missing value fails at construction rather than on the
            // first query.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException("connectionStringDetails");
            }

            if (logProvider == null)
            {
                // A missing log provider is not an error: it is replaced with a BlankLogProvider,
                // so the field is never null once the constructor finishes.
                logProvider = new BlankLogProvider();
            }

            this.connectionStringDetails = connectionStringDetails;
            this.database = database;
            this.logProvider = logProvider;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     Gets the error history.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <returns>ErrorHistoryResult.</returns>
        public ErrorHistoryResult Get(WelleRix.Contracts.Dto.History.OperationHistoryFilter filter)
        {
            // The result object is created before any query runs, so the early return on a zero
            // count still hands back an instance with TotalResults set to 0.
            var returnObj = new ErrorHistoryResult();

            // The context is disposed when the using block ends. That covers the normal return,
            // the early return after the count query, and any exception thrown while parsing or
            // executing.
            using (var context = this.database.GetContext(this.connectionStringDetails, true))
            {
                // Prepare query builder
                IQueryBuilder qb = this.database.GetQueryBuilder();
                // One builder holds every where clause for both the count query and the page
                // query. Clauses must therefore be added before the count query is built, or they
                // would filter the page but not the total.
                qb.QueryType = QueryType.Select;
                qb.SelectFromTable(ErrorMessages.TableName);

                // Each exclude adds one clause on the operation type, optionally paired with a
                // severity match. The first clause is negated. Every clause but the last is
                // followed by AND NOT and the last by And, so no excluded operation type matches.
                if (filter.JobOperationExcludes != null)
                {
                    // Example with two excludes: index 0 gets AndNot and has StartsWithNot set,
                    // and index 1, the last one, gets And. With a single exclude, index 0 is both
                    // first and last, so it gets And and StartsWithNot together.
                    for (int i = 0; i < filter.JobOperationExcludes.Count; i++)
                    {
                        // The exclude's Key is cast to int, so the column is compared with the
                        // enum's numeric value rather than its name.
                        WhereClause wc = new WhereClause(
                            ErrorMessages.OperationType.Name,
                            Comparison.Equals,
                            (int)filter.JobOperationExcludes[i].Key,
                            ComparisonMode.SqliteDefault,
                            i < filter.JobOperationExcludes.Count - 1
                                ? LogicOperator.AndNot
                                : LogicOperator.And, false);

                        if (i == 0)
                        {
                            wc.StartsWithNot = true;
                        }

                        // When Result is null no severity condition is nested, and the clause
                        // tests the operation type alone.
                        if (filter.JobOperationExcludes[i].Result != null)
                        {
                            wc.AddClause(
                                LogicOperator.And,
                                ErrorMessages.Severity.Name,
                                Comparison.Equals,
                                (int)filter.JobOperationExcludes[i].Result,
                                ComparisonMode.SqliteDefault);
                        }

                        // Add this where clause
                        qb.AddWhere(wc);
                    }
                }

                // A null or empty search adds no clause. Otherwise the text is wrapped in percent
                // signs and matched only against the VM name column. Example: web becomes %web%,
                // which matches any VM name containing web.
                if (!string.IsNullOrEmpty(filter.Search))
                {
                    string search = string.Format("%{0}%", filter.Search);

                    // Add to where clause
                    WhereClause wc = new WhereClause(
                        ErrorMessages.VmName.Name,
                        Comparison.Like,
                        search,
                        ComparisonMode.SqliteDefault,
                        LogicOperator.And,
                        false);

                    // Add this where clause
                    qb.AddWhere(wc);
                }

                // Host ids
                if (filter.HostIds != null && filter.HostIds.Count > 0)
                {
                    // Each host id is wrapped in single quotes with any embedded quote doubled, a
                    // null id becomes an empty quoted string, and the results are joined with
                    // commas for the In comparison. Example: ids a and b'c produce 'a','b''c'. A
                    // null or empty list adds no clause.
                    qb.AddWhere(
                        ErrorMessages.HostGuid.Name,
                        Comparison.In,
                        string.Join(",", filter.HostIds.Select(s => "'" + (s ?? string.Empty).Replace("'", "''") + "'").ToArray()),
                        ComparisonMode.SqliteDefault,
                        LogicOperator.And);
                }

                // Operation Types
                if (filter.OperationTypes != null && filter.OperationTypes.Count > 0)
                {
                    // OperationTypes takes precedence. JobOperationTypes is used only when
                    // OperationTypes is null or empty, so the two lists are never combined. Each
                    // enum is written as its numeric value. Example: values numbered 3 and 5 yield
                    // the list 3,5.
                    string[] filterOperationTypes = filter.OperationTypes.Select(
                        operationType => ((int)operationType).ToString()).ToArray();

                    qb.AddWhere(
                        new WhereClause(
                            ErrorMessages.OperationType.Name,
                            Comparison.In,
                            string.Join(",", filterOperationTypes),
                            ComparisonMode.SqliteDefault,
                            LogicOperator.And,
                            false));
                }
                else if (filter.JobOperationTypes != null && filter.JobOperationTypes.Count > 0)
                {
                    // Only the Key of each job operation entry is used to build the In list; the
                    // entries contribute nothing else to this clause.
                    string[] filterOperationTypes = filter.JobOperationTypes.Select(
                        operationType => ((int)operationType.Key).ToString()).ToArray();

                    qb.AddWhere(
                        new WhereClause(
                            ErrorMessages.OperationType.Name,
                            Comparison.In,
                            string.Join(",", filterOperationTypes),
                            ComparisonMode.SqliteDefault,
                            LogicOperator.And,
                            false));
                }

                // From date, to dates
                if (filter.FromDate != null || filter.ToDate != null)
                {
                    if (filter.FromDate != null)
                    {
                        // FromDate is truncated to midnight of its calendar day. The year, month
                        // and day are kept as they are and only the kind is set to Utc, so a value
                        // holding local time is relabelled rather than converted. The new value is
                        // written back into the caller's filter.
                        filter.FromDate = new DateTime(
                            filter.FromDate.Value.Year,
                            filter.FromDate.Value.Month,
                            filter.FromDate.Value.Day,
                            0,
                            0,
                            0,
                            DateTimeKind.Utc);
                    }

                    if (filter.ToDate != null)
                    {
                        // ToDate is moved to 23:59:59 on its own day so that the rest of that day
                        // is included. Example: a ToDate at 14:30 becomes 23:59:59 on the same
                        // day. Like FromDate, it is stored back on the filter.
                        filter.ToDate = new DateTime(
                            filter.ToDate.Value.Year,
                            filter.ToDate.Value.Month,
                            filter.ToDate.Value.Day,
                            23,
                            59,
                            59,
                            DateTimeKind.Utc);
                    }

                    WhereClause wc;
                    // With both bounds set, the range becomes one clause with a nested And, so
                    // both limits are added together. With one bound, only that side is
                    // constrained. The final else is reached only when ToDate alone is set,
                    // because the outer check guarantees at least one date.
                    if (filter.FromDate != null && filter.ToDate != null)
                    {
                        wc = new WhereClause(
                            ErrorMessages.ErrorTime.Name,
                            Comparison.GreaterOrEquals,
                            filter.FromDate.Value,
                            ComparisonMode.SqliteDefault,
                            LogicOperator.And,
                            false);

                        wc.AddClause(
                            LogicOperator.And,
                            ErrorMessages.ErrorTime.Name,
                            Comparison.LessOrEquals,
                            filter.ToDate.Value,
                            ComparisonMode.SqliteDefault);
                    }
                    else if (filter.FromDate != null)
                    {
                        wc = new WhereClause(
                            ErrorMessages.ErrorTime.Name,
                            Comparison.GreaterOrEquals,
                            filter.FromDate.Value,
                            ComparisonMode.SqliteDefault,
                            LogicOperator.And,
                            false);
                    }
                    else
                    {
                        wc = new WhereClause(
                            ErrorMessages.ErrorTime.Name,
                            Comparison.LessOrEquals,
                            filter.ToDate.Value,
                            ComparisonMode.SqliteDefault,
                            LogicOperator.And,
                            false);
                    }

                    // Add this where clause
                    qb.AddWhere(wc);
                }

                // Get count first
                qb.SelectCount();

                // Need to check if there are any results at all
                string checkQuery = qb.BuildQuery();
                // The count query result is parsed with int.Parse. A result that is not an integer
                // string throws here, and the context is still disposed by the using block.
                returnObj.TotalResults = int.Parse(context.ExecuteScalar(checkQuery));

                // A zero count skips column selection, sorting and the page query entirely.
                if (returnObj.TotalResults == 0)
                {
                    return returnObj;
                }

                // These ten columns are exactly the ones ToErrorHistory reads. A column added to
                // that mapping must also be added here, or the page rows will not contain it.
                var columns = new List<string>
                              {
                                  ErrorMessages.JobId.Name,
                                  ErrorMessages.Guid.Name,
                                  ErrorMessages.ErrorTime.Name,
                                  ErrorMessages.ErrorTimeTz.Name,
                                  ErrorMessages.ErrorTimeOffset.Name,
                                  ErrorMessages.VmName.Name, 
                                  ErrorMessages.OperationType.Name, 
                                  ErrorMessages.HostName.Name,
                                  ErrorMessages.Severity.Name,
                                  ErrorMessages.HidePopup.Name
                              };

                // Select columns
                qb.SelectColumns(columns.ToArray());

                // Now custom sorting
                if (filter.Sorting != null)
                {
                    foreach (WelleRix.Contracts.Dto.History.ColumnSorting cs in filter.Sorting)
                    {
                        // A name is accepted only if every character is a letter, digit,
                        // underscore or dot. Null, empty and other names are skipped without
                        // error. Example: ErrorTime passes, but ErrorTime desc is dropped because
                        // of the space. Accepted names are added in list order.
                        if (string.IsNullOrEmpty(cs.ColumnName) || !cs.ColumnName.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.'))
                        {
                            continue;
                        }

                        // Add to order by clause
                        qb.AddOrderBy(cs.ColumnName, cs.SortAsc ? Sorting.Ascending : Sorting.Descending, ComparisonMode.SqliteDefault);
                    }
                }

                // Need offset and index
                int offset = 0;
                // PageIndex is treated as 1-based: 0, 1 or a negative index all give offset 0.
                // Example: PageIndex 3 with PageSize 25 gives offset (3 - 1) * 25 = 50, so the
                // page starts at the 51st matching row.
                if (filter.PageIndex > 1)
                {
                    offset = (filter.PageIndex - 1) * filter.PageSize;
                }

                // Set limit
                qb.LimitClause = new LimitClause(offset, filter.PageSize);

                // The builder is built a second time, now carrying the same where clauses plus the
                // columns, ordering and limit added after the count query.
                string query = qb.BuildQuery();
                DataTable table = context.ExecuteQuery(query);

                // Each returned row is converted by ToErrorHistory and appended to the result list
                // in the order the query returned them.
                returnObj.Result.AddRange(table.Rows.Cast<DataRow>().Select(row => this.ToErrorHistory(row)));
            }

            return returnObj;
        }

        /// <summary>
        /// Gets the proper.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="totalRecords">The total records.</param>
        /// <returns>List{ErrorMessage}.</returns>
        public List<ErrorMessage> GetProper(Lannoto.Contracts.Data.History.OperationHistoryFilter filter, out int totalRecords)
        {
            // The list is created up front so the zero-count path returns an empty list rather
            // than null.
            var errorMessagesList = new List<ErrorMessage>();

            // As in Get, the context lives only for this call and is disposed on every exit path,
            // including the early return.
            using (var context = this.database.GetContext(this.connectionStringDetails, true))
            {
                // Prepare query builder
                IQueryBuilder qb = this.database.GetQueryBuilder();
                qb.QueryType = QueryType.Select;
                qb.SelectFromTable(ErrorMessages.TableName);

                // Exclude clauses follow the same rules as in Get: the first is negated, the others
                // follow AND NOT, and severity is paired when Result is set. The operation
                // type value is passed as is, without an int cast.
                if (filter.JobOperationExcludes != null)
                {
                    // Example with three excludes: index 0 gets AndNot and StartsWithNot, index 1
                    // gets AndNot, and index 2 gets And. An empty or null list adds no exclude
                    // clauses.
                    for (int i = 0; i < filter.JobOperationExcludes.Count; i++)
                    {
                        WhereClause wc = new WhereClause(
                            ErrorMessages.OperationType.Name,
                            Comparison.Equals,
                            filter.JobOperationExcludes[i].JobOperationType,
                            ComparisonMode.SqliteDefault,
                            i < filter.JobOperationExcludes.Count - 1
                                ? LogicOperator.AndNot
                                : LogicOperator.And, false);

                        if (i == 0)
                        {
                            wc.StartsWithNot = true;
                        }

                        if (filter.JobOperationExcludes[i].Result != null)
                        {
                            wc.AddClause(
                                LogicOperator.And,
                                ErrorMessages.Severity.Name,
                                Comparison.Equals,
                                (int)filter.JobOperationExcludes[i].Result,
                                ComparisonMode.SqliteDefault);
                        }

                        // Add this where clause
                        qb.AddWhere(wc);
                    }
                }

                // The search rule matches Get: only VM names are searched, with the text wrapped
                // in percent signs.
                if (!string.IsNullOrEmpty(filter.Search))
                {
                    string search = string.Format("%{0}%", filter.Search);

                    // Add to where clause
                    WhereClause wc = new WhereClause(
                        ErrorMessages.VmName.Name,
                        Comparison.Like,
                        search,
                        ComparisonMode.SqliteDefault,
                        LogicOperator.And,
                        false);

                    // Add this where clause
                    qb.AddWhere(wc);
                }

                // Host ids
                if (filter.HostIds != null && filter.HostIds.Count > 0)
                {
                    // Host ids are quoted and escaped the same way as in Get, with a null id
                    // written as an empty quoted string.
                    qb.AddWhere(
                        ErrorMessages.HostGuid.Name,
                        Comparison.In,
                        string.Join(",", filter.HostIds.Select(s => "'" + (s ?? string.Empty).Replace("'", "''") + "'").ToArray()),
                        ComparisonMode.SqliteDefault,
                        LogicOperator.And);
                }

                // Operation Types
                if (filter.OperationTypes != null && filter.OperationTypes.Count > 0)
                {
                    // As in Get, a non-empty OperationTypes list wins, and JobOperationTypes is
                    // used only when it is null or empty.
                    string[] filterOperationTypes = filter.OperationTypes.Select(
                        operationType => ((int)operationType).ToString()).ToArray();

                    qb.AddWhere(
                        new WhereClause(
                            ErrorMessages.OperationType.Name,
                            Comparison.In,
                            string.Join(",", filterOperationTypes),
                            ComparisonMode.SqliteDefault,
                            LogicOperator.And,
                            false));
                }
                else if (filter.JobOperationTypes != null && filter.JobOperationTypes.Count > 0)
                {
                    string[] filterOperationTypes = filter.JobOperationTypes.Select(
                        operationType => ((int)operationType.Key).ToString()).ToArray();

                    qb.AddWhere(
                        new WhereClause(
                            ErrorMessages.OperationType.Name,
                            Comparison.In,
                            string.Join(",", filterOperationTypes),
                            ComparisonMode.SqliteDefault,
                            LogicOperator.And,
                            false));
                }

                // From date, to dates
                if (filter.FromDate != null || filter.ToDate != null)
                {
                    if (filter.FromDate != null)
                    {
                        // The date bounds are normalized in place on the caller's filter here too.
                        // Passing the same filter again gives the same bounds, because truncating
                        // to midnight or moving to 23:59:59 a second time changes nothing.
                        filter.FromDate = new DateTime(
                            filter.FromDate.Value.Year,
                            filter.FromDate.Value.Month,
                            filter.FromDate.Value.Day,
                            0,
                            0,
                            0,
                            DateTimeKind.Utc);
                    }

                    if (filter.ToDate != null)
                    {
                        filter.ToDate = new DateTime(
                            filter.ToDate.Value.Year,
                            filter.ToDate.Value.Month,
                            filter.ToDate.Value.Day,
                            23,
                            59,
                            59,
                            DateTimeKind.Utc);
                    }

                    WhereClause wc;
                    // The branch choice matches Get: with both bounds the range is one clause with
                    // a nested And, otherwise only the side that is set is constrained.
                    if (filter.FromDate != null && filter.ToDate != null)
                    {
                        wc = new WhereClause(
                            ErrorMessages.ErrorTime.Name,
                            Comparison.GreaterOrEquals,
                            filter.FromDate.Value,
                            ComparisonMode.SqliteDefault,
                            LogicOperator.And,
                            false);

                        wc.AddClause(
                            LogicOperator.And,
                            ErrorMessages.ErrorTime.Name,
                            Comparison.LessOrEquals,
                            filter.ToDate.Value,
                            ComparisonMode.SqliteDefault);
                    }
                    else if (filter.FromDate != null)
                    {
                        wc = new WhereClause(
                            ErrorMessages.ErrorTime.Name,
                            Comparison.GreaterOrEquals,
                            filter.FromDate.Value,
                            ComparisonMode.SqliteDefault,
                            LogicOperator.And,
                            false);
                    }
                    else
                    {
                        wc = new WhereClause(
                            ErrorMessages.ErrorTime.Name,
                            Comparison.LessOrEquals,
                            filter.ToDate.Value,
                            ComparisonMode.SqliteDefault,
                            LogicOperator.And,
                            false);
                    }

                    // Add this where clause
                    qb.AddWhere(wc);
                }

                // Get count first
                qb.SelectCount();

                // Need to check if there are any results at all
                string checkQuery = qb.BuildQuery();
                // totalRecords is assigned before the early return, so the caller receives the
                // count on every path that completes without an exception.
                totalRecords = int.Parse(context.ExecuteScalar(checkQuery));

                if (totalRecords == 0)
                {
                    return errorMessagesList;
                }

                // Select columns
                qb.SelectColumns(ErrorMessages.Fields.Select(s => s.Name).ToArray());

                // Now custom sorting
                if (filter.Sorting != null)
                {
                    // This loop uses the sorting type nested in the Lannoto filter, with the same
                    // name check as Get: only letters, digits, underscores and dots are allowed.
                    foreach (Lannoto.Contracts.Data.History.OperationHistoryFilter.ColumnSorting cs in filter.Sorting)
                    {
                        if (string.IsNullOrEmpty(cs.ColumnName) || !cs.ColumnName.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.'))
                        {
                            continue;
                        }

                        // Add to order by clause
                        qb.AddOrderBy(cs.ColumnName, cs.SortAsc ? Sorting.Ascending : Sorting.Descending, ComparisonMode.SqliteDefault);
                    }
                }

                // Need offset and index
                int offset = 0;
                // The paging arithmetic matches Get. Example: PageIndex 2 with PageSize 10 gives
                // offset 10.
                if (filter.PageIndex > 1)
                {
                    offset = (filter.PageIndex - 1) * filter.PageSize;
                }

                // Set limit
                qb.LimitClause = new LimitClause(offset, filter.PageSize);

                string query = qb.BuildQuery();
                DataTable table = context.ExecuteQuery(query);

                // Rows are mapped by ToErrorHistoryProper, which also reads VmGuid; every field of
                // the table was selected above, so that column is present.
                errorMessagesList.AddRange(table.Rows.Cast<DataRow>().Select(row => this.ToErrorHistoryProper(row)));
            }

            return errorMessagesList;
        }

        /// <summary>
        /// Converts to errorhistory.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <returns>ErrorHistory.</returns>
        public ErrorHistory ToErrorHistory(DataRow row)
        {
            // Every column is read through the database's ParseDataRowMember, so type conversion
            // of each value follows that helper.
            string guid = this.database.ParseDataRowMember<string>(row, ErrorMessages.Guid.Name);

            var uTcDateTime = this.database.ParseDataRowMember<DateTime>(row, ErrorMessages.ErrorTime.Name);
            // ToLocalTime leaves a value unchanged only if it is already marked Local. A value
            // marked Utc or Unspecified is shifted into the machine's local time zone before it is
            // stored on the result.
            DateTime dateTime = uTcDateTime.ToLocalTime();

            var timeZoneId = this.database.ParseDataRowMember<string>(row, ErrorMessages.ErrorTimeTz.Name);
            // A null or empty stored time zone id falls back to the id of the machine's local time
            // zone.
            var timeZoneIdFinal = !string.IsNullOrEmpty(timeZoneId) ? timeZoneId : TimeZoneInfo.Local.Id;

            // The offset column is checked for DBNull before parsing. A missing offset falls back
            // to the local zone's base UTC offset in minutes, which ignores daylight saving.
            // Example: a zone one hour ahead of UTC gives 60.
            var timeZoneOffset = row[ErrorMessages.ErrorTimeOffset.Name] != DBNull.Value
                                     ? this.database.ParseDataRowMember<int>(row[ErrorMessages.ErrorTimeOffset.Name])
                                     : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

            string vmName = this.database.ParseDataRowMember<string>(row, ErrorMessages.VmName.Name);
            WelleRix.Contracts.Dto.Enums.Common.ErrorMessageOperationType jobOperationType = this.database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.ErrorMessageOperationType>(row, ErrorMessages.OperationType.Name, true);

            string jobId = this.database.ParseDataRowMember<string>(row, ErrorMessages.JobId.Name);
            string hostName = this.database.ParseDataRowMember<string>(row, ErrorMessages.HostName.Name);

            WelleRix.Contracts.Dto.Enums.Common.ErrorMessageSeverity severity = this.database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.ErrorMessageSeverity>(row, ErrorMessages.Severity.Name, true);
            bool hidePopup = this.database.ParseDataRowMember<bool>(row, ErrorMessages.HidePopup.Name);

            // The object is filled from the ten values read above, which match the column list
            // built in Get.
            ErrorHistory eh = new ErrorHistory()
            {
                Guid = guid, 
                ErrorTime = dateTime, 
                ErrorTimeTz = timeZoneIdFinal,
                ErrorTimeOffset = timeZoneOffset, 
                HostName = hostName, 
                VmName = vmName, 
                OperationType = jobOperationType, 
                JobId = jobId, 
                Severity = severity, 
                HidePopup = hidePopup
            };

            return eh;
        }

        /// <summary>
        ///     Converts to an error message.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <returns>ErrorMessage.</returns>
        public ErrorMessage ToErrorHistoryProper(DataRow row)
        {
            // This mapping follows ToErrorHistory step for step but produces the Lannoto
            // ErrorMessage type. It also reads VmGuid, which Get does not select.
            string guid = this.database.ParseDataRowMember<string>(row, ErrorMessages.Guid.Name);

            var uTcDateTime = this.database.ParseDataRowMember<DateTime>(row, ErrorMessages.ErrorTime.Name);
            // The same ToLocalTime rule applies: only a value already marked Local is left as it
            // is.
            DateTime dateTime = uTcDateTime.ToLocalTime();

            var timeZoneId = this.database.ParseDataRowMember<string>(row, ErrorMessages.ErrorTimeTz.Name);
            var timeZoneIdFinal = !string.IsNullOrEmpty(timeZoneId) ? timeZoneId : TimeZoneInfo.Local.Id;

            // As in ToErrorHistory, a DBNull offset falls back to the local zone's base UTC offset
            // in minutes, without daylight saving.
            var timeZoneOffset = row[ErrorMessages.ErrorTimeOffset.Name] != DBNull.Value
                                     ? this.database.ParseDataRowMember<int>(row[ErrorMessages.ErrorTimeOffset.Name])
                                     : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

            string vmGuid = this.database.ParseDataRowMember<string>(row, ErrorMessages.VmGuid.Name);
            string vmName = this.database.ParseDataRowMember<string>(row, ErrorMessages.VmName.Name);
            // The operation type and severity here use the enums from
            // Lannoto.Contracts.Data.Messages, not the WelleRix DTO enums used in ToErrorHistory.
            Lannoto.Contracts.Data.Messages.ErrorMessageOperationType jobOperationType = this.database.ParseDataRowMember<Lannoto.Contracts.Data.Messages.ErrorMessageOperationType>(row, ErrorMessages.OperationType.Name, true);

            string jobId = this.database.ParseDataRowMember<string>(row, ErrorMessages.JobId.Name);
            string hostName = this.database.ParseDataRowMember<string>(row, ErrorMessages.HostName.Name);

            Lannoto.Contracts.Data.Messages.ErrorMessageSeverity severity = this.database.ParseDataRowMember<Lannoto.Contracts.Data.Messages.ErrorMessageSeverity>(row, ErrorMessages.Severity.Name, true);
            bool hidePopup = this.database.ParseDataRowMember<bool>(row, ErrorMessages.HidePopup.Name);

            // Unlike ToErrorHistory, VmGuid is set on the returned object, and each row yields a
            // new ErrorMessage instance.
            ErrorMessage eh = new ErrorMessage()
            {
                Guid = guid, 
                ErrorTime = dateTime, 
                ErrorTimeTz = timeZoneIdFinal,
                ErrorTimeOffset = timeZoneOffset, 
                HostName = hostName,
                VmGuid = vmGuid,
                VmName = vmName, 
                OperationType = jobOperationType, 
                JobId = jobId, 
                Severity = severity, 
                HidePopup = hidePopup
            };

            return eh;
        }

        #endregion
    }
}
