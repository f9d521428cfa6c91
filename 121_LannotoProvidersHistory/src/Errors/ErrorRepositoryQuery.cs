/*
 * Reads stored error messages and their items from a database through an injected provider and
 * turns each row into an ErrorMessage with ErrorMessageItem entries. GetNextErrorMessages pages
 * through a summary view in both directions and keeps the lowest and highest row ids it has seen,
 * so each later call continues from those bounds. The From, To and VmGuids filters apply only to
 * that paging query. Lookups by job ids or error ids either map summary rows one to one through
 * Map, or join messages to their items and group the item rows under one message per guid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Database;
using Schema = Lannoto.Providers.History.Errors.Helpers.Schema;


namespace Lannoto.Providers.History.Errors
{
    public class ErrorRepositoryQuery
    {
        #region Private Members

        /// <summary>
        /// used to track the upper and lower boundaries of the queried rows
        /// </summary>
        private long? oldestRowIdQueried;
        private long? newestRowIdQueried;
        /// <summary>
        /// Every public method opens its own context from this provider with
        /// connectionStringDetails and disposes it before returning, so no connection outlives a
        /// call.
        /// </summary>
        private readonly IDatabase databaseProvider;
        private readonly ConnectionStringDetails connectionStringDetails;

        #endregion

        #region Properties

        /// <summary>
        /// From and To are inclusive bounds on the error time and are converted to UTC before they
        /// go into the query; a null value leaves that side open.
        /// </summary>
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        /// <summary>
        /// A null or empty list adds no VM filter; otherwise only errors whose VmGuid is in the
        /// list are paged.
        /// </summary>
        public List<string> VmGuids { get; set; }

        #endregion
        #region Construct and Initialise
        
        /// <summary>
        /// Both the provider and the connection details are required and throw
        /// ArgumentNullException when null; the filters are optional and can also be set later
        /// through the properties, before the next page is read.
        /// </summary>
        public ErrorRepositoryQuery(IDatabase databaseProvider, ConnectionStringDetails connectionStringDetails, DateTime? from = null, DateTime? to = null, IEnumerable<string> vmGuids = null)
        {
            if (databaseProvider == null)
                throw new ArgumentNullException("databaseProvider");
            
            if (connectionStringDetails == null)
                throw new ArgumentNullException("connectionStringDetails");


            this.databaseProvider = databaseProvider;
            this.connectionStringDetails = connectionStringDetails;
            // These sentinels mean "nothing read yet": the first older page asks for RowId <
            // Int32.MaxValue, and a newer page is refused while the newest bound still equals
            // Int32.MinValue.
            this.oldestRowIdQueried = Int32.MaxValue;
            this.newestRowIdQueried = Int32.MinValue;

            this.From = from;
            this.To = to;
            // ToList builds a new list, so changes to the caller's sequence after construction do
            // not change the filter.
            if (vmGuids != null)
                this.VmGuids = vmGuids.ToList();
        }

        #endregion

        #region QUERY Error Messages

        /// <summary>
        /// Gets the upper or lower boundary errors from the database (previous boundary or next boundary errors)
        /// </summary>
        /// <param name="moreErrorsAvailable">Tells you if there are more errors available in the dataset</param>
        /// <param name="maxItems">The amount of items per page</param>
        /// <param name="getNewerItems">Determines the direction of the boundary</param>
        public List<ErrorMessage> GetNextErrorMessages(out Boolean moreErrorsAvailable,
            Int32 maxItems = Int32.MaxValue, Boolean getNewerItems = false)
        {
            // Reading newer items needs a newest bound from an earlier call; a newer page cannot
            // be the first call.
            if (getNewerItems)
            {
                if (this.newestRowIdQueried == Int32.MinValue)
                {
                    // The exception carries only this error code as its message; callers reach
                    // this only by asking for newer items before any page has been read.
                    throw new Exception("ALTERR_HISTORYPROVIDER_010");
                }
            }

            var result = new List<ErrorMessage>();

            using (var conn = this.databaseProvider.GetContext(this.connectionStringDetails, true))
            {
                int rowCounter = 0;
                // BuildQuery reads the current bounds, so the bounds are updated only after this
                // query has run; maxItems becomes the LIMIT of the query.
                var results = conn.ExecuteQuery(this.BuildQuery((Int32) maxItems, getNewerItems));

                // An empty page leaves the bounds as they were. The one exception is the very
                // first read: there the newest bound drops from the sentinel to 0, so later newer
                // calls are allowed and ask for RowId > 0.
                if (results.Rows.Count == 0)
                {
                    if (this.newestRowIdQueried == Int32.MinValue)
                    {
                        this.newestRowIdQueried = 0;
                    }

                    moreErrorsAvailable = false;
                    return result;
                }

                foreach (DataRow record in results.Rows)
                {
                    rowCounter++;
                    // The row id is not copied into the message; it is read only to widen the
                    // paging bounds below.
                    var rowId = this.databaseProvider.ParseDataRowMember<Int64>(record, Schema.ErrorMessages.RowId.Name, false);
                    var guid = this.databaseProvider.ParseDataRowMember<string>(record, Schema.ErrorMessages.Guid.Name, false);
                    // The stored time is converted to local time for the message, while From and
                    // To are converted the other way, to UTC, when the query is built.
                    var errorTime = this.databaseProvider
                        .ParseDataRowMember<DateTime>(record, Schema.ErrorMessages.ErrorTime.Name, false)
                        .ToLocalTime();

                    var errorTimeTz = this.databaseProvider
                        .ParseDataRowMember<string>(record, Schema.ErrorMessages.ErrorTimeTz.Name, false);
                    // An empty or missing zone id falls back to the id of this machine's local
                    // time zone.
                    errorTimeTz = !string.IsNullOrEmpty(errorTimeTz) ? errorTimeTz : TimeZoneInfo.Local.Id;

                    // When the offset column is null, the local zone's base offset in minutes is
                    // used instead: a zone at UTC+02:00 gives 120 and one at UTC+05:30 gives 330.
                    // The base offset ignores daylight saving time.
                    int errorTimeOffset = record[Schema.ErrorMessages.ErrorTimeOffset.Name] != DBNull.Value
                        ? this.databaseProvider.ParseDataRowMember<Int32>(record, Schema.ErrorMessages.ErrorTimeOffset.Name, false)
                        : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);


                    var vssError = this.databaseProvider.ParseDataRowMember<Boolean>(record, Schema.ErrorMessages.VssError.Name, false);
                    var vssAgentError = this.databaseProvider.ParseDataRowMember<Boolean>(record, Schema.ErrorMessages.VssAgentError.Name, false);
                    var backupLocationId = this.databaseProvider.ParseDataRowMember<string>(record, Schema.ErrorMessages.BackupLocationId.Name, false);
                    var shareUnavailable = this.databaseProvider.ParseDataRowMember<Boolean>(record, Schema.ErrorMessages.ShareUnavailable.Name, false);
                    var hidePopup = this.databaseProvider.ParseDataRowMember<Boolean>(record, Schema.ErrorMessages.HidePopup.Name, false);
                    var severity = this.databaseProvider.ParseDataRowMember<ErrorMessageSeverity>(record, Schema.ErrorMessages.Severity.Name, true);

                    var errorGroupGuid = this.databaseProvider.ParseDataRowMember<string>(record, Schema.ErrorMessages.ErrorGroupGuid.Name, false);

                    var vmGuid = this.databaseProvider.ParseDataRowMember<string>(record, Schema.ErrorMessages.VmGuid.Name, false);
                    var vmName = this.databaseProvider.ParseDataRowMember<string>(record, Schema.ErrorMessages.VmName.Name, false);

                    var hostGuid = this.databaseProvider.ParseDataRowMember<string>(record, Schema.ErrorMessages.HostGuid.Name, false);
                    var hostName = this.databaseProvider.ParseDataRowMember<string>(record, Schema.ErrorMessages.HostName.Name, false);
                    var clusterGuid = this.databaseProvider.ParseDataRowMember<string>(record, Schema.ErrorMessages.ClusterGuid.Name, false);

                    var operationType = this.databaseProvider.ParseDataRowMember<ErrorMessageOperationType>(record, Schema.ErrorMessages.OperationType.Name,
                        true);
                    var jobId = this.databaseProvider.ParseDataRowMember<string>(record, Schema.ErrorMessages.JobId.Name, false);

                    // These item columns come from the same summary row, so each message built
                    // here carries at most one item.
                    var systemError = this.databaseProvider.ParseDataRowMember<Boolean>(record, Schema.ErrorMessageItems.SystemError.Name, false);
                    var errorCode = this.databaseProvider.ParseDataRowMember<string>(record, Schema.ErrorMessageItems.ErrorCode.Name, false);
                    var paramString = this.databaseProvider.ParseDataRowMember<string>(record, Schema.ErrorMessageItems.Parameters.Name, false);
                    
                    // Every field except the row id is copied from the row; items are added after
                    // construction.
                    var errorMessage = new ErrorMessage
                    {
                        Guid = guid,
                        ErrorTime = errorTime,
                        ErrorTimeTz = errorTimeTz, 
                        ErrorTimeOffset = errorTimeOffset,
                        ErrorGroupGuid = errorGroupGuid,
                        VmGuid = vmGuid,
                        VmName = vmName,
                        HostGuid = hostGuid,
                        HostName = hostName,
                        ClusterGuid = clusterGuid,
                        OperationType = operationType,
                        JobId = jobId,
                        VssError = vssError,
                        VssAgentError = vssAgentError,
                        Severity = severity,
                        HidePopup = hidePopup,
                        BackupLocationId = backupLocationId,
                        ShareUnavailable = shareUnavailable
                    };
                    
                    // A row with no error code gets no item. Parameters are stored as one string
                    // joined by '|', and empty entries are dropped: "a||b|" becomes ["a", "b"].
                    if (!String.IsNullOrEmpty(errorCode))
                    {
                        string[] parameters = paramString.Split(new[] {"|"}, StringSplitOptions.RemoveEmptyEntries);
                        // ErrorInfoType stays null when the column holds DBNull.
                        String errorInfoType = record[Schema.ErrorMessageItems.ErrorInfoType.Name] != DBNull.Value
                            ? this.databaseProvider.ParseDataRowMember<string>(record, Schema.ErrorMessageItems.ErrorInfoType.Name, false)
                            : null;
                        errorMessage.Items.Add(new ErrorMessageItem(errorCode, systemError, parameters.ToList(), errorInfoType));
                    }


                    // Messages are added in query order, which is descending RowId for older pages
                    // and ascending RowId for newer ones until the reverse below.
                    result.Add(errorMessage);

                    /* Update the pointers to the most extreme rows */
                    if (rowId > this.newestRowIdQueried)
                    {
                        // Trace with maxItems 3: a first call returns ids 10, 9, 8, which leaves
                        // the newest bound at 10 and the oldest at 8. An older call then asks for
                        // RowId < 8 and a newer call for RowId > 10.
                        this.newestRowIdQueried = rowId;
                    }

                    // The oldest bound only moves down and the newest only moves up, so the two
                    // bounds always enclose every row returned so far.
                    if (rowId < this.oldestRowIdQueried)
                    {
                        this.oldestRowIdQueried = rowId;
                    }
                }

                /* If we received as many records as we asked from the database, then there 
                 * may be more errors in the result set for the next fetch */
                moreErrorsAvailable = !(rowCounter < maxItems);

                // Newer pages are read oldest first; the result is still given newest first.
                if (getNewerItems)
                {
                    // For example, newer ids 11, 12, 13 arrive in that order and are returned as
                    // 13, 12, 11.
                    result.Reverse();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads summary-view rows for the given job ids and maps each row through Map, newest
        /// RowId first. The VM and time filters and the paging bounds take no part here and are
        /// left unchanged.
        /// </summary>
        public List<ErrorMessage> GetErrorMessagesForJobs(IEnumerable<string> jobIds)
        {
            var result = new List<ErrorMessage>();

            using (var connection = this.databaseProvider.GetContext(this.connectionStringDetails, true))
            {
                var recordsResult = connection.ExecuteQuery(this.BuildQueryByJobIds(jobIds));
                if (recordsResult.Rows.Count == 0)
                {
                    // An empty result gives an empty list, not null.
                    return result;
                }
                result.AddRange(recordsResult.Rows.Cast<DataRow>().Select(row => this.Map(row)));
            }
            return result;
        }

        /// <summary>
        /// Returns the job id stored for the message with this guid. If several rows share the
        /// guid, the descending RowId order puts the newest row first.
        /// </summary>
        public string GetJobIdFromErrorId(string id)
        {
            using (var connection = this.databaseProvider.GetContext(this.connectionStringDetails, true))
            {
                var builder = this.databaseProvider.GetQueryBuilder();
                builder.SelectColumn(Schema.ErrorMessages.JobId.Name);
                builder.SelectFromTable(Schema.ErrorMessages.TableName);
                // The query builder quotes the id and doubles its single quotes.
                builder.AddWhere(Schema.ErrorMessages.Guid.Name, Comparison.Equals, id, ComparisonMode.SqliteDefault);
                builder.AddOrderBy(Schema.ErrorMessages.RowId.Name, Sorting.Descending);

                var jobId = connection.ExecuteScalar(builder.BuildQuery("GetJobIdFromErrorId"));
                return jobId;
            }
        }

        /// <summary>
        /// Unlike GetErrorMessagesForJobs, this method reads messages joined to all their items.
        /// Each guid yields one message holding every item, in Sequence order.
        /// </summary>
        public List<ErrorMessage> GetFullErrorMessagesForJobs(IEnumerable<string> jobIds)
        {
            var result = new List<ErrorMessage>();

            using (var connection = this.databaseProvider.GetContext(this.connectionStringDetails, true))
            {
                // Passing false selects the joined query, which returns one row per item and one
                // row with null item columns for a message that has no items.
                var recordsResult = connection.ExecuteQuery(this.BuildQueryByJobIds(jobIds, false));
                if (recordsResult.Rows.Count == 0)
                {
                    return result;
                }
                foreach (DataRow row in recordsResult.Rows)
                {
                    string guid = this.databaseProvider.ParseDataRowMember<string>(row, Schema.ErrorMessages.Guid.Name, false);
                    // The join repeats a message once per item. The first row of a guid builds the
                    // whole message with all its items, and later rows of the same guid are
                    // skipped. For example, three item rows give one message with three items. The
                    // check scans the result list, so its cost grows with the number of messages.
                    if (result.Any(x => x.Guid == guid))
                    {
                        continue;
                    }

                    var errorTime = this.databaseProvider
                        .ParseDataRowMember<DateTime>(row, Schema.ErrorMessages.ErrorTime.Name, false).ToLocalTime();
                    var errorTimeTz = this.databaseProvider
                        .ParseDataRowMember<string>(row, Schema.ErrorMessages.ErrorTimeTz.Name, false);
                    // The same fallbacks as in GetNextErrorMessages apply: the local zone id when
                    // the zone is empty, and the local base offset in minutes when the offset is
                    // null.
                    errorTimeTz = !string.IsNullOrEmpty(errorTimeTz) ? errorTimeTz : TimeZoneInfo.Local.Id;

                    int errorTimeOffset = row[Schema.ErrorMessages.ErrorTimeOffset.Name] != DBNull.Value
                        ? this.databaseProvider.ParseDataRowMember<Int32>(row, Schema.ErrorMessages.ErrorTimeOffset.Name, false)
                        : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

                    var errorGroupGuid = this.databaseProvider.ParseDataRowMember<string>(row, Schema.ErrorMessages.ErrorGroupGuid.Name, false);
                    var vmGuid = this.databaseProvider.ParseDataRowMember<string>(row, Schema.ErrorMessages.VmGuid.Name, false);
                    var vmName = this.databaseProvider.ParseDataRowMember<string>(row, Schema.ErrorMessages.VmName.Name, false);
                    var hostGuid = this.databaseProvider.ParseDataRowMember<string>(row, Schema.ErrorMessages.HostGuid.Name, false);
                    var hostName = this.databaseProvider.ParseDataRowMember<string>(row, Schema.ErrorMessages.HostName.Name, false);
                    var clusterGuid = this.databaseProvider.ParseDataRowMember<string>(row, Schema.ErrorMessages.ClusterGuid.Name, false);
                    var operationType = this.databaseProvider.ParseDataRowMember<ErrorMessageOperationType>(row, Schema.ErrorMessages.OperationType.Name,
                        true);
                    var jobId = this.databaseProvider.ParseDataRowMember<string>(row, Schema.ErrorMessages.JobId.Name, false);
                    var vssError = this.databaseProvider.ParseDataRowMember<bool>(row, Schema.ErrorMessages.VssError.Name, false);
                    var vssAgentError = this.databaseProvider.ParseDataRowMember<bool>(row, Schema.ErrorMessages.VssAgentError.Name, false);
                    var hidePopup = this.databaseProvider.ParseDataRowMember<bool>(row, Schema.ErrorMessages.HidePopup.Name, false);
                    var severity = this.databaseProvider.ParseDataRowMember<ErrorMessageSeverity>(row, Schema.ErrorMessages.Severity.Name,
                        true);
                    var backupLocationId = this.databaseProvider.ParseDataRowMember<string>(row, Schema.ErrorMessages.BackupLocationId.Name, false);
                    var shareUnavailable = this.databaseProvider.ParseDataRowMember<Boolean>(row, Schema.ErrorMessages.ShareUnavailable.Name, false);
                    var errorMessage = new ErrorMessage
                    {
                        Guid = guid,
                        ErrorTime = errorTime,
                        ErrorTimeTz = errorTimeTz,
                        ErrorTimeOffset = errorTimeOffset,
                        ErrorGroupGuid = errorGroupGuid,
                        VmGuid = vmGuid,
                        VmName = vmName,
                        HostGuid = hostGuid,
                        HostName = hostName,
                        ClusterGuid = clusterGuid,
                        OperationType = operationType,
                        JobId = jobId,
                        VssError = vssError,
                        VssAgentError = vssAgentError,
                        Severity = severity,
                        HidePopup = hidePopup,
                        BackupLocationId = backupLocationId,
                        ShareUnavailable = shareUnavailable
                    };
                    // DataTable.Select filters the rows already fetched, so no extra query is run.
                    // The guid's single quotes are doubled for the filter syntax, so a'b becomes
                    // 'a''b'. The Sequence sort keeps the items in stored order.
                    var errorItems = recordsResult.Select(Schema.ErrorMessages.Guid.Name + " = '" + guid.Replace("'", "''") + "'", "Sequence ASC");
                    foreach (DataRow item in errorItems)
                    {
                        bool systemError = this.databaseProvider
                            .ParseDataRowMember<bool>(item, Schema.ErrorMessageItems.SystemError.Name,
                                false);
                        string errorCode = this.databaseProvider
                            .ParseDataRowMember<string>(item, Schema.ErrorMessageItems.ErrorCode.Name,
                                false);
                        // This skips the null item columns that the left join gives a message
                        // without items, so such a message ends with an empty Items list.
                        if (String.IsNullOrEmpty(errorCode))
                        {
                            continue;
                        }
                        // The '|' split drops empty entries, as in GetNextErrorMessages.
                        string[] parameters = this.databaseProvider
                            .ParseDataRowMember<string>(item, Schema.ErrorMessageItems.Parameters.Name,
                                false).Split(new[] {"|"}, StringSplitOptions.RemoveEmptyEntries);
                        String errorInfoType = item[Schema.ErrorMessageItems.ErrorInfoType.Name] != DBNull.Value
                            ? this.databaseProvider.ParseDataRowMember<string>(item, Schema.ErrorMessageItems.ErrorInfoType.Name, false)
                            : null;

                        errorMessage.Items.Add(new ErrorMessageItem(errorCode, systemError, parameters.ToList(), errorInfoType));
                    }

                    // Output follows the order in which each guid is first seen in the query,
                    // which sorts by JobId descending and then by guid.
                    result.Add(errorMessage);
                }
            }
            return result;
        }

        /// <summary>
        /// Same as GetErrorMessagesForJobs but matched on message guids: one message per summary
        /// row, with at most one item each, newest RowId first.
        /// </summary>
        public List<ErrorMessage> GetErrorMessages(IEnumerable<string> errorIds)
        {
            var result = new List<ErrorMessage>();

            using (var connection = this.databaseProvider.GetContext(this.connectionStringDetails, true))
            {
                var recordsResult = connection.ExecuteQuery(this.BuildQueryByErrorIds(errorIds));
                if (recordsResult.Rows.Count == 0)
                {
                    return result;
                }
                result.AddRange(recordsResult.Rows.Cast<DataRow>().Select(row => this.Map(row)));
            }
            return result;
        }

        /// <summary>
        /// Same grouping as GetFullErrorMessagesForJobs but matched on message guids. The query
        /// sorts by guid and then Sequence, so the output is in guid order.
        /// </summary>
        public List<ErrorMessage> GetFullErrorMessages(IEnumerable<string> errorIds)
        {
            var result = new List<ErrorMessage>();

            using (var connection = this.databaseProvider.GetContext(this.connectionStringDetails, true))
            {
                var recordsResult = connection.ExecuteQuery(this.BuildQueryByErrorIds(errorIds, false));
                if (recordsResult.Rows.Count == 0)
                {
                    return result;
                }
                foreach (DataRow row in recordsResult.Rows)
                {
                    string guid = this.databaseProvider
                        .ParseDataRowMember<string>(row, Schema.ErrorMessages.Guid.Name, false);
                    // The joined rows repeat the message per item; only the first row of each guid
                    // builds the message.
                    if (result.Any(x => x.Guid == guid))
                    {
                        continue;
                    }
                    var errorTime = this.databaseProvider
                        .ParseDataRowMember<DateTime>(row, Schema.ErrorMessages.ErrorTime.Name, false).ToLocalTime();
                    var errorTimeTz = this.databaseProvider
                        .ParseDataRowMember<string>(row, Schema.ErrorMessages.ErrorTimeTz.Name, false);
                    errorTimeTz = !string.IsNullOrEmpty(errorTimeTz) ? errorTimeTz : TimeZoneInfo.Local.Id;

                    int errorTimeOffset = row[Schema.ErrorMessages.ErrorTimeOffset.Name] != DBNull.Value
                        ? this.databaseProvider.ParseDataRowMember<Int32>(row, Schema.ErrorMessages.ErrorTimeOffset.Name, false)
                        : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
                    var errorGroupGuid = this.databaseProvider
                        .ParseDataRowMember<string>(row, Schema.ErrorMessages.ErrorGroupGuid.Name, false);
                    var vmGuid = this.databaseProvider
                        .ParseDataRowMember<string>(row, Schema.ErrorMessages.VmGuid.Name, false);
                    var vmName = this.databaseProvider
                        .ParseDataRowMember<string>(row, Schema.ErrorMessages.VmName.Name, false);
                    var hostGuid = this.databaseProvider
                        .ParseDataRowMember<string>(row, Schema.ErrorMessages.HostGuid.Name, false);
                    var hostName = this.databaseProvider
                        .ParseDataRowMember<string>(row, Schema.ErrorMessages.HostName.Name, false);
                    var clusterGuid = this.databaseProvider
                        .ParseDataRowMember<string>(row, Schema.ErrorMessages.ClusterGuid.Name, false);
                    var operationType = this.databaseProvider
                        .ParseDataRowMember<ErrorMessageOperationType>(row, Schema.ErrorMessages.OperationType.Name, true);
                    var jobId = this.databaseProvider
                        .ParseDataRowMember<string>(row, Schema.ErrorMessages.JobId.Name, false);
                    var vssError = this.databaseProvider
                        .ParseDataRowMember<bool>(row, Schema.ErrorMessages.VssError.Name, false);
                    var vssAgentError = this.databaseProvider
                        .ParseDataRowMember<bool>(row, Schema.ErrorMessages.VssAgentError.Name, false);
                    var hidePopup = this.databaseProvider
                        .ParseDataRowMember<bool>(row, Schema.ErrorMessages.HidePopup.Name, false);
                    var severity = this.databaseProvider
                        .ParseDataRowMember<ErrorMessageSeverity>(row, Schema.ErrorMessages.Severity.Name,
                            true);
                    var backupLocationId = this.databaseProvider.ParseDataRowMember<string>(row, Schema.ErrorMessages.BackupLocationId.Name, false);
                    var shareUnavailable = this.databaseProvider.ParseDataRowMember<Boolean>(row, Schema.ErrorMessages.ShareUnavailable.Name, false);
                    var errorMessage = new ErrorMessage
                    {
                        Guid = guid,
                        ErrorTime = errorTime,
                        ErrorTimeTz = errorTimeTz,
                        ErrorTimeOffset = errorTimeOffset,
                        ErrorGroupGuid = errorGroupGuid,
                        VmGuid = vmGuid,
                        VmName = vmName,
                        HostGuid = hostGuid,
                        HostName = hostName,
                        ClusterGuid = clusterGuid,
                        OperationType = operationType,
                        JobId = jobId,
                        VssError = vssError,
                        VssAgentError = vssAgentError,
                        Severity = severity,
                        HidePopup = hidePopup,
                        BackupLocationId = backupLocationId,
                        ShareUnavailable = shareUnavailable
                    };

                    // This picks out every item row of this guid from the fetched table in
                    // Sequence order; quotes in the guid are doubled for the filter expression.
                    var errorItems = recordsResult.Select(Schema.ErrorMessages.Guid.Name + " = '" + guid.Replace("'", "''") + "'",
                        "Sequence ASC");

                    foreach (DataRow item in errorItems)
                    {
                        bool systemError = this.databaseProvider
                            .ParseDataRowMember<bool>(item, Schema.ErrorMessageItems.SystemError.Name,
                                false);
                        string errorCode = this.databaseProvider
                            .ParseDataRowMember<string>(item, Schema.ErrorMessageItems.ErrorCode.Name,
                                false);
                        // A message with no items appears once with null item columns and keeps an
                        // empty Items list.
                        if (String.IsNullOrEmpty(errorCode))
                        {
                            continue;
                        }
                        string[] parameters = this.databaseProvider
                            .ParseDataRowMember<string>(item, Schema.ErrorMessageItems.Parameters.Name,
                                false).Split(new[] {"|"}, StringSplitOptions.RemoveEmptyEntries);
                        String errorInfoType = item[Schema.ErrorMessageItems.ErrorInfoType.Name] != DBNull.Value
                            ? this.databaseProvider.ParseDataRowMember<string>(item, Schema.ErrorMessageItems.ErrorInfoType.Name, false)
                            : null;
                        errorMessage.Items.Add(new ErrorMessageItem(errorCode, systemError, parameters.ToList(), errorInfoType));
                    }

                    // Each guid is added once, carrying all of its items.
                    result.Add(errorMessage);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the paging query from the current bounds and filters. On a first older call with
        /// default arguments it asks for RowId &lt; Int32.MaxValue, sorted descending, with the
        /// limit set to Int32.MaxValue.
        /// </summary>
        private string BuildQuery(Int32 maxItems = Int32.MaxValue, Boolean getNewerItems = false)
        {
            var builder = this.databaseProvider.GetQueryBuilder();
            builder.SelectAllColumns();
            builder.SelectFromTable(Schema.ErrorMessageSummaryView.ViewName);

            // Older pages take rows below the oldest bound and newer pages take rows above the
            // newest bound, so pages never overlap.
            builder.AddWhere(Schema.ErrorMessages.RowId.Name,
                             getNewerItems ? Comparison.GreaterThan : Comparison.LessThan,
                             getNewerItems ? this.newestRowIdQueried : this.oldestRowIdQueried,
                             ComparisonMode.SqliteDefault);

            // The bound is inclusive: an error at exactly From is returned.
            if (this.From.HasValue)
            {
                builder.AddWhere(Schema.ErrorMessages.ErrorTime.Name,
                    Comparison.GreaterOrEquals, this.From.Value.ToUniversalTime());
            }

            // Also inclusive, so an error at exactly To is returned.
            if (this.To.HasValue)
            {
                builder.AddWhere(Schema.ErrorMessages.ErrorTime.Name,
                    Comparison.LessOrEquals, this.To.Value.ToUniversalTime());
            }

            if (this.VmGuids != null && this.VmGuids.Count > 0)
            {
                // Each id is wrapped in quotes and its single quotes are doubled, because an IN
                // list goes into the SQL unchanged. For example, a'b becomes 'a''b'.
                builder.AddWhere(Schema.ErrorMessages.VmGuid.Name,
                    Comparison.In, String.Join(",", this.VmGuids.Select(x => "'"+ x.ToString(CultureInfo.InvariantCulture).Replace("'", "''") +"'").ToArray()),
                    ComparisonMode.SqliteDefault);
            }
            
            // Older pages are read newest first and newer pages oldest first, so a capped newer
            // page leaves no gap. LimitRecords caps the page at maxItems.
            if (getNewerItems)
            {
                builder.AddOrderBy(Schema.ErrorMessages.RowId.Name);
            }
            else
            {
                builder.AddOrderBy(Schema.ErrorMessages.RowId.Name, Sorting.Descending);
            }

            // With the default Int32.MaxValue the limit does not cut the result, and
            // moreErrorsAvailable comes back false unless that many rows exist.
            builder.LimitRecords = maxItems;

            return builder.BuildQuery("BuildQuery");
        }

        /// <summary>
        /// With topLevelOnly, reads the summary view with one row per message. Otherwise reads the
        /// message table left-joined to its items, with one row per item. Job ids are quoted and
        /// their single quotes doubled, as in BuildQuery.
        /// </summary>
        private string BuildQueryByJobIds(IEnumerable<string> jobIds, bool topLevelOnly = true)
        {
            if (topLevelOnly)
            {
                var builder = this.databaseProvider.GetQueryBuilder();
                builder.SelectAllColumns();
                builder.SelectFromTable(Schema.ErrorMessageSummaryView.ViewName);
                builder.AddWhere(Schema.ErrorMessages.JobId.Name, Comparison.In,
                       String.Join(",", jobIds.Select(x => "'"+ x.ToString(CultureInfo.InvariantCulture).Replace("'", "''") +"'").ToArray()),
                       ComparisonMode.SqliteDefault);
                builder.AddOrderBy(Schema.ErrorMessages.RowId.Name, Sorting.Descending);
                return builder.BuildQuery("BuildQueryByJobIds");
            }
            else
            {
                var builder = this.databaseProvider.GetQueryBuilder();
                builder.SelectAllColumns();
                builder.SelectFromTable(Schema.ErrorMessages.TableName);
                // A left join keeps messages that have no items; their item columns come back
                // null.
                builder.AddJoin(JoinType.LeftJoin, Schema.ErrorMessageItems.TableName, Schema.ErrorMessageItems.ErrorMessageGuid.Name, Comparison.Equals,
                    Schema.ErrorMessages.TableName, Schema.ErrorMessages.Guid.Name, ComparisonMode.SqliteDefault);
                builder.AddWhere(Schema.ErrorMessages.JobId.Name, Comparison.In,
                       String.Join(",", jobIds.Select(x => "'"+ x.ToString(CultureInfo.InvariantCulture).Replace("'", "''") +"'").ToArray()),
                       ComparisonMode.SqliteDefault);
                // Sorting by guid and then Sequence keeps each message's item rows together and in
                // order. The grouping in GetFullErrorMessagesForJobs does not rely on this,
                // because it filters by guid.
                builder.AddOrderBy(Schema.ErrorMessages.JobId.Name, Sorting.Descending);
                builder.AddOrderBy(Schema.ErrorMessages.Guid.Name);
                builder.AddOrderBy(Schema.ErrorMessageItems.Sequence.Name);
                return builder.BuildQuery("BuildQueryByJobIds");
            }
        }

        /// <summary>
        /// Mirrors BuildQueryByJobIds but filters on message guids, with the same quoting of each
        /// id.
        /// </summary>
        private string BuildQueryByErrorIds(IEnumerable<string> errorIds, bool topLevelOnly = true)
        {
            if (topLevelOnly)
            {
                var builder = this.databaseProvider.GetQueryBuilder();
                builder.SelectAllColumns();
                builder.SelectFromTable(Schema.ErrorMessageSummaryView.ViewName);
                builder.AddWhere(Schema.ErrorMessages.Guid.Name, Comparison.In,
                       String.Join(",", errorIds.Select(x => "'"+ x.ToString(CultureInfo.InvariantCulture).Replace("'", "''") +"'").ToArray()),
                       ComparisonMode.SqliteDefault);
                builder.AddOrderBy(Schema.ErrorMessages.RowId.Name, Sorting.Descending);
                return builder.BuildQuery("BuildQueryByErrorIds");
            }
            else
            {
                var builder = this.databaseProvider.GetQueryBuilder();
                builder.SelectAllColumns();
                builder.SelectFromTable(Schema.ErrorMessages.TableName);
                builder.AddJoin(JoinType.LeftJoin, Schema.ErrorMessageItems.TableName, Schema.ErrorMessageItems.ErrorMessageGuid.Name, Comparison.Equals,
                    Schema.ErrorMessages.TableName, Schema.ErrorMessages.Guid.Name, ComparisonMode.SqliteDefault);
                // Both the filter and the sort use FullName here, unlike the job-id query, which
                // uses Name.
                builder.AddWhere(Schema.ErrorMessages.Guid.FullName, Comparison.In,
                       String.Join(",", errorIds.Select(x => "'"+ x.ToString(CultureInfo.InvariantCulture).Replace("'", "''") +"'").ToArray()),
                       ComparisonMode.SqliteDefault);
                builder.AddOrderBy(Schema.ErrorMessages.Guid.FullName);
                // Items of each message come out in Sequence order after the guid sort.
                builder.AddOrderBy(Schema.ErrorMessageItems.Sequence.Name);
                return builder.BuildQuery("BuildQueryByErrorIds");
            }
        }

        // ReSharper disable once RedundantNameQualifier
        public Lannoto.Contracts.Data.Messages.ErrorMessage Map(DataRow row)
        {
            // Builds one ErrorMessage from a single summary-view row, with at most one item, using
            // the same zone id and offset fallbacks as the other readers. It is public, and
            // GetErrorMessagesForJobs and GetErrorMessages call it once per row without removing
            // duplicate guids.
            var guid = this.databaseProvider
                .ParseDataRowMember<string>(row, Schema.ErrorMessages.Guid.Name, false);
            var errorTime = this.databaseProvider
                .ParseDataRowMember<DateTime>(row, Schema.ErrorMessages.ErrorTime.Name, false).ToLocalTime();
            var errorTimeTz = this.databaseProvider
                .ParseDataRowMember<string>(row, Schema.ErrorMessages.ErrorTimeTz.Name, false);
            // An empty zone id falls back to the local zone id.
            errorTimeTz = !string.IsNullOrEmpty(errorTimeTz) ? errorTimeTz : TimeZoneInfo.Local.Id;

            // A null offset falls back to the local base offset in minutes, so UTC+01:00 gives 60,
            // with daylight saving not counted.
            int errorTimeOffset = row[Schema.ErrorMessages.ErrorTimeOffset.Name] != DBNull.Value
                ? this.databaseProvider.ParseDataRowMember<Int32>(row, Schema.ErrorMessages.ErrorTimeOffset.Name, false)
                : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            var errorGroupGuid = this.databaseProvider
                .ParseDataRowMember<string>(row, Schema.ErrorMessages.ErrorGroupGuid.Name, false);
            var vmGuid = this.databaseProvider
                .ParseDataRowMember<string>(row, Schema.ErrorMessages.VmGuid.Name, false);
            var vmName = this.databaseProvider
                .ParseDataRowMember<string>(row, Schema.ErrorMessages.VmName.Name, false);
            var operationType = this.databaseProvider.ParseDataRowMember<ErrorMessageOperationType>(row, Schema.ErrorMessages.OperationType.Name,
                true);
            var jobId = this.databaseProvider
                .ParseDataRowMember<string>(row, Schema.ErrorMessages.JobId.Name, false);
            var vssError = this.databaseProvider
                .ParseDataRowMember<bool>(row, Schema.ErrorMessages.VssError.Name, false);
            var vssAgentError = this.databaseProvider
                .ParseDataRowMember<bool>(row, Schema.ErrorMessages.VssAgentError.Name, false);
            var hidePopup = this.databaseProvider
                .ParseDataRowMember<bool>(row, Schema.ErrorMessages.HidePopup.Name, false);
            var severity = this.databaseProvider
                .ParseDataRowMember<ErrorMessageSeverity>(row, Schema.ErrorMessages.Severity.Name,
                    true);

            // The item columns are read from this same row, so a row shaped like the joined query
            // would give only its own item and not the message's other items.
            var systemError = this.databaseProvider
                .ParseDataRowMember<bool>(row, Schema.ErrorMessageItems.SystemError.Name,
                    false);
            var errorCode = this.databaseProvider
                .ParseDataRowMember<string>(row, Schema.ErrorMessageItems.ErrorCode.Name,
                    false);
            var hostName = this.databaseProvider
                .ParseDataRowMember<string>(row, Schema.ErrorMessages.HostName.Name,
                    false);
            var hostGuid = this.databaseProvider
                .ParseDataRowMember<string>(row, Schema.ErrorMessages.HostGuid.Name,
                    false);
            var clusterGuid = this.databaseProvider
                .ParseDataRowMember<string>(row, Schema.ErrorMessages.ClusterGuid.Name,
                    false);
            var paramString = this.databaseProvider
                .ParseDataRowMember<string>(row, Schema.ErrorMessageItems.Parameters.Name,
                    false);
            var backupLocationId = this.databaseProvider
                .ParseDataRowMember<string>(row, Schema.ErrorMessages.BackupLocationId.Name, false);
            var shareUnavailable = this.databaseProvider
                .ParseDataRowMember<Boolean>(row, Schema.ErrorMessages.ShareUnavailable.Name, false);
            var errorMessage = new ErrorMessage
            {
                Guid = guid,
                ErrorTime = errorTime,
                ErrorTimeTz = errorTimeTz,
                ErrorTimeOffset = errorTimeOffset,
                ErrorGroupGuid = errorGroupGuid,
                HostName = hostName,
                HostGuid = hostGuid,
                ClusterGuid = clusterGuid,
                VmGuid = vmGuid,
                VmName = vmName,
                OperationType = operationType,
                JobId = jobId,
                VssError = vssError,
                VssAgentError = vssAgentError,
                Severity = severity,
                HidePopup = hidePopup,
                BackupLocationId = backupLocationId,
                ShareUnavailable = shareUnavailable
            };

            // No item is added when the error code is empty; otherwise the '|'-joined parameters
            // are split with empty entries dropped.
            if (!String.IsNullOrEmpty(errorCode))
            {
                string[] parameters = paramString.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                // ErrorInfoType is parsed from the cell value itself rather than from the row and
                // column name, and stays null for DBNull.
                String errorInfoType = row[Schema.ErrorMessageItems.ErrorInfoType.Name] != DBNull.Value ? this.databaseProvider.ParseDataRowMember<string>(row[Schema.ErrorMessageItems.ErrorInfoType.Name], false) : null;
                errorMessage.Items.Add(new ErrorMessageItem(errorCode, systemError, parameters.ToList(), errorInfoType));
            }
            // The message is returned with at most one item in Items.
            return errorMessage;
        }

        #endregion
    }
}
