/*
 * Stores and loads user records in a SQL user table whose rows point at a credential row by
 * foreign key, building queries through the database's query builder and running them on commands
 * from the shared context. Every read inner-joins the credential table and maps the user columns
 * with Map. It then reads the credential type column and lets a type-specific mapper replace
 * Credentials with one whose password is looked up through the protected-data repository. Writes
 * touch the credential first, through the credential repository, and then the user row. Deletion
 * looks the user up first to learn which credential to remove. Insert and update share one column
 * map, which writes LastUsed as text in the same format that Map parses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using CredentialTypes = Lannoto.Vmb.SharedContracts.Data.Config.CredentialTypes;
using LannotoUser = Lannoto.Providers.Config.Helpers.Schema.LannotoUser;
using LannotoUserEntity = Lannoto.Contracts.Data.Config.LannotoUser;
using Credential = Lannoto.Providers.Config.Helpers.Schema.Credential;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Repository for user entities that asks RepositoryProvider for the credential and
    /// protected-data repositories on each call instead of holding them, so it depends only on the
    /// context, the database and the provider.
    /// </summary>
    public class LannotoUsers : Repository<LannotoUserEntity>, ILannotoUsers
    {
        /// <summary>
        /// Supplies the query builder and the row-value parser; the commands that run the queries
        /// come from the base class Context instead.
        /// </summary>
        private readonly IDatabase database;

        public LannotoUsers(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            // Fails at construction so no later query or mapping can reach a null database;
            // context and repositoryProvider are left to the base constructor.
            if (database == null) throw new ArgumentNullException("database");
            this.database = database;
        }

        #region mapping

        /// <summary>
        /// Called by every read method once per joined row; it copies the user's ID, host and
        /// last-used time into the given entity.
        /// </summary>
        protected override void Map(IDataRecord record, LannotoUserEntity entity)
        {
            entity.ID = database.ParseDataRowMember<string>(record[LannotoUser.LannotoUserId.Name]);
            entity.HostIdOrLocalhost = database.ParseDataRowMember<string>(record[LannotoUser.HostIdOrLocalhost.Name]);
            // LastUsed is stored as text in the fixed "yyyy-MM-dd HH-mm-ss" form written by
            // MapLannotoUserValues, with dashes rather than colons in the time; e.g. 2:05:09 PM on
            // the third of March 2021 is "2021-03-03 14-05-09". Changing either side alone makes
            // ParseExact throw a FormatException when the row is read.
            entity.LastUsed = DateTime.ParseExact(database.ParseDataRowMember<string>(record[LannotoUser.LastUsed.Name]), "yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
            // The credential columns are copied here only when Credentials is already set on the
            // entity, and the type already held there picks the shape. An entity with null
            // Credentials keeps it null here, and the callers' type-specific mappers fill it
            // afterwards. Because those mappers run after Map, their result, with the password
            // looked up, is what the entity ends up with.
            if (entity.Credentials == null) return;
            switch (entity.Credentials.CredentialType)
            {
                case CredentialTypes.UserAccount:
                    entity.Credentials = new UserAccountCredential(database.ParseDataRowMember<string>(record[Credential.CredentialId.Name]), database.ParseDataRowMember<string>(record[Credential.Username.Name]), database.ParseDataRowMember<string>(record[Credential.Password.Name]));
                    break;

                case CredentialTypes.Network:
                    entity.Credentials = new NetworkCredential(database.ParseDataRowMember<string>(record[Credential.CredentialId.Name]), database.ParseDataRowMember<string>(record[Credential.Username.Name]), database.ParseDataRowMember<string>(record[Credential.Password.Name]), database.ParseDataRowMember<string>(record[Credential.Domain.Name]));
                    break;
            }
        }

        protected void MapUserAccountCredentials(IDataRecord record, LannotoUserEntity lannotoUser)
        {
            // The password column's text is handed to the protected-data repository, and the
            // returned Value becomes the password. An empty or null column skips the lookup and
            // leaves the password as an empty string, so a credential without a stored password
            // still maps.
            var protectedData = RepositoryProvider.GetRepository<IProtectedDatas>();
            var password = string.Empty;

            var pwField = database.ParseDataRowMember<string>(record[Credential.Password.Name]);
            if (!string.IsNullOrEmpty(pwField))
                password = protectedData.GetValue(pwField).Value;

            lannotoUser.Credentials = new UserAccountCredential(database.ParseDataRowMember<string>(record[Credential.CredentialId.Name]), database.ParseDataRowMember<string>(record[Credential.Username.Name]), password);
        }

        protected void MapNetworkCredential(IDataRecord record, LannotoUserEntity lannotoUser)
        {
            // Same password lookup as MapUserAccountCredentials; the domain is read straight from
            // the row, and only the password goes through the protected-data repository.
            var protectedData = RepositoryProvider.GetRepository<IProtectedDatas>();
            var password = string.Empty;

            var pwField = database.ParseDataRowMember<string>(record[Credential.Password.Name]);
            if (!string.IsNullOrEmpty(pwField))
                password = protectedData.GetValue(pwField).Value;

            lannotoUser.Credentials = new NetworkCredential(database.ParseDataRowMember<string>(record[Credential.CredentialId.Name]), database.ParseDataRowMember<string>(record[Credential.Username.Name]), password, database.ParseDataRowMember<string>(record[Credential.Domain.Name]));
        }

        #endregion mapping

        #region CRUD

        #region Get

        /// <summary>
        /// One entity is reused for every returned row, so if several rows match, the last one
        /// wins. If none match, a fresh entity with no ID is returned rather than null. The inner
        /// join also hides a user whose credential row is missing.
        /// </summary>
        public LannotoUserEntity Get(string id)
        {
            var lannotoUser = new LannotoUserEntity();

            var qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;
            qb.SelectAllColumns();
            qb.SelectFromTable(LannotoUser.TableName);

            qb.AddJoin(JoinType.InnerJoin,
                Credential.TableName,
                Credential.CredentialId.Name,
                Comparison.Equals,
                LannotoUser.TableName,
                LannotoUser.CredentialFk.Name,
                ComparisonMode.SqliteDefault);

            qb.AddWhere(LannotoUser.LannotoUserId.Name, Comparison.Equals, id);

            // The string passed to BuildQuery names the query. The command and its reader are
            // disposed by the using blocks even when mapping throws.
            var query = qb.BuildQuery("Get");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Map(reader, lannotoUser);

                        // An empty type column skips credential mapping. Otherwise Enum.Parse
                        // ignores case, so "network" and "Network" both match. Text that names no
                        // CredentialTypes member throws ArgumentException and aborts the whole
                        // read. A valid member other than the two handled leaves whatever Map set.
                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Credential.Type.Name])))
                            switch (
                                (CredentialTypes)
                                    Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Credential.Type.Name]), true))
                            {
                                case CredentialTypes.UserAccount:
                                    MapUserAccountCredentials(reader, lannotoUser);
                                    break;

                                case CredentialTypes.Network:
                                    MapNetworkCredential(reader, lannotoUser);
                                    break;
                            }
                    }
                }
            }

            return lannotoUser;
        }

        /// <summary>
        /// Returns every user that has a credential row, ordered by the credential's username.
        /// Descending is the default, so with usernames "ann" and "bob" the list starts with "bob".
        /// </summary>
        public IEnumerable<LannotoUserEntity> Get(bool descendingByName = true)
        {
            var lannotoUsers = new List<LannotoUserEntity>();

            var qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;
            qb.SelectAllColumns();
            qb.SelectFromTable(LannotoUser.TableName);
            qb.AddJoin(JoinType.InnerJoin,
                Credential.TableName,
                Credential.CredentialId.Name,
                Comparison.Equals,
                LannotoUser.TableName,
                LannotoUser.CredentialFk.Name,
                ComparisonMode.SqliteDefault);

            qb.AddOrderBy(Credential.Username.Name, descendingByName ? Sorting.Descending : Sorting.Ascending);

            var query = qb.BuildQuery("Get");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A new entity per row, unlike Get(id), so each joined row becomes its own
                        // list item.
                        var lannotoUser = new LannotoUserEntity();

                        Map(reader, lannotoUser);

                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Credential.Type.Name])))
                            switch (
                                (CredentialTypes)
                                    Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Credential.Type.Name]), true))
                            {
                                case CredentialTypes.UserAccount:
                                    MapUserAccountCredentials(reader, lannotoUser);
                                    break;

                                case CredentialTypes.Network:
                                    MapNetworkCredential(reader, lannotoUser);
                                    break;
                            }

                        lannotoUsers.Add(lannotoUser);
                    }
                }
            }

            return lannotoUsers;
        }

        /// <summary>
        /// Matches the host column exactly. LastUsed is stored as zero-padded, fixed-width text
        /// with the largest unit first, so ordering by the text matches ordering by time. For
        /// example, "2021-03-03 14-05-09" sorts after "2021-02-28 23-59-59" both as text and as a
        /// date. The default puts the most recently used user first.
        /// </summary>
        public IEnumerable<LannotoUserEntity> GetByHostIdOrLocalhost(string hostIdOrLocalhost, bool latestAccessedFirst = true)
        {
            var lannotoUsers = new List<LannotoUserEntity>();

            var qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;
            qb.SelectAllColumns();
            qb.SelectFromTable(LannotoUser.TableName);
            qb.AddJoin(JoinType.InnerJoin,
                Credential.TableName,
                Credential.CredentialId.Name,
                Comparison.Equals,
                LannotoUser.TableName,
                LannotoUser.CredentialFk.Name,
                ComparisonMode.SqliteDefault);

            qb.AddWhere(LannotoUser.HostIdOrLocalhost.Name, Comparison.Equals, hostIdOrLocalhost);
            qb.AddOrderBy(LannotoUser.LastUsed.Name, latestAccessedFirst ? Sorting.Descending : Sorting.Ascending);

            var query = qb.BuildQuery("GetByHostIdOrLocalhost");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var lannotoUser = new LannotoUserEntity();

                        Map(reader, lannotoUser);

                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Credential.Type.Name])))
                            switch (
                                (CredentialTypes)
                                    Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Credential.Type.Name]), true))
                            {
                                case CredentialTypes.UserAccount:
                                    MapUserAccountCredentials(reader, lannotoUser);
                                    break;

                                case CredentialTypes.Network:
                                    MapNetworkCredential(reader, lannotoUser);
                                    break;
                            }

                        lannotoUsers.Add(lannotoUser);
                    }
                }
            }

            return lannotoUsers;
        }

        /// <summary>
        /// Filters on the user's foreign key column, so every user pointing at the given credential
        /// is returned, and an ID that no user references gives an empty list.
        /// </summary>
        public IEnumerable<LannotoUserEntity> GetByCredentialId(string credentialId)
        {
            var lannotoUsers = new List<LannotoUserEntity>();

            var qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;
            qb.SelectAllColumns();
            qb.SelectFromTable(LannotoUser.TableName);
            qb.AddJoin(JoinType.InnerJoin,
                Credential.TableName,
                Credential.CredentialId.Name,
                Comparison.Equals,
                LannotoUser.TableName,
                LannotoUser.CredentialFk.Name,
                ComparisonMode.SqliteDefault);


            qb.AddWhere(LannotoUser.CredentialFk.Name, Comparison.Equals, credentialId);

            var query = qb.BuildQuery("GetByCredentialId");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var lannotoUser = new LannotoUserEntity();

                        Map(reader, lannotoUser);

                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Credential.Type.Name])))
                            switch (
                                (CredentialTypes)
                                    Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Credential.Type.Name]), true))
                            {
                                case CredentialTypes.UserAccount:
                                    MapUserAccountCredentials(reader, lannotoUser);
                                    break;

                                case CredentialTypes.Network:
                                    MapNetworkCredential(reader, lannotoUser);
                                    break;
                            }

                        lannotoUsers.Add(lannotoUser);
                    }
                }
            }

            return lannotoUsers;
        }

        #endregion Get

        #region Create

        /// <summary>
        /// Credentials must be set before anything is written. The credential row is created first,
        /// with a new GUID when it has no ID, so the foreign key written into the user row names a
        /// credential that already exists.
        /// </summary>
        public string Create(LannotoUserEntity lannotoUser)
        {
            if (lannotoUser.Credentials == null) throw new NullReferenceException("lannotoUser.Credentials");
            var credentialsRepository = RepositoryProvider.GetRepository<ICredentials>();
            if (string.IsNullOrEmpty(lannotoUser.Credentials.ID))
                lannotoUser.Credentials.ID = Guid.NewGuid().ToString();
            credentialsRepository.Create(lannotoUser.Credentials);

            // The user always gets a fresh GUID, overwriting any ID the caller set, and this new
            // ID is what Create returns.
            lannotoUser.ID = Guid.NewGuid().ToString();

            var qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Insert;
            qb.SelectFromTable(LannotoUser.TableName);
            qb.Inserts = MapLannotoUserValues(lannotoUser);

            var query = qb.BuildQuery("Create");

            int rowsAffected;
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;

                // An exception from ExecuteNonQuery is not caught here and reaches the caller.
                if (
                    int.TryParse(cmd.ExecuteNonQuery().ToString(System.Globalization.CultureInfo.InvariantCulture),
                        out rowsAffected))
                {
                    Context.Tracer.Debug("Vellarel User ID: " + lannotoUser.ID + " created", this);
                    return lannotoUser.ID;
                }
            }

            Context.Tracer.Debug("Vellarel User could not be created", this);
            throw new Exception("ALTERR_CONFIGREPOS_007");
        }

        /// <summary>
        /// ToList runs every Create at once, in input order, instead of deferring them until the
        /// result is enumerated. Without it, an unread result would insert nothing and enumerating
        /// twice would insert twice. An exception stops the loop, and users created before it stay.
        /// </summary>
        public IEnumerable<string> Create(IEnumerable<LannotoUserEntity> lannotoUsers)
        {
            return lannotoUsers.Select(lannotoUser => Create(lannotoUser))
            .ToList();
        }

        #endregion Create

        #region Update

        /// <summary>
        /// Updates the credential through its repository before the user row, and matches the user
        /// row on ID. All four columns, ID included, are rewritten from the entity, so the caller
        /// must supply the HostIdOrLocalhost and LastUsed values it wants kept.
        /// </summary>
        public void Update(LannotoUserEntity lannotoUser)
        {
            if (lannotoUser.Credentials == null) throw new NullReferenceException("lannotoUser.Credentials");
            RepositoryProvider.GetRepository<ICredentials>().Update(lannotoUser.Credentials);

            var qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Update;
            qb.SelectFromTable(LannotoUser.TableName);
            qb.Updates = MapLannotoUserValues(lannotoUser);
            qb.AddWhere(LannotoUser.LannotoUserId.Name, Comparison.Equals, lannotoUser.ID);

            var query = qb.BuildQuery("Update");

            int rowsAffected;
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;

                if (
                    int.TryParse(cmd.ExecuteNonQuery().ToString(System.Globalization.CultureInfo.InvariantCulture),
                        out rowsAffected))
                {
                    Context.Tracer.Debug("Vellarel User ID: " + lannotoUser.ID + " updated", this);
                    return;
                }
            }

            Context.Tracer.Debug("Vellarel User could not be updated", this);
            throw new Exception("ALTERR_CONFIGREPOS_008");
        }

        /// <summary>
        /// Runs Update for each entity in order; the first exception stops the rest, and updates
        /// already done stay.
        /// </summary>
        public void Update(IEnumerable<LannotoUserEntity> lannotoUsers)
        {
            foreach (var vmServer in lannotoUsers)
                Update(vmServer);
        }

        #endregion Update

        #region Delete

        /// <summary>
        /// Loads the user first to learn its credential ID, removes that credential through the
        /// credential repository, then removes the user row. The user row is matched by the ID read
        /// back from the database rather than by the argument.
        /// </summary>
        public void Delete(string id)
        {
            int rowsAffected;

            var toDelete = Get(id);
            RepositoryProvider.GetRepository<ICredentials>().Delete(toDelete.Credentials.ID);

            var qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Delete;
            qb.SelectFromTable(LannotoUser.TableName);
            qb.AddWhere(LannotoUser.LannotoUserId.Name, Comparison.Equals, toDelete.ID);

            var query = qb.BuildQuery("Delete");

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                if (
                    int.TryParse(cmd.ExecuteNonQuery().ToString(System.Globalization.CultureInfo.InvariantCulture),
                        out rowsAffected))
                {
                    Context.Tracer.Debug("Vellarel User ID: " + toDelete.ID + " deleted", this);
                    return;
                }
            }

            Context.Tracer.Debug("Vellarel User could not be deleted", this);
            throw new Exception("ALTERR_CONFIGREPOS_009");
        }

        /// <summary>
        /// Runs Delete for each ID in order; the first exception stops the rest, and deletions
        /// already done stay.
        /// </summary>
        public void Delete(IEnumerable<string> ids)
        {
            foreach (var vmServer in ids)
                Delete(vmServer);
        }

        #endregion Delete

        #endregion CRUD

        #region private static

        /// <summary>
        /// Column values shared by insert and update. LastUsed must be written in the exact format
        /// that Map parses. The ToString call uses the invariant culture, the same culture used
        /// when reading.
        /// </summary>
        private static Dictionary<string, dynamic> MapLannotoUserValues(LannotoUserEntity lannotoUser)
        {
            // Keys are column names from the schema helper. CredentialFk comes from
            // Credentials.ID, which is why both Create and Update check Credentials before calling
            // this.
            return new Dictionary<string, dynamic>
            {
                {LannotoUser.LannotoUserId.Name, lannotoUser.ID},
                {LannotoUser.HostIdOrLocalhost.Name, lannotoUser.HostIdOrLocalhost},
                {LannotoUser.CredentialFk.Name, lannotoUser.Credentials.ID},
                {LannotoUser.LastUsed.Name, lannotoUser.LastUsed.ToString("yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture)}
            };
        }

        #endregion private static
    }
}
