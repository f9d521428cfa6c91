/*
 * Stores a single data verification setting row in one table, using queries from the injected
 * IDatabase query builder run on commands created by the base repository's Context. Get first
 * counts the rows and then reads them: it returns null for none and throws for more than one. Set
 * calls Get to choose between inserting under a fresh GUID and updating the existing row by its
 * ID, and Delete removes a row by ID. Map overrides the base Repository hook and copies the ID and
 * enabled columns from a record into the model.
 */
namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Data;

    using Lannoto.Common.Tracing.Sources;
    using Lannoto.Contracts.Data.Database.Enums;
    using Lannoto.Contracts.Interfaces.Database;
    using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
    using static Lannoto.Providers.OffsiteServer.Config.Helpers.Schema;

    using DataVerificationSettingModel = Lannoto.Contracts.Data.Config.DataVerificationSetting;

    public class DataVerificationSettings : Repository<DataVerificationSettingModel>, IDataVerificationSettings
    {
        /// <summary>
        /// Supplies the query builders and row parsing, while the base class supplies the Context
        /// that creates commands; every query in this class needs both.
        /// </summary>
        private readonly IDatabase database;

        #region Constructors and Destructors

        public DataVerificationSettings(
            IDatabaseContext context,
            IDatabase database,
            IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            // Every later query goes through this object, so a missing one is rejected at
            // construction rather than at first use.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            this.database = database;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Fills the model passed in rather than creating one, so Get can pass its own instance for
        /// each row it reads.
        /// </summary>
        protected override void Map(IDataRecord record, DataVerificationSettingModel dataVerificationSetting)
        {
            dataVerificationSetting.ID =
                this.database.ParseDataRowMember<string>(record[DataVerificationSetting.DataVerificationSettingId.Name], false);

            dataVerificationSetting.DataVerificationSettingEnabled =
                this.database.ParseDataRowMember<bool>(
                    record[DataVerificationSetting.DataVerificationSettingEnabled.Name],
                    false);
        }

        #endregion

        public DataVerificationSettingModel Get()
        {
            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            // Counts the rows before reading them, so that zero and more-than-one rows can be told
            // apart from the single row this repository expects.
            queryBuilder.SelectCount();
            queryBuilder.SelectFromTable(DataVerificationSetting.TableName);

            var numberOfEntries = 0;
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery("Get");
                // ExecuteScalar returns the count as an object whose numeric type depends on the
                // provider, so Convert.ToInt32 turns it into an int.
                numberOfEntries = Convert.ToInt32(command.ExecuteScalar());
                // No row gives null, and Set treats null as a signal to insert; two or more rows
                // throw here, which makes Set throw too.
                if (numberOfEntries == 0)
                {
                    return null;
                }
                if (numberOfEntries > 1)
                {
                    throw new NotSupportedException("More than 1 data verification settings found");
                }
            }
            // A model is only created once the count is exactly one.
            var dataVerificationSetting = new DataVerificationSettingModel();
            queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(DataVerificationSetting.TableName);
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery("Get");

                using (var reader = command.ExecuteReader())
                {
                    command.CommandText = queryBuilder.BuildQuery("Get");

                    // Map runs once for each row the query returns; the count check above expects
                    // that to be a single row.
                    while (reader.Read())
                    {
                        this.Map(reader, dataVerificationSetting);
                    }
                }
            }

            return dataVerificationSetting;
        }

        /// <summary>The set.</summary>
        /// <param name="dataVerificationSetting">The data verification setting.</param>
        /// <exception cref="Exception">Thrown when the command fails to execute correctly.</exception>
        public void Set(DataVerificationSettingModel dataVerificationSetting)
        {
            // Set to true only when an existing row with a non-empty ID is found.
            var isUpdate = false;

            // Check existence
            var existingSetting = this.Get();
            // The null-conditional operator treats "no row" and "row with an empty ID" the same
            // way, and both lead to an insert.
            if (string.IsNullOrEmpty(existingSetting?.ID))
            {
                this.Context.Tracer.Debug("Data Verification Setting must be inserted", this, "Set");

                // The caller's model is changed: any ID it already carried is replaced with a new
                // GUID string.
                dataVerificationSetting.ID = Guid.NewGuid().ToString();
            }
            else
            {
                this.Context.Tracer.Debug("Data Verification Setting must be updated", this, "Set");

                // The existing ID is copied in because the update's value map also writes the ID
                // column, so the row keeps its key.
                dataVerificationSetting.ID = existingSetting.ID;
                isUpdate = true;
            }

            // Create query
            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = isUpdate ? QueryType.Update : QueryType.Insert;
            queryBuilder.SelectFromTable(DataVerificationSetting.TableName);

            if (isUpdate)
            {
                queryBuilder.Updates = MapDataVerficiationSettingValues(dataVerificationSetting);
                // Limits the update to the row found by Get.
                queryBuilder.AddWhere(
                    DataVerificationSetting.DataVerificationSettingId.Name,
                    Comparison.Equals,
                    existingSetting.ID,
                    ComparisonMode.SqliteDefault);
            }
            else
            {
                queryBuilder.Inserts = MapDataVerficiationSettingValues(dataVerificationSetting);
            }

            var query = queryBuilder.BuildQuery("Set");

            // Execute query
            int resultCount;
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                resultCount = command.ExecuteNonQuery();
            }

            // ExecuteNonQuery reports the number of affected rows; zero means nothing was written,
            // and that throws the coded exception below.
            if (resultCount > 0)
            {
                this.Context.Tracer.Debug("Data Verification Setting has been set", this, "Set");
            }
            else
            {
                this.Context.Tracer.Debug(
                    "Failed to set Data Verification Setting - Command Failed",
                    this,
                    "Set");

                throw new Exception("ALTERR_CONFIGREPOS_060");
            }
        }

        public void Delete(string dataVerificationSettingId)
        {
            // Both null and empty IDs are rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(dataVerificationSettingId))
            {
                throw new ArgumentNullException("dataVerificationSettingId");
            }

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(DataVerificationSetting.TableName);
            queryBuilder.AddWhere(
                DataVerificationSetting.DataVerificationSettingId.Name,
                Comparison.Equals,
                dataVerificationSettingId,
                ComparisonMode.SqliteDefault);

            var query = queryBuilder.BuildQuery("Delete");
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                // The affected-row count is ignored, so deleting an ID that does not exist
                // completes without error and still logs the deletion.
                command.ExecuteNonQuery();
            }

            this.Context.Tracer.Debug("Data Verification Setting has been deleted", this, "Delete");
        }

        #region Private Methods

        /// <summary>
        /// Maps column names to values and is shared by the insert and update paths of Set, so the
        /// two always write the same two columns.
        /// </summary>
        private static Dictionary<string, object> MapDataVerficiationSettingValues(DataVerificationSettingModel dataVerificationSetting)
        {
            return new Dictionary<string, object>
                       {
                           { DataVerificationSetting.DataVerificationSettingId.Name, dataVerificationSetting.ID },
                           {
                               DataVerificationSetting.DataVerificationSettingEnabled.Name,
                               dataVerificationSetting.DataVerificationSettingEnabled
                           }
                       };
        }

        #endregion
    }
}
