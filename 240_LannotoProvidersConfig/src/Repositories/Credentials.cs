/*
 * Stores credentials as rows in a config table, but keeps every secret in a separate
 * protected-data repository and writes only that entry's ID into the row. Get and GetAll read rows
 * and use the Type column to pick one of the Map helpers, so a credential read back carries
 * protected-data IDs in its password or key fields, not secrets. Create makes new protected-data
 * entries with fresh GUID IDs and then inserts the row through MapCredentialValues. Update and
 * ChangePassword first call Get to learn the IDs the stored row already holds, and write the new
 * secrets under those IDs. The delete methods remove the referenced protected-data entries before
 * removing the rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Schema = Lannoto.Providers.Config.Helpers.Schema;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;
using CredentialTypes = Lannoto.Vmb.SharedContracts.Data.Config.CredentialTypes;
using S3AccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.S3AccountCredential;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using Credential = Lannoto.Vmb.SharedContracts.Data.Config.Credential;
using HashType = Lannoto.Vmb.SharedContracts.Data.Config.HashType;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Context (commands and tracer) and RepositoryProvider are not declared here; they come from
    /// the base class that the constructor feeds. ICredentials is the contract this class fulfils.
    /// </summary>
    public class Credentials : Repository<Credential>, ICredentials
    {
        /// <summary>
        /// Builds every query and converts raw column values through ParseDataRowMember. The static
        /// Map helpers take it as a parameter instead of reading this field.
        /// </summary>
        private readonly IDatabase database;

        public Credentials(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            // A null database throws at construction, so later calls never meet a null query
            // source.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }
            this.database = database;
        }

        /// <summary>
        /// Returns the mapped row whose ID column equals credentialId. When no row matches, it
        /// returns a bare Credential, not one of the three subtypes.
        /// </summary>
        public Credential Get(string credentialId)
        {

            // This default is what callers get when nothing matches or every row is skipped.
            // Update and ChangePassword rely on their subtype cast of it yielding null.
            var result = new Credential();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Credential.TableName);
            queryBuilder.AddWhere(
                Schema.Credential.CredentialId.Name,
                Comparison.Equals,
                credentialId,
                ComparisonMode.SqliteDefault,
                LogicOperator.And);

            var query = queryBuilder.BuildQuery();

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Rows with an empty Type are skipped before Enum.Parse, which would throw
                        // on an empty string.
                        if (string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
                        {
                            continue;
                        }

                        // Parsing ignores case, so "network" and "Network" both match. A string
                        // that names no member makes Enum.Parse throw. A member with no case below
                        // leaves result unchanged.
                        switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
                        {
                            case CredentialTypes.UserAccount:
                                result = MapUserAccountCredential(database, reader);
                                break;
                            case CredentialTypes.Network:
                                result = MapNetworkCredential(database, reader);
                                break;
                            case CredentialTypes.S3Account:
                                result = MapS3AccountCredential(database, reader);
                                break;
                        }
                    }
                    // If more than one row carries the ID, each one overwrites result, so the last
                    // row read is the one returned.
                    return result;
                }
            }
        }

        /// <summary>
        /// Uses the same per-type mapping as Get, but with no filter. Rows with an empty Type, or
        /// with a type that has no case, are left out, so the list can be shorter than the table.
        /// </summary>
        public List<Credential> GetAll()
        {
            var credentials = new List<Credential>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Credential.TableName);

            var query = queryBuilder.BuildQuery();

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
                        {
                            continue;
                        }

                        switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
                        {
                            case CredentialTypes.UserAccount:
                                credentials.Add(MapUserAccountCredential(database, reader));
                                break;
                            case CredentialTypes.Network:
                                credentials.Add(MapNetworkCredential(database, reader));
                                break;
                            case CredentialTypes.S3Account:
                                credentials.Add(MapS3AccountCredential(database, reader));
                                break;
                        }
                    }

                    return credentials;
                }
            }
        }

        /// <summary>
        /// Filters exactly as Get does but maps nothing. The loop returns on the first row it
        /// reads, so it is only a check for at least one row.
        /// </summary>
        public bool Exists(string credentialId)
        {

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Credential.TableName);
            queryBuilder.AddWhere(
                Schema.Credential.CredentialId.Name,
                Comparison.Equals,
                credentialId,
                ComparisonMode.SqliteDefault,
                LogicOperator.And);

            var query = queryBuilder.BuildQuery();

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Returning here still disposes the reader and the command through their
                        // using blocks.
                        return true;
                    }
                }
            }

            return false;
        }

        public string Create(Credential credential, string salt = "")
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            // A null or empty ID is rejected before any protected data is written.
            if (string.IsNullOrEmpty(credential.ID))
            {
                throw new Exception("ALTERR_CONFIGREPOS_034");
            }
            var operationResult = false;
            // Both start as empty objects, so MapCredentialValues always receives non-null values.
            // For user account and network credentials the secondary one stays empty and is never
            // stored.
            var passwordProtectedData = new ProtectedData();
            var secondaryProtectedData = new ProtectedData();
            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();
            string query;

            switch (credential.CredentialType)
            {
                case CredentialTypes.UserAccount:
                    Context.Tracer.Debug("Credential is of type UserAccount", this);
                    var userCredential = credential as UserAccountCredential;
                    if (userCredential != null)
                        passwordProtectedData = new ProtectedData { ID = Guid.NewGuid().ToString(), Value = userCredential.Password ?? "" };
                    protectedDatas.Create(passwordProtectedData);
                    break;
                case CredentialTypes.Network:
                    Context.Tracer.Debug("Credential is of type Network", this);
                    var networkCredential = credential as NetworkCredential;
                    if (networkCredential != null)
                        passwordProtectedData = new ProtectedData { ID = Guid.NewGuid().ToString(), Value = networkCredential.Password ?? "" };
                    protectedDatas.Create(passwordProtectedData);
                    break;
                case CredentialTypes.S3Account:
                    Context.Tracer.Debug("Credential is of type S3", this);
                    var s3AccountCredential = credential as S3AccountCredential;
                    if (s3AccountCredential != null)
                    {
                        // S3 needs two entries: the access key goes into the secondary one and the
                        // secret access key into the password one. Both are written before the
                        // row, so their IDs already exist when the row that references them is
                        // inserted.
                        secondaryProtectedData = new ProtectedData { ID = Guid.NewGuid().ToString(), Value = s3AccountCredential.AccessKey ?? "" };
                        passwordProtectedData = new ProtectedData { ID = Guid.NewGuid().ToString(), Value = s3AccountCredential.SecretAccessKey ?? "" };
                    }
                    protectedDatas.Create(secondaryProtectedData);
                    protectedDatas.Create(passwordProtectedData);
                    break;
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.Credential.TableName);
            // The row receives the protected-data IDs, not the secret values.
            queryBuilder.Inserts = MapCredentialValues(credential, passwordProtectedData, secondaryProtectedData);

            query = queryBuilder.BuildQuery();

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                var success = cmd.ExecuteNonQuery();
                // success is already an int, so parsing its invariant string always succeeds.
                // operationResult is therefore true for any row count, including 0, and only an
                // exception from the command leaves this path.
                operationResult = int.TryParse(success.ToString(CultureInfo.InvariantCulture), out success);
            }

            if (operationResult)
            {
                Context.Tracer.Debug(string.Format("Credential ID: {0} has been created", credential.ID), this);
                return credential.ID;
            }

            Context.Tracer.Debug(string.Format("Credential ID: {0} could not be created - Command Failed", credential.ID), this);
            throw new Exception("ALTERR_CONFIGREPOS_035");
        }

        /// <summary>
        /// Rewrites a whole row. It keeps the protected-data IDs the stored row already has, stores
        /// the incoming secrets under them, and then rewrites the row's columns.
        /// </summary>
        public void Update(Credential credential, string salt = "")
        {
            var methodname = System.Reflection.MethodBase.GetCurrentMethod().Name;
            var operationResult = false;
            var passwordProtectedData = new ProtectedData();
            var secondaryProtectedData = new ProtectedData();
            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();
            string query;

            switch (credential.CredentialType)
            {
                case CredentialTypes.UserAccount:
                    Context.Tracer.Debug("Credential is of type UserAccount", this);
                    var userCredential = credential as UserAccountCredential;
                    // Get returns a bare Credential when no row exists, so the cast gives null. A
                    // missing row and a stored row of another type both end in the exception
                    // below.
                    var currentUserCredential = Get(credential.ID) as UserAccountCredential;
                    if (currentUserCredential != null && userCredential != null)
                        passwordProtectedData = new ProtectedData { ID = currentUserCredential.Password, Value = userCredential.Password };
                    else
                    {
                        Context.Tracer.Debug("Change of Credential Type is not supported", this);
                        throw new Exception("ALTERR_CONFIGREPOS_036");
                    }

                    // An empty ID from GetValue is taken to mean the entry is missing, so it is
                    // created under the stored ID. Otherwise the existing entry is updated. Either
                    // way the row keeps pointing at the same ID.
                    if (string.IsNullOrEmpty(protectedDatas.GetValue(currentUserCredential.Password).ID))
                    { protectedDatas.Create(passwordProtectedData, true); }
                    else { protectedDatas.Update(passwordProtectedData); }

                    break;
                case CredentialTypes.Network:
                    Context.Tracer.Debug("Credential is of type Network", this);
                    var networkCredential = credential as NetworkCredential;
                    var currentNetworkCredential = Get(credential.ID) as NetworkCredential;
                    if (currentNetworkCredential != null && networkCredential != null)
                        passwordProtectedData = new ProtectedData { ID = currentNetworkCredential.Password, Value = networkCredential.Password };
                    else
                    {
                        throw new Exception("ALTERR_CONFIGREPOS_037");
                    }
                    // Here an entry is created only when both its ID and its Value come back
                    // empty, which is a narrower test than the user account branch uses.
                    var currentNetworkProtectedData = protectedDatas.GetValue(currentNetworkCredential.Password);
                    if (string.IsNullOrEmpty(currentNetworkProtectedData.ID)
                        && string.IsNullOrEmpty(currentNetworkProtectedData.Value))
                    { protectedDatas.Create(passwordProtectedData, true); }
                    else { protectedDatas.Update(passwordProtectedData); }

                    break;
                case CredentialTypes.S3Account:
                    Context.Tracer.Debug("Credential is of type S3Account", this);
                    var s3AccountCredential = credential as S3AccountCredential;
                    var currentCredential = Get(credential.ID) as S3AccountCredential;
                    if (currentCredential != null && s3AccountCredential != null)
                    {
                        // The two S3 entries reuse the stored access-key and secret-key IDs. The
                        // checks below decide create or update for each entry on its own.
                        secondaryProtectedData = new ProtectedData { ID = currentCredential.AccessKey, Value = s3AccountCredential.AccessKey };
                        passwordProtectedData = new ProtectedData { ID = currentCredential.SecretAccessKey, Value = s3AccountCredential.SecretAccessKey };
                    }
                    else
                    {
                        Context.Tracer.Debug("Change of Credential Type is not supported", this);
                        throw new Exception("ALTERR_CONFIGREPOS_036");
                    }

                    var currentProtectedDataPassword = protectedDatas.GetValue(currentCredential.SecretAccessKey);
                    var currentProtectedDataAccesskey = protectedDatas.GetValue(currentCredential.AccessKey);

                    // Secret key entry first, then the access key entry; one can be created while
                    // the other is updated.
                    if (string.IsNullOrEmpty(currentProtectedDataPassword.ID))
                    {
                        protectedDatas.Create(passwordProtectedData, true);
                    }
                    else
                    {
                        protectedDatas.Update(passwordProtectedData);
                    }

                    if (string.IsNullOrEmpty(currentProtectedDataAccesskey.ID))
                    {
                        protectedDatas.Create(secondaryProtectedData, true);
                    }
                    else
                    {
                        protectedDatas.Update(secondaryProtectedData);
                    }

                    break;
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.Credential.TableName);
            // The columns are mapped from the incoming credential, but with the reused IDs, so the
            // Password column (and for S3 the Username column) is rewritten to the value it
            // already held.
            queryBuilder.Updates = MapCredentialValues(credential, passwordProtectedData, secondaryProtectedData);
            queryBuilder.AddWhere(Schema.Credential.CredentialId.Name, Comparison.Equals, credential.ID, ComparisonMode.SqliteDefault, LogicOperator.And);

            query = queryBuilder.BuildQuery();

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;

                var success = cmd.ExecuteNonQuery();
                // As in Create, any row count counts as success, so a credential ID that matches
                // no row does not reach the exception below.
                operationResult = int.TryParse(success.ToString(CultureInfo.InvariantCulture), out success);
            }

            if (!operationResult)
            {
                Context.Tracer.Debug(string.Format("Credential ID: {0} could not be updated - Command Failed", credential.ID), this);
                throw new Exception("ALTERR_CONFIGREPOS_038");
            }
            else
            {
                Context.Tracer.Debug(string.Format("Credential ID: {0} has been updated", credential.ID), this);
            }
        }

        /// <summary>
        /// Looks the row up first, because the IDs of its protected-data entries are only known
        /// from the stored row.
        /// </summary>
        public void Delete(string credentialId)
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            var save = new ProtectedData();
            var secondaryProtectedData = new ProtectedData();

            var credentialToDelete = Get(credentialId);
            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();

            string query;

            switch (credentialToDelete.CredentialType)
            {
                case CredentialTypes.UserAccount:
                    Context.Tracer.Debug("Credential is of type UserAccount", this);
                    var userCredential = credentialToDelete as UserAccountCredential;
                    // For user account and network credentials the stored Password field is the
                    // protected-data ID, so only that one entry is removed.
                    if (userCredential != null) { secondaryProtectedData = new ProtectedData { ID = userCredential.Password }; }
                    protectedDatas.Delete(secondaryProtectedData.ID);
                    break;
                case CredentialTypes.Network:
                    Context.Tracer.Debug("Credential is of type Network", this);
                    var networkCredential = credentialToDelete as NetworkCredential;
                    if (networkCredential != null) { secondaryProtectedData = new ProtectedData { ID = networkCredential.Password }; }
                    protectedDatas.Delete(secondaryProtectedData.ID);
                    break;
                case CredentialTypes.S3Account:
                    Context.Tracer.Debug("Credential is of type S3Account", this);
                    var s3AccountCredential = credentialToDelete as S3AccountCredential;
                    if (s3AccountCredential != null)
                    {
                        // save takes the access-key entry ID and secondaryProtectedData the
                        // secret-key entry ID; both entries are deleted.
                        save = new ProtectedData { ID = s3AccountCredential.AccessKey };
                        secondaryProtectedData = new ProtectedData { ID = s3AccountCredential.SecretAccessKey };
                    }
                    protectedDatas.Delete(save.ID);
                    protectedDatas.Delete(secondaryProtectedData.ID);
                    break;
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.Credential.TableName);
            // The filter uses the ID read back from the stored row, not the argument.
            queryBuilder.AddWhere(Schema.Credential.CredentialId.Name, Comparison.Equals, credentialToDelete.ID, ComparisonMode.SqliteDefault, LogicOperator.And);

            query = queryBuilder.BuildQuery();

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }

            Context.Tracer.Debug(string.Format("Credential ID: {0} has been deleted", credentialId), this);
        }

        /// <summary>
        /// Same clean-up as the single delete, but it gathers the protected-data IDs for all
        /// credentials and then issues one delete for them and one delete for the rows.
        /// </summary>
        public void Delete(IEnumerable<string> credentialIds)
        {
            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();
            var credentials = new List<Credential>();
            var ids = new List<string>();

            // The sequence is read twice, once to look up each credential and once to build the IN
            // list. It is turned into an array once, or used as is when it already is one.
            var array = credentialIds as string[] ?? credentialIds.ToArray();
            // Runs one Get query per ID.
            foreach (var credentialToDelete in array.Select(Get))
            {
                credentials.Add(credentialToDelete);
                var save = new ProtectedData();
                var secondaryProtectedData = new ProtectedData();
                switch (credentialToDelete.CredentialType)
                {
                    case CredentialTypes.UserAccount:
                        var userCredential = credentialToDelete as UserAccountCredential;
                        if (userCredential != null) { secondaryProtectedData = new ProtectedData { ID = userCredential.Password }; }
                        ids.Add(secondaryProtectedData.ID);
                        break;
                    case CredentialTypes.Network:
                        var networkCredential = credentialToDelete as NetworkCredential;
                        if (networkCredential != null) { secondaryProtectedData = new ProtectedData { ID = networkCredential.Password }; }
                        ids.Add(secondaryProtectedData.ID);
                        break;
                    case CredentialTypes.S3Account:
                        var s3AccountCredential = credentialToDelete as S3AccountCredential;
                        if (s3AccountCredential != null)
                        {
                            save = new ProtectedData { ID = s3AccountCredential.AccessKey };
                            secondaryProtectedData = new ProtectedData { ID = s3AccountCredential.SecretAccessKey };
                        }
                        ids.Add(save.ID);
                        ids.Add(secondaryProtectedData.ID);
                        break;
                }
            }
            // Every gathered protected-data ID is removed in a single call before any credential
            // row is deleted.
            protectedDatas.Delete(ids);

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.Credential.TableName);
            // Each ID is wrapped in single quotes with inner quotes doubled, and null becomes an
            // empty string. For example, the IDs a and b'c give the list 'a','b''c'.
            queryBuilder.AddWhere(Schema.Credential.CredentialId.Name, Comparison.In, string.Join(",", array.Select(s => "'" + (s ?? string.Empty).Replace("'", "''") + "'").ToArray()));

            var query = queryBuilder.BuildQuery();

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fills the columns every credential type shares. The type-specific values are read by
        /// the Map*Credential helpers, which build the matching subtype.
        /// </summary>
        protected override void Map(IDataRecord record, Credential entity)
        {
            entity.ID = database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]);
            // Unlike Get and GetAll, nothing here skips an empty Type first. Parsing ignores case
            // and throws for a string that names no member.
            entity.CredentialType = (CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(record[Schema.Credential.Type.Name]), true);
        }

        /// <summary>
        /// This table has no hash columns: secrets are kept in the protected-data store and are
        /// never hashed here (salt is not used), so there is nothing to record.
        /// </summary>
        public void UpdateHashType(string id, HashType hashType, int hashIterations)
        {
            throw new NotSupportedException("The config database keeps no password hash settings.");
        }

        /// <summary>
        /// Writes only the new secret, under the protected-data ID already stored on the row; the
        /// row itself is not touched. For S3 the secret access key is the password.
        /// </summary>
        public void ChangePassword(Credential credential, string salt = "")
        {
            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();
            ProtectedData protectedData;

            // Each branch needs a stored row whose type matches the incoming credential, because
            // the protected-data ID is taken from that row.
            switch (credential.CredentialType)
            {
                case CredentialTypes.UserAccount:
                    var userCredential = credential as UserAccountCredential;
                    var currentUserCredential = Get(credential.ID) as UserAccountCredential;
                    if (currentUserCredential == null || userCredential == null)
                        throw new Exception("ALTERR_CONFIGREPOS_036");
                    // The stored Password field supplies the entry ID, and the incoming password
                    // supplies the new value.
                    protectedData = new ProtectedData { ID = currentUserCredential.Password, Value = userCredential.Password };
                    break;
                case CredentialTypes.Network:
                    var networkCredential = credential as NetworkCredential;
                    var currentNetworkCredential = Get(credential.ID) as NetworkCredential;
                    if (currentNetworkCredential == null || networkCredential == null)
                        throw new Exception("ALTERR_CONFIGREPOS_037");
                    protectedData = new ProtectedData { ID = currentNetworkCredential.Password, Value = networkCredential.Password };
                    break;
                case CredentialTypes.S3Account:
                    var s3AccountCredential = credential as S3AccountCredential;
                    var currentS3Credential = Get(credential.ID) as S3AccountCredential;
                    if (currentS3Credential == null || s3AccountCredential == null)
                        throw new Exception("ALTERR_CONFIGREPOS_036");
                    // Only the secret access key entry is rewritten; the access-key entry is left
                    // as it is.
                    protectedData = new ProtectedData { ID = currentS3Credential.SecretAccessKey, Value = s3AccountCredential.SecretAccessKey };
                    break;
                default:
                    // Reached when the CredentialType value has no case above; the message is the
                    // type's name.
                    throw new NotSupportedException(credential.CredentialType.ToString());
            }

            // A single call writes the entry under the stored ID, whether or not it already has a
            // value.
            protectedDatas.Upsert(protectedData);
            Context.Tracer.Debug(string.Format("Credential ID: {0} password has been changed", credential.ID), this);
        }

        /// <summary>
        /// Rewrites the user name column of a user account or network credential. This table has
        /// no owner column, so grantedToEntityId is not stored.
        /// </summary>
        public void ChangeUsername(Credential credential, string grantedToEntityId = null)
        {
            string username;
            // The choice depends on the object's runtime type rather than CredentialType. Any
            // object that is neither a network nor a user account credential goes to default and
            // throws.
            switch (credential)
            {
                case NetworkCredential networkCredential:
                    username = networkCredential.Username;
                    break;
                case UserAccountCredential userCredential:
                    username = userCredential.Username;
                    break;
                default:
                    throw new NotSupportedException(credential.CredentialType.ToString());
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.Credential.TableName);
            // Only the Username column is set; the password, type and domain columns keep their
            // values.
            queryBuilder.Updates = new Dictionary<string, object> { { Schema.Credential.Username.Name, username } };
            // This filter passes no comparison mode, unlike the filters elsewhere in this class.
            queryBuilder.AddWhere(Schema.Credential.CredentialId.Name, Comparison.Equals, credential.ID);

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = queryBuilder.BuildQuery();
                // Here zero affected rows is an error, so an unknown credential ID throws instead
                // of passing silently as it does in Update.
                if (cmd.ExecuteNonQuery() <= 0)
                {
                    Context.Tracer.Debug(string.Format("Credential ID: {0} could not be updated - Command Failed", credential.ID), this);
                    throw new Exception("ALTERR_CONFIGREPOS_038");
                }
            }

            Context.Tracer.Debug(string.Format("Credential ID: {0} user name has been changed", credential.ID), this);
        }

        /// <summary>
        /// The Password column holds a protected-data ID, not the secret. It is passed through
        /// unchanged, and Update, Delete and ChangePassword later read it back as that ID.
        /// </summary>
        private static UserAccountCredential MapUserAccountCredential(IDatabase database, IDataRecord record)
        {
            return new UserAccountCredential(
                database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]),
                HashType.NoHash,
                0,
                true);
        }

        /// <summary>
        /// The Domain column is read only for network credentials. Its Password column is a
        /// protected-data ID, just as it is for user accounts.
        /// </summary>
        private static NetworkCredential MapNetworkCredential(IDatabase database, IDataRecord record)
        {
            return new NetworkCredential(
                database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Domain.Name]));
        }

        /// <summary>
        /// MapCredentialValues writes the access-key entry's ID into the Username column and the
        /// secret-key entry's ID into the Password column. Both are passed on as read, so the key
        /// fields hold entry IDs.
        /// </summary>
        private static S3AccountCredential MapS3AccountCredential(IDatabase database, IDataRecord record)
        {
            return new S3AccountCredential(

                database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]),
                HashType.NoHash,
                0,
                true);
        }

        /// <summary>
        /// Builds the column-to-value map that Create uses for its insert and Update uses for its
        /// update. protectedData supplies the Password column, and protectedDataExtra is read only
        /// for S3.
        /// </summary>
        private static Dictionary<string, object> MapCredentialValues(Credential credential, ProtectedData protectedData, ProtectedData protectedDataExtra = null)
        {
            var map = new Dictionary<string, object>();
            switch (credential.CredentialType)
            {
                case CredentialTypes.Network:
                    // The cast throws InvalidCastException if the object's runtime type does not
                    // match its CredentialType.
                    var networkCredential = (NetworkCredential)credential;
                    map.Add(Schema.Credential.CredentialId.Name, networkCredential.ID);
                    // The stored type is the member name, which Get and GetAll parse back ignoring
                    // case.
                    map.Add(Schema.Credential.Type.Name, Enum.GetName(typeof(CredentialTypes), credential.CredentialType));
                    map.Add(Schema.Credential.Username.Name, networkCredential.Username);
                    map.Add(Schema.Credential.Password.Name, protectedData.ID);
                    map.Add(Schema.Credential.Domain.Name, networkCredential.Domain);
                    break;
                case CredentialTypes.UserAccount:
                    var userCredential = (UserAccountCredential)credential;
                    map.Add(Schema.Credential.CredentialId.Name, userCredential.ID);
                    map.Add(Schema.Credential.Type.Name, Enum.GetName(typeof(CredentialTypes), credential.CredentialType));
                    map.Add(Schema.Credential.Username.Name, userCredential.Username);
                    map.Add(Schema.Credential.Password.Name, protectedData.ID);
                    // User accounts have no domain, so the column is set to an empty string rather
                    // than left out, and every type fills the same five columns.
                    map.Add(Schema.Credential.Domain.Name, string.Empty);
                    break;
                case CredentialTypes.S3Account:
                    // Throws only when protectedDataExtra is null and the password entry ID is
                    // also empty. If only one of them is missing, the method goes on.
                    if (protectedDataExtra == null && string.IsNullOrEmpty(protectedData.ID))
                    {
                        throw new NoNullAllowedException(string.Format("{0} can't be null when credentials type is {1}.", protectedDataExtra, credential.CredentialType));
                    }

                    var s3AccountCredential = (S3AccountCredential)credential;
                    map.Add(Schema.Credential.CredentialId.Name, s3AccountCredential.ID);
                    map.Add(Schema.Credential.Type.Name, Enum.GetName(typeof(CredentialTypes), credential.CredentialType));
                    // For S3 the Username column holds the access-key entry's ID; no user name is
                    // stored for this type.
                    map.Add(Schema.Credential.Username.Name, protectedDataExtra.ID);
                    map.Add(Schema.Credential.Password.Name, protectedData.ID);
                    map.Add(Schema.Credential.Domain.Name, string.Empty);
                    break;
            }

            // A type with no case yields an empty map.
            return map;
        }
    }
}
