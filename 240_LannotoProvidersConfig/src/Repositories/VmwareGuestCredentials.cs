/*
 * Stores and reads VMware guest login credentials per virtual machine, keeping the username in the
 * credential table and the password in a separate protected-data store linked by a key column. Get
 * builds a select query, and Map copies each row into an entity, fetching the password through the
 * IProtectedDatas repository. Set validates the entity, creates or updates the protected password
 * first, and then inserts or updates the credential row that points at it. Delete removes the
 * protected password before the row that references it. All SQL is built with the database query
 * builder and run on commands from the shared context.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using System;
using System.Data;
using System.Globalization;
using VmwareGuestCredentialEntity = Lannoto.Vmb.SharedContracts.Data.Config.VmwareGuestCredential;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Repository for guest credentials keyed by virtual machine database id, which is exposed on
    /// the entity as ID.
    /// </summary>
    public class VmwareGuestCredentials : Repository<VmwareGuestCredentialEntity>, IVmwareGuestCredential, IVmwareGuestCredentialRead
    {
        /// <summary>
        /// Supplies query builders and row-value parsing, while the base-class Context supplies
        /// commands and tracing.
        /// </summary>
        private readonly IDatabase database;

        public VmwareGuestCredentials(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
        {
            // Fails at construction so that every later query can use the database field without a
            // null check.
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            this.database = database;
        }

        /// <summary>
        /// Fills an existing entity from one result row, so a caller can reuse the same entity
        /// across rows.
        /// </summary>
        protected override void Map(IDataRecord record, VmwareGuestCredentialEntity entity)
        {
            entity.ID = database.ParseDataRowMember<string>(record[Schema.VmwareGuestCredential.VirtualMachineDbId.Name]);
            entity.Username = database.ParseDataRowMember<string>(record[Schema.VmwareGuestCredential.Username.Name]);
            // The password column holds only a key into the protected-data store, so the plain
            // value needs a second lookup.
            MapEncryptionKey(record, entity);
        }

        private void MapEncryptionKey(IDataRecord record, VmwareGuestCredentialEntity vmwareGuestcredential)
        {
            var encryptionKeyProtected = database.ParseDataRowMember<string>(record[Schema.VmwareGuestCredential.PasswordFk.Name]);
            var protectedDataRepository = RepositoryProvider.GetRepository<IProtectedDatas>();

            // With a null or empty key the Password property is left unchanged rather than
            // cleared.
            if (string.IsNullOrEmpty(encryptionKeyProtected) == false)
            {
                ProtectedData protectedData = protectedDataRepository.GetValue(encryptionKeyProtected);
                vmwareGuestcredential.Password = protectedData.Value;
            }
        }

        /// <summary>
        /// Never returns null: when no row matches, the fresh entity comes back unfilled, and Set
        /// relies on its empty ID to detect a missing record.
        /// </summary>
        public VmwareGuestCredentialEntity Get(string VirtualMachineDbId)
        {
            var vmwareCresdential = new VmwareGuestCredentialEntity();
            var query = database.GetQueryBuilder();
            query.QueryType = QueryType.Select;
            query.SelectAllColumns();
            query.SelectFromTable(Schema.VmwareGuestCredential.TableName);
            query.AddWhere(Schema.VmwareGuestCredential.VirtualMachineDbId.Name, Comparison.Equals, VirtualMachineDbId, ComparisonMode.SqliteDefault, LogicOperator.And);
            var cmdText = query.BuildQuery("Get");

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = cmdText;
                using (var reader = cmd.ExecuteReader())
                {
                    // Every matching row is mapped into the same entity, so if several rows
                    // matched, the last one would win.
                    while (reader.Read())
                    {
                        Map(reader, vmwareCresdential);
                    }
                }
            }

            return vmwareCresdential;
        }

        public void Set(VmwareGuestCredentialEntity vmwareGuestCredential)
        {
            // Chooses between the insert branch and the update branch, for both the protected
            // password and the credential row.
            var vmwGuestCrehdentialAlreadyExist = false;

            if (vmwareGuestCredential == null)
            {
                throw new Exception("ALTERR_VMWAREGUESTAUTH_001");
            }

            // The ID is the virtual machine database id, and both the existence check and the
            // update filter depend on it.
            if (string.IsNullOrEmpty(vmwareGuestCredential.ID))
            {
                throw new Exception("ALTERR_VMWAREGUESTAUTH_002"); //VirtualMachineDbId is NullOREmpty
            }

            if (string.IsNullOrEmpty(vmwareGuestCredential.Username))
            {
                throw new Exception("ALTERR_VMWAREGUESTAUTH_003"); //Username is NullOrEmpty
            }

            if (string.IsNullOrEmpty(vmwareGuestCredential.Password))
            {
                throw new Exception("ALTERR_VMWAREGUESTAUTH_004"); //Password is NulOrEmpty
            }

            var protectedDataRepository = RepositoryProvider.GetRepository<IProtectedDatas>();
            //insert/update encrypt or decrypt data should go first
            var protectedData = new ProtectedData();

            // Get also loads the stored password, so this existence check costs one extra
            // protected-data read. For example, a machine id with no row yields an entity whose ID
            // is empty, which selects the insert path.
            if (string.IsNullOrEmpty(Get(vmwareGuestCredential.ID).ID))
            {
                Context.Tracer.Debug("Vmware guest credentials must be inserted", this);
                // A new GUID becomes the protected-data key, which is then stored in the
                // credential row's password column.
                protectedData.ID = Guid.NewGuid().ToString();
                protectedData.Value = vmwareGuestCredential.Password;

                protectedDataRepository.Create(protectedData);
            }
            else
            {
                Context.Tracer.Debug("Vmware guest credentials must be updated", this);
                vmwGuestCrehdentialAlreadyExist = true;
                // Reuses the key already stored for this machine, so the existing protected entry
                // is overwritten instead of a new one being created.
                protectedData.ID = GetEncryptionKeyProtected(vmwareGuestCredential.ID);
                protectedData.Value = vmwareGuestCredential.Password;

                protectedDataRepository.Update(protectedData);
            }

            // The protected data must exist before this point because the row values include
            // protectedData.ID as the password reference.
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.SelectFromTable(Schema.VmwareGuestCredential.TableName);

            if (vmwGuestCrehdentialAlreadyExist == false)
            {
                queryBuilder.QueryType = QueryType.Insert;
                // Insert and update take the same three column values from
                // MapMasterEncryptionValues.
                queryBuilder.Inserts = MapMasterEncryptionValues(vmwareGuestCredential, protectedData);
            }
            else
            {
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.Updates = MapMasterEncryptionValues(vmwareGuestCredential, protectedData);
                // Restricts the update to the row of this virtual machine id, using a literal
                // column name rather than the schema constant.
                queryBuilder.AddWhere(new WhereClause("VirtualMachineDbId", Comparison.Equals, vmwareGuestCredential.ID, ComparisonMode.SqliteDefault, LogicOperator.And, false));
            }

            var cmdText = queryBuilder.BuildQuery("Set");

            bool status;
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = cmdText;
                int rowcount;
                status = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out rowcount);
            }

            if (status)
            {
                Context.Tracer.Debug("vmware guest credentials have been set", this);
                return;
            }

            Context.Tracer.Debug("Failed to set vmware guest credentials - Command Failed", this);
            // Reached only when the row count returned by ExecuteNonQuery cannot be parsed as an
            // integer.
            throw new Exception("ALTERR_VMWAREGUESTAUTH_005");
        }

        /// <summary>
        /// Deletes in dependency order: first the protected password, then the credential row that
        /// refers to it.
        /// </summary>
        public void Delete(string virtualMachineDbID)
        {
            if (string.IsNullOrEmpty(virtualMachineDbID))
            {
                throw new ArgumentNullException(nameof(virtualMachineDbID));
            }

            var protectedDataRepository = RepositoryProvider.GetRepository<IProtectedDatas>();
            var protectedDataId = GetEncryptionKeyProtected(virtualMachineDbID);
            var protectedData = new ProtectedData { ID = protectedDataId };

            // The key is null when no credential row exists, and in that case only the credential
            // delete is attempted.
            if (protectedDataId != null)
            {
                protectedDataRepository.Delete(protectedData.ID);
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.VmwareGuestCredential.TableName);
            queryBuilder.AddWhere(Schema.VmwareGuestCredential.VirtualMachineDbId.Name, Comparison.Equals, virtualMachineDbID, ComparisonMode.SqliteDefault, LogicOperator.And);
            var cmdText = queryBuilder.BuildQuery("Delete");

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = cmdText;
                cmd.ExecuteNonQuery();
            }

            Context.Tracer.Debug("Vmware guest credentials have been deleted", this);
        }

        #region helpers
        /// <summary>
        /// Builds the column-to-value map used by both the insert and the update query, storing the
        /// protected-data ID rather than the password itself.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> MapMasterEncryptionValues(VmwareGuestCredentialEntity vmwareGuestCredential, ProtectedData protectedData)
        {
            var insertValues = new System.Collections.Generic.Dictionary<string, object>
                {
                    { Schema.VmwareGuestCredential.VirtualMachineDbId.Name, vmwareGuestCredential.ID },
                    { Schema.VmwareGuestCredential.Username.Name, vmwareGuestCredential.Username },
                    { Schema.VmwareGuestCredential.PasswordFk.Name, protectedData.ID }
                };

            return insertValues;
        }

        /// <summary>
        /// Reads only the password reference column for one machine, returning null when no row
        /// matches, as the comment below notes.
        /// </summary>
        private string GetEncryptionKeyProtected(string virtualMachineDbID)
        {
            var query = database.GetQueryBuilder();
            query.QueryType = QueryType.Select;
            query.SelectColumn(Schema.VmwareGuestCredential.PasswordFk.Name);
            query.SelectFromTable(Schema.VmwareGuestCredential.TableName);
            query.AddWhere(Schema.VmwareGuestCredential.VirtualMachineDbId.Name, Comparison.Equals, virtualMachineDbID, ComparisonMode.SqliteDefault, LogicOperator.And);
            var cmdText = query.BuildQuery("GetEncryptionKeyProtected");

            string encryptionKeyProtected;
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = cmdText;
                // ExecuteScalar returns null when no row matches, in which case null is returned.
                encryptionKeyProtected = cmd.ExecuteScalar()?.ToString();
            }

            return encryptionKeyProtected;
        }

        #endregion helpers
    }
}
