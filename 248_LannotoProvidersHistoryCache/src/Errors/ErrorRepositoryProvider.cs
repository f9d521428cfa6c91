/*
 * Stores error messages and their ordered items in two database tables, and reads them back
 * through a summary view that joins the two. Construction creates the tables and the view, then
 * upgrades older layouts by adding missing columns and rebuilding the view, so every public method
 * can rely on the current schema. Writes open a context with false and finish with a single
 * Commit. Reads open a context with true and run one query. Map turns each row of the view into
 * one ErrorMessage that holds at most one item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.History.Cache.Errors;
using Lannoto.Contracts.Interfaces.HistoryCache;
using Newtonsoft.Json;
using System.Data;

namespace Lannoto.Providers.History.Cache.Errors
{
    public class ErrorRepositoryProvider : IErrorRepositoryProvider
    {
        /// <summary>
        /// Supplies every context and query builder, and parses the typed values out of result rows
        /// in Map.
        /// </summary>
        private readonly IDatabase database;
        /// <summary>
        /// Passed unchanged to every GetContext call, so all operations in this class run against
        /// the same store.
        /// </summary>
        private readonly ConnectionStringDetails connectionStringDetails;

        /// <summary>
        /// Both arguments are checked for null before any database work starts, so a bad argument
        /// fails fast instead of inside schema setup.
        /// </summary>
        public ErrorRepositoryProvider(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            this.connectionStringDetails = connectionStringDetails ?? throw new ArgumentNullException(nameof(connectionStringDetails));

            this.database = database ?? throw new ArgumentNullException(nameof(database));

            // The order matters: UpdateErrorRepository reads the column lists of the tables that
            // CreateErrorRepository makes, so creation has to come first.
            this.CreateErrorRepository();
            this.UpdateErrorRepository();
        }

        /// <summary>
        /// Counts rows in the messages table itself, not in the summary view. The result can
        /// therefore differ from the number of entries Get returns, because the view may list a
        /// message once for each qualifying item.
        /// </summary>
        public int CountAll()
        {
            int totalCount = 0;
            using (var context = this.database.GetContext(this.connectionStringDetails, true)) {
                var queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                queryBuilder.SelectCount();
                queryBuilder.SelectFromTable(Schema.ErrorMessages.TableName);
                string stringForScalar = context.ExecuteScalar(queryBuilder.BuildQuery("CountAll"));

                // If the scalar is null or cannot be parsed, TryParse leaves totalCount at 0, so a
                // failed count reads as zero.
                int.TryParse(stringForScalar, out totalCount);

            }
            return totalCount;
        }

        /// <summary>
        /// Returns one ErrorMessage per row of the summary view. The same message Guid can appear
        /// more than once, each time carrying a different single item.
        /// </summary>
        public List<ErrorMessage> Get(int? limit = null)
        {
            var errorMessages = new List<ErrorMessage>();

            using (var context = this.database.GetContext(this.connectionStringDetails, true))
            {
                var queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                queryBuilder.SelectAllColumns();
                queryBuilder.SelectFromTable(Schema.ErrorMessageSummaryView.ViewName);
                // A null limit returns every view row. A value caps the number of view rows, not
                // the number of distinct messages.
                if (limit != null)
                {
                    queryBuilder.LimitClause = new LimitClause((int)limit);
                }
                var dataTable = context.ExecuteQuery(queryBuilder.BuildQuery("Get"));
                // The rows are mapped in the order the query returns them. No ordering clause is
                // added here.
                errorMessages.AddRange(dataTable.Rows.Cast<DataRow>().Select(row => this.Map(row)));
            }

            return errorMessages;
        }

        /// <summary>
        /// Filters the summary view on the job id column and otherwise works like Get, returning
        /// one entry per matching view row.
        /// </summary>
        public List<ErrorMessage> GetByJobId(string jobId)
        {
            var errorMessages = new List<ErrorMessage>();

            using (var context = this.database.GetContext(this.connectionStringDetails, true))
            {
                var queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
                queryBuilder.SelectAllColumns();
                queryBuilder.SelectFromTable(Schema.ErrorMessageSummaryView.ViewName);
                queryBuilder.AddWhere(Schema.ErrorMessages.JobId.Name, Contracts.Data.Database.Enums.Comparison.Equals, jobId, ComparisonMode.SqliteDefault);
                var dataTable = context.ExecuteQuery(queryBuilder.BuildQuery("GetByJobId"));
                errorMessages.AddRange(dataTable.Rows.Cast<DataRow>().Select(row => this.Map(row)));
            }

            return errorMessages;
        }

        /// <summary>
        /// Writes the message header first, then one row per item, all inside one write context
        /// with a single Commit at the end. It returns the message Guid, which the caller's object
        /// also now holds.
        /// </summary>
        public string Insert(ErrorMessage errorMessage)
        {
            if (errorMessage == null)
            {
                throw new Exception("ALTERR_HISTORYPROVIDER_005");
            }

            // A missing Guid is generated and written back onto the caller's object, so the
            // returned id and errorMessage.Guid always match.
            if (string.IsNullOrEmpty(errorMessage.Guid))
            {
                errorMessage.Guid = Guid.NewGuid().ToString();
            }

            // The time is stored in UTC, and Map reads it back with its kind set to Utc. If one
            // side changes, the other must change with it.
            DateTime eventTime = errorMessage.ErrorTime.ToUniversalTime();
            // The zone id and offset stored with the row come from the machine doing the insert,
            // not from the message's own ErrorTimeTz or ErrorTimeOffset. BaseUtcOffset leaves out
            // daylight saving, so a zone at UTC-05:00 stores -300 all year.
            string errorTimeZone = TimeZoneInfo.Local.Id;
            short errorTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

            using (var context = this.database.GetContext(this.connectionStringDetails, false))
            {
                var queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Insert;
                queryBuilder.SelectFromTable(Schema.ErrorMessages.TableName);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.Guid.Name, errorMessage.Guid);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.ErrorTime.Name, eventTime);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.ErrorTimeTz.Name, errorTimeZone);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.ErrorTimeOffset.Name, errorTimeOffset);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.ErrorGroupGuid.Name, errorMessage.ErrorGroupGuid);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.VmGuid.Name, errorMessage.VmGuid);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.VmName.Name, errorMessage.VmName);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.HostGuid.Name, errorMessage.HostGuid);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.HostName.Name, errorMessage.HostName);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.ClusterGuid.Name, errorMessage.ClusterGuid);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.OperationType.Name, (int)errorMessage.OperationType);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.JobId.Name, errorMessage.JobId);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.VssError.Name, errorMessage.VssError);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.VssAgentError.Name, errorMessage.VssAgentError);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.Severity.Name, errorMessage.Severity);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.HidePopup.Name, errorMessage.HidePopup);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.BackupLocationId.Name, errorMessage.BackupLocationId);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.ShareUnavailable.Name, errorMessage.ShareUnavailable);
                queryBuilder.Inserts.Add(Schema.ErrorMessages.ErrorMessageBackupType.Name, (int)errorMessage.ErrorMessageBackupType);

                // The header row is inserted before any item, so every item row refers to a
                // message Guid that already exists in the same transaction.
                context.ExecuteNonQuery(queryBuilder.BuildQuery("Insert"));

                // The first item gets sequence 0, and every later item gets the next number. The
                // summary view uses sequence 0 to pick out each message's first item.
                int sequence = 0;
                foreach (var item in errorMessage.Items)
                {
                    var guid = Guid.NewGuid().ToString();
                    // The parameters are joined with a pipe between them, so ["a", "b"] is stored
                    // as "a|b" and an empty list as "". Map splits the value back on the same
                    // character.
                    string errorParameters = "";
                    foreach (string s in item.ErrorParameters)
                    {
                        if (errorParameters != "")
                        {
                            errorParameters += "|";
                        }
                        errorParameters += s;
                    }
                    // A new builder is created for each item, so no inserts left over from the
                    // header or from earlier items are carried into this statement.
                    queryBuilder = this.database.GetQueryBuilder();
                    queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Insert;
                    queryBuilder.SelectFromTable(Schema.ErrorMessageItems.TableName);
                    queryBuilder.Inserts.Add(Schema.ErrorMessageItems.Guid.Name, guid);
                    queryBuilder.Inserts.Add(Schema.ErrorMessageItems.ErrorMessageGuid.Name, errorMessage.Guid);
                    queryBuilder.Inserts.Add(Schema.ErrorMessageItems.SystemError.Name, item.SystemError);
                    queryBuilder.Inserts.Add(Schema.ErrorMessageItems.ErrorCode.Name, item.ErrorCode);
                    queryBuilder.Inserts.Add(Schema.ErrorMessageItems.Parameters.Name, errorParameters);
                    queryBuilder.Inserts.Add(Schema.ErrorMessageItems.Sequence.Name, sequence);
                    queryBuilder.Inserts.Add(Schema.ErrorMessageItems.TopLevelItem.Name, item.TopLevelItem);
                    queryBuilder.Inserts.Add(Schema.ErrorMessageItems.ErrorInfoType.Name, item.ErrorInfoType);

                    context.ExecuteNonQuery(queryBuilder.BuildQuery("Insert"));

                    sequence++;
                }

                // One commit covers the header and all the items. If any insert throws before this
                // line, nothing is committed.
                context.Commit();
                return errorMessage.Guid;
            }
        }

        /// <summary>
        /// Deletes the items first and then their parent messages, both in one transaction, so a
        /// committed state never keeps items whose message row is gone.
        /// </summary>
        public void Delete(List<string> ids)
        {
            // Each id is put inside single quotes, with any embedded quote doubled, and the
            // results are joined with commas to form the IN list. For example, ["a", "b'c"]
            // becomes 'a','b''c'. A null id becomes '' and an empty list becomes an empty string.
            var idString = String.Join(",", ids.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray());
            using (var context = this.database.GetContext(this.connectionStringDetails, false))
            {
                var queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.ErrorMessageItems.TableName);
                queryBuilder.AddWhere(Schema.ErrorMessageItems.ErrorMessageGuid.Name, Comparison.In, idString, ComparisonMode.SqliteDefault);
                context.ExecuteNonQuery(queryBuilder.BuildQuery("Delete"));
                queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.ErrorMessages.TableName);
                queryBuilder.AddWhere(Schema.ErrorMessages.Guid.Name, Comparison.In, idString, ComparisonMode.SqliteDefault);
                context.ExecuteNonQuery(queryBuilder.BuildQuery("Delete"));
                context.Commit();
            }
        }

        /// <summary>
        /// Creates both tables and the summary view if they are missing, and commits them together.
        /// </summary>
        private void CreateErrorRepository()
        {
            using (var context = this.database.GetContext(this.connectionStringDetails, false))
            {
                // A store that has never been versioned is marked as version 1 here.
                // UpdateErrorRepository then treats version 1 as needing an upgrade to 2.
                if (context.GetUserVersion() == 0)
                {
                    context.SetUserVersion(1);
                }

                List<FieldProperty> errorMessageParameterList = new List<FieldProperty>
                {
                    Schema.ErrorMessages.Guid,
                    Schema.ErrorMessages.ErrorTime,
                    Schema.ErrorMessages.ErrorTimeTz,
                    Schema.ErrorMessages.ErrorTimeOffset,
                    Schema.ErrorMessages.ErrorGroupGuid,
                    Schema.ErrorMessages.VmGuid,
                    Schema.ErrorMessages.VmName,
                    Schema.ErrorMessages.HostGuid,
                    Schema.ErrorMessages.HostName,
                    Schema.ErrorMessages.ClusterGuid,
                    Schema.ErrorMessages.OperationType,
                    Schema.ErrorMessages.JobId,
                    Schema.ErrorMessages.VssError,
                    Schema.ErrorMessages.VssAgentError,
                    Schema.ErrorMessages.Severity,
                    Schema.ErrorMessages.HidePopup,
                    Schema.ErrorMessages.BackupLocationId,
                    Schema.ErrorMessages.ShareUnavailable,
                    Schema.ErrorMessages.ErrorMessageBackupType
                };

                // The new table gets the full current column set, including the columns that
                // UpdateErrorRepository would otherwise add to older stores.
                context.CreateTableIfNotExists(Schema.ErrorMessages.TableName, errorMessageParameterList);

                List<FieldProperty> errorMessageItemParameterList = new List<FieldProperty>
                {
                    Schema.ErrorMessageItems.Guid,
                    Schema.ErrorMessageItems.ErrorMessageGuid,
                    Schema.ErrorMessageItems.SystemError,
                    Schema.ErrorMessageItems.ErrorCode,
                    Schema.ErrorMessageItems.Parameters,
                    Schema.ErrorMessageItems.Sequence,
                    Schema.ErrorMessageItems.TopLevelItem,
                    Schema.ErrorMessageItems.ErrorInfoType
                };
                context.CreateTableIfNotExists(Schema.ErrorMessageItems.TableName, errorMessageItemParameterList);
                // The view is defined from the same statement that UpdateErrorRepository uses when
                // it rebuilds the view, so both paths give the same view.
                context.CreateViewIfNotExists(Schema.ErrorMessageSummaryView.ViewName, this.GetErrorMessageSummaryViewSqlStatement());
                context.Commit();
            }
        }

        /// <summary>
        /// Upgrades an existing store. Any version at or below 1, or any missing column, sets
        /// commit, which then triggers a rebuild of the view and a move to version 2. A store
        /// already at 2 with all columns present is left untouched.
        /// </summary>
        private void UpdateErrorRepository()
        {
            bool commit = false;

            using (var context = this.database.GetContext(this.connectionStringDetails, false))
            {
                if (context.GetUserVersion() == 0)
                {
                    commit = true;
                }

                if (context.GetUserVersion() <= 1)
                {
                    commit = true;
                }

                // The column names are compared case-insensitively, so a column that differs only
                // in letter case counts as present and is not added again.
                List<string> errorMessagesColumns = context.GetColumnNames(Schema.ErrorMessages.TableName).ToList();
                if (!errorMessagesColumns.Any(x => x.Equals(Schema.ErrorMessages.BackupLocationId.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Added columns stay NULL on existing rows. Map handles that for the backup
                    // type and the offset by falling back to defaults.
                    context.AddColumn(Schema.ErrorMessages.TableName, Schema.ErrorMessages.BackupLocationId.Name, "TEXT");
                    commit = true;
                }
                if (!errorMessagesColumns.Any(x => x.Equals(Schema.ErrorMessages.ShareUnavailable.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    context.AddColumn(Schema.ErrorMessages.TableName, Schema.ErrorMessages.ShareUnavailable.Name, "INTEGER");
                    commit = true;
                }
                if (!errorMessagesColumns.Any(x => x.Equals(Schema.ErrorMessages.ErrorMessageBackupType.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    context.AddColumn(Schema.ErrorMessages.TableName, Schema.ErrorMessages.ErrorMessageBackupType.Name, "INTEGER");
                    commit = true;
                }

                List<string> errorMessageItemsColumns = context.GetColumnNames(Schema.ErrorMessageItems.TableName).ToList();
                if (!errorMessageItemsColumns.Any(x => x.Equals(Schema.ErrorMessageItems.ErrorInfoType.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    context.AddColumn(Schema.ErrorMessageItems.TableName, Schema.ErrorMessageItems.ErrorInfoType.Name, "TEXT");
                    commit = true;
                }


                // The view is dropped before it is recreated because the view selects the new
                // columns, and an older definition left in place would not include them.
                if (commit)
                {
                    context.DropView(Schema.ErrorMessageSummaryView.ViewName);
                    context.CreateViewIfNotExists(Schema.ErrorMessageSummaryView.ViewName, this.GetErrorMessageSummaryViewSqlStatement());
                    // The version is raised only in this branch, so a store is set to 2 only when
                    // something changed or its version was 1 or lower.
                    context.SetUserVersion(2);
                    context.Commit();
                }
            }
        }

        /// <summary>
        /// Builds the SELECT statement that defines the summary view. It left-joins items to their
        /// message and keeps only items that are top level or first in sequence.
        /// </summary>
        private string GetErrorMessageSummaryViewSqlStatement()
        {
            var queryBuilder = this.database.GetQueryBuilder();
            // The row id and the Guid are qualified with their table name because the joined items
            // table also has a row id and a Guid column, which would otherwise make the names
            // ambiguous.
            queryBuilder.SelectColumns(Schema.ErrorMessages.RowId.FullName, Schema.ErrorMessages.Guid.FullName, Schema.ErrorMessages.ErrorTime.Name, Schema.ErrorMessages.ErrorTimeTz.Name, Schema.ErrorMessages.ErrorTimeOffset.Name, Schema.ErrorMessages.ErrorGroupGuid.Name, Schema.ErrorMessages.VmGuid.Name, Schema.ErrorMessages.VmName.Name, Schema.ErrorMessages.HostGuid.Name, Schema.ErrorMessages.HostName.Name, Schema.ErrorMessages.ClusterGuid.Name, Schema.ErrorMessages.OperationType.Name, Schema.ErrorMessages.JobId.Name, Schema.ErrorMessages.Severity.Name, Schema.ErrorMessages.VssError.Name, Schema.ErrorMessages.VssAgentError.Name, Schema.ErrorMessages.HidePopup.Name, Schema.ErrorMessages.BackupLocationId.Name, Schema.ErrorMessages.ShareUnavailable.Name, Schema.ErrorMessages.ErrorMessageBackupType.Name, Schema.ErrorMessageItems.SystemError.Name, Schema.ErrorMessageItems.ErrorCode.Name, Schema.ErrorMessageItems.Parameters.Name, Schema.ErrorMessageItems.Sequence.Name, Schema.ErrorMessageItems.ErrorInfoType.Name);
            queryBuilder.SelectFromTable(Schema.ErrorMessages.TableName);
            queryBuilder.AddJoin(
                JoinType.LeftJoin,
                Schema.ErrorMessageItems.TableName,
                Schema.ErrorMessageItems.ErrorMessageGuid.Name,
                Comparison.Equals,
                Schema.ErrorMessages.TableName,
                Schema.ErrorMessages.Guid.Name,
                ComparisonMode.SqliteDefault);
            // A message with several top-level items produces one view row for each of them, plus
            // one row for its sequence-0 item if that item is not top level. This is why Get can
            // return repeated Guids.
            queryBuilder.AddWhere(Schema.ErrorMessageItems.TopLevelItem.Name, Contracts.Data.Database.Enums.Comparison.Equals, 1)
                        .AddClause(LogicOperator.Or, Schema.ErrorMessageItems.Sequence.Name, Comparison.Equals, 0);
            return queryBuilder.BuildQuery("GetErrorMessageSummaryViewSqlStatement");
        }

        /// <summary>
        /// Turns one summary view row into an ErrorMessage. Item columns become a single
        /// ErrorMessageItem only when the row has an error code.
        /// </summary>
        private ErrorMessage Map(DataRow row)
        {
            string guid = this.database.ParseDataRowMember<string>(row, Schema.ErrorMessages.Guid.Name);
            // The stored value is UTC, as Insert wrote it. SpecifyKind marks it as UTC without
            // shifting the clock value.
            var errorTime = DateTime.SpecifyKind(this.database.ParseDataRowMember<DateTime>(row, Schema.ErrorMessages.ErrorTime.Name), DateTimeKind.Utc);
            string tz = this.database.ParseDataRowMember<string>(row, Schema.ErrorMessages.ErrorTimeTz.Name);
            // Rows with no stored zone id fall back to the reading machine's local zone id.
            string errorTimeTz = !string.IsNullOrEmpty(tz) ? tz : TimeZoneInfo.Local.Id;
            // A NULL offset falls back to the local base offset in minutes, calculated the same
            // way Insert does it, so a machine at UTC+01:00 fills in 60.
            int errorTimeOffset = row[Schema.ErrorMessages.ErrorTimeOffset.Name] != DBNull.Value ? this.database.ParseDataRowMember<int>(row[Schema.ErrorMessages.ErrorTimeOffset.Name]) : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            string errorGroupGuid = this.database.ParseDataRowMember<string>(row, Schema.ErrorMessages.ErrorGroupGuid.Name);
            string vmGuid = this.database.ParseDataRowMember<string>(row, Schema.ErrorMessages.VmGuid.Name);
            string vmName = this.database.ParseDataRowMember<string>(row, Schema.ErrorMessages.VmName.Name);
            var operationType = this.database.ParseDataRowMember<ErrorMessageOperationType>(row, Schema.ErrorMessages.OperationType.Name, true);
            string jobId = this.database.ParseDataRowMember<string>(row, Schema.ErrorMessages.JobId.Name);
            bool systemError = this.database.ParseDataRowMember<Boolean>(row, Schema.ErrorMessageItems.SystemError.Name);
            string errorCode = this.database.ParseDataRowMember<string>(row, Schema.ErrorMessageItems.ErrorCode.Name);
            string hostName = this.database.ParseDataRowMember<string>(row, Schema.ErrorMessages.HostName.Name);
            string hostGuid = this.database.ParseDataRowMember<string>(row, Schema.ErrorMessages.HostGuid.Name);
            string clusterGuid = this.database.ParseDataRowMember<string>(row, Schema.ErrorMessages.ClusterGuid.Name);
            bool vssError = this.database.ParseDataRowMember<bool>(row, Schema.ErrorMessages.VssError.Name);
            bool vssAgentError = this.database.ParseDataRowMember<bool>(row, Schema.ErrorMessages.VssAgentError.Name);
            var severity = this.database.ParseDataRowMember<ErrorMessageSeverity>(row, Schema.ErrorMessages.Severity.Name, true);
            bool hidePopup = this.database.ParseDataRowMember<bool>(row, Schema.ErrorMessages.HidePopup.Name);
            string errorParameters = this.database.ParseDataRowMember<string>(row, Schema.ErrorMessageItems.Parameters.Name);
            // A NULL info type maps to null instead of going through the parser, so the item's
            // info type is left unset.
            string errorInfoType = row[Schema.ErrorMessageItems.ErrorInfoType.Name] != DBNull.Value ? this.database.ParseDataRowMember<string>(row[Schema.ErrorMessageItems.ErrorInfoType.Name]) : null;
            string backupLocationId = this.database.ParseDataRowMember<string>(row, Schema.ErrorMessages.BackupLocationId.Name);
            bool shareUnavailable = this.database.ParseDataRowMember<bool>(row, Schema.ErrorMessages.ShareUnavailable.Name);
            // Rows saved before this column existed hold NULL, which is read as Unknown.
            var errorMessageBackupType = row[Schema.ErrorMessages.ErrorMessageBackupType.Name] == DBNull.Value ? ErrorMessageBackupType.Unknown : this.database.ParseDataRowMember<ErrorMessageBackupType>(row, Schema.ErrorMessages.ErrorMessageBackupType.Name, true);

            var errorMessage = new ErrorMessage()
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
                ShareUnavailable = shareUnavailable,
                ErrorMessageBackupType = errorMessageBackupType
            };

            // Rows without an error code, for example a message with no matching item columns,
            // give a message with an empty Items list.
            if (!string.IsNullOrEmpty(errorCode))
            {
                // Empty pieces are dropped, so "a||b" gives ["a", "b"] and a stored empty string
                // gives an empty list.
                string[] arrParams = errorParameters.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                List<string> paramList = arrParams.ToList();
                var errorMessageItem = new ErrorMessageItem(errorCode, systemError, paramList, errorInfoType);
                errorMessage.Items.Add(errorMessageItem);
            }

            return errorMessage;
        }
    }
}
