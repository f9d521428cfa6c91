/*
 * Keeps values in the protected data table with the Value column encrypted: MapProtectedValues
 * passes each value through a DataProtector with DataProtection.EntropyKey before Insert or
 * Update, and Map reverses that for every row read. Reads and writes follow one pattern, a fresh
 * query builder, a built SQL string and a command from the base Context, each disposed at the end
 * of its using block. GetId finds an ID by decrypting candidate rows and comparing plaintext in
 * memory. Create can generate a GUID ID or keep the caller's, and batch Delete removes all IDs
 * with one IN query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Base.Security;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Providers.Config.Helpers;
using Schema = Lannoto.Providers.Config.Helpers.Schema;

namespace Lannoto.Providers.Config.Repositories
{
    internal class ProtectedDatas : Repository<ProtectedData>, IProtectedDatas
    {
        private readonly IDatabase database;
        /// <summary>
        /// Created by the constructor rather than injected; the same instance encrypts in
        /// MapProtectedValues and decrypts in Map, both with DataProtection.EntropyKey.
        /// </summary>
        private readonly IDataProtector dataProtector;

        public ProtectedDatas(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
        {
            if (database == null)
                throw new ArgumentNullException("database");
            this.database = database;
            dataProtector = new DataProtector();
        }

        protected override void Map(System.Data.IDataRecord record, ProtectedData protectedData)
        {
            protectedData.ID = database.ParseDataRowMember<string>(record[Schema.ProtectedData.ProtectedDataId.Name]);
            // A value that cannot be decrypted does not abort the read: the ID is kept, Value
            // becomes an empty string and only a debug trace records the exception, so Get,
            // GetValue and GetId return such an entry with no value.
            try
            {
                protectedData.Value = dataProtector.UnprotectData(database.ParseDataRowMember<string>(record[Schema.ProtectedData.Value.Name]),
                    DataProtection.EntropyKey, true);
            }
            catch (System.Security.Cryptography.CryptographicException cryptographicException)
            {
                Context.Tracer.Debug("A CrytographicException has occured. Looks like ConfigDB was moved to another machine",
                    cryptographicException, "Map");
                protectedData.Value = string.Empty;
            }
        }

        /// <summary>
        /// Returns all rows decrypted into a list completed before the reader closes; an empty
        /// table yields an empty list.
        /// </summary>
        public IEnumerable<ProtectedData> Get()
        {
            List<ProtectedData> protectedDatas = new List<ProtectedData>();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.ProtectedData.TableName);

            string query = queryBuilder.BuildQuery("Get");

            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (System.Data.IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ProtectedData protectedData = new ProtectedData();
                        Map(reader, protectedData);
                        protectedDatas.Add(protectedData);
                    }
                }
            }
            return protectedDatas;
        }

        /// <summary>
        /// A missing ID leaves the returned entity at its defaults; with several matching rows Map
        /// runs for each and the last one wins.
        /// </summary>
        public ProtectedData GetValue(string protectedDataId)
        {

            ProtectedData protectedData = new ProtectedData();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.ProtectedData.TableName);

            queryBuilder.AddWhere(Schema.ProtectedData.ProtectedDataId.Name, Comparison.Equals, protectedDataId);

            string query = queryBuilder.BuildQuery("GetValue");

            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (System.Data.IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Map(reader, protectedData);
                    }
                }
            }
            return protectedData;
        }

        /// <summary>
        /// Returns the ID of the first row whose decrypted Value equals the argument under ordinal
        /// string comparison, or null if none does.
        /// </summary>
        public string GetId(string value)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.ProtectedData.TableName);
            // The inner join matches the master encryption key table's Key column to
            // ProtectedDataId, limiting candidates to protected data rows that have a matching key
            // entry.
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.MasterEncryptionKey.TableName, Schema.MasterEncryptionKey.Key.Name, Comparison.Equals, Schema.ProtectedData.TableName, Schema.ProtectedData.ProtectedDataId.Name, ComparisonMode.SqliteDefault);

            string query = queryBuilder.BuildQuery("GetId");

            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (System.Data.IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ProtectedData protectedData = new ProtectedData();
                        // Each candidate is decrypted in turn, so cost grows with the joined row
                        // count; returning from inside the using blocks still disposes the reader
                        // and command.
                        Map(reader, protectedData);
                        if (protectedData.Value == value)
                        {
                            return protectedData.ID;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// When useExistingId is false the entity's ID is overwritten with a new GUID string,
        /// changing the caller's object; when true the existing ID must be non-empty or error 093
        /// is thrown.
        /// </summary>
        public string Create(ProtectedData protectedData, bool useExistingId = false)
        {
            if (!useExistingId)
            {
                protectedData.ID = Guid.NewGuid().ToString();
            }
            else if (string.IsNullOrEmpty(protectedData.ID))
            {
                throw new Exception("ALTERR_CONFIGREPOS_093");
            }

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.ProtectedData.TableName);
            // MapProtectedValues encrypts Value here, so the insert writes only the protected
            // form.
            queryBuilder.Inserts = MapProtectedValues(protectedData);

            bool conversion;
            string query = queryBuilder.BuildQuery("Create");
            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                int result;
                // The parse succeeds for any int's invariant string, so the success branch is
                // taken whenever ExecuteNonQuery returns; the row count is not inspected.
                conversion = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out result);
            }

            if (conversion)
            {
                Context.Tracer.Debug($"Protected Data: {protectedData.ID} bas been created", this, "Create");
                return protectedData.ID;
            }
            else
            {
                Context.Tracer.Debug($"Failed to create Protected Data: {protectedData.ID} - Command Failed", this, "Create");
                throw new Exception("ALTERR_CONFIGREPOS_067");
            }
        }

        /// <summary>
        /// Re-encrypts Value and rewrites the row matching the entity's ID; an ID with no row goes
        /// undetected because the count is not compared.
        /// </summary>
        public void Update(ProtectedData protectedData)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.ProtectedData.TableName);
            queryBuilder.Updates = MapProtectedValues(protectedData);
            queryBuilder.AddWhere(Schema.ProtectedData.ProtectedDataId.Name, Comparison.Equals, protectedData.ID);

            bool conversion;
            string query = queryBuilder.BuildQuery("Update");
            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                int result;
                conversion = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out result);
            }

            if (conversion)
            {
                Context.Tracer.Debug($"Protected Data: {protectedData.ID} bas been updated", this, "Update");
            }
            else
            {
                Context.Tracer.Debug($"Failed to update Protected Data: {protectedData.ID} - Command Failed", this, "Update");
                throw new Exception("ALTERR_CONFIGREPOS_068");
            }
        }

        /// <summary>
        /// Null or empty IDs are rejected before SQL is built; a missing ID deletes nothing and is
        /// not reported.
        /// </summary>
        public void Delete(string protectedDataId)
        {
            if (String.IsNullOrEmpty(protectedDataId))
                throw new ArgumentNullException("protectedDataId");

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.ProtectedData.TableName);
            queryBuilder.AddWhere(Schema.ProtectedData.ProtectedDataId.Name, Comparison.Equals, protectedDataId);

            string query = queryBuilder.BuildQuery("Delete");

            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }

            Context.Tracer.Debug($"Protected Data: {protectedDataId} bas been deleted", this, "Delete");
        }

        /// <summary>
        /// Deletes all given IDs in one statement instead of calling the single Delete, so null and
        /// empty IDs are not rejected here.
        /// </summary>
        public void Delete(IEnumerable<string> protectedDataIds)
        {
            // Materialises the sequence once because it is enumerated twice, for the IN list and
            // for the trace loop.
            string[] protectedDataIdsArray = protectedDataIds as string[] ?? protectedDataIds.ToArray();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.ProtectedData.TableName);
            // Each ID is wrapped in single quotes with embedded quotes doubled and null turned
            // into an empty string; for IDs a and b'c the IN value is 'a','b''c'.
            queryBuilder.AddWhere(Schema.ProtectedData.ProtectedDataId.Name, Comparison.In, String.Join(",", protectedDataIdsArray.Select(s => "'" + (s ?? string.Empty).Replace("'", "''") + "'").ToArray()));

            string query = queryBuilder.BuildQuery("Delete");

            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }

            // One trace line per requested ID, logged whether or not that row existed.
            foreach (string protectedDataId in protectedDataIdsArray)
            {
                Context.Tracer.Debug($"Protected Data: {protectedDataId} bas been deleted", this, "Delete");
            }

        }

        /// <summary>
        /// Used for both Insert and Update; the Value entry holds text encrypted with the same
        /// entropy key Map uses to decrypt.
        /// </summary>
        private Dictionary<string, object> MapProtectedValues(ProtectedData protectedData)
        {
            return new Dictionary<string, object>
            {
                {Schema.ProtectedData.ProtectedDataId.Name, protectedData.ID},
                {Schema.ProtectedData.Value.Name, dataProtector.ProtectData(protectedData.Value, DataProtection.EntropyKey, true)}
            };
        }

        /// <summary>
        /// Always throws NotSupportedException; callers must choose Create or Update.
        /// </summary>
        public void Upsert(ProtectedData protectedData)
        {
            throw new NotSupportedException();
        }
    }
}
