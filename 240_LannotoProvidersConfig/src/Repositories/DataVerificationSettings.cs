/*
 * Keeps one data verification setting as a single row in a config database table, reading it back
 * and writing it. Get counts the rows first: none returns null, more than one throws, and exactly
 * one is read and filled in through Map. Set calls Get to choose between an insert with a new GUID
 * id and an update keyed on the stored id. It then sends the column values built by
 * MapDataVerficiationSettingValues. Every query is built by the database's query builder and run
 * through a command created by the base repository's Context.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers.Schema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// A repository for managing Data Verification Settings.
    /// </summary>
    public class DataVerificationSettings : Repository<DataVerificationSetting>, IDataVerificationSettings
    {
        /// <summary>
        /// Supplies the query builder and the conversion of raw record values; the constructor
        /// refuses null, so it is always set.
        /// </summary>
        private readonly IDatabase database;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataVerificationSettings" /> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="database">The database.</param>
        /// <param name="repositoryProvider">The repository provider.</param>
        /// <exception cref="ArgumentNullException">
        /// context
        /// or
        /// database
        /// or
        /// repositoryProvider
        /// </exception>
        public DataVerificationSettings(IConfigContext context, IDatabase database, IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            // The base constructor runs first with context and repositoryProvider; this check
            // covers only the database argument.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }
            this.database = database;
        }

        /// <summary>
        /// A central place to map all database fields.
        /// </summary>
        /// <param name="record">The <see cref="IDataRecord" /> to convert to valid entries.</param>
        /// <param name="dataVerificationSetting">The destination for the converted entries.</param>
        protected override void Map(IDataRecord record, DataVerificationSetting dataVerificationSetting)
        {
            // Each column is looked up by its schema name and converted by ParseDataRowMember; the
            // time window start, end and offset are read as nullable types, while the flags and
            // day count are read as non-nullable.
            dataVerificationSetting.ID = this.database.ParseDataRowMember<string>(record[Schema.DataVerificationSetting.DataVerificationSettingId.Name]);
            dataVerificationSetting.DataVerificationSettingEnabled = this.database.ParseDataRowMember<bool>(record[Schema.DataVerificationSetting.DataVerificationSettingEnabled.Name]);
            dataVerificationSetting.AllVirtualMachinesEnabled = this.database.ParseDataRowMember<bool>(record[Schema.DataVerificationSetting.AllVirtualMachinesEnabled.Name]);
            dataVerificationSetting.DataVerificationDays = this.database.ParseDataRowMember<int>(record[Schema.DataVerificationSetting.DataVerificationDays.Name]);
            dataVerificationSetting.TimeWindowStartTime = this.database.ParseDataRowMember<TimeSpan?>(record[Schema.DataVerificationSetting.TimeWindowStartTime.Name]);
            dataVerificationSetting.TimeWindowEndTime = this.database.ParseDataRowMember<TimeSpan?>(record[Schema.DataVerificationSetting.TimeWindowEndTime.Name]);
            dataVerificationSetting.TimeWindowTz = this.database.ParseDataRowMember<string>(record[Schema.DataVerificationSetting.TimeWindowTz.Name]);
            dataVerificationSetting.TimeWindowOffset = this.database.ParseDataRowMember<int?>(record[Schema.DataVerificationSetting.TimeWindowOffset.Name]);
        }

        /// <summary>
        /// Gets the current Data Verification setting.
        /// </summary>
        /// <returns>The current Data Verification setting.</returns>
        /// <exception cref="System.NotSupportedException">More than 1 data verification settings found</exception>
        public DataVerificationSetting Get()
        {
            // Counting before reading enforces the single-row rule, so callers never see one of
            // several competing settings.
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectCount();
            builder.SelectFromTable(Schema.DataVerificationSetting.TableName);

            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = builder.BuildQuery();
                // The scalar count decides the outcome: 0 returns null without a second query, 2
                // or more throws, and only 1 goes on to the read below.
                var count = Convert.ToInt32(command.ExecuteScalar());
                if (count == 0)
                {
                    return null;
                }

                if (count > 1)
                {
                    throw new NotSupportedException("More than 1 data verification settings found");
                }
            }

            // Created only after the count is exactly one, so a null return from Get always means
            // the table was empty.
            var result = new DataVerificationSetting();

            builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectAllColumns();
            builder.SelectFromTable(Schema.DataVerificationSetting.TableName);

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = builder.BuildQuery();
                using (IDataReader reader = command.ExecuteReader())
                {
                    command.CommandText = builder.BuildQuery();
                    // Map writes into the same result object on every row, so if more than one row
                    // came back the last one's values would win; after the count check this
                    // normally runs once.
                    while (reader.Read())
                    {
                        this.Map(reader, result);
                    }
                }
            }

            // If the reader yields no rows, the object is returned with its default property
            // values rather than null.
            return result;
        }

        /// <summary>
        /// Sets a new value for the Data Verification Setting.
        /// </summary>
        /// <param name="dataVerificationSetting">The new value.</param>
        /// <exception cref="System.Exception">Command Failed</exception>
        public void Set(DataVerificationSetting dataVerificationSetting)
        {
            var isUpdate = false;
            // Set depends on Get, so a table holding more than one row makes Set throw the
            // NotSupportedException before anything is written.
            var currentValue = this.Get();

            // A missing or empty stored id means insert, and the caller's ID is replaced by a new
            // GUID whatever it held.
            if (string.IsNullOrEmpty(currentValue?.ID))
            {
                this.Context.Log(MethodBase.GetCurrentMethod().Name, "Data Verification Setting must be inserted");
                dataVerificationSetting.ID = Guid.NewGuid().ToString();
            }
            else
            {
                this.Context.Log(MethodBase.GetCurrentMethod().Name, "Data Verification Setting must be updated");
                isUpdate = true;
                // On update the caller's ID is kept if present, yet the WHERE clause uses the
                // stored id and the value map includes the id column. With stored id "a" and
                // caller id "b", row "a" is rewritten with id "b".
                if (string.IsNullOrEmpty(dataVerificationSetting.ID))
                {
                    dataVerificationSetting.ID = currentValue.ID;
                }
            }

            var builder = this.database.GetQueryBuilder();
            builder.QueryType = isUpdate ? QueryType.Update : QueryType.Insert;
            builder.SelectFromTable(Schema.DataVerificationSetting.TableName);

            if (isUpdate)
            {
                builder.Updates = MapDataVerficiationSettingValues(dataVerificationSetting);
                builder.AddWhere(Schema.DataVerificationSetting.DataVerificationSettingId.Name, Comparison.Equal, currentValue.ID);
            }
            else
            {
                builder.Inserts = MapDataVerficiationSettingValues(dataVerificationSetting);
            }

            var query = builder.BuildQuery();

            bool result;
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int rows;
                // Success here means only that the affected-row count parses as an integer; rows
                // is not compared with any expected number, so zero affected rows is still logged
                // as set.
                result = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out rows);
            }

            if (result)
            {
                this.Context.Log(MethodBase.GetCurrentMethod().Name, "Data Verification Setting has been set");
                return;
            }

            this.Context.Log(MethodBase.GetCurrentMethod().Name, "Failed to set Data Verification Setting - Command Failed");
            // The message is a code string rather than readable text, matching the repository's
            // error code style.
            throw new Exception("ALTERR_CONFIGREPOS_060");
        }

        /// <summary>
        /// Deletes a Data Verification Setting.
        /// </summary>
        /// <param name="dataVerificationSettingId">The id of the data verification setting to delete.</param>
        /// <exception cref="ArgumentNullException">dataVerificationSettingId</exception>
        public void Delete(string dataVerificationSettingId)
        {
            // An empty string is rejected the same way as null, with ArgumentNullException.
            if (string.IsNullOrEmpty(dataVerificationSettingId))
            {
                throw new ArgumentNullException("dataVerificationSettingId");
            }

            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Delete;
            builder.SelectFromTable(Schema.DataVerificationSetting.TableName);
            builder.AddWhere(Schema.DataVerificationSetting.DataVerificationSettingId.Name, Comparison.Equal, dataVerificationSettingId);

            var query = builder.BuildQuery();
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                // The affected-row count is ignored, so deleting an id that does not exist is not
                // an error and still logs success.
                command.ExecuteNonQuery();
            }

            this.Context.Log(MethodBase.GetCurrentMethod().Name, "Data Verification Setting has been deleted");
        }

        /// <summary>
        /// Builds the column-name to value map used both as the insert values and as the update
        /// assignments, so both paths always write the same set of columns.
        /// </summary>
        private static Dictionary<string, object> MapDataVerficiationSettingValues(DataVerificationSetting dataVerificationSetting)
        {
            // Time window start and end are sent as strings: 02:30 becomes "02:30:00", and a null
            // value becomes an empty string. The zone id and offset ignore the object's own values
            // and take the machine's local zone instead. The offset is the base UTC offset in
            // minutes, without daylight saving, rounded to a short: UTC+05:30 gives 330.
            return new Dictionary<string, object>
            {
                { Schema.DataVerificationSetting.DataVerificationSettingId.Name, dataVerificationSetting.ID },
                { Schema.DataVerificationSetting.DataVerificationSettingEnabled.Name, dataVerificationSetting.DataVerificationSettingEnabled },
                { Schema.DataVerificationSetting.AllVirtualMachinesEnabled.Name, dataVerificationSetting.AllVirtualMachinesEnabled },
                { Schema.DataVerificationSetting.DataVerificationDays.Name, dataVerificationSetting.DataVerificationDays },
                { Schema.DataVerificationSetting.TimeWindowStartTime.Name, dataVerificationSetting.TimeWindowStartTime.ToString() },
                { Schema.DataVerificationSetting.TimeWindowEndTime.Name, dataVerificationSetting.TimeWindowEndTime.ToString() },
                { Schema.DataVerificationSetting.TimeWindowTz.Name, TimeZoneInfo.Local.Id },
                { Schema.DataVerificationSetting.TimeWindowOffset.Name, Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes) }
            };
        }
    }
}
