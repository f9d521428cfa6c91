/*
 * Stores string secrets in a protected-data table, encrypting each value with a DataProtector and
 * a fixed entropy key on the way in (MapProtectedValues) and decrypting it on the way out (Map).
 * Each operation builds its SQL through the database's query builder, runs it on a command created
 * from the repository context, and disposes the command and reader before returning. Reads pass
 * every row through Map, so a row whose value cannot be decrypted comes back with an empty value
 * instead of failing the whole read. Update and Upsert first query for the ID (through Exists or
 * GetValue) and then choose between an UPDATE and an INSERT, so each of them runs two commands.
 * Apart from the two fields set in the constructor, no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Lannoto.Base.Security;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.Config.Helpers;
using ProtectedData = Lannoto.Contracts.Data.Config.ProtectedData;
using DataProtector = Lannoto.Base.Security.DataProtector;
using ProtectedDataSchema = Lannoto.Providers.OffsiteServer.Config.Helpers.Schema.ProtectedData;

namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
    /// <inheritdoc cref="IProtectedDatas" />
    /// <summary>
    ///     Retrieve and persist Protected Data ConfigDB
    /// </summary>
    /// <seealso cref="T:Lannoto.Contracts.Interfaces.Config.Repositories.IProtectedDatas" />
    /// <seealso cref="T:Lannoto.Providers.OffsiteServer.Config.Repositories.Repository{Lannoto.Contracts.Data.Config.ProtectedData}" />
    internal class ProtectedDatas : Repository<ProtectedData>, IProtectedDatas
    {
        /// <summary>
        ///     The database
        /// </summary>
        private readonly IDatabase database;

        /// <summary>
        ///     The Data protector
        /// </summary>
        private readonly IDataProtector dataProtector;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ProtectedDatas" /> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="database">The database.</param>
        /// <param name="repositoryProvider">The repository provider.</param>
        /// <exception cref="T:System.ArgumentNullException">database</exception>
        public ProtectedDatas(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(
            context, repositoryProvider)
        {
            // Only the database is checked here; context and repositoryProvider go straight to the
            // base constructor.
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            this.database = database;
            // The protector is created here rather than injected, so every instance encrypts and
            // decrypts with its own DataProtector and the shared DataProtection.EntropyKey.
            dataProtector = new DataProtector();
        }

        /// <summary>
        /// Fills an existing ProtectedData from the current reader row: the ID is copied as is and
        /// the stored value is decrypted with the same entropy key and flag that MapProtectedValues
        /// uses to encrypt it.
        /// </summary>
        protected override void Map(IDataRecord record, ProtectedData protectedData)
        {
            protectedData.ID = database.ParseDataRowMember<string>(record[ProtectedDataSchema.ProtectedDataId.Name]);
            try
            {
                // Decryption must use the same entropy key and flag as the encryption in
                // MapProtectedValues, or it raises the CryptographicException handled below.
                protectedData.Value = dataProtector.UnprotectData(
                    database.ParseDataRowMember<string>(record[ProtectedDataSchema.Value.Name]),
                    DataProtection.EntropyKey, true);
            }
            catch (CryptographicException ex)
            {
                Context.Tracer.Debug("A CrytographicException has occured. Looks like ConfigDB was moved to another machine", ex, this);
                // The row is still returned with its ID and an empty value, so callers of Get and
                // GetId keep seeing the row and must handle an empty value.
                protectedData.Value = string.Empty;
            }
        }

        /// <summary>
        ///     Gets this instance.
        /// </summary>
        /// <returns>List of protected data objects</returns>
        public IEnumerable<ProtectedData> Get()
        {
            // Returns every row of the table, each decrypted by Map; an empty table gives an empty
            // list, not null.
            List<ProtectedData> data = new List<ProtectedData>();
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(ProtectedDataSchema.TableName);

            string query = queryBuilder.BuildQuery();

            // The command comes from the context, so it runs on whatever connection and
            // transaction the context holds; the using blocks dispose the reader before the
            // command.
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ProtectedData protectedData = new ProtectedData();
                        Map(reader, protectedData);
                        data.Add(protectedData);
                    }
                }
            }

            return data;
        }

        /// <summary>
        ///     Gets this instance.
        /// </summary>
        /// <param name="protectedDataId">The protected data identifier.</param>
        /// <returns>Protected data object</returns>
        /// <exception cref="ArgumentNullException">protectedDataId</exception>
        public ProtectedData GetValue(string protectedDataId)
        {
            // Both null and an empty string raise ArgumentNullException.
            if (string.IsNullOrEmpty(protectedDataId))
            {
                throw new ArgumentNullException(nameof(protectedDataId));
            }

            // This object is returned even when no row matches, keeping its default ID and Value;
            // Upsert relies on that ID being null or empty to detect a missing row.
            ProtectedData protectedData = new ProtectedData();
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(ProtectedDataSchema.TableName);
            queryBuilder.AddWhere(ProtectedDataSchema.ProtectedDataId.Name,
                Contracts.Data.Database.Enums.Comparison.Equals,
                protectedDataId, ComparisonMode.SqliteDefault);
            string query = queryBuilder.BuildQuery();

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    // If several rows share the ID, each one is mapped in turn onto the same
                    // object and the last one read wins.
                    while (reader.Read())
                    {
                        Map(reader, protectedData);
                    }
                }
            }

            return protectedData;
        }

        /// <summary>
        /// Reverse lookup from a plaintext value to its ID: every row is read and decrypted,
        /// because the stored ciphertext cannot be matched in SQL.
        /// </summary>
        public string GetId(string value)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(ProtectedDataSchema.TableName);

            string query = queryBuilder.BuildQuery();

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ProtectedData protectedData = new ProtectedData();
                        Map(reader, protectedData);
                        // String == compares the decrypted text ordinally. Rows that failed to
                        // decrypt have an empty value, so a search for "" returns the first such
                        // row.
                        if (protectedData.Value == value)
                        {
                            // Returns the first match in reader order and stops reading; later
                            // rows with the same value are never seen.
                            return protectedData.ID;
                        }
                    }
                }
            }

            // Null means no row decrypted to the given value.
            return null;
        }

        /// <summary>
        ///     Creates the specified protected data.
        /// </summary>
        /// <param name="protectedData">The protected data.</param>
        /// <param name="useExistingId">
        ///     True will not generate a new ID for the protected data. This is used to make sure other
        ///     foreign keys are protected.
        /// </param>
        /// <returns>The protected data identifier.</returns>
        /// <exception cref="ArgumentNullException">protectedData</exception>
        /// <exception cref="Exception">Failed to create ProtectedData</exception>
        public string Create(ProtectedData protectedData, bool useExistingId = false)
        {
            if (protectedData == null)
            {
                throw new ArgumentNullException(nameof(protectedData));
            }

            // Without useExistingId, any ID already on the object is overwritten with a fresh GUID
            // string, and the caller's object keeps that new ID.
            if (!useExistingId)
            {
                protectedData.ID = Guid.NewGuid().ToString();
            }
            else
            {
                // With useExistingId, the caller's ID is stored unchanged; Update and Upsert reach
                // an insert this way so the row keeps the ID that other records refer to.
                if (string.IsNullOrEmpty(protectedData.ID))
                {
                    throw new Exception("ProtectedData ID is null or empty");
                }
            }

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(ProtectedDataSchema.TableName);
            // The inserted value is the encrypted form produced by MapProtectedValues, never the
            // plaintext on the object.
            queryBuilder.Inserts = MapProtectedValues(protectedData);

            bool result;
            string query = queryBuilder.BuildQuery();

            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                // ExecuteNonQuery returns the affected-row count, which is formatted with the
                // invariant culture and parsed back as an int; that parse decides between the
                // success trace and the exception below. An error raised by the command itself
                // propagates from ExecuteNonQuery.
                result = int.TryParse(
                    cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int _);
            }

            if (result)
            {
                Context.Tracer.Debug($"Protected Data: {protectedData.ID} bas been created", this);
                return protectedData.ID;
            }

            Context.Tracer.Debug($"Failed to create Protected Data: {protectedData.ID} - Command Failed", this);
            throw new Exception("Failed to create ProtectedData");
        }

        /// <summary>
        ///     Updates the specified protected data.
        /// </summary>
        /// <param name="protectedData">The protected data.</param>
        /// <exception cref="ArgumentNullException">protectedData</exception>
        /// <exception cref="Exception">Failed to update ProtectedData</exception>
        public void Update(ProtectedData protectedData)
        {
            if (protectedData == null)
            {
                throw new ArgumentNullException(nameof(protectedData));
            }

            // A missing ID falls through to Create with useExistingId set, so an Update call can
            // insert a row, and an object with a null or empty ID ends in Create's exception.
            if (Exists(protectedData.ID))
            {
                IQueryBuilder queryBuilder = database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(ProtectedDataSchema.TableName);
                // The SET list also writes the ID column back with the same ID, alongside the
                // newly encrypted value.
                queryBuilder.Updates = MapProtectedValues(protectedData);
                queryBuilder.AddWhere(ProtectedDataSchema.ProtectedDataId.Name,
                    Contracts.Data.Database.Enums.Comparison.Equals,
                    protectedData.ID, ComparisonMode.SqliteDefault);

                bool result;
                string query = queryBuilder.BuildQuery();
                using (IDbCommand cmd = Context.CreateCommand())
                {
                    cmd.CommandText = query;
                    result = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int _);
                }

                if (!result)
                {
                    Context.Tracer.Debug($"Failed to update Protected Data: {protectedData.ID} - Command Failed",
                        this);
                    throw new Exception("Failed to update ProtectedData");
                }

                Context.Tracer.Debug($"Protected Data: {protectedData.ID} bas been updated", this);
            }
            else
            {
                // Create keeps the caller's ID here; the returned ID is discarded because it
                // equals protectedData.ID.
                Create(protectedData, true);
            }
        }

        /// <summary>
        ///     Exists the specified protected identifier.
        /// </summary>
        /// <param name="protectedId">The protected identifier.</param>
        /// <returns>Whether the protected data exists.</returns>
        public bool Exists(string protectedId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(ProtectedDataSchema.TableName);
            queryBuilder.AddWhere(ProtectedDataSchema.ProtectedDataId.Name,
                Contracts.Data.Database.Enums.Comparison.Equals,
                protectedId, ComparisonMode.SqliteDefault);
            // Existence is decided by whether the SELECT yields at least one row; the columns are
            // never read.
            string query = queryBuilder.BuildQuery("Exists");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Returning from inside the using blocks still disposes the reader and the
                        // command.
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        ///     Deletes the specified protected data identifier.
        /// </summary>
        /// <param name="protectedDataId">The protected data identifier.</param>
        /// <exception cref="ArgumentNullException">protectedDataId</exception>
        public void Delete(string protectedDataId)
        {
            // Deleting an ID with no matching row is not an error; the trace below is written
            // whether or not a row was removed.
            if (string.IsNullOrEmpty(protectedDataId))
            {
                throw new ArgumentNullException(nameof(protectedDataId));
            }

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(ProtectedDataSchema.TableName);
            queryBuilder.AddWhere(ProtectedDataSchema.ProtectedDataId.Name,
                Contracts.Data.Database.Enums.Comparison.Equals,
                protectedDataId, ComparisonMode.SqliteDefault);
            string query = queryBuilder.BuildQuery();

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                // The affected-row count is ignored, so this overload cannot tell a deletion from
                // a no-op.
                command.ExecuteNonQuery();
            }

            Context.Tracer.Debug($"Protected Data: {protectedDataId} bas been deleted", this);
        }

        /// <summary>
        ///     Deletes the specified protected data ids.
        /// </summary>
        /// <param name="protectedDataIds">The protected data ids.</param>
        public void Delete(IEnumerable<string> protectedDataIds)
        {
            string[] ids;
            // An array is used as is; any other sequence is copied once with ToArray so it is not
            // enumerated twice (once for the query, once for the traces). A null argument makes
            // ToArray throw ArgumentNullException.
            if (protectedDataIds is string[] idArray)
                ids = idArray;
            else
                ids = protectedDataIds.ToArray();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(ProtectedDataSchema.TableName);
            // Each ID is wrapped in single quotes and joined with commas to form the IN list; for
            // example ["a", "b"] becomes 'a','b'.
            queryBuilder.AddWhere(ProtectedDataSchema.ProtectedDataId.Name,
                Contracts.Data.Database.Enums.Comparison.In,
                string.Join(",", ids.Select(s => "'" + s + "'").ToArray()), ComparisonMode.SqliteDefault);
            string query = queryBuilder.BuildQuery();

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                command.ExecuteNonQuery();
            }

            // One trace line is written per requested ID, not per row actually removed.
            foreach (string id in ids)
            {
                Context.Tracer.Debug($"Protected Data: {id} bas been deleted", this);
            }
        }

        /// <summary>
        /// Builds the column-to-value map shared by inserts and updates; the value is encrypted
        /// here so that every write path stores ciphertext that Map can decrypt.
        /// </summary>
        private Dictionary<string, object> MapProtectedValues(ProtectedData protectedData)
        {
            return new Dictionary<string, object>
            {
                {ProtectedDataSchema.ProtectedDataId.Name, protectedData.ID},
                {
                    ProtectedDataSchema.Value.Name,
                    dataProtector.ProtectData(protectedData.Value, DataProtection.EntropyKey,
                        true)
                }
            };
        }

        /// <summary>
        ///     Upserts the specified protected data.
        /// </summary>
        /// <param name="protectedData">The protected data.</param>
        /// <exception cref="ArgumentNullException">protectedData</exception>
        /// <exception cref="Exception">Failed to upsert</exception>
        public void Upsert(ProtectedData protectedData)
        {
            if (protectedData == null)
            {
                throw new ArgumentNullException(nameof(protectedData));
            }

            // GetValue reads and decrypts the existing row only to test its ID; it throws
            // ArgumentNullException when protectedData.ID is null or empty, so Upsert needs an ID
            // and never generates one.
            bool rowExists = !string.IsNullOrEmpty(GetValue(protectedData.ID).ID);

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.SelectFromTable(ProtectedDataSchema.TableName);

            // The table is set before QueryType in this method, whereas the other methods set
            // QueryType first.
            if (rowExists)
            {
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.Updates = MapProtectedValues(protectedData);
                queryBuilder.AddWhere(ProtectedDataSchema.ProtectedDataId.Name,
                    Contracts.Data.Database.Enums.Comparison.Equals,
                    protectedData.ID, ComparisonMode.SqliteDefault);
            }
            else
            {
                // A missing row is inserted under the caller's ID, matching Create with
                // useExistingId.
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.Inserts = MapProtectedValues(protectedData);
            }

            bool result;
            // BuildQuery receives "Upsert" here, as Exists passes "Exists"; the other methods call
            // it with no argument.
            string query = queryBuilder.BuildQuery("Upsert");

            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                result = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int _);
            }

            // The outcome comes from the same affected-row parse as in Create and Update; nothing
            // is traced on success.
            if (!result)
            {
                Context.Tracer.Debug($"Protected data could not be upserted", this);
                throw new Exception($"Protected data could not be upserted");
            }
        }
    }
}
