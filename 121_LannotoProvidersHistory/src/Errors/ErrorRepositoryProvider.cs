/*
 * Stores error messages and their detail items in two tables of a SQLite-style database, reached
 * through IDatabase contexts and query builders, and reads them back for history views.
 * Construction ensures the tables, a summary view joining each message to its first or top-level
 * item, and an item index exist, then adds any columns missing from older databases and rebuilds
 * the view, so schema work is finished before any other call. Writes store times in UTC with the
 * local zone id and base offset, and reads convert back to local time, falling back to the local
 * zone when those columns are empty. Paged reads build one filter, run it once as a count and
 * again with columns, order and limit. Token-based reads are handed to ErrorRepositoryQuery
 * objects held in a concurrent map between Begin and End calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using WelleRix.Contracts.Dto.History;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Providers.History.Errors.Helpers.Schema;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Providers.History.Errors
{
    /// <summary>
    /// Each public method opens its own database context from the shared details and disposes it
    /// before returning; the only state kept between calls is the map of open query tokens and the
    /// positional sort column list.
    /// </summary>
    public class ErrorRepositoryProvider : IErrorRepositoryProvider
    {
        /// <summary>
        /// Source of contexts, query builders and row parsing helpers; every query and mapper in
        /// this class goes through it.
        /// </summary>
        private readonly IDatabase database;
        /// <summary>
        /// Passed to every GetContext call, so all reads and writes target the same database.
        /// </summary>
        private readonly Contracts.Data.Database.ConnectionStringDetails connectionStringDetails;

        /// <summary>
        /// Open query sessions keyed by the token BeginErrorMessageQuery returns; concurrent
        /// because callers may begin, read and end sessions from different threads. Entries stay
        /// until EndErrorMessageQuery removes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, ErrorRepositoryQuery> queries =
            new ConcurrentDictionary<string, ErrorRepositoryQuery>();

        /// <summary>
        /// Positional list read by the table-parameter Get overload: a sort request's mapped index
        /// picks the column by position, so reordering entries changes which column a given index
        /// sorts by.
        /// </summary>
        private List<string> columnNames = new List<string>();

        /// <summary>
        /// Throws ArgumentNullException for a null argument, checking the connection details first.
        /// Schema creation and upgrade run here, so a constructed instance has its tables and view
        /// in place.
        /// </summary>
        public ErrorRepositoryProvider(IDatabase database, Contracts.Data.Database.ConnectionStringDetails connectionStringDetails)
        {
            this.connectionStringDetails = connectionStringDetails ?? throw new ArgumentNullException("connectionStringDetails");
            this.database = database ?? throw new ArgumentNullException("database");

            // Creation must run first: the upgrade step reads the column names of both tables and
            // would have nothing to read on a fresh database.
            CreateErrorRepository();
            UpdateErrorRepository();

            InitColumnNames();
        }
        
        private void InitColumnNames()
        {
            // Example of the positions: index 1 is ErrorTime, 5 is the item ErrorCode and 7 is
            // HostName.
            columnNames = new List<string>
            {
                ErrorMessages.RowId.Name,
                ErrorMessages.ErrorTime.Name,
                ErrorMessages.ErrorTimeTz.Name,
                ErrorMessages.ErrorTimeOffset.Name,
                ErrorMessages.OperationType.Name,
                ErrorMessageItems.ErrorCode.Name,
                ErrorMessages.VmName.Name,
                ErrorMessages.HostName.Name
            };
        }
        
        /// <summary>
        /// Maps a caller-supplied sort name onto a known column name, matching without regard to
        /// case, so only defined column names reach ORDER BY. Returns null for null, empty or
        /// unknown names, and the callers then drop that sort entry. Example: "rowid" returns
        /// ErrorMessages.RowId.Name spelled as defined.
        /// </summary>
        private static string ResolveSortColumn(string columnName)
        {
            if (string.IsNullOrEmpty(columnName))
            {
                return null;
            }

            // RowId is matched on its own before the Fields list is searched.
            if (string.Equals(ErrorMessages.RowId.Name, columnName, StringComparison.OrdinalIgnoreCase))
            {
                return ErrorMessages.RowId.Name;
            }

            return ErrorMessages.Fields
                .Select(f => f.Name)
                .FirstOrDefault(name => string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Counts every row of the message table with no filter. If the scalar does not parse as an
        /// integer, TryParse leaves count at 0, so an unreadable result reports zero instead of
        /// throwing.
        /// </summary>
        public int CountAll()
        {
            var count = 0;
            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                var builder = database.GetQueryBuilder();
                builder.QueryType = QueryType.Select;
                builder.SelectCount();
                builder.SelectFromTable(ErrorMessages.TableName);

                var sql = builder.BuildQuery("CountAll");
                int.TryParse(dbContext.ExecuteScalar(sql), out count);
            }

            return count;
        }

        /// <summary>
        /// Builds a full ErrorMessage from one row of the summary view, whose item columns (code,
        /// system flag, parameters, info type) come from the joined item row. Used by the
        /// table-parameter Get overload.
        /// </summary>
        private ErrorMessage Map(DataRow row)
        {
            var guid = database.ParseDataRowMember<string>(row, ErrorMessages.Guid.Name);
            // The stored time is UTC (InsertErrorMessage converts before writing); ToLocalTime
            // turns it back into this machine's local time.
            var errorTime = database.ParseDataRowMember<DateTime>(row, ErrorMessages.ErrorTime.Name).ToLocalTime();
            var errorTimeTimeZoneId = database.ParseDataRowMember<string>(row, ErrorMessages.ErrorTimeTz.Name);
            // Rows written before the zone column existed have it empty; they fall back to the
            // local zone id.
            var errorTimeTimeZone = !string.IsNullOrEmpty(errorTimeTimeZoneId) ? errorTimeTimeZoneId : TimeZoneInfo.Local.Id;
            // A null offset falls back to the local base UTC offset in minutes, e.g. 60 for a zone
            // one hour ahead of UTC; daylight saving is not part of BaseUtcOffset.
            var errorTimeOffset = row[ErrorMessages.ErrorTimeOffset.Name] != DBNull.Value ? database.ParseDataRowMember<int>(row[ErrorMessages.ErrorTimeOffset.Name]) : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            var errorGroupGuid = database.ParseDataRowMember<string>(row, ErrorMessages.ErrorGroupGuid.Name);
            var vmGuid = database.ParseDataRowMember<string>(row, ErrorMessages.VmGuid.Name);
            var vmName = database.ParseDataRowMember<string>(row, ErrorMessages.VmName.Name);
            var operationType = database.ParseDataRowMember<ErrorMessageOperationType>(row, ErrorMessages.OperationType.Name, true);
            var jobId = database.ParseDataRowMember<string>(row, ErrorMessages.JobId.Name);
            var systemError = database.ParseDataRowMember<bool>(row, ErrorMessageItems.SystemError.Name);
            var errorCode = database.ParseDataRowMember<string>(row, ErrorMessageItems.ErrorCode.Name);
            var hostName = database.ParseDataRowMember<string>(row, ErrorMessages.HostName.Name);
            var vhostGuidedUniqueId = database.ParseDataRowMember<string>(row, ErrorMessages.HostGuid.Name);
            var clusterGuid = database.ParseDataRowMember<string>(row, ErrorMessages.ClusterGuid.Name);
            var vssError = database.ParseDataRowMember<bool>(row, ErrorMessages.VssError.Name);
            var vssAgentError = database.ParseDataRowMember<bool>(row, ErrorMessages.VssAgentError.Name);
            var severity = database.ParseDataRowMember<ErrorMessageSeverity>(row, ErrorMessages.Severity.Name, true);
            var hidePopup = database.ParseDataRowMember<bool>(row, ErrorMessages.HidePopup.Name);
            var errorMessageParameters = database.ParseDataRowMember<string>(row, ErrorMessageItems.Parameters.Name);
            var backupLocationId = database.ParseDataRowMember<string>(row, ErrorMessages.BackupLocationId.Name);
            var shareUnavailable = database.ParseDataRowMember<bool>(row, ErrorMessages.ShareUnavailable.Name);
            // Rows saved before the backup type column was added hold NULL and read as Unknown
            // instead of being parsed.
            var errorMessageBackupType = row[ErrorMessages.ErrorMessageBackupType.Name] == DBNull.Value ? ErrorMessageBackupType.Unknown : database.ParseDataRowMember<ErrorMessageBackupType>(row, ErrorMessages.ErrorMessageBackupType.Name, true);
            // The info type is left null when the joined item has none.
            var errorInfoType = row[ErrorMessageItems.ErrorInfoType.Name] != DBNull.Value ? database.ParseDataRowMember<string>(row[ErrorMessageItems.ErrorInfoType.Name]) : null;

            var errorMessage = new ErrorMessage
            {
                Guid = guid,
                ErrorTime = errorTime,
                ErrorTimeTz = errorTimeTimeZone,
                ErrorTimeOffset = errorTimeOffset,
                ErrorGroupGuid = errorGroupGuid,
                HostName = hostName,
                HostGuid = vhostGuidedUniqueId,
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
                ShareUnavailable = shareUnavailable,
                ErrorMessageBackupType = errorMessageBackupType
            };

            // An item is attached only when the row carries a non-empty error code; otherwise the
            // message is returned with no item added.
            if (!string.IsNullOrEmpty(errorCode))
            {
                // Parameters were stored joined by "|" and are split back with empty entries
                // dropped, so "a||b" returns ["a","b"], and a parameter that itself contained "|"
                // comes back as two.
                var splitted = errorMessageParameters.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                var errorMessageItem = new ErrorMessageItem(errorCode, systemError, splitted.ToList(), errorInfoType);
                errorMessage.Items.Add(errorMessageItem);
            }
            return errorMessage;
        }

        /// <summary>
        /// Returns one page of messages matching an OperationHistoryFilter, with totalRecords set
        /// to the match count before paging. Rows come from the message table alone and are mapped
        /// by ToErrorHistoryProper, so no items are added. The filter's dates are normalised in
        /// place, so the caller sees them changed.
        /// </summary>
        public List<ErrorMessage> GetProper(Contracts.Data.History.OperationHistoryFilter filter, out int totalRecords)
        {
            List<ErrorMessage> result = new List<ErrorMessage>();
            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                var builder = database.GetQueryBuilder();
                builder.QueryType = QueryType.Select;
                builder.SelectFromTable(ErrorMessages.TableName);

                // Each exclusion becomes an OperationType equality clause, narrowed by a Severity
                // equality when the exclusion has a Result; only the first clause is marked
                // StartsWithNot.
                if (filter.JobOperationExcludes != null)
                {
                    for (int items = 0; items < filter.JobOperationExcludes.Count; items++)
                    {
                        var where = new WhereClause(ErrorMessages.OperationType.Name, Comparison.Equals,
                                        filter.JobOperationExcludes[items].JobOperationType, ComparisonMode.SqliteDefault,
                                        items < filter.JobOperationExcludes.Count - 1 ? LogicOperator.And : LogicOperator.And);
                        if (items == 0)
                            where.StartsWithNot = true;

                        if (filter.JobOperationExcludes[items].Result != null)                        
                            where.AddClause(LogicOperator.And, ErrorMessages.Severity.Name, Comparison.Equals, (int)filter.JobOperationExcludes[items].Result, ComparisonMode.SqliteDefault);                                                                                           
                        
                        builder.AddWhere(where);
                    }
                }
                

                // Search is a substring match on VM name: "web" becomes the LIKE pattern "%web%".
                if (!string.IsNullOrEmpty(filter.Search))
                {
                    string vm = string.Format("%{0}%", filter.Search);
                    var where = new WhereClause(ErrorMessages.VmName.Name, Comparison.Like, vm, ComparisonMode.SqliteDefault);
                    builder.AddWhere(where);
                }
                
                // Host ids are inlined as quoted literals with single quotes doubled, e.g. a and
                // b'c give 'a','b''c'; a null id becomes ''.
                if (filter.HostIds != null && filter.HostIds.Count > 0)
                {
                    builder.AddWhere(ErrorMessages.HostGuid.Name, Comparison.In,
                        string.Join(",", filter.HostIds.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()), ComparisonMode.SqliteDefault);
                }
                // Explicit operation types take precedence; JobOperationTypes are used only when
                // OperationTypes is null or empty. Both become enum integers joined by commas,
                // such as "3,5".
                if (filter.OperationTypes != null && filter.OperationTypes.Count > 0)
                {
                    var operations = filter.OperationTypes.Select(operationType => ((int)operationType).ToString()).ToArray();
                    builder.AddWhere(new WhereClause(ErrorMessages.OperationType.Name, Comparison.In, string.Join(",", operations), ComparisonMode.SqliteDefault));
                }
                else if (filter.JobOperationTypes != null && filter.JobOperationTypes.Count > 0)
                {
                    var operations = filter.JobOperationTypes.Select(operationType => ((int)operationType.Key).ToString()).ToArray();
                    builder.AddWhere(new WhereClause(ErrorMessages.OperationType.Name, Comparison.In, string.Join(",", operations), ComparisonMode.SqliteDefault));
                }

                // Dates are widened to whole days: a FromDate at 14:30 becomes 00:00:00 and a
                // ToDate becomes 23:59:59 of its day, both tagged UTC. The comparisons are strict,
                // so a row stamped exactly on either bound is not matched.
                if (filter.FromDate != null || filter.ToDate != null)
                {
                    if (filter.FromDate != null)
                    {
                        filter.FromDate = new DateTime(filter.FromDate.Value.Year, filter.FromDate.Value.Month, filter.FromDate.Value.Day, 0, 0, 0, DateTimeKind.Utc);
                    }

                    if (filter.ToDate != null)
                    {
                        filter.ToDate = new DateTime(filter.ToDate.Value.Year, filter.ToDate.Value.Month, filter.ToDate.Value.Day, 23, 59, 59, DateTimeKind.Utc);
                    }

                    WhereClause where;
                    if (filter.FromDate != null && filter.ToDate != null)
                    {
                        where = new WhereClause(ErrorMessages.ErrorTime.Name, Comparison.GreaterThan, filter.FromDate.Value);
                        where.AddClause(LogicOperator.And, ErrorMessages.ErrorTime.Name, Comparison.LessThan, filter.ToDate.Value);
                    }
                    else if (filter.FromDate != null)
                    {
                        where = new WhereClause(ErrorMessages.ErrorTime.Name, Comparison.GreaterThan, filter.FromDate.Value);
                    }
                    else
                    {
                        where = new WhereClause(ErrorMessages.ErrorTime.Name, Comparison.LessThan, filter.ToDate.Value);
                    }
                    builder.AddWhere(where);                   
                }

                // The same builder, holding all filters, is first built as a count; columns, order
                // and limit are added afterwards for the page query, so the count ignores paging.
                builder.SelectCount();

                var sqlCount = builder.BuildQuery("GetProper");
                // int.Parse throws if the scalar is not a number, unlike the TryParse in CountAll.
                totalRecords = int.Parse(dbContext.ExecuteScalar(sqlCount));

                // With no matches the page query is skipped and the empty list returned.
                if (totalRecords == 0)
                {
                    return result;
                }

                // The page query selects every column in ErrorMessages.Fields.
                builder.SelectColumns(ErrorMessages.Fields.Select(s => s.Name).ToArray());

                if (filter.Sorting != null)
                {
                    foreach (var sorting in filter.Sorting)
                    {
                        // Unknown sort names resolve to null and are skipped, not rejected.
                        var sortColumn = ResolveSortColumn(sorting.ColumnName);
                        if (sortColumn != null)
                        {
                            builder.AddOrderBy(sortColumn, sorting.SortAsc ? Sorting.Ascending : Sorting.Descending, ComparisonMode.SqliteDefault);
                        }
                    }
                }

                // PageIndex is 1-based: index 3 with PageSize 20 gives offset 40, and index 0 or 1
                // gives offset 0.
                int offset = 0;
                if (filter.PageIndex > 1)
                {
                    offset = (filter.PageIndex - 1) * filter.PageSize;
                }

                builder.LimitClause = new LimitClause(offset, filter.PageSize);
                var sql = builder.BuildQuery("GetProper");

                var table = dbContext.ExecuteQuery(sql);
                result.AddRange(table.Rows.Cast<DataRow>().Select(row => ToErrorHistoryProper(row)));
            }

            return result;
        }

        /// <summary>
        /// Inserts one message with its items and commits, returning its Guid, which is generated
        /// when the message has none. Throws for a null message.
        /// </summary>
        public string InsertErrorMessage(ErrorMessage errorMessage)
        {
            if (errorMessage == null)
            {
                throw new Exception("ALTERR_HISTORYPROVIDER_005");
            }

            // The context is opened with false and committed explicitly once the insert has run.
            using (var dbContext = database.GetContext(connectionStringDetails, false))
            {
                InsertErrorMessage(dbContext, errorMessage);
                dbContext.Commit();
                return errorMessage.Guid;
            }
        }

        /// <summary>
        /// Inserts a batch in one context with a single Commit after the loop; a null sequence does
        /// nothing. Messages of operation type Esx are skipped and the callback is not invoked for
        /// them; for the rest it runs after each insert, before the commit.
        /// </summary>
        public void InsertErrorMessages(IEnumerable<ErrorMessage> errorMessages, Action<ErrorMessage> action = null)
        {
            if (errorMessages == null)
            {
                return;
            }

            using (var dbContext = database.GetContext(connectionStringDetails, false))
            {
                foreach (ErrorMessage errorMessage in errorMessages)
                {
                    if (errorMessage.OperationType != ErrorMessageOperationType.Esx)
                    {
                        InsertErrorMessage(dbContext, errorMessage);
                        action?.Invoke(errorMessage);
                    }
                }

                dbContext.Commit();
            }
        }


        /// <summary>
        /// Writes one message row and then one row per item, all on the caller's context, leaving
        /// the commit to the caller. The Guid is set on the passed object when empty, so the caller
        /// can read it afterwards.
        /// </summary>
        private string InsertErrorMessage(IDatabaseContext dbContext, ErrorMessage errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage.Guid))
            {
                errorMessage.Guid = System.Guid.NewGuid().ToString();
            }

            // Times are stored in UTC together with this machine's zone id and base offset in
            // minutes, which the read mappers prefer over their local fallbacks.
            var errorTime = errorMessage.ErrorTime.ToUniversalTime();
            var errorTimeTz = TimeZoneInfo.Local.Id;
            var errorTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

            var builder = database.GetQueryBuilder();
            // InsertOrIgnore lets a conflicting row be ignored instead of raising an error; the
            // rows-affected check below treats that case as already saved.
            builder.QueryType = QueryType.InsertOrIgnore;
            builder.SelectFromTable(ErrorMessages.TableName);

            builder.Inserts.Add(ErrorMessages.Guid.Name, errorMessage.Guid);
            builder.Inserts.Add(ErrorMessages.ErrorTime.Name, errorTime);
            builder.Inserts.Add(ErrorMessages.ErrorTimeTz.Name, errorTimeTz);
            builder.Inserts.Add(ErrorMessages.ErrorTimeOffset.Name, errorTimeOffset);
            builder.Inserts.Add(ErrorMessages.ErrorGroupGuid.Name, errorMessage.ErrorGroupGuid);
            builder.Inserts.Add(ErrorMessages.VmGuid.Name, errorMessage.VmGuid);
            builder.Inserts.Add(ErrorMessages.VmName.Name, errorMessage.VmName);
            builder.Inserts.Add(ErrorMessages.HostGuid.Name, errorMessage.HostGuid);
            builder.Inserts.Add(ErrorMessages.HostName.Name, errorMessage.HostName);
            builder.Inserts.Add(ErrorMessages.ClusterGuid.Name, errorMessage.ClusterGuid);
            builder.Inserts.Add(ErrorMessages.OperationType.Name, (int)errorMessage.OperationType);
            builder.Inserts.Add(ErrorMessages.JobId.Name, errorMessage.JobId);
            builder.Inserts.Add(ErrorMessages.VssError.Name, errorMessage.VssError);
            builder.Inserts.Add(ErrorMessages.VssAgentError.Name, errorMessage.VssAgentError);
            builder.Inserts.Add(ErrorMessages.Severity.Name, errorMessage.Severity);
            builder.Inserts.Add(ErrorMessages.HidePopup.Name, errorMessage.HidePopup);
            builder.Inserts.Add(ErrorMessages.BackupLocationId.Name, errorMessage.BackupLocationId);
            builder.Inserts.Add(ErrorMessages.ShareUnavailable.Name, errorMessage.ShareUnavailable);
            builder.Inserts.Add(ErrorMessages.ErrorMessageBackupType.Name, (int)errorMessage.ErrorMessageBackupType);

            var sql = builder.BuildQuery("InsertErrorMessage");

            int rowsAffected = dbContext.ExecuteNonQuery(sql);

            // Zero rows affected is treated as already saved: items are not inserted again and the
            // existing Guid is returned.
            if (rowsAffected <= 0)
            {
                Tracer.Info("Already Saved Errer Message: " + errorMessage.Guid + ". skipping", this, "InsertErrorMessage");
                return errorMessage.Guid;
            }

            // Items get Sequence 0, 1, 2 in enumeration order; the summary view uses Sequence 0
            // and TopLevelItem to pick which item rows to join.
            int counter = 0;
            foreach (var errorMessageItem in errorMessage.Items)
            {
                var errorGuid = System.Guid.NewGuid().ToString();
                string errorParameters = "";
                // Parameters are joined with "|" for storage, e.g. ["x","y"] becomes "x|y" and an
                // empty list becomes "".
                foreach (string str in errorMessageItem.ErrorParameters)
                {
                    if (errorParameters != "")
                        errorParameters += "|";

                    errorParameters += str;
                }

                // Each item gets a fresh builder so no insert values carry over from the message
                // or earlier items.
                builder = database.GetQueryBuilder();
                builder.QueryType = QueryType.Insert;
                builder.SelectFromTable(ErrorMessageItems.TableName);

                builder.Inserts.Add(ErrorMessageItems.Guid.Name, errorGuid);
                builder.Inserts.Add(ErrorMessageItems.ErrorMessageGuid.Name, errorMessage.Guid);
                builder.Inserts.Add(ErrorMessageItems.SystemError.Name, errorMessageItem.SystemError);
                builder.Inserts.Add(ErrorMessageItems.ErrorCode.Name, errorMessageItem.ErrorCode);
                builder.Inserts.Add(ErrorMessageItems.Parameters.Name, errorParameters);
                builder.Inserts.Add(ErrorMessageItems.Sequence.Name, counter);
                builder.Inserts.Add(ErrorMessageItems.TopLevelItem.Name, errorMessageItem.TopLevelItem);
                builder.Inserts.Add(ErrorMessageItems.ErrorInfoType.Name, errorMessageItem.ErrorInfoType);

                dbContext.ExecuteNonQuery(builder.BuildQuery("InsertErrorMessage"));
                counter++;
            }

            return errorMessage.Guid;
        }

        /// <summary>
        /// Overwrites every message column except Guid for the row with the message's Guid and
        /// commits; item rows are left as they are. Throws for a null message or an empty Guid. The
        /// stored zone and offset are replaced with this machine's current values.
        /// </summary>
        public void UpdateErrorMessageWithoutItems(ErrorMessage errorMessage)
        {
            if (errorMessage == null)
            {
                throw new Exception("ALTERR_HISTORYPROVIDER_010");
            }

            if (string.IsNullOrEmpty(errorMessage.Guid))
            {
                throw new Exception("ALTERR_HISTORYPROVIDER_011");
            }

            var errorTime = errorMessage.ErrorTime.ToUniversalTime();
            var errorTimeTz = TimeZoneInfo.Local.Id;
            var errorTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

            using (var dbContext = database.GetContext(connectionStringDetails, false))
            {
                var builder = database.GetQueryBuilder();
                builder.QueryType = QueryType.Update;
                builder.SelectFromTable(ErrorMessages.TableName);

                builder.Updates.Add(ErrorMessages.ErrorTime.Name, errorTime);
                builder.Updates.Add(ErrorMessages.ErrorTimeTz.Name, errorTimeTz);
                builder.Updates.Add(ErrorMessages.ErrorTimeOffset.Name, errorTimeOffset);
                builder.Updates.Add(ErrorMessages.ErrorGroupGuid.Name, errorMessage.ErrorGroupGuid);
                builder.Updates.Add(ErrorMessages.VmGuid.Name, errorMessage.VmGuid);
                builder.Updates.Add(ErrorMessages.VmName.Name, errorMessage.VmName);
                builder.Updates.Add(ErrorMessages.HostGuid.Name, errorMessage.HostGuid);
                builder.Updates.Add(ErrorMessages.HostName.Name, errorMessage.HostName);
                builder.Updates.Add(ErrorMessages.ClusterGuid.Name, errorMessage.ClusterGuid);
                builder.Updates.Add(ErrorMessages.OperationType.Name, (int)errorMessage.OperationType);
                builder.Updates.Add(ErrorMessages.JobId.Name, errorMessage.JobId);
                builder.Updates.Add(ErrorMessages.VssError.Name, errorMessage.VssError);
                builder.Updates.Add(ErrorMessages.VssAgentError.Name, errorMessage.VssAgentError);
                builder.Updates.Add(ErrorMessages.Severity.Name, errorMessage.Severity);
                builder.Updates.Add(ErrorMessages.HidePopup.Name, errorMessage.HidePopup);
                builder.Updates.Add(ErrorMessages.BackupLocationId.Name, errorMessage.BackupLocationId);
                builder.Updates.Add(ErrorMessages.ShareUnavailable.Name, errorMessage.ShareUnavailable);
                builder.Updates.Add(ErrorMessages.ErrorMessageBackupType.Name, (int)errorMessage.ErrorMessageBackupType);

                builder.AddWhere(ErrorMessages.Guid.Name, Comparison.Equals, errorMessage.Guid, ComparisonMode.SqliteDefault, LogicOperator.And);
                dbContext.ExecuteNonQuery(builder.BuildQuery("UpdateErrorMessageWithoutItems"));
                dbContext.Commit();
            }
        }

        /// <summary>
        /// Opens a query session over the given time range and VM list and returns a new token for
        /// the token-based reads. TryAdd fails only if the freshly generated token is already
        /// present, which raises an exception.
        /// </summary>
        public string BeginErrorMessageQuery(DateTime? from = null, DateTime? to = null, IEnumerable<string> vmGuids = null)
        {
            string queryGuid = System.Guid.NewGuid().ToString();
            var query = new ErrorRepositoryQuery(database, connectionStringDetails, from, to, vmGuids);
            if (!queries.TryAdd(queryGuid, query))
            {
                throw new Exception("ALTERR_HISTORYPROVIDER_000");
            }

            return queryGuid;
        }

        /// <summary>
        /// True while the token has been begun and not yet ended.
        /// </summary>
        public bool IsQueryTokenValid(string queryGuid)
        {
            return queries.ContainsKey(queryGuid);
        }

        /// <summary>
        /// Counts rows with the given Guid; any count above zero means the message exists. Throws
        /// if the scalar is not an integer.
        /// </summary>
        public bool ErrorMessageExist(string guid)
        {
            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                var builder = database.GetQueryBuilder();
                builder.QueryType = QueryType.Select;
                builder.SelectCount();
                builder.SelectFromTable(ErrorMessages.TableName);
                builder.AddWhere(ErrorMessages.Guid.Name, Comparison.Equals, guid, ComparisonMode.SqliteDefault, LogicOperator.And);

                var sql = builder.BuildQuery("ErrorMessageExist");
                return int.Parse(dbContext.ExecuteScalar(sql)) > 0;
            }
        }

        /// <summary>
        /// Delegates to the session's GetNextErrorMessages with the flag true, where
        /// GetNextErrorMessages below passes false. An unknown token throws instead of returning an
        /// empty list, and moreErrorsAvailable is false on that path.
        /// </summary>
        public List<ErrorMessage> GetNewErrorMessages(string queryGuid, out bool moreErrorsAvailable, int maxItems = int.MaxValue)
        {
            moreErrorsAvailable = false;
            if (queries.TryGetValue(queryGuid, out ErrorRepositoryQuery query))
            {
                return query.GetNextErrorMessages(out moreErrorsAvailable, maxItems, true);
            }

            throw new Exception("ALTERR_HISTORYPROVIDER_006");
        }

        /// <summary>
        /// Looks up the job id through the session; an unknown token throws.
        /// </summary>
        public string GetJobIdFromErrorId(string queryGuid, string id)
        {
            if (queries.TryGetValue(queryGuid, out ErrorRepositoryQuery query))
            {
                return query.GetJobIdFromErrorId(id);
            }

            throw new Exception("ALTERR_HISTORYPROVIDER_012");
        }

        public List<ErrorMessage> GetNextErrorMessages(string queryGuid, out bool moreErrorsAvailable, int maxItems = int.MaxValue)
        {
            moreErrorsAvailable = false;
            if (queries.TryGetValue(queryGuid, out ErrorRepositoryQuery query))
            {
                return query.GetNextErrorMessages(out moreErrorsAvailable, maxItems, false);
            }

            throw new Exception("ALTERR_HISTORYPROVIDER_007");
        }

        /// <summary>
        /// This lookup and the three after it resolve the token first and throw when it is not
        /// open; the session does the actual reading.
        /// </summary>
        public List<ErrorMessage> GetErrorMessagesForJobs(string queryGuid, IEnumerable<string> jobIds)
        {
            if (queries.TryGetValue(queryGuid, out ErrorRepositoryQuery query))
            {
                return query.GetErrorMessagesForJobs(jobIds);
            }

            throw new Exception("ALTERR_HISTORYPROVIDER_008");
        }


        public List<ErrorMessage> GetFullErrorMessagesForJobs(string queryGuid, IEnumerable<string> jobIds)
        {
            if (queries.TryGetValue(queryGuid, out ErrorRepositoryQuery query))
            {
                return query.GetFullErrorMessagesForJobs(jobIds);
            }

            throw new Exception("ALTERR_HISTORYPROVIDER_009");
        }

        public List<ErrorMessage> GetErrorMessages(string queryGuid, IEnumerable<string> errorIds)
        {
            if (queries.TryGetValue(queryGuid, out ErrorRepositoryQuery query))
            {
                return query.GetErrorMessages(errorIds);
            }

            throw new Exception("ALTERR_HISTORYPROVIDER_008");
        }


        public List<ErrorMessage> GetFullErrorMessages(string queryGuid, IEnumerable<string> errorIds)
        {
            if (queries.TryGetValue(queryGuid, out ErrorRepositoryQuery query))
            {
                return query.GetFullErrorMessages(errorIds);
            }

            throw new Exception("ALTERR_HISTORYPROVIDER_009");
        }

        /// <summary>
        /// Serves a table-style request from the summary view: builds filters for excluded types,
        /// hosts, operation types, time range and search, applies the requested sort, counts the
        /// matches into totalRecordsDisplay and then reads the page starting at IDisplayStart. Rows
        /// are mapped by Map, so each message carries its joined item.
        /// </summary>
        public IEnumerable<ErrorMessage> Get(ErrorHistoryQueryParameters parameters, out int totalRecordsDisplay)
        {
            var errorMessages = new List<ErrorMessage>();

            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                var builder = database.GetQueryBuilder();
                builder.QueryType = QueryType.Select;
                builder.SelectAllColumns();
                builder.SelectFromTable(ErrorMessageSummaryView.ViewName);

                // A second where level is created here; host clauses go into it when operation
                // types are also filtered, otherwise into the default level.
                builder.AddWhereLevel(2, LogicOperator.And);
                bool includeAllHosts = true;
                bool includeAllHostRecords;
                WhereClause hostsWhereClause = default(WhereClause);
                WhereClause currentHostWhereClause = default(WhereClause);
                // Marked StartsWithNot, this clause pairs the EnterpriseDistributeUpdate operation
                // type with severity 1.
                var scansExclusionWhereClause = new WhereClause(ErrorMessages.OperationType.Name, Comparison.Equals,
                    (int) ErrorMessageOperationType.EnterpriseDistributeUpdate, ComparisonMode.SqliteDefault, LogicOperator.And, false);
                scansExclusionWhereClause.StartsWithNot = true;
                scansExclusionWhereClause.AddClause(LogicOperator.And, ErrorMessages.Severity.Name, Comparison.Equals, 1);
                builder.AddWhere(scansExclusionWhereClause);

                var scans2ExclusionWhereClause = new WhereClause(ErrorMessages.OperationType.Name, Comparison.Equals,
                    (int) ErrorMessageOperationType.EnterpriseDistributeUpdate, ComparisonMode.SqliteDefault, LogicOperator.And, false);
                scans2ExclusionWhereClause.AddClause(LogicOperator.And, ErrorMessages.Severity.Name, Comparison.Equals, 0);
                builder.AddWhere(scans2ExclusionWhereClause);

                // Excluded types are inlined as a comma-separated list for NOT IN.
                if (parameters.ExcludedOperationTypes != null && parameters.ExcludedOperationTypes.Any())
                {
                    builder.AddWhere(ErrorMessages.OperationType.Name, Comparison.NotIn, string.Join(",", parameters.ExcludedOperationTypes), ComparisonMode.SqliteDefault);
                }
                // When records without a host are wanted, the host clause is given the Or operator
                // so those records can still match beside the chosen hosts.
                LogicOperator logicOperator = parameters.IncludeUnspecifiedHostRecords ? LogicOperator.Or : LogicOperator.And;
                // With IncludeOldRecords the hosts are exclusions chained by And (HostGuid differs
                // from each); otherwise they are selections chained by Or (HostGuid equals any).
                // An empty list leaves includeAllHosts true and adds no host clause.
                if (parameters.IncludeOldRecords)
                {
                    if (parameters.UnSelectedHosts.Count > 0)
                    {
                        currentHostWhereClause = new WhereClause(ErrorMessages.HostGuid.Name, Comparison.NotEquals, parameters.UnSelectedHosts[0],
                            ComparisonMode.SqliteDefault, logicOperator, false);
                        includeAllHosts = false;
                    }

                    if (parameters.UnSelectedHosts.Count > 1)
                    {
                        for (int i = 1; i < parameters.UnSelectedHosts.Count; i++)
                        {
                            currentHostWhereClause.AddClause(LogicOperator.And, ErrorMessages.HostGuid.Name, Comparison.NotEquals, parameters.UnSelectedHosts[i], ComparisonMode.SqliteDefault);
                        }
                    }
                }
                else
                {
                    if (parameters.SSelectedHosts.Count > 0)
                    {
                        currentHostWhereClause = new WhereClause(ErrorMessages.HostGuid.Name, Comparison.Equals, parameters.SSelectedHosts[0],
                            ComparisonMode.SqliteDefault, logicOperator, false);
                        includeAllHosts = false;
                    }

                    if (parameters.SSelectedHosts.Count > 1)
                    {
                        for (int i = 1; i < parameters.SSelectedHosts.Count; i++)
                        {
                            currentHostWhereClause.AddClause(LogicOperator.Or, ErrorMessages.HostGuid.Name, Comparison.Equals, parameters.SSelectedHosts[i], ComparisonMode.SqliteDefault);
                        }
                    }
                }

                // Three outcomes: unspecified hosts wanted and no host list gives no host filter
                // at all; unspecified hosts wanted with a list adds a clause comparing HostGuid
                // with null or empty; unspecified hosts not wanted adds a clause requiring
                // HostGuid to differ from both null and empty.
                if (parameters.IncludeUnspecifiedHostRecords)
                {
                    if (includeAllHosts)
                    {
                        includeAllHostRecords = true;
                    }
                    else
                    {
                        hostsWhereClause = new WhereClause(ErrorMessages.HostGuid.Name, Comparison.Equals, null,
                            ComparisonMode.SqliteDefault, LogicOperator.And, false);
                        hostsWhereClause.AddClause(LogicOperator.Or, ErrorMessages.HostGuid.Name, Comparison.Equals, "", ComparisonMode.SqliteDefault);
                        includeAllHostRecords = false;
                    }
                }
                else
                {
                    hostsWhereClause = new WhereClause(ErrorMessages.HostGuid.Name, Comparison.NotEquals, null,
                        ComparisonMode.SqliteDefault, LogicOperator.And, false);
                    hostsWhereClause.AddClause(LogicOperator.And, ErrorMessages.HostGuid.Name, Comparison.NotEquals, "", ComparisonMode.SqliteDefault);
                    includeAllHostRecords = false;
                }

                // Each host clause goes to level 2 when operation types are filtered, grouping it
                // apart from the operation-type clause; otherwise it joins the default level.
                if (!includeAllHosts)
                {
                    if (parameters.OperationTypes.Count > 0)
                    {
                        builder.AddWhere(currentHostWhereClause, 2);
                    }
                    else
                    {
                        builder.AddWhere(currentHostWhereClause);
                    }
                }

                if (!includeAllHostRecords)
                {
                    if (parameters.OperationTypes.Count > 0)
                    {
                        builder.AddWhere(hostsWhereClause, 2);
                    }
                    else
                    {
                        builder.AddWhere(hostsWhereClause);
                    }
                }
                
                // Operation types are chained as equality clauses joined by Or, e.g. types 2 and 4
                // give OperationType = 2 OR OperationType = 4.
                if (parameters.OperationTypes.Count > 0)
                {
                    WhereClause operationTypeWhereClause = new WhereClause(ErrorMessages.OperationType.Name, Comparison.Equals, parameters.OperationTypes[0],
                        ComparisonMode.SqliteDefault, LogicOperator.And, false);

                    if (parameters.OperationTypes.Count > 1)
                    {
                        for (int i = 1; i < parameters.OperationTypes.Count; i++)
                        {
                            operationTypeWhereClause.AddClause(LogicOperator.Or, ErrorMessages.OperationType.Name, Comparison.Equals, parameters.OperationTypes[i]);
                        }
                    }
                    builder.AddWhere(operationTypeWhereClause);
                }
                
                // Both bounds give a range with strict comparisons, a single bound gives a
                // one-sided clause, and no bound adds nothing. The values are used as given,
                // without the whole-day widening of the filter-based reads.
                if (parameters.TimeStartedFromDateTime.HasValue && parameters.TimeStartedToDateTime.HasValue)
                {
                    var whereClause = new WhereClause(ErrorMessages.ErrorTime.Name, Comparison.GreaterThan, parameters.TimeStartedFromDateTime.Value,
                        ComparisonMode.SqliteDefault, LogicOperator.And, false);
                    whereClause.AddClause(LogicOperator.And, ErrorMessages.ErrorTime.Name, Comparison.LessThan, parameters.TimeStartedToDateTime.Value);
                    builder.AddWhere(whereClause);
                }
                else
                {
                    WhereClause? whereClause = null;
                    if (parameters.TimeStartedFromDateTime.HasValue)
                        whereClause = new WhereClause(ErrorMessages.ErrorTime.Name, Comparison.GreaterThan, parameters.TimeStartedFromDateTime.Value,
                            ComparisonMode.SqliteDefault, LogicOperator.And, false);
                    else if (parameters.TimeStartedToDateTime.HasValue)
                        whereClause = new WhereClause(ErrorMessages.ErrorTime.Name, Comparison.LessThan, parameters.TimeStartedToDateTime.Value,
                            ComparisonMode.SqliteDefault, LogicOperator.And, false);

                    if (whereClause != null)
                        builder.AddWhere(whereClause.Value);
                }

                // Search matches either the VM name or the item error code as a substring.
                if (!string.IsNullOrEmpty(parameters.SSearch))
                {
                    var searchText = string.Format("%{0}%", parameters.SSearch);
                    var whereClause = new WhereClause(ErrorMessages.VmName.Name, Comparison.Like, searchText, ComparisonMode.SqliteDefault, LogicOperator.And, false);
                    whereClause.AddClause(LogicOperator.Or, ErrorMessageItems.ErrorCode.Name, Comparison.Like, searchText, ComparisonMode.SqliteDefault);
                    builder.AddWhere(whereClause);
                }


                // Sort entries are resolved through two lookups: ISortCol gives an index into
                // ColumnMapping, whose string value is parsed as a position in columnNames.
                // Example: ISortCol[0] = 2 and ColumnMapping[2] = "1" sort by ErrorTime. The
                // direction is ascending only for "asc" in any case; anything else sorts
                // descending.
                if (parameters.ISortingCols > 0)
                {
                    for (int sortingCols = 0; sortingCols < parameters.ISortingCols; sortingCols++)
                    {
                        int sortCol = parameters.ISortCol[sortingCols];
                        var mColnames = parameters.ColumnMapping[sortCol];
                        string columnName = columnNames[int.Parse(mColnames)];
                        string sortDirection = parameters.SSortDir[sortingCols];
                        builder.AddOrderBy(columnName, sortDirection.ToLower() == "asc" ? Sorting.Ascending : Sorting.Descending, ComparisonMode.SqliteDefault);
                    }
                }

                // The count is taken over the filtered view before the limit is set; the builder
                // is then switched back to all columns for the page query.
                builder.SelectCount();
                totalRecordsDisplay = int.Parse(dbContext.ExecuteScalar(builder.BuildQuery("Get")));

                builder.SelectAllColumns();
                // IDisplayStart is used directly as the row offset and IDisplayLength as the page
                // size.
                builder.LimitClause = new LimitClause(parameters.IDisplayStart, parameters.IDisplayLength);
                

                var dataTable = dbContext.ExecuteQuery(builder.BuildQuery("Get"));
                errorMessages.AddRange(dataTable.Rows.Cast<DataRow>().Select(row => Map(row)));
            }

            return errorMessages;
        }

        /// <summary>
        /// Like GetProper, but returns an ErrorHistoryResult with TotalResults and a page of
        /// lighter ErrorHistory records built from a fixed column list by ToErrorHistory. The
        /// filter's dates are rewritten in place the same way.
        /// </summary>
        public ErrorHistoryResult Get(OperationHistoryFilter filter)
        {
            ErrorHistoryResult result = new ErrorHistoryResult();

            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                var builder = database.GetQueryBuilder();
                builder.QueryType = QueryType.Select;
                builder.SelectFromTable(ErrorMessages.TableName);

                // Exclusions read the operation type from Key here, where GetProper reads
                // JobOperationType; the clause shape is the same.
                if (filter.JobOperationExcludes != null)
                {
                    for (int items = 0; items < filter.JobOperationExcludes.Count; items++)
                    {
                        var where = new WhereClause(ErrorMessages.OperationType.Name, Comparison.Equals,
                                        (int)filter.JobOperationExcludes[items].Key, ComparisonMode.SqliteDefault,
                                        items < filter.JobOperationExcludes.Count - 1 ? LogicOperator.And : LogicOperator.And);
                        if (items == 0)
                            where.StartsWithNot = true;

                        if (filter.JobOperationExcludes[items].Result != null)
                            where.AddClause(LogicOperator.And, ErrorMessages.Severity.Name, Comparison.Equals, (int)filter.JobOperationExcludes[items].Result, ComparisonMode.SqliteDefault);
                        
                        builder.AddWhere(where);
                    }
                }


                if (!string.IsNullOrEmpty(filter.Search))
                {
                    string vm = string.Format("%{0}%", filter.Search);
                    var where = new WhereClause(ErrorMessages.VmName.Name, Comparison.Like, vm, ComparisonMode.SqliteDefault);
                    builder.AddWhere(where);
                }

                if (filter.HostIds != null && filter.HostIds.Count > 0)
                {
                    builder.AddWhere(ErrorMessages.HostGuid.Name, Comparison.In,
                        string.Join(",", filter.HostIds.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()), ComparisonMode.SqliteDefault);
                }
                if (filter.OperationTypes != null && filter.OperationTypes.Count > 0)
                {
                    var operations = filter.OperationTypes.Select(operationType => ((int)operationType).ToString()).ToArray();
                    builder.AddWhere(new WhereClause(ErrorMessages.OperationType.Name, Comparison.In, string.Join(",", operations), ComparisonMode.SqliteDefault));
                }
                else if (filter.JobOperationTypes != null && filter.JobOperationTypes.Count > 0)
                {
                    var operations = filter.JobOperationTypes.Select(operationType => ((int)operationType.Key).ToString()).ToArray();
                    builder.AddWhere(new WhereClause(ErrorMessages.OperationType.Name, Comparison.In, string.Join(",", operations), ComparisonMode.SqliteDefault));
                }

                if (filter.FromDate != null || filter.ToDate != null)
                {
                    if (filter.FromDate != null)
                    {
                        filter.FromDate = new DateTime(filter.FromDate.Value.Year, filter.FromDate.Value.Month, filter.FromDate.Value.Day, 0, 0, 0, DateTimeKind.Utc);
                    }

                    if (filter.ToDate != null)
                    {
                        filter.ToDate = new DateTime(filter.ToDate.Value.Year, filter.ToDate.Value.Month, filter.ToDate.Value.Day, 23, 59, 59, DateTimeKind.Utc);
                    }

                    WhereClause where;
                    if (filter.FromDate != null && filter.ToDate != null)
                    {
                        where = new WhereClause(ErrorMessages.ErrorTime.Name, Comparison.GreaterThan, filter.FromDate.Value);
                        where.AddClause(LogicOperator.And, ErrorMessages.ErrorTime.Name, Comparison.LessThan, filter.ToDate.Value);
                    }
                    else if (filter.FromDate != null)
                    {
                        where = new WhereClause(ErrorMessages.ErrorTime.Name, Comparison.GreaterThan, filter.FromDate.Value);
                    }
                    else
                    {
                        where = new WhereClause(ErrorMessages.ErrorTime.Name, Comparison.LessThan, filter.ToDate.Value);
                    }
                    builder.AddWhere(where);
                }

                builder.SelectCount();

                var sqlCount = builder.BuildQuery("Get");
                result.TotalResults = int.Parse(dbContext.ExecuteScalar(sqlCount));

                // A TotalResults of zero returns the result with an empty list without running the
                // page query.
                if (result.TotalResults == 0)
                {
                    return result;
                }
                // Exactly the columns ToErrorHistory reads; VmGuid is included so the mapper can
                // prefix non-GUID VM ids onto the name.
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
                            ErrorMessages.HidePopup.Name,
                            ErrorMessages.VmGuid.Name
                        };
                builder.SelectColumns(columns.ToArray());

                if (filter.Sorting != null)
                {
                    foreach (var sorting in filter.Sorting)
                    {
                        var sortColumn = ResolveSortColumn(sorting.ColumnName);
                        if (sortColumn != null)
                        {
                            builder.AddOrderBy(sortColumn, sorting.SortAsc ? Sorting.Ascending : Sorting.Descending, ComparisonMode.SqliteDefault);
                        }
                    }
                }

                // Same 1-based paging as GetProper: PageIndex 2 with PageSize 50 starts at row 50.
                int offset = 0;
                if (filter.PageIndex > 1)
                {
                    offset = (filter.PageIndex - 1) * filter.PageSize;
                }

                builder.LimitClause = new LimitClause(offset, filter.PageSize);
                var sql = builder.BuildQuery("Get");

                var table = dbContext.ExecuteQuery(sql);
                result.Result.AddRange(table.Rows.Cast<DataRow>().Select(row => ToErrorHistory(row)));
            }

            return result;
        }

        /// <summary>
        /// Removes the session for the token; an unknown or already ended token is ignored without
        /// error.
        /// </summary>
        public void EndErrorMessageQuery(string queryGuid)
        {
            queries.TryRemove(queryGuid, out ErrorRepositoryQuery query);
        }

        /// <summary>
        /// Creates the two tables, the summary view and the item index when absent, and commits. A
        /// database at user version 0 is marked as version 1 first, which UpdateErrorRepository
        /// then reads.
        /// </summary>
        private void CreateErrorRepository()
        {
            using (var dbContext = database.GetContext(connectionStringDetails, false))
            {
                if (dbContext.GetUserVersion() == 0)
                {
                    dbContext.SetUserVersion(1);
                }

                dbContext.CreateTableIfNotExists(ErrorMessages.TableName, new List<FieldProperty>
                {
                    ErrorMessages.Guid,
                    ErrorMessages.ErrorTime,
                    ErrorMessages.ErrorTimeTz,
                    ErrorMessages.ErrorTimeOffset,
                    ErrorMessages.ErrorGroupGuid,
                    ErrorMessages.VmGuid,
                    ErrorMessages.VmName,
                    ErrorMessages.HostGuid,
                    ErrorMessages.HostName,
                    ErrorMessages.ClusterGuid,
                    ErrorMessages.OperationType,
                    ErrorMessages.JobId,
                    ErrorMessages.VssError,
                    ErrorMessages.VssAgentError,
                    ErrorMessages.Severity,
                    ErrorMessages.HidePopup,
                    ErrorMessages.BackupLocationId,
                    ErrorMessages.ShareUnavailable,
                    ErrorMessages.ErrorMessageBackupType
                });

                dbContext.CreateTableIfNotExists(ErrorMessageItems.TableName, new List<FieldProperty>
                {
                    ErrorMessageItems.Guid,
                    ErrorMessageItems.ErrorMessageGuid,
                    ErrorMessageItems.SystemError,
                    ErrorMessageItems.ErrorCode,
                    ErrorMessageItems.Parameters,
                    ErrorMessageItems.Sequence,
                    ErrorMessageItems.TopLevelItem,
                    ErrorMessageItems.ErrorInfoType
                });

                // The view is created only if absent, so an existing view keeps its old column
                // list until UpdateErrorRepository drops and rebuilds it.
                dbContext.CreateViewIfNotExists(ErrorMessageSummaryView.ViewName, GetErrorMessageSummaryViewSqlStatement());

                // Indexes items by parent message Guid, the column the view join and the cleanup
                // delete look up.
                dbContext.CreateIndexIfNotExists("I_ErrorMessageId", ErrorMessageItems.TableName, ErrorMessageItems.ErrorMessageGuid);

                dbContext.Commit();
            }
        }

        /// <summary>
        /// Builds the SELECT that defines the summary view: every message column plus the item's
        /// system flag, code, parameters, sequence and info type. RowId and Guid are selected by
        /// FullName, the others by bare Name; both tables define a Guid field.
        /// </summary>
        private string GetErrorMessageSummaryViewSqlStatement()
        {
            var builder = database.GetQueryBuilder();
            builder.SelectColumns(
                ErrorMessages.RowId.FullName,
                ErrorMessages.Guid.FullName,
                ErrorMessages.ErrorTime.Name,
                ErrorMessages.ErrorTimeTz.Name,
                ErrorMessages.ErrorTimeOffset.Name,
                ErrorMessages.ErrorGroupGuid.Name,
                ErrorMessages.VmGuid.Name,
                ErrorMessages.VmName.Name,
                ErrorMessages.HostGuid.Name,
                ErrorMessages.HostName.Name,
                ErrorMessages.ClusterGuid.Name,
                ErrorMessages.OperationType.Name,
                ErrorMessages.JobId.Name,
                ErrorMessages.Severity.Name,
                ErrorMessages.VssError.Name,
                ErrorMessages.VssAgentError.Name,
                ErrorMessages.HidePopup.Name,
                ErrorMessages.BackupLocationId.Name,
                ErrorMessages.ShareUnavailable.Name,
                ErrorMessages.ErrorMessageBackupType.Name,
                ErrorMessageItems.SystemError.Name,
                ErrorMessageItems.ErrorCode.Name,
                ErrorMessageItems.Parameters.Name,
                ErrorMessageItems.Sequence.Name,
                ErrorMessageItems.ErrorInfoType.Name);

            builder.SelectFromTable(ErrorMessages.TableName);
            // A left join from messages to items on the parent Guid; the where clause below then
            // chooses which item rows appear.
            builder.AddJoin(JoinType.LeftJoin, ErrorMessageItems.TableName, ErrorMessageItems.ErrorMessageGuid.Name, Comparison.Equals,
                ErrorMessages.TableName, ErrorMessages.Guid.Name);
            // Item rows kept are those flagged as top-level or with Sequence 0, the first item
            // written for each message.
            builder.AddWhere(ErrorMessageItems.TopLevelItem.Name, Comparison.Equals, 1, ComparisonMode.SqliteDefault, LogicOperator.And).AddClause(LogicOperator.Or, ErrorMessageItems.Sequence.Name, Comparison.Equals, 0);

            return builder.BuildQuery("GetErrorMessageSummaryViewSqlStatement");
        }
        
        /// <summary>
        /// Brings an existing database to the current schema: adds columns missing from older
        /// tables, then drops and recreates the view and sets user version 2 when any column was
        /// added or the version is 1 or lower. Nothing is committed when no change was needed.
        /// </summary>
        private void UpdateErrorRepository()
        {
            bool reinitializeViews = false;
            using (var dbContext = database.GetContext(connectionStringDetails, false))
            {
                if (dbContext.GetUserVersion() == 0)
                {
                    reinitializeViews = true;
                }

                // After CreateErrorRepository a fresh database is at version 1, so this branch
                // also rebuilds the view once for new databases.
                if (dbContext.GetUserVersion() <= 1)
                {
                    reinitializeViews = true;
                }

                // Column names are read once and compared without regard to case against each
                // column added later in the schema's life.
                var fieldNames = dbContext.GetColumnNames(ErrorMessages.TableName).ToList();
                var fieldNamesItem = dbContext.GetColumnNames(ErrorMessageItems.TableName).ToList();

                // Each missing column is added with its SQLite storage type; existing rows hold
                // NULL there, which the mappers handle for the offset and backup type.
                if (!fieldNames.Any(x => x.Equals(ErrorMessages.VssAgentError.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Not existing. We have to add it
                    dbContext.AddColumn(ErrorMessages.TableName, ErrorMessages.VssAgentError.Name, "INTEGER");
                    reinitializeViews = true;
                }

                if (!fieldNames.Any(x => x.Equals(ErrorMessages.ErrorTimeTz.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Not existing. We have to add it
                    dbContext.AddColumn(ErrorMessages.TableName, ErrorMessages.ErrorTimeTz.Name, "TEXT");
                    reinitializeViews = true;
                }

                if (!fieldNames.Any(x => x.Equals(ErrorMessages.ErrorTimeOffset.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Not existing. We have to add it
                    dbContext.AddColumn(ErrorMessages.TableName, ErrorMessages.ErrorTimeOffset.Name, "INTEGER");
                    reinitializeViews = true;
                }

                if (!fieldNames.Any(x => x.Equals(ErrorMessages.BackupLocationId.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Not existing. We have to add it
                    dbContext.AddColumn(ErrorMessages.TableName, ErrorMessages.BackupLocationId.Name, "TEXT");
                    reinitializeViews = true;
                }

                if (!fieldNames.Any(x => x.Equals(ErrorMessages.ShareUnavailable.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Not existing. We have to add it
                    dbContext.AddColumn(ErrorMessages.TableName, ErrorMessages.ShareUnavailable.Name, "INTEGER");
                    reinitializeViews = true;
                }

                if (!fieldNames.Any(x => x.Equals(ErrorMessages.ErrorMessageBackupType.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Not existing. We have to add it
                    dbContext.AddColumn(ErrorMessages.TableName, ErrorMessages.ErrorMessageBackupType.Name, "INTEGER");
                    reinitializeViews = true;
                }

                if (!fieldNamesItem.Any(x => x.Equals(ErrorMessageItems.ErrorInfoType.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Not existing. We have to add it
                    dbContext.AddColumn(ErrorMessageItems.TableName, ErrorMessageItems.ErrorInfoType.Name, "TEXT");
                    reinitializeViews = true;
                }

                // A view's column list is fixed when it is created, so after a column is added the
                // view is dropped and recreated to include it. Version 2 marks the rebuild as
                // done, so later starts skip it unless a column is still missing.
                if (reinitializeViews)
                {
                    dbContext.DropView(ErrorMessageSummaryView.ViewName);
                    dbContext.CreateViewIfNotExists(ErrorMessageSummaryView.ViewName, GetErrorMessageSummaryViewSqlStatement());
                    dbContext.SetUserVersion(2);
                    dbContext.Commit();
                }
            }
        }

        /// <summary>
        /// Maps a message row to the lighter ErrorHistory record with the same UTC-to-local time
        /// and zone fallbacks as Map. Used by the filter-based Get and by GetByJobIds.
        /// </summary>
        public ErrorHistory ToErrorHistory(DataRow row)
        {
            var guid = database.ParseDataRowMember<string>(row, ErrorMessages.Guid.Name);
            var errorTime = database.ParseDataRowMember<DateTime>(row, ErrorMessages.ErrorTime.Name).ToLocalTime();
            var errorTimeTimeZoneId = database.ParseDataRowMember<string>(row, ErrorMessages.ErrorTimeTz.Name);
            var errorTimeTimeZone = !string.IsNullOrEmpty(errorTimeTimeZoneId) ? errorTimeTimeZoneId : TimeZoneInfo.Local.Id;
            var errorTimeOffset = row[ErrorMessages.ErrorTimeOffset.Name] == DBNull.Value ? Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes) : database.ParseDataRowMember<int>(row[ErrorMessages.ErrorTimeOffset.Name]);
            var vmName = database.ParseDataRowMember<string>(row, ErrorMessages.VmName.Name);
            var operationType = database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.ErrorMessageOperationType>(row, ErrorMessages.OperationType.Name, true);
            var jobId = database.ParseDataRowMember<string>(row, ErrorMessages.JobId.Name);
            var hostName = database.ParseDataRowMember<string>(row, ErrorMessages.HostName.Name);
            var severity = database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.ErrorMessageSeverity>(row, ErrorMessages.Severity.Name, true);
            var hidePopup = database.ParseDataRowMember<bool>(row, ErrorMessages.HidePopup.Name);

            var vmGuid = database.ParseDataRowMember<string>(row, ErrorMessages.VmGuid.Name);
            
            var errorHistory = new ErrorHistory
            {
                Guid = guid,
                ErrorTime = errorTime,
                ErrorTimeTz = errorTimeTimeZone,
                ErrorTimeOffset = errorTimeOffset,
                HostName = hostName,
                VmName = vmName,
                OperationType = operationType,
                JobId = jobId,
                Severity = severity,
                HidePopup = hidePopup
            };

            // A VM id that is not a hyphenated 36-character GUID ("D" format) is shown in front of
            // the name, e.g. id "abc" and name "vm" give "abc - vm"; a proper GUID or an empty id
            // leaves the name unchanged.
            if (!string.IsNullOrEmpty(vmGuid) && !System.Guid.TryParseExact(vmGuid, "D", out _))
            {
                errorHistory.VmName = vmGuid + " - " + vmName;
            }
            return errorHistory;
        }


        /// <summary>
        /// Maps a message row to an ErrorMessage with header fields only and adds no items;
        /// GetProper uses it for its pages.
        /// </summary>
        public ErrorMessage ToErrorHistoryProper(DataRow row)
        {
            var guid = database.ParseDataRowMember<string>(row, ErrorMessages.Guid.Name);
            var errorTime = database.ParseDataRowMember<DateTime>(row, ErrorMessages.ErrorTime.Name).ToLocalTime();
            var errorTimeTimeZoneId = database.ParseDataRowMember<string>(row, ErrorMessages.ErrorTimeTz.Name);
            var errorTimeTimeZone = !string.IsNullOrEmpty(errorTimeTimeZoneId) ? errorTimeTimeZoneId : TimeZoneInfo.Local.Id;
            var errorTimeOffset = row[ErrorMessages.ErrorTimeOffset.Name] != DBNull.Value ? database.ParseDataRowMember<int>(row[ErrorMessages.ErrorTimeOffset.Name]) : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            var vmGuid = database.ParseDataRowMember<string>(row, ErrorMessages.VmGuid.Name);
            var vmName = database.ParseDataRowMember<string>(row, ErrorMessages.VmName.Name);
            var operationType = database.ParseDataRowMember<ErrorMessageOperationType>(row, ErrorMessages.OperationType.Name, true);
            var jobId = database.ParseDataRowMember<string>(row, ErrorMessages.JobId.Name);
            var hostName = database.ParseDataRowMember<string>(row, ErrorMessages.HostName.Name);
            var severity = database.ParseDataRowMember<ErrorMessageSeverity>(row, ErrorMessages.Severity.Name, true);
            var hidePopup = database.ParseDataRowMember<bool>(row, ErrorMessages.HidePopup.Name);

            return new ErrorMessage
            {
                Guid = guid,
                ErrorTime = errorTime,
                ErrorTimeTz = errorTimeTimeZone,
                ErrorTimeOffset = errorTimeOffset,
                HostName = hostName,
                VmGuid = vmGuid,
                VmName = vmName,
                OperationType = operationType,
                JobId = jobId,
                Severity = severity,
                HidePopup = hidePopup
            };
        }
        
        /// <summary>
        /// Deletes the messages of the given jobs and then their items, in one context committed
        /// once. The messages are read first through GetByJobIds because their Guids are needed to
        /// find the item rows, and those rows are gone once the first delete runs.
        /// </summary>
        public void CleanupOldJobErrors(List<string> jobIds)
        {
            var errors = GetByJobIds(jobIds);

            using (var dbContext = database.GetContext(connectionStringDetails, false))
            {
                var builder = database.GetQueryBuilder();
                builder.QueryType = QueryType.Delete;
                builder.SelectFromTable(ErrorMessages.TableName);

                // Job ids are inlined as quoted literals with single quotes doubled, e.g.
                // ["a","b'c"] gives 'a','b''c'.
                var jobList = "'" + string.Join("','", jobIds.Select(id => id?.Replace("'", "''"))) + "'";
                builder.AddWhere(ErrorMessages.JobId.Name, Comparison.In, jobList, ComparisonMode.SqliteDefault, LogicOperator.And);

                dbContext.ExecuteNonQuery(builder.BuildQuery("CleanupOldJobErrors"));

                builder = database.GetQueryBuilder();
                builder.QueryType = QueryType.Delete;
                builder.SelectFromTable(ErrorMessageItems.TableName);

                // Items are matched by the message Guids read before the delete.
                var errorList = "'" + string.Join("','", errors.Select(x => x.Guid?.Replace("'", "''"))) + "'";
                builder.AddWhere(ErrorMessageItems.ErrorMessageGuid.Name, Comparison.In, errorList, ComparisonMode.SqliteDefault, LogicOperator.And);

                dbContext.ExecuteNonQuery(builder.BuildQuery("CleanupOldJobErrors"));

                dbContext.Commit();
            }
        }

        /// <summary>
        /// Reads every message whose JobId is in the list, on its own context, and maps each row
        /// with ToErrorHistory.
        /// </summary>
        private List<ErrorHistory> GetByJobIds(List<string> jobIds)
        {
            var errors = new List<ErrorHistory>();
            using (var dbContext = database.GetContext(connectionStringDetails))
            {
                var builder = database.GetQueryBuilder();
                builder.QueryType = QueryType.Select;
                builder.SelectFromTable(ErrorMessages.TableName);

                var jobList = "'" + string.Join("','", jobIds.Select(id => id?.Replace("'", "''"))) + "'";
                builder.AddWhere(ErrorMessages.JobId.Name, Comparison.In, jobList, ComparisonMode.SqliteDefault, LogicOperator.And);

                var dataTable = dbContext.ExecuteQuery(builder.BuildQuery("GetByJobIds"));
                errors.AddRange(dataTable.Rows.Cast<DataRow>().Select(row => ToErrorHistory(row)));
            }

            return errors;
        }
    }
}
