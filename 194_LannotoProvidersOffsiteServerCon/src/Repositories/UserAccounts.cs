/*
 * Reads and writes user accounts and their linked credential rows. Each method gets a fresh query
 * builder from the injected database, builds one statement and runs it on a command from the base
 * repository's Context. Reads inner-join the user account table with the credential table. Map
 * fills the account columns, then the row's credential type picks a mapper that resolves the
 * stored password reference through the protected-data repository. Create, Update and
 * UpdateAccountDetails call the credentials repository before writing the account row, and
 * PermanentDelete removes credentials and backup locations before the account row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.OffsiteServer.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
#region

#endregion

// ReSharper disable once CheckNamespace
namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
    /// <summary>
    /// Uses two members of the base repository: Context, which creates commands and carries the
    /// tracer, and RepositoryProvider, which hands out the credentials, protected-data and location
    /// repositories. It adds the database field as the source of query builders and value parsing.
    /// </summary>
    public class UserAccounts : Repository<UserAccount>, IUserAccounts
    {

        #region Private Fields

        /// <summary>
        /// Supplies both the query builder for every statement and ParseDataRowMember, which turns
        /// raw reader values into typed members. It is set once in the constructor and never
        /// replaced.
        /// </summary>
        private readonly IDatabase database;
        #endregion

        #region Constructors

        /// <summary>
        /// Only the database argument is checked here; context and repositoryProvider go straight
        /// to the base constructor.
        /// </summary>
        public UserAccounts(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
        {
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }
            this.database = database;
        }

        #endregion

        #region IUserAccounts Members

        /// <summary>
        /// Empty strings are rejected the same way as nulls, so "" for either argument throws
        /// ArgumentNullException rather than returning false.
        /// </summary>
        public bool Authenticate(string username, string password)
        {
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username");
            }

            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password");
            }

            return ValidateCredentials(userName: username , password: password);
        }

        /// <summary>
        /// Returns false for every failed check instead of throwing: no matching row, empty id or
        /// password reference, no protected data, or a password mismatch. It throws only if the
        /// query or a lookup itself fails.
        /// </summary>
        private bool ValidateCredentials(string userName, string password)
        {
            var credentialID = string.Empty;
            var dbPassword = string.Empty;
            var storedPassword = string.Empty;
            var credentialType = string.Empty;
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Helpers.Schema.Credential.TableName);
            // Only the credential table is queried, so the result depends on the credential row
            // alone and not on any user account row or its Active flag.
            queryBuilder.AddWhere(Helpers.Schema.Credential.Username.Name, Comparison.Equals, userName);
            var validateCredentialsSql = queryBuilder.BuildQuery("ValidateCredentials");
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = validateCredentialsSql;
                using (IDataReader dataReader = command.ExecuteReader())
                {
                    // Only the first matching row is read; if several credential rows share the
                    // username, the rest are ignored.
                    if (dataReader.Read())
                    {
                        credentialID =  database.ParseDataRowMember<string>(dataReader[Helpers.Schema.Credential.CredentialId.Name], false);
                        dbPassword = database.ParseDataRowMember<string>(dataReader[Helpers.Schema.Credential.Password.Name], false);
                        credentialType = database.ParseDataRowMember<string>(dataReader[Helpers.Schema.Credential.Type.Name], false);
                    }
                }
            }
            
            // If no row was read, both values keep their empty defaults, so an unknown username
            // ends here with false.
            if(string.IsNullOrEmpty(credentialID) || string.IsNullOrEmpty(dbPassword))
                return false;
            
            // The password column holds a key into the protected-data store rather than the
            // password itself; the plaintext to compare is that entry's Value.
            var protectedData = RepositoryProvider.GetRepository<IProtectedDatas>().GetValue(dbPassword);
            if (protectedData == null)
            {
                return false;
            }

            storedPassword = protectedData.Value;
            // Ordinal comparison is exact and case-sensitive, so "Secret" against a stored
            // "secret" returns false.
            if (string.Compare(password, storedPassword, StringComparison.Ordinal) != 0)
                return false;
                            
            return true;
        }

        /// <summary>
        /// Null userAccount throws ArgumentNullException, but null Credentials throws
        /// NullReferenceException. Missing ids are generated and written back onto the caller's
        /// objects. The credential row is created first so the account row's CredentialId column
        /// refers to an existing credential. Returns the account ID on success.
        /// </summary>
        public string Create(UserAccount userAccount)
        {
            if (userAccount == null)
            {
                throw new ArgumentNullException("userAccount");
            }
            if (userAccount.Credentials == null)
            {
                throw new NullReferenceException("userAccount.Credentials");
            }

            var credentialsRepo = RepositoryProvider.GetRepository<ICredentials>();
            if (string.IsNullOrEmpty(userAccount.Credentials.ID))
            {
                // Assigned on the passed object, so the caller can read the new credential id
                // after the call.
                userAccount.Credentials.ID = Guid.NewGuid().ToString();
            }
            credentialsRepo.Create(userAccount.Credentials);

            if (string.IsNullOrEmpty(userAccount.ID))
            {
                // Active is set to true only when the ID is generated here. An account that
                // arrives with an ID keeps whatever Active value it already has.
                userAccount.ID = Guid.NewGuid().ToString();
                userAccount.Active = true;
            }
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.UserAccount.TableName);
            // The same six-column mapping used by the update methods, including the account id and
            // the credential id set just above.
            queryBuilder.Inserts = MapUserAccountValues(userAccount);
            var createUserAccountSql = queryBuilder.BuildQuery("Create");
            bool canParse;
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = createUserAccountSql;
                canParse = int.TryParse(s: command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture),
                                        result: out int rowsAffected);
            }
            if (canParse)
            {
                // Trace messages here and in the other write methods go to Context.Tracer at debug
                // level and name this method as their source.
                Context.Tracer.Debug("User Account ID: " + userAccount.ID + " created",
                                     this,
                                     "Create");
                return userAccount.ID;
            }
            Context.Tracer.Debug("User Account could not be created", this, "Create");
            throw new Exception("User Account could not be created");
        }

        /// <summary>
        /// Calls Create for each account in order, and ToList forces every insert to run now rather
        /// than when the result is enumerated. If one fails, the exception propagates and accounts
        /// already inserted stay stored. A null sequence throws from Select.
        /// </summary>
        public IEnumerable<string> Create(IEnumerable<UserAccount> userAccounts) => userAccounts.Select(Create).ToList();

        /// <summary>
        /// Loads the account with activeOnly false so inactive accounts can be removed too. It then
        /// deletes the credential row, then the account's backup locations, then the account row
        /// itself, in that order.
        /// </summary>
        public void PermanentDelete(string userAccountId)
        {
            if (string.IsNullOrEmpty(userAccountId))
            {
                throw new ArgumentNullException("userAccountId");
            }

            UserAccount existingUserAccount = Get(accountId: userAccountId, activeOnly: false);
            // Credentials are present only if Get mapped a UserAccount or Network credential type;
            // otherwise the credential delete is skipped.
            if (existingUserAccount.Credentials != null)
                RepositoryProvider.GetRepository<ICredentials>()
                                  .Delete(existingUserAccount.Credentials.ID);

            RepositoryProvider.GetRepository<IUserAccountLocations>()
                              .DeleteBackupLocationsForUserAccount(userAccountId);

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.UserAccount.TableName);
            // Filters on the ID read back from the database row, not on the userAccountId
            // argument.
            queryBuilder.AddWhere(Schema.UserAccount.UserAccountId.Name,
                                  Comparison.Equals,
                                  existingUserAccount.ID);
            var permanentDeleteUserAccountSql = queryBuilder.BuildQuery("PermanentDelete");
            bool canParse;
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = permanentDeleteUserAccountSql;
                canParse = int.TryParse(s: command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture),
                                        result: out int rowsAffected);
            }
            if (canParse)
            {
                Context.Tracer.Debug("User Account ID: " + existingUserAccount.ID + " deleted",
                                     this,
                                     "PermanentDelete");
                return;
            }
            Context.Tracer.Debug("User Account could not be deleted", this, "PermanentDelete");
            throw new Exception("User Account could not be deleted");
        }


        /// <summary>
        /// Marks the account inactive and clears GrantedId in one update, so the account also reads
        /// back as not managed. Success needs at least one affected row; an id that matches nothing
        /// is traced and throws Exception.
        /// </summary>
        public void SetAccountInActive(string userAccountId)
        {
            if(string.IsNullOrEmpty(userAccountId)) throw new ArgumentNullException("userAccountId");
            var updates = new Dictionary<string, object>()
                           {
                               { Schema.UserAccount.Active.Name, false },
                               { Schema.UserAccount.GrantedId.Name, null }
                           };
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.UserAccount.TableName);
            queryBuilder.Updates = updates;
            queryBuilder.AddWhere(Schema.UserAccount.UserAccountId.Name,
                                  Comparison.Equals,
                                  userAccountId);
            var sql = queryBuilder.BuildQuery("SetAccountInActive");
            bool updated;
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = sql;
                updated = command.ExecuteNonQuery() > 0;
            }
            if (updated)
            {
                this.Context.Tracer.Debug( $"User Account ID: {userAccountId} inactive", this, "SetAccountInActive");
                return;
            }
            var failMsg = "User Account could not be set to inactive";
            this.Context.Tracer.Debug(failMsg, this, "SetAccountInActive");
            throw new Exception(failMsg);
        }

        /// <summary>
        /// Returns a new, empty UserAccount rather than null when no row matches. Because of the
        /// inner join, an account without a matching credential row is not found either. With
        /// activeOnly true, inactive accounts are also treated as not found.
        /// </summary>
        public UserAccount Get(string accountId, bool activeOnly = true)
        {
            if (string.IsNullOrEmpty(accountId))
            {
                throw new ArgumentNullException("accountId");
            }
            var userAccount = new UserAccount();
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.UserAccount.TableName);
            queryBuilder.AddJoin(JoinType.InnerJoin,Schema.Credential.TableName,Schema.Credential.CredentialId.Name,Comparison.Equals,Schema.UserAccount.TableName,Schema.UserAccount.CredentialId.Name);
            queryBuilder.AddWhere(Schema.UserAccount.UserAccountId.Name, Comparison.Equals, accountId);
            if (activeOnly)
            {
                queryBuilder.AddWhere(Schema.UserAccount.Active.Name, Comparison.Equals, true);
            }
            var getUserAccountSql = queryBuilder.BuildQuery("Get");
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = getUserAccountSql;
                using (IDataReader dataReader = command.ExecuteReader())
                {
                    // Only the first row is mapped; the id filter is expected to match at most one
                    // account.
                    if (dataReader.Read())
                    {
                        Map(dataReader, userAccount);
                        // An empty credential type leaves Credentials as Map left it.
                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(dataReader[Schema.Credential.Type.Name],false)))
                        {
                            // The parse ignores case, so a stored "network" selects Network. A
                            // string that names no CredentialTypes member makes Enum.Parse throw
                            // ArgumentException, and types other than these two cases fall through
                            // unchanged.
                            switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(dataReader[Schema.Credential.Type.Name], false), true))
                            {
                                case CredentialTypes.UserAccount:
                                    MapUserAccountCredentials(dataReader, userAccount);
                                    break;
                                case CredentialTypes.Network:
                                    MapNetworkCredential(dataReader, userAccount);
                                    break;
                            }
                        }
                    }
                }
            }
            return userAccount;
        }

        /// <summary>
        /// Same flow as Get by id, but filters on the credential's username column, so the lookup
        /// goes through the joined credential row.
        /// </summary>
        public UserAccount GetByUsername(string username, bool activeOnly = true)
        {
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username");
            }
            var userAccount = new UserAccount();
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.UserAccount.TableName);
            queryBuilder.AddJoin(JoinType.InnerJoin,Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.UserAccount.TableName, Schema.UserAccount.CredentialId.Name);
            queryBuilder.AddWhere(Schema.Credential.Username.Name, Comparison.Equals, username);
            if (activeOnly)
            {
                queryBuilder.AddWhere(Schema.UserAccount.Active.Name, Comparison.Equals, true);
            }
            var getUserAccountSql = queryBuilder.BuildQuery("GetByUsername");
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = getUserAccountSql;
                using (IDataReader dataReader = command.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        Map(dataReader, userAccount);
                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(dataReader[Schema.Credential.Type.Name],false)))
                        {
                            switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(dataReader[Schema.Credential.Type.Name], false), true))
                            {
                                case CredentialTypes.UserAccount:
                                    MapUserAccountCredentials(dataReader, userAccount);
                                    break;
                                case CredentialTypes.Network:
                                    MapNetworkCredential(dataReader, userAccount);
                                    break;
                            }
                        }
                    }
                }
            }
            return userAccount;
        }

        /// <summary>
        /// Returns a pair (Key = unique, Value = active) from the Active column of the first
        /// credential row with this username. ExecuteScalar yields null when no row matches, giving
        /// (true, false), since Convert.ToBoolean(null) is false. A matching row whose Active is 1
        /// gives (false, true), and 0 gives (false, false).
        /// </summary>
        public KeyValuePair<bool, bool> IsUsernameUniqueAndActive(string username)
        {
            var queryBuilder = database.GetQueryBuilder();
            // The left join keeps credential rows that have no user account; the username is not
            // checked for null or empty before the query.
            var joinClause = new JoinClause(
              JoinType.LeftJoin, Schema.UserAccount.TableName, Schema.UserAccount.CredentialId.Name, Comparison.Equals, Schema.Credential.TableName, Schema.Credential.CredentialId.Name);
            queryBuilder.AddJoin(joinClause);
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectColumn(Schema.UserAccount.Active.Name);
            queryBuilder.SelectFromTable(Schema.Credential.TableName);
            queryBuilder.AddWhere(Schema.Credential.Username.Name, Comparison.Equals, username);
            var sql = queryBuilder.BuildQuery("IsUsernameUniqueAndActive");
            object result;
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = sql;
                result = command.ExecuteScalar();
            }

            bool isUnique = result == null;
            bool isActive = Convert.ToBoolean(result);
            return
              new KeyValuePair<bool, bool>(isUnique, isActive);
          }


        /// <summary>
        /// The stored password column holds a protected-data key. When it is empty, the credential
        /// gets an empty password and no lookup is made; otherwise the entry's Value becomes the
        /// password.
        /// </summary>
        private void MapNetworkCredential(IDataRecord record, UserAccount userAccount)
        {
            var protectedDatasRepo = RepositoryProvider.GetRepository<IProtectedDatas>();
            var networkPasswordString = "";
            var dbNetworkPasswordString = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name],false);

            if (!string.IsNullOrEmpty(dbNetworkPasswordString))
            {
                networkPasswordString = protectedDatasRepo.GetValue(dbNetworkPasswordString).Value;
            }
            userAccount.Credentials = new NetworkCredential(database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name],false),
                                     database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name],					false),
                                     networkPasswordString,
                                     database.ParseDataRowMember<string>(record[Schema.Credential.Domain.Name],false));
                                    
        }

        /// <summary>
        /// Resolves the password through protected data like the network mapper. HashType and
        /// HashIterations may be DBNull: a null hash type becomes NoHash (otherwise parsed ignoring
        /// case), and null iterations become 0. The final constructor argument is true exactly when
        /// the hash type is NoHash.
        /// </summary>
        private void MapUserAccountCredentials(IDataRecord record, UserAccount userAccount)
        {
            IProtectedDatas protectedDatasRepo = RepositoryProvider.GetRepository<IProtectedDatas>();
            var userAccountPasswordString = string.Empty;
            var dbUserAccountPasswordString = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name],false);

            if (!string.IsNullOrEmpty(dbUserAccountPasswordString))
            {
                userAccountPasswordString = protectedDatasRepo.GetValue(dbUserAccountPasswordString).Value;
            }
            HashType passwordHashType = record[Schema.Credential.HashType.Name] == DBNull.Value ? HashType.NoHash :((HashType)Enum.Parse(typeof (HashType), database.ParseDataRowMember<string>(record[Schema.Credential.HashType.Name], false), true)); 
            userAccount.Credentials = new UserAccountCredential(database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name],					false),
                                            database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name],									false),
                                            userAccountPasswordString,
                                            passwordHashType,
                                            record[Schema.Credential.HashIterations.Name] == DBNull.Value ? 0 : database.ParseDataRowMember<int>(record[Schema.Credential.HashIterations.Name], false),
                                            passwordHashType == HashType.NoHash);
        }

        /// <summary>
        /// Always returns a list, empty when nothing matches, built one new UserAccount per row in
        /// display-name order. The activeOnly and onlyCmcAccounts filters are combined when both
        /// are set. The inner join drops accounts without a credential row.
        /// </summary>
        public IEnumerable<UserAccount> Get(bool sortedByDisplayNameAscending = true, bool onlyCmcAccounts = false, bool activeOnly = true)
        {
            var accounts = new List<UserAccount>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.UserAccount.TableName);
            if (activeOnly)
            {
                queryBuilder.AddWhere(Schema.UserAccount.Active.Name, Comparison.Equals, true);
            }

            if (onlyCmcAccounts)
            {
                // The null is typed as ColumnProperty so the call binds to the AddWhere overload
                // that takes that type, restricting results to accounts with a GrantedId.
                queryBuilder.AddWhere(Schema.UserAccount.GrantedId.Name, Comparison.NotEquals, (ColumnProperty)null);
            }

            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals
                , Schema.UserAccount.TableName, Schema.UserAccount.CredentialId.Name);
            // The flag only flips the direction; ordering is always by DisplayName.
            queryBuilder.AddOrderBy(Schema.UserAccount.DisplayName.Name, sortedByDisplayNameAscending ? Sorting.Ascending : Sorting.Descending);
            var getAllUserAccountsSql = queryBuilder.BuildQuery("Get");
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = getAllUserAccountsSql;
                using (IDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        var userAccount = new UserAccount();
                        Map(dataReader, userAccount);
                        // Same credential-type dispatch as the single-account reads, applied to
                        // each row before it is added.
                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(dataReader[Schema.Credential.Type.Name],false)))
                        {
                            switch ((CredentialTypes)Enum.Parse(typeof (CredentialTypes),database.ParseDataRowMember<string>(dataReader[Schema.Credential.Type.Name], false), true))
                            {
                                case CredentialTypes.UserAccount:
                                    MapUserAccountCredentials(dataReader, userAccount);
                                    break;
                                case CredentialTypes.Network:
                                    MapNetworkCredential(dataReader, userAccount);
                                    break;
                            }
                        }
                        accounts.Add(userAccount);
                    }
                }
            }
            return accounts;
        }

        /// <summary>
        /// Despite its name, the parameter is a Credential. A null value throws
        /// NullReferenceException and an empty ID throws Exception. Valid input is handed unchanged
        /// to the credentials repository; no account row is touched here.
        /// </summary>
        public void ChangePassword(Vmb.SharedContracts.Data.Config.Credential userAccount)
        {
            if (userAccount == null)
            {
                throw new NullReferenceException("userAccount.Credentials");
            }
            if (string.IsNullOrEmpty(userAccount.ID))
            {
                throw new Exception("UserAccount ID cannot be null or empty during Update");
            }
            RepositoryProvider.GetRepository<ICredentials>().ChangePassword(userAccount);
        }

        /// <summary>
        /// Forces Active to true before writing. The update filters only on ID, not on Active, so
        /// this call reactivates an inactive account. The credential's username change runs first
        /// and receives GrantedToEntityId. All six mapped columns are then rewritten.
        /// </summary>
        public void UpdateAccountDetails(UserAccount userAccount)
        {
            if (userAccount == null)
            {
                throw new ArgumentNullException("userAccount");
            }
            if (string.IsNullOrEmpty(userAccount.ID))
            {
                throw new Exception("UserAccount ID cannot be null or empty during Update");
            }
            if (userAccount.Credentials == null)
            {
                throw new NullReferenceException("userAccount.Credentials");
            }
            userAccount.Active = true;
            RepositoryProvider.GetRepository<ICredentials>().ChangeUsername(userAccount.Credentials,userAccount.GrantedToEntityId);

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.UserAccount.TableName);
            queryBuilder.Updates = MapUserAccountValues(userAccount);
            queryBuilder.AddWhere(Schema.UserAccount.UserAccountId.Name,
                                  Comparison.Equals,
                                  userAccount.ID);
            var updateUserAccountSql = queryBuilder.BuildQuery("UpdateAccountDetails");
            bool canParse;
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = updateUserAccountSql;
                canParse = int.TryParse(s: command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture),
                                        result: out int rowsAffected);
            }
            if (canParse)
            {
                Context.Tracer.Debug("User Account ID: " + userAccount.ID + " updated",
                                     this,
                                     "UpdateAccountDetails");
                return;
            }
            Context.Tracer.Debug("User Account could not be updated", this, "UpdateAccountDetails");
            throw new Exception("User Account could not be updated");
        }

        /// <summary>
        /// The update has no where clause, so GrantedId is cleared on every account row. Afterwards
        /// Map reports ManagedByCmc false for all accounts.
        /// </summary>
        public void SetAllAccountsToUnmanaged()
        {
            var updates = new Dictionary<string, object>()
                           {
                               { Schema.UserAccount.GrantedId.Name, null }
                           };
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.UserAccount.TableName);
            queryBuilder.Updates = updates;
            var sql = queryBuilder.BuildQuery("SetAllAccountsToUnmanaged");
            bool canParse;
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = sql;
                canParse = int.TryParse(s: command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture),
                                        result: out int rowsAffected);
            }
            if (canParse)
            {
                Context.Tracer.Debug("GrantedId set to null", this, "SetAllAccountsToUnmanaged");
                return;
            }
            Context.Tracer.Debug("GrantedId could not be set to null", this, "SetAllAccountsToUnmanaged");
            throw new Exception("GrantedId could not be set to null");
        }

        /// <summary>
        /// Checks run in this order: null account, null Credentials, empty ID. The credential row
        /// is updated before the account row. The account update also requires Active = true, so
        /// for an inactive account only the credential change takes effect.
        /// </summary>
        public void Update(UserAccount userAccount)
        {
            if (userAccount == null)
            {
                throw new ArgumentNullException("userAccount");
            }
            if (userAccount.Credentials == null)
            {
                throw new NullReferenceException("userAccount.Credentials");
            }
            if (string.IsNullOrEmpty(userAccount.ID))
            {
                throw new Exception("UserAccount ID cannot be null or empty during Update");
            }
            RepositoryProvider.GetRepository<ICredentials>().Update(userAccount.Credentials);

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.UserAccount.TableName);
            queryBuilder.Updates = MapUserAccountValues(userAccount);
            queryBuilder.AddWhere(Schema.UserAccount.UserAccountId.Name,
                                  Comparison.Equals,
                                  userAccount.ID);
            queryBuilder.AddWhere(Schema.UserAccount.Active.Name,
                                  Comparison.Equals,
                                  true);
            var updateUserAccountSql = queryBuilder.BuildQuery("Update");
            bool canParse;
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = updateUserAccountSql;
                canParse = int.TryParse(s: command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture),
                                        result: out int rowsAffected);
            }
            if (canParse)
            {
                Context.Tracer.Debug("User Account ID: " + userAccount.ID + " updated",
                                     this,
                                     "Update");
                return;
            }
            Context.Tracer.Debug("User Account could not be updated", this, "Update");
            throw new Exception("User Account could not be updated");
        }

        /// <summary>
        /// Fills account fields from the current row. ManagedByCmc is true only when GrantedId is
        /// non-empty, so null and "" both give false. The credential branch runs only when the
        /// object already carries Credentials, and it rebuilds them using the existing
        /// CredentialType.
        /// </summary>
        protected override void Map(IDataRecord record, UserAccount userAccount)
        {
            userAccount.ID = database.ParseDataRowMember<string>(record[Schema.UserAccount.UserAccountId.Name],false);
            userAccount.DisplayName = database.ParseDataRowMember<string>(record[Schema.UserAccount.DisplayName.Name],false);
            userAccount.StorageQuota = database.ParseDataRowMember<int>(record[Schema.UserAccount.StorageQuota.Name], false);
            userAccount.GrantedToEntityId = database.ParseDataRowMember<string>(record[Schema.UserAccount.GrantedId.Name], false);
            userAccount.ManagedByCmc = !string.IsNullOrEmpty(userAccount.GrantedToEntityId);           
            userAccount.Active = database.ParseDataRowMember<bool>(record[Schema.UserAccount.Active.Name], false);
            if (userAccount.Credentials == null)
            {
                return;
            }           
               switch (userAccount.Credentials.CredentialType)
               {
                case CredentialTypes.UserAccount:
                       // HashType and HashIterations are defaulted the same way as in
                       // MapUserAccountCredentials: NoHash and 0 when the column is DBNull.
                       var passwordHashType = record[Schema.Credential.HashType.Name] == DBNull.Value ? HashType.NoHash : ((HashType)Enum.Parse(typeof(HashType), database.ParseDataRowMember<string>(record[Schema.Credential.HashType.Name], false), true)); 
                       // The Password column is passed as stored, without the protected-data
                       // lookup that MapUserAccountCredentials and MapNetworkCredential perform.
                       userAccount.Credentials = new UserAccountCredential(database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name],false),
                                                            database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name], false),
                                                            database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name], false),
                                                            passwordHashType,
                                                            record[Schema.Credential.HashIterations.Name] == DBNull.Value ? 0 : database.ParseDataRowMember<int>(record[Schema.Credential.HashIterations.Name], false),
                                                            passwordHashType == HashType.NoHash);
                    break;
                case CredentialTypes.Network:
                    userAccount.Credentials = new NetworkCredential(database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name],false),
                                                            database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name], false),
                                                            database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name], false),
                                                            database.ParseDataRowMember<string>(record[Schema.Credential.Domain.Name], false));
                    break;
            }
        }

        /// <summary>
        /// Shared by insert and both updates, so every write sets all six columns, including the id
        /// itself. Callers must ensure Credentials is non-null, because its ID is read here.
        /// </summary>
        private Dictionary<string, object> MapUserAccountValues(UserAccount userAccount) => new Dictionary<string, object>
            {
                { Schema.UserAccount.UserAccountId.Name, userAccount.ID },
                { Schema.UserAccount.DisplayName.Name, userAccount.DisplayName },
                { Schema.UserAccount.CredentialId.Name, userAccount.Credentials.ID},
                { Schema.UserAccount.StorageQuota.Name, userAccount.StorageQuota },
                { Schema.UserAccount.GrantedId.Name, userAccount.GrantedToEntityId },
                { Schema.UserAccount.Active.Name, userAccount.Active}
            };


        /// <summary>
        /// Sets GrantedId and DisplayName only on an active account with this id. It returns true
        /// on success; otherwise it traces and throws, so it never returns false. An unknown or
        /// inactive id ends in an Exception.
        /// </summary>
        public bool ConvertUnmanagedAccountToManaged(string id,
                                         string grantedToEntityId,
                                         string displayName)
        {

            var updates = new Dictionary<string, object>()
                          {
                              { Schema.UserAccount.GrantedId.Name, grantedToEntityId },
                              {Schema.UserAccount.DisplayName.Name, displayName }
                          };
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.UserAccount.TableName);
            queryBuilder.Updates = updates;
            queryBuilder.AddWhere(Schema.UserAccount.UserAccountId.Name, Comparison.Equals, id);
            queryBuilder.AddWhere(Schema.UserAccount.Active.Name, Comparison.Equals, true);
            var sql = queryBuilder.BuildQuery("ConvertUnmanagedAccountToManaged");
            bool updated;
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = sql;
                updated = command.ExecuteNonQuery() > 0;
            }
            if (updated)
            {
                this.Context.Tracer.Debug( $"User Account ID: {id} converted from unmanaged to managed by CP", this, "ConvertUnmanagedAccountToManaged");
                return true;
            }
            var failMsg = "User Account could not be converted from unmanaged to managed by CP";
            this.Context.Tracer.Debug(failMsg, this, "ConvertUnmanagedAccountToManaged");
            throw new Exception(failMsg);
        }


        /// <summary>
        /// Counts only active accounts. Convert.ToInt32 accepts the wider integer types providers
        /// may return for a count, and an empty table gives 0.
        /// </summary>
        public int GetAccountCount()
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectCount();
            queryBuilder.SelectFromTable(Schema.UserAccount.TableName);
            // Unlike the other Active filters, this one passes ComparisonMode.SqliteDefault to the
            // builder.
            queryBuilder.AddWhere(Schema.UserAccount.Active.Name, Comparison.Equals,true, ComparisonMode.SqliteDefault);
            using (IDbCommand command = Context.CreateCommand())
            {
                var sql = queryBuilder.BuildQuery("GetAccountCount");
                command.CommandText = sql;
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        #endregion
    }
}
