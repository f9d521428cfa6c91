/*
 * Stores master encryption key rows whose Key column holds the id of a ProtectedData entry rather
 * than the key itself. The IProtectedDatas repository from RepositoryProvider turns a password
 * into that id and turns an id back into the stored value. Map resolves the id, so the entities
 * from Get and GetAllAvailableKeys carry the resolved key. Upsert first refreshes the timestamps
 * of an existing row for the password and inserts a new row only when none was updated, and Get
 * treats the row with the latest InsertedOn as current. LastUsed and InsertedOn are written as UTC
 * tick counts in invariant-culture strings, and DeleteStaleKeys compares LastUsed against a
 * threshold before deleting old rows together with their protected data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using MasterEncryptionKey = Lannoto.Providers.Config.Helpers.Schema.MasterEncryptionKey;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Provides Data Access for MasterEncryptionKeys
    /// </summary>
    public class MasterEncryptionKeys : Repository<Lannoto.Contracts.Data.Config.MasterEncryptionKey>, IMasterEncryptionKeys, IMasterEncryptionKeysRead
    {
        /// <summary>
        /// Supplies the query builder and value parsing used by every method; the constructor
        /// rejects null.
        /// </summary>
        private readonly IDatabase database;

        #region Ctor
        /// <summary>
        /// MasterEncryptionKey Constructor
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if the passed in Database is Null</exception>
        /// <param name="context">The Database Context associated to this Repository</param>
        /// <param name="database">The Database Provider associated withthis Repository</param>
        /// <param name="repositoryProvider">The Repository Provider</param>
        public MasterEncryptionKeys(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            this.database = database;
        }
        #endregion
        #region Abstract Methods
        /// <summary>
        /// Maps from the record to the specified MasterEncryptionKey
        /// </summary>
        /// <param name="record">The Data Record to use for mapping </param>
        /// <param name="entity">The entity to map to</param>
        protected override void Map(IDataRecord record, Lannoto.Contracts.Data.Config.MasterEncryptionKey entity)
        {
            // Key first gets the raw column value, which is the ProtectedData id; MapEncryptionKey
            // then replaces it with the resolved value when that id is not empty.
            entity.ID = database.ParseDataRowMember<string>(record[MasterEncryptionKey.MasterEncryptionKeyId.Name]);
            entity.Key = database.ParseDataRowMember<string>(record[MasterEncryptionKey.Key.Name]);
            MapEncryptionKey(record, entity);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Reads only the key id column, so it works on the single-column reader in
        /// DeleteStaleKeys.
        /// </summary>
        private string GetKeyId(IDataRecord record)
        {
            var masterEncryptionKeyId = database.ParseDataRowMember<string>(record[MasterEncryptionKey.MasterEncryptionKeyId.Name]);
            return masterEncryptionKeyId;
        }

        private void MapEncryptionKey(IDataRecord record, Lannoto.Contracts.Data.Config.MasterEncryptionKey masterEncryptionKey)
        {
            var encryptionKeyProtected = database.ParseDataRowMember<string>(record[MasterEncryptionKey.Key.Name]);
            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();
            // The repository is fetched before this check; a null or empty id skips the lookup and
            // leaves Key as Map set it.
            if (string.IsNullOrEmpty(encryptionKeyProtected)) return;
            masterEncryptionKey.Key = protectedDatas.GetValue(encryptionKeyProtected).Value;
        }

        /// <summary>
        /// Changes the LastUsed
        /// </summary>
        /// <param name="password">Master Encryption Password</param>
        public void UpdateLastUsed(string password)
        {
            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();
            // The password is looked up by value to get its ProtectedData id, because the Key
            // column stores that id.
            var id = protectedDatas.GetId(password);
            var query = database.GetQueryBuilder();

            query.QueryType = QueryType.Update;
            query.SelectFromTable(MasterEncryptionKey.TableName);
            // The timestamp is the UTC tick count as an invariant-culture string, the same form
            // the insert and upsert paths write and DeleteStaleKeys compares.
            query.Updates.Add(MasterEncryptionKey.LastUsed.Name, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            query.AddWhere(MasterEncryptionKey.Key.Name, Comparison.Equals, id);

            string queryString = query.BuildQuery("UpdateLastUsed");
            bool isUpdateSuccessful;
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                isUpdateSuccessful = command.ExecuteNonQuery() > 0;
            }

            // No matching row means failure: it is traced and then raised with code 060.
            if (isUpdateSuccessful)
            {
                Context.Tracer.Debug("Master Encryption Key has been updated", this);
            }
            else
            {
                Context.Tracer.Debug("Failed to update Master Encryption Key - Command Failed", this);
                throw new Exception("ALTERR_CONFIGREPOS_060");
            }
        }

        /// <summary>
        /// Gets the MasterEncryptionKey. 
        /// </summary>
        /// <returns>An object of type MasterEncryptionKey</returns>
        public Lannoto.Contracts.Data.Config.MasterEncryptionKey Get()
        {
            // If the table is empty, the loop never runs and an entity with no properties set is
            // returned rather than null.
            var result = new Lannoto.Contracts.Data.Config.MasterEncryptionKey();
        
            var query = database.GetQueryBuilder();

            query.QueryType = QueryType.Select;
            query.SelectAllColumns();
            query.SelectFromTable(MasterEncryptionKey.TableName);
            // Sorting by newest InsertedOn and keeping one record makes the most recently inserted
            // or upserted key the current one.
            query.AddOrderBy(MasterEncryptionKey.InsertedOn.Name, Sorting.Descending);
            query.LimitRecords = 1;

            string queryString = query.BuildQuery("Get");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Map(reader, result);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a generic list having all the available keys
        /// </summary>
        /// <returns> A generic List of string having keys</returns>
        public List<string> GetAllAvailableKeys()
        {
            // One entity is reused for every row; each Map call assigns a new Key string, so the
            // strings already added to the list do not change.
            var encryptionretrieved = new Lannoto.Contracts.Data.Config.MasterEncryptionKey();
            var keys = new List<string>();

            var query = database.GetQueryBuilder();

            query.QueryType = QueryType.Select;
            query.SelectAllColumns();
            query.SelectFromTable(MasterEncryptionKey.TableName);

            string queryString = query.BuildQuery("GetAllAvailableKeys");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Map(reader, encryptionretrieved);
                        keys.Add(encryptionretrieved.Key);
                    }
                }
            }
            return keys;
        }
        /// <summary>
        /// Refreshes or adds the key row for the password and throws code 060 when neither the
        /// update nor the insert affected a row; the trace names which of the two succeeded.
        /// </summary>
        public void Upsert(string password)
        {
            if (TryUpsert(password, out var upsertResult))
            {
                Context.Tracer.Debug($"Upserted master encryption key ({upsertResult})", this);
            }
            else
            {
                Context.Tracer.Debug("Could not upsert master encryption key - Command Failed", this);
                throw new Exception("ALTERR_CONFIGREPOS_060");
            }
        }

        /// <summary>
        /// The update is tried first so that an existing password keeps its row and only gets fresh
        /// timestamps; Select is returned only to mark that neither path worked.
        /// </summary>
        private bool TryUpsert(string password, out QueryType upsertResult)
        {
            if (TryUpdateMasterEncryptionKey(password))
            {
                upsertResult = QueryType.Update;
                return true;
            }

            if (TryInsertMasterEncryptionKey(password))
            {
                upsertResult = QueryType.Insert;
                return true;
            }

            upsertResult = QueryType.Select;
            return false;
        }

        /// <summary>
        /// Refreshes the timestamps of the Master Encryption key stored for the password, if there is one.
        /// </summary>
        private bool TryUpdateMasterEncryptionKey(string password)
        {
            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();
            var protectedKeyId = protectedDatas.GetId(password);
            // A password with no ProtectedData entry cannot have a key row, so the update is
            // skipped and the caller goes on to the insert.
            if (protectedKeyId == null) return false;
            return TryUpdateLastUsedAndInsertedOn(protectedKeyId);
        }

        private bool TryUpdateLastUsedAndInsertedOn(string protectedKeyId)
        {
            var now = DateTime.UtcNow;

            var query = database.GetQueryBuilder();
            query.QueryType = QueryType.Update;
            query.SelectFromTable(MasterEncryptionKey.TableName);
            query.Updates.Add(MasterEncryptionKey.LastUsed.Name, now.Ticks.ToString(CultureInfo.InvariantCulture));
            // InsertedOn is also moved to now, which makes this row the one Get returns as
            // current.
            query.Updates.Add(MasterEncryptionKey.InsertedOn.Name, now.Ticks.ToString(CultureInfo.InvariantCulture));
            query.AddWhere(MasterEncryptionKey.Key.Name, Comparison.Equals, protectedKeyId);

            var queryString = query.BuildQuery("TryUpdateLastUsedAndInsertedOn");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                return command.ExecuteNonQuery() > 0;
            }
        }

        private string GetOrInsertProtectedData(string password)
        {
            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();
            var encryptionKeyProtectedId = protectedDatas.GetId(password);

            // Reuses an existing ProtectedData id for the password and creates an entry only when
            // GetId returns null; this covers an entry that exists while no key row refers to it.
            return encryptionKeyProtectedId ?? InsertProtectedData(password);
        }

        private string InsertProtectedData(string password)
        {
            var protectedData = new ProtectedData
            {
                Value = password
            };

            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();

            // The value returned by Create is used as the new entry's id and stored in the key
            // row's Key column.
            return protectedDatas.Create(protectedData);
        }

        private bool TryInsertMasterEncryptionKey(string password)
        {
            var protectedKeyId = GetOrInsertProtectedData(password);

            var now = DateTime.UtcNow;

            var query = database.GetQueryBuilder();
            query.QueryType = QueryType.Insert;
            query.SelectFromTable(MasterEncryptionKey.TableName);
            // The row gets a new GUID as its own id while Key points at the ProtectedData id; both
            // timestamps come from the same now value.
            query.Inserts = new Dictionary<string, object>
                            {
                                {MasterEncryptionKey.MasterEncryptionKeyId.Name, Guid.NewGuid().ToString()},
                                {MasterEncryptionKey.Key.Name, protectedKeyId},
                                {MasterEncryptionKey.LastUsed.Name, now.Ticks.ToString(CultureInfo.InvariantCulture)},
                                {MasterEncryptionKey.InsertedOn.Name, now.Ticks.ToString(CultureInfo.InvariantCulture)}
                            };

            var queryString = query.BuildQuery("TryInsertMasterEncryptionKey");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Remove stale master encryption keys.
        /// </summary>
        public void DeleteStaleKeys(TimeSpan retentionPeriod)
        {
            var now = DateTime.UtcNow;
            // For a 30-day retention the threshold is now minus 25,920,000,000,000 ticks (30 ×
            // 864,000,000,000), written as an invariant-culture string like the stored LastUsed
            // values.
            var thresholdTimestamp = now.Add(retentionPeriod.Negate()).Ticks.ToString(CultureInfo.InvariantCulture);

            // The current key, as chosen by Get, is excluded below, so that key is kept even when
            // its LastUsed is older than the threshold.
            var currentMek = Get();

            var query = database.GetQueryBuilder();

            query.QueryType = QueryType.Select;
            query.SelectColumn(MasterEncryptionKey.MasterEncryptionKeyId.Name);
            query.SelectFromTable(MasterEncryptionKey.TableName);
            query.AddWhere(MasterEncryptionKey.LastUsed.Name, Comparison.LessThan, thresholdTimestamp);
            query.AddWhere(MasterEncryptionKey.MasterEncryptionKeyId.Name, Comparison.NotEquals, currentMek.ID);

            string queryString = query.BuildQuery("DeleteStaleKeys");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each id goes through Delete, which also removes that key's ProtectedData
                        // entry.
                        Delete(GetKeyId(reader));
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a Master Encryption Key.
        /// </summary>
        /// <param name="masterEncryptionKeyId">MasterEncryptionKeys to be deleted</param>
        public void Delete(string masterEncryptionKeyId)
        {
            // Null and empty ids both raise ArgumentNullException.
            if (String.IsNullOrEmpty(masterEncryptionKeyId))
            {
                throw new ArgumentNullException("masterEncryptionKeyId");
            }

            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();
            // The protected entry id is read while the key row still exists, because the row is
            // where that id is kept; the entry is removed first and the key row after it.
            var encryptionKeyProtected = GetEncryptionKeyProtected(masterEncryptionKeyId);

            var protectedData = new ProtectedData { ID = encryptionKeyProtected };
            protectedDatas.Delete(protectedData.ID);

            var query = database.GetQueryBuilder();

            query.QueryType = QueryType.Delete;
            query.SelectFromTable(MasterEncryptionKey.TableName);
            query.AddWhere(MasterEncryptionKey.MasterEncryptionKeyId.Name, Comparison.Equals, masterEncryptionKeyId);

            string queryString = query.BuildQuery("Delete");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                // The affected count is not checked, and the trace below is written whether or not
                // a row was removed.
                command.ExecuteNonQuery();
            }

            Context.Tracer.Debug("Master Encryption Key has been deleted", this);
        }

        private string GetEncryptionKeyProtected(string masterEncryptionKeyId)
        {
            var query = database.GetQueryBuilder();

            query.QueryType = QueryType.Select;
            query.SelectColumn(MasterEncryptionKey.Key.Name);
            query.SelectFromTable(MasterEncryptionKey.TableName);
            query.AddWhere(MasterEncryptionKey.MasterEncryptionKeyId.Name, Comparison.Equals, masterEncryptionKeyId);

            string queryString = query.BuildQuery("GetEncryptionKeyProtected");
            string result;

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                // ExecuteScalar returns the first column of the first row, here the Key value; it
                // returns null when no row matches and ToString then throws, so the id must exist.
                result = command.ExecuteScalar().ToString();
            }
            return result;
        }
        #endregion
    }
}
