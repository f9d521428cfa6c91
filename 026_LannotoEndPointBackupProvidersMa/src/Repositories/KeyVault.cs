/*
 * Stores and queries, through SQLite command builders, the links between backup locations,
 * customers, realms, endpoints and key groups. It also keeps the encryption keys of each key group
 * AES-encrypted under a config key that the caller supplies, plus one endpoint manager id row.
 * Every method opens its own command from the shared context, has the database's builder fill it,
 * and runs it. The enumerable methods are iterators, so their query runs only when enumeration
 * starts. UpdateEncryptedValues re-encrypts stored keys under a new config password.
 * AttachDatabase, ImportConfig and DetachDatabase work in sequence to write a ConfigBackup into an
 * attached config database.
 */
using Lannoto.Common.Database.Contract;
using Lannoto.Common.Database.Contract.Enums;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Providers.Manager.Config.Repositories;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault.Interfaces;
using Lannoto.EndPointBackup.Providers.Security;
using System;

using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using Lannoto.Common.Database.Builder.Extensions;

namespace Lannoto.EndPointBackup.Providers.Manager.KeyVault.Repositories
{
    /// <summary>
    /// Works over the BackupLocationRealms, EndpointRealms, KeyGroups, EncryptionKeys and General
    /// tables named by KeyVaultSchema. It keeps no row data between calls; its only state is the
    /// crypto provider below.
    /// </summary>
    public class KeyVault : Repository<IKeyVaultUow>, IKeyVault
    {
        /// <summary>
        /// Every write of an encryption key goes through AesEncrypt on this provider and every read
        /// goes through AesDecrypt, each paired with the config EncryptionKey that the caller
        /// passes in. Reads must therefore use the same config key that was used when the row was
        /// written.
        /// </summary>
        readonly ICryptographyProvider cryptographyProvider = new CryptographyProvider();
        /// <summary>
        /// The context that issues commands and the database that supplies command builders are
        /// passed to the base Repository. Every method below reaches them as context and database.
        /// </summary>
        public KeyVault(IBaseContext<IKeyVaultUow> context, IDatabase database, IRepositoryProvider<IKeyVaultUow> repositoryProvider) : 
            base(context, database, repositoryProvider)
        {
        }

        /// <summary>
        /// Answers with a COUNT query over BackupLocationRealms filtered on both the realm and the
        /// backup location. The realm is compared in its Guid.ToString() form, which is the same
        /// form InsertBackupLocationRealm writes.
        /// </summary>
        public bool RealmExistsInBackupLocation(string backupLocationId, Guid realmId)
        {
            // Each call creates and disposes its own command, so nothing configured here carries
            // over to another method.
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                // SelectCount makes the single result column the number of matching rows, which is
                // read below as column 0.
                builder.SelectCount();
                builder.QueryType = QueryType.Select;
                builder.SelectFromTable(KeyVaultSchema.BackupLocationRealms.TableName);
                builder.AddWhere(KeyVaultSchema.BackupLocationRealms.RealmId.Name, Comparison.Equal, realmId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.AddWhere(KeyVaultSchema.BackupLocationRealms.BackupLocationId.Name, Comparison.Equal, backupLocationId, ComparisonMode.AddQuotations, LogicOperator.And);
                // BuildCommand comes after every builder setting and before execution; it writes
                // the assembled statement into the command.
                builder.BuildCommand();

                using (var dataReader = command.ExecuteReader())
                {
                    // If there is no row or the count is 0, the result is false. A count of 2 from
                    // duplicate link rows still gives true.
                    if (dataReader.Read() && dataReader.GetInt32(0) > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Adds one link row tying a realm to a backup location and a customer. No existence check
        /// is made, so calling it twice with the same values asks for a second identical row unless
        /// the table's constraints refuse it.
        /// </summary>
        public void InsertBackupLocationRealm(string backuplocationId, string customerId, Guid realmId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Insert;
                builder.SelectFromTable(KeyVaultSchema.BackupLocationRealms.TableName);
                // Updates maps each schema field to its value, and for an Insert these become the
                // columns and values. The realm goes in as its string form so that the string
                // comparisons in the lookups match it.
                builder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        [KeyVaultSchema.BackupLocationRealms.BackupLocationId] = backuplocationId.ToString(),
                        [KeyVaultSchema.BackupLocationRealms.CustomerId] = customerId,
                        [KeyVaultSchema.BackupLocationRealms.RealmId] = realmId.ToString(),
                    };
              
                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes only the link row that matches both ids. Other realms in the same backup
        /// location are untouched, and a call that matches nothing deletes nothing without error.
        /// </summary>
        public void DeleteBackupLocationRealm(string backupLocationId, Guid realmId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Delete;
                builder.SelectFromTable(KeyVaultSchema.BackupLocationRealms.TableName);
                builder.AddWhere(KeyVaultSchema.BackupLocationRealms.BackupLocationId.Name, Comparison.Equal, backupLocationId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.AddWhere(KeyVaultSchema.BackupLocationRealms.RealmId.Name, Comparison.Equal, realmId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Finds the backup location and customer a realm belongs to; if several rows hold the
        /// realm, only the first row read is used. It returns (null, null) when the realm has no
        /// link. The tuple puts the backup location id first, the reverse of the order the columns
        /// are selected in.
        /// </summary>
        public (string backuplocationId, string customerId) GetRealmBackupLocationInfo(Guid realmId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Select;
                var selectColumns = new List<String>() { KeyVaultSchema.BackupLocationRealms.CustomerId.Name, KeyVaultSchema.BackupLocationRealms.BackupLocationId.Name};
                builder.SelectColumns(selectColumns.ToArray());
                builder.SelectFromTable(KeyVaultSchema.BackupLocationRealms.TableName);
                builder.AddWhere(KeyVaultSchema.BackupLocationRealms.RealmId.Name, Comparison.Equal, realmId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var dataReader = command.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        // Both values are read by column name through ParseDataRowMember, so the
                        // order given to SelectColumns does not affect which value goes where.
                        var customerId = dataReader.ParseDataRowMember<string>(KeyVaultSchema.BackupLocationRealms.CustomerId.Name);
                        var backupLocationId = dataReader.ParseDataRowMember<string>(KeyVaultSchema.BackupLocationRealms.BackupLocationId.Name);

                        return (backupLocationId, customerId);
                    }

                    return (null, null);
                }
            }
        }

        /// <summary>
        /// Lists the realms linked to a backup location for one customer, with entityId matched
        /// against the CustomerId column. As an iterator, the command is built and run on the first
        /// MoveNext. The reader and command are disposed when enumeration ends or the enumerator is
        /// disposed.
        /// </summary>
        public IEnumerable<Guid> GetBackupLocationRealms(string backupLocationId, string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Select;
                builder.SelectColumn(KeyVaultSchema.BackupLocationRealms.RealmId.Name);
                builder.SelectFromTable(KeyVaultSchema.BackupLocationRealms.TableName);
                builder.AddWhere(KeyVaultSchema.BackupLocationRealms.BackupLocationId.Name, Comparison.Equal, backupLocationId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.AddWhere(KeyVaultSchema.BackupLocationRealms.CustomerId.Name, Comparison.Equal, entityId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each stored realm string is parsed back with new Guid, which throws
                        // FormatException for text that is not a Guid.
                        yield return new Guid(reader.ParseDataRowMember<string>(KeyVaultSchema.BackupLocationRealms.RealmId.Name));
                    }
                }
            }
        }

        /// <summary>
        /// Same COUNT pattern as RealmExistsInBackupLocation, applied to the EndpointRealms link
        /// table; it is true once at least one row matches both ids.
        /// </summary>
        public bool EndpointExistsInRealm(string endpointId, Guid realmId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.SelectCount();
                builder.QueryType = QueryType.Select;
                builder.SelectFromTable(KeyVaultSchema.EndpointRealms.TableName);
                builder.AddWhere(KeyVaultSchema.EndpointRealms.RealmId.Name, Comparison.Equal, realmId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.AddWhere(KeyVaultSchema.EndpointRealms.EndPointId.Name, Comparison.Equal, endpointId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var dataReader = command.ExecuteReader())
                {
                    if (dataReader.Read() && dataReader.GetInt32(0) > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Links an endpoint to a realm by inserting one EndpointRealms row. An endpoint can hold
        /// several such rows, and GetEndpointRealms returns all of them.
        /// </summary>
        public void InsertEndpointRealm(string endpointId, Guid realmId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Insert;
                builder.SelectFromTable(KeyVaultSchema.EndpointRealms.TableName);
                builder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        [KeyVaultSchema.EndpointRealms.EndPointId] = endpointId,
                        [KeyVaultSchema.EndpointRealms.RealmId] = realmId.ToString(),
                    };

                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes the single link between this endpoint and realm. DeleteAllEndpointsInRealm is
        /// the broader form that clears every endpoint of a realm.
        /// </summary>
        public void DeleteEndpointRealm(string endpointId, Guid realmId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Delete;
                builder.SelectFromTable(KeyVaultSchema.EndpointRealms.TableName);
                builder.AddWhere(KeyVaultSchema.EndpointRealms.EndPointId.Name, Comparison.Equal, endpointId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.AddWhere(KeyVaultSchema.EndpointRealms.RealmId.Name, Comparison.Equal, realmId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Filters on the realm alone, so every EndpointRealms row of that realm is removed. Links
        /// that the same endpoints hold to other realms remain.
        /// </summary>
        public void DeleteAllEndpointsInRealm(Guid realmId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Delete;
                builder.SelectFromTable(KeyVaultSchema.EndpointRealms.TableName);
                builder.AddWhere(KeyVaultSchema.EndpointRealms.RealmId.Name, Comparison.Equal, realmId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Streams the endpoint ids of one realm lazily. A realm with no endpoints yields an empty
        /// sequence, never null.
        /// </summary>
        public IEnumerable<string> GetAllEndpointsInRealm(Guid realmId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Select;
                builder.SelectColumn(KeyVaultSchema.EndpointRealms.EndPointId.Name);
                builder.SelectFromTable(KeyVaultSchema.EndpointRealms.TableName);
                builder.AddWhere(KeyVaultSchema.EndpointRealms.RealmId.Name, Comparison.Equal, realmId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.ParseDataRowMember<string>(KeyVaultSchema.EndpointRealms.EndPointId.Name);
                    }
                }
            }
        }

        /// <summary>
        /// The reverse lookup of GetAllEndpointsInRealm: every realm linked to one endpoint, parsed
        /// back into Guids.
        /// </summary>
        public IEnumerable<Guid> GetEndpointRealms(string endpointId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Select;
                builder.SelectColumn(KeyVaultSchema.EndpointRealms.RealmId.Name);
                builder.SelectFromTable(KeyVaultSchema.EndpointRealms.TableName);
                builder.AddWhere(KeyVaultSchema.EndpointRealms.EndPointId.Name, Comparison.Equal, endpointId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new Guid(reader.ParseDataRowMember<string>(KeyVaultSchema.EndpointRealms.RealmId.Name));
                    }
                }
            }
        }

        /// <summary>
        /// The key column holds ciphertext, so the plain key is first encrypted with the config key
        /// and the ciphertext is compared in SQL. A row is found only if AesEncrypt gives the same
        /// output for the same input and key as it did when InsertEncryptionKey stored the row.
        /// </summary>
        public bool EncryptionKeyExists(string keyGroupId, string encryptionKey, EncryptionKey configEncryptionKey)
        {
            var encryptedEncryptionKey = cryptographyProvider.AesEncrypt(encryptionKey, configEncryptionKey);

            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                // Counts EncryptionKeys rows that match both the key group and the ciphertext; any
                // positive count returns true.
                builder.SelectCount();
                builder.QueryType = QueryType.Select;
                builder.SelectFromTable(KeyVaultSchema.EncryptionKeys.TableName);
                builder.AddWhere(KeyVaultSchema.EncryptionKeys.KeyGroupId.Name, Comparison.Equal, keyGroupId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.AddWhere(KeyVaultSchema.EncryptionKeys.EncryptionKey.Name, Comparison.Equal, encryptedEncryptionKey, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var dataReader = command.ExecuteReader())
                {
                    if (dataReader.Read() && dataReader.GetInt32(0) > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// The key is encrypted before it reaches the builder, so the table receives only
        /// ciphertext. The kcv is stored beside it unencrypted. GetEncryptionKey,
        /// GetKeyGroupFromKcv and UpdateEncryptionKey all look rows up by that kcv.
        /// </summary>
        public void InsertEncryptionKey(string keyGroupId, string encryptionKey, long kcv, EncryptionKey configEncryptionKey)
        {
            var encryptedEncryptionKey = cryptographyProvider.AesEncrypt(encryptionKey, configEncryptionKey);

            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Insert;
                builder.SelectFromTable(KeyVaultSchema.EncryptionKeys.TableName);
                builder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        [KeyVaultSchema.EncryptionKeys.KeyGroupId] = keyGroupId,
                        [KeyVaultSchema.EncryptionKeys.EncryptionKey] = encryptedEncryptionKey,
                        [KeyVaultSchema.EncryptionKeys.KCV] = kcv
                    };
                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes by key group and ciphertext, so it relies on the same re-encryption match as
        /// EncryptionKeyExists. A ciphertext that matches no row deletes nothing, without error.
        /// </summary>
        public void DeleteEncryptionKey(string keyGroupId, string encryptionKey, EncryptionKey configEncryptionKey)
        {
            var encryptedEncryptionKey = cryptographyProvider.AesEncrypt(encryptionKey, configEncryptionKey);

            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Delete;
                builder.SelectFromTable(KeyVaultSchema.EncryptionKeys.TableName);
                builder.AddWhere(KeyVaultSchema.EncryptionKeys.KeyGroupId.Name, Comparison.Equal, keyGroupId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.AddWhere(KeyVaultSchema.EncryptionKeys.EncryptionKey.Name, Comparison.Equal, encryptedEncryptionKey, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes every key of a group without decrypting anything, so no config key is needed.
        /// </summary>
        public void DeleteAllEncryptionKeysForGroup(string keyGroupId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Delete;
                builder.SelectFromTable(KeyVaultSchema.EncryptionKeys.TableName);
                builder.AddWhere(KeyVaultSchema.EncryptionKeys.KeyGroupId.Name, Comparison.Equal, keyGroupId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Finds a key by its kcv and returns it decrypted with the given config key. If several
        /// rows share a kcv, only the first row read is returned; null means that no row has this
        /// kcv.
        /// </summary>
        public string GetEncryptionKey(long kcv, EncryptionKey configEncryptionKey)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Select;
                builder.SelectColumn(KeyVaultSchema.EncryptionKeys.EncryptionKey.Name);
                builder.SelectFromTable(KeyVaultSchema.EncryptionKeys.TableName);
                builder.AddWhere(KeyVaultSchema.EncryptionKeys.KCV.Name, Comparison.Equal, kcv, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var dataReader = command.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        var encryptedEncryptionKey = dataReader.ParseDataRowMember<string>(KeyVaultSchema.EncryptionKeys.EncryptionKey.Name);
                        return cryptographyProvider.AesDecrypt(encryptedEncryptionKey, configEncryptionKey);
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Maps a kcv back to its key group id from the first matching row, and returns null when
        /// no key has that kcv.
        /// </summary>
        public string GetKeyGroupFromKcv(long kcv)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Select;
                builder.SelectColumn(KeyVaultSchema.EncryptionKeys.KeyGroupId.Name);
                builder.SelectFromTable(KeyVaultSchema.EncryptionKeys.TableName);
                builder.AddWhere(KeyVaultSchema.EncryptionKeys.KCV.Name, Comparison.Equal, kcv, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var dataReader = command.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        return dataReader.ParseDataRowMember<string>(KeyVaultSchema.EncryptionKeys.KeyGroupId.Name);
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Each key of the group is decrypted as it is read. A decryption failure therefore
        /// surfaces during enumeration, not when this method is called.
        /// </summary>
        public IEnumerable<string> GetAllKeyGroupEncryptionKeys(string keyGroupId, EncryptionKey configEncryptionKey)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                // Get all Encryption Key for a Key Group
                builder.QueryType = QueryType.Select;
                builder.SelectColumn(KeyVaultSchema.EncryptionKeys.EncryptionKey.Name);
                builder.SelectFromTable(KeyVaultSchema.EncryptionKeys.TableName);
                builder.AddWhere(KeyVaultSchema.EncryptionKeys.KeyGroupId.Name, Comparison.Equal, keyGroupId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var encryptedEncryptionKey = reader.ParseDataRowMember<string>(KeyVaultSchema.EncryptionKeys.EncryptionKey.Name);
                        yield return cryptographyProvider.AesDecrypt(encryptedEncryptionKey, configEncryptionKey);
                    }
                }
            }
        }

        /// <summary>
        /// Pulls out all of the EncryptionKey Strings and the KCVs, that are associated with the customer contained in the config database
        /// </summary>
        /// <param name="entityId">Unique identifier for the entity in the config database</param>
        /// <param name="configEncryptionKey">The key used to decrypt the stored encryption keys</param>
        /// <returns>An enumerable of tuples: [encryptionKey, KCV] </returns>
        private IEnumerable<(string encryptionKey, long kcv)> GetAllEncryptionKeys(string entityId, EncryptionKey configEncryptionKey)
        {
            // Yields a (plain key, kcv) pair for every key whose key group belongs to entityId,
            // decrypting each with the given config key. Keys of groups owned by other customers
            // never appear.
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);
                // Distinct collapses repeated (kcv, ciphertext) pairs from the join. For example,
                // if one key group id sits in KeyGroups under two realms of the same customer,
                // each key row would otherwise come back twice and be re-encrypted twice.
                builder.Distinct = true;

                builder.QueryType = QueryType.Select;
                var selectColumns = new List<String>() { KeyVaultSchema.EncryptionKeys.KCV.Name, KeyVaultSchema.EncryptionKeys.EncryptionKey.Name};
                builder.SelectColumns(selectColumns.ToArray());
                    
                builder.SelectFromTable(KeyVaultSchema.EncryptionKeys.TableName);
                // Join with KeyGroups for selecting the correct CustomerId
                builder.AddJoin(JoinType.Inner, KeyVaultSchema.KeyGroups.TableName, KeyVaultSchema.KeyGroups.KeyGroupId, Comparison.Equal, KeyVaultSchema.EncryptionKeys.TableName, KeyVaultSchema.EncryptionKeys.KeyGroupId, ComparisonMode.AddQuotations);
                // The customer filter is on KeyGroups.CustomerId, which EncryptionKeys rows only
                // reach through the inner join. Keys whose group has no KeyGroups row therefore
                // drop out.
                builder.AddWhere(KeyVaultSchema.KeyGroups.CustomerId.Name, Comparison.Equal, entityId, ComparisonMode.AddQuotations, LogicOperator.And);

                builder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The KCV is read as a long, matching the long that InsertEncryptionKey
                        // stores.
                        var kcv = reader.ParseDataRowMember<long>(KeyVaultSchema.EncryptionKeys.KCV.Name);
                        var encryptedEncryptionKey = reader.ParseDataRowMember<string>(KeyVaultSchema.EncryptionKeys.EncryptionKey.Name);

                        yield return (cryptographyProvider.AesDecrypt(encryptedEncryptionKey, configEncryptionKey), kcv);
                    }
                }
            }
        }
 
        /// <summary>
        /// Updates the Encryption Key with the new ConfigDatabase Password
        /// </summary>
        /// <param name="encryptionKey">The Raw Encryption Key</param>
        /// <param name="kcv">The unique Id for the Encryption Key</param>
        private void UpdateEncryptionKey(string encryptionKey, long kcv, EncryptionKey configEncryptionKey)
        {
            // Encrypts the plain key with the new config key and writes it over the stored value.
            // The WHERE uses the kcv alone, so every row sharing that kcv gets the new ciphertext,
            // whatever its key group.
            var encryptedEncryptionKey = cryptographyProvider.AesEncrypt(encryptionKey, configEncryptionKey);
            
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Update;
                builder.SelectFromTable(KeyVaultSchema.EncryptionKeys.TableName);
                builder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        [KeyVaultSchema.EncryptionKeys.EncryptionKey] = encryptedEncryptionKey
                    };

                builder.AddWhere(KeyVaultSchema.EncryptionKeys.KCV.Name, Comparison.Equal, kcv, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Moves one customer's keys from the old config key to a new one derived from
        /// newConfigPassword. Keys are read and decrypted with the old key, then written back
        /// encrypted under the new one. Keys of other customers are not read, though they are
        /// rewritten if they share a kcv, as UpdateEncryptionKey shows.
        /// </summary>
        public void UpdateEncryptedValues(string entityId, EncryptionKey oldConfigEncryptionKey, string newConfigPassword)
        {
            // CreateEncryptionKey derives the new key from the password and the ConfigPepper
            // constant. The using block disposes the key after every row has been rewritten, so it
            // must not escape this method.
            using (var newConfigEncryptionKey = cryptographyProvider.CreateEncryptionKey(newConfigPassword, Security.Constants.ConfigPepper))
            {
                // GetAllEncryptionKeys is lazy, so its reader stays open on EncryptionKeys while
                // each UpdateEncryptionKey command runs inside the loop. Reads and updates
                // therefore interleave on the same context.
                var allEncryptionKeys = GetAllEncryptionKeys(entityId, oldConfigEncryptionKey);
                foreach (var encKey in allEncryptionKeys)
                {
                    // If one update throws partway through, the rows already handled carry the new
                    // ciphertext and the remaining rows still carry the old.
                    UpdateEncryptionKey(
                        encKey.encryptionKey,
                        encKey.kcv,
                        newConfigEncryptionKey);
                }
            }
        }

        /// <summary>
        /// Clears every entry in the Encryption Keys table, for the case where the config password
        /// changed without the stored encryption keys being re-encrypted.
        /// </summary>
        public void SanitiseEncryptionKeysForErrorProvider()
        {
            // No WHERE clause is added, so the update reaches every row of EncryptionKeys
            // regardless of key group or customer. Key group ids and kcvs are left as they are.
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Update;
                builder.SelectFromTable(KeyVaultSchema.EncryptionKeys.TableName);
                builder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        [KeyVaultSchema.EncryptionKeys.EncryptionKey] = ""
                    };

                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns every key in the realm's key groups, decrypted. The realm filter names
        /// KeyGroups.RealmId, which EncryptionKeys rows reach only through the inner join on the
        /// key group id.
        /// </summary>
        public IEnumerable<string> GetRealmEncryptionKeys(Guid realmId, EncryptionKey configEncryptionKey)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.SelectColumn(KeyVaultSchema.EncryptionKeys.EncryptionKey.Name);
                builder.QueryType = QueryType.Select;
                builder.SelectFromTable(KeyVaultSchema.EncryptionKeys.TableName);
                builder.AddWhere(KeyVaultSchema.KeyGroups.RealmId.Name, Comparison.Equal, realmId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.AddJoin(JoinType.Inner, KeyVaultSchema.KeyGroups.TableName, KeyVaultSchema.KeyGroups.KeyGroupId, Comparison.Equal, KeyVaultSchema.EncryptionKeys.TableName, KeyVaultSchema.EncryptionKeys.KeyGroupId, ComparisonMode.AddQuotations);
                builder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var encryptedEncryptionKey = reader.ParseDataRowMember<string>(KeyVaultSchema.EncryptionKeys.EncryptionKey.Name);
                        yield return cryptographyProvider.AesDecrypt(encryptedEncryptionKey, configEncryptionKey);
                    }
                }
            }
        }


        /// <summary>
        /// Inserts a key group row for the realm and customer without checking for an existing one.
        /// UpdateKeyGroupRealm is the update-or-insert form.
        /// </summary>
        public void InsertKeyGroup(string keyGroupId, Guid realmId, string customerId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Insert;
                builder.SelectFromTable(KeyVaultSchema.KeyGroups.TableName);
                builder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        [KeyVaultSchema.KeyGroups.KeyGroupId] = keyGroupId,
                        [KeyVaultSchema.KeyGroups.RealmId] = realmId.ToString(),
                        [KeyVaultSchema.KeyGroups.CustomerId] = customerId,
                    };
                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Moves a key group from prevRealmId to realmId, and inserts a new row instead when the
        /// update changed nothing.
        /// </summary>
        public void UpdateKeyGroupRealm(string keyGroupId, Guid prevRealmId, Guid realmId, string customerId)
        {
            // Holds the row count returned by ExecuteNonQuery, so the second step can tell whether
            // the update matched.
            var rowsAffected = 0;
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Update;
                builder.SelectFromTable(KeyVaultSchema.KeyGroups.TableName);
                builder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        [KeyVaultSchema.KeyGroups.RealmId] = realmId.ToString()
                    };
                // All three filters must match: the group id, the previous realm and the customer.
                // For example, if the group is stored under another realm or customer, 0 rows
                // change and the insert below adds another row for the group under realmId.
                builder.AddWhere(KeyVaultSchema.KeyGroups.KeyGroupId.Name, Comparison.Equal, keyGroupId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.AddWhere(KeyVaultSchema.KeyGroups.RealmId.Name, Comparison.Equal, prevRealmId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.AddWhere(KeyVaultSchema.KeyGroups.CustomerId.Name, Comparison.Equal, customerId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                rowsAffected = command.ExecuteNonQuery();
            }

            // Zero rows updated means no row matched the three filters. A fresh row is then
            // inserted with the new realm, so the group ends up linked to realmId either way.
            if (rowsAffected == 0)
            {
                using (var command = context.CreateCommand())
                {
                    var builder = database.GetCommandBuilder(command);

                    builder.QueryType = QueryType.Insert;
                    builder.SelectFromTable(KeyVaultSchema.KeyGroups.TableName);
                    builder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        [KeyVaultSchema.KeyGroups.KeyGroupId] = keyGroupId,
                        [KeyVaultSchema.KeyGroups.RealmId] = realmId.ToString(),
                        [KeyVaultSchema.KeyGroups.CustomerId] = customerId,
                    };
                    builder.BuildCommand();

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Checks for a key group within one realm only; the same group id stored under another
        /// realm does not count.
        /// </summary>
        public bool KeyGroupExists(string keyGroupId, Guid realmId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.SelectCount();
                builder.QueryType = QueryType.Select;
                builder.SelectFromTable(KeyVaultSchema.KeyGroups.TableName);
                builder.AddWhere(KeyVaultSchema.KeyGroups.KeyGroupId.Name, Comparison.Equal, keyGroupId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.AddWhere(KeyVaultSchema.KeyGroups.RealmId.Name, Comparison.Equal, realmId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var dataReader = command.ExecuteReader())
                {
                    if (dataReader.Read() && dataReader.GetInt32(0) > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the realm's key group from the first row read, or null when the realm has none.
        /// </summary>
        public string GetRealmKeyGroup(Guid realmId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Select;
                builder.SelectColumn(KeyVaultSchema.KeyGroups.KeyGroupId.Name);
                builder.SelectFromTable(KeyVaultSchema.KeyGroups.TableName);
                builder.AddWhere(KeyVaultSchema.KeyGroups.RealmId.Name, Comparison.Equal, realmId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var dataReader = command.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        return dataReader.ParseDataRowMember<string>(KeyVaultSchema.KeyGroups.KeyGroupId.Name);
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Collects every key group of a customer into a list that is fully read before the method
        /// returns, unlike the iterator methods. No column is chosen with SelectColumn; both needed
        /// values are read by name from each row.
        /// </summary>
        public List<KeyGroup> GetCustomerKeyGroups(string entityId)
        {
            List<KeyGroup> results = new List<KeyGroup>();

            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Select;
                builder.SelectFromTable(KeyVaultSchema.KeyGroups.TableName);
                builder.AddWhere(KeyVaultSchema.KeyGroups.CustomerId.Name, Comparison.Equal, entityId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        // The realm text of each row is turned into a Guid with new Guid, which
                        // throws FormatException if it does not parse.
                        var kg = new KeyGroup()
                        {
                            Id = dataReader.ParseDataRowMember<string>(KeyVaultSchema.KeyGroups.KeyGroupId.Name),
                            RealmId = new Guid(dataReader.ParseDataRowMember<string>(KeyVaultSchema.BackupLocationRealms.RealmId.Name))
                        };

                        results.Add(kg);
                    }

                    // When the customer has no key groups, an empty list is returned, never null.
                    return results;
                }
            }
        }

        /// <summary>
        /// This overload deletes every key group row of a realm, whatever its group id, while the
        /// string overload below deletes one group id across all realms. Neither touches
        /// EncryptionKeys; DeleteAllEncryptionKeysForGroup removes those rows.
        /// </summary>
        public void DeleteKeyGroup(Guid realmId)
        {
            using (var command = context.CreateCommand())
            {

                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Delete;
                builder.SelectFromTable(KeyVaultSchema.KeyGroups.TableName);
                builder.AddWhere(KeyVaultSchema.KeyGroups.RealmId.Name, Comparison.Equal, realmId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes by key group id alone, so a group linked to several realms loses all of its
        /// rows.
        /// </summary>
        public void DeleteKeyGroup(string keyGroupId)
        {
            using (var command = context.CreateCommand())
            {

                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Delete;
                builder.SelectFromTable(KeyVaultSchema.KeyGroups.TableName);
                builder.AddWhere(KeyVaultSchema.KeyGroups.KeyGroupId.Name, Comparison.Equal, keyGroupId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lists the realm of every backup location link the customer holds. No Distinct is set, so
        /// a realm linked to two backup locations appears twice.
        /// </summary>
        public IEnumerable<Guid> GetCustomerRealms(string customerId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);
                builder.QueryType = QueryType.Select;
                builder.SelectColumn(KeyVaultSchema.BackupLocationRealms.RealmId.Name);
                builder.SelectFromTable(KeyVaultSchema.BackupLocationRealms.TableName);
                builder.AddWhere(KeyVaultSchema.BackupLocationRealms.CustomerId.Name, Comparison.Equal, customerId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new Guid(reader.ParseDataRowMember<string>(KeyVaultSchema.BackupLocationRealms.RealmId.Name));
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the General row whose Id is the EndpointManagerId key name. If that row does
        /// not exist yet, zero rows change and nothing is added; SaveEndpointManagerId performs the
        /// first write.
        /// </summary>
        public void UpdateEndpointManagerId(Guid endpointManagerId)
        {
            using (var command = context.CreateCommand())
            {

                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Update;
                builder.SelectFromTable(KeyVaultSchema.General.TableName);

                // GeneralTableKeys.EndpointManagerId.ToString() yields the member name. That name
                // serves as the row key in General, both in the filter and in the written Id.
                builder.AddWhere(KeyVaultSchema.General.Id.Name, Comparison.Equal, GeneralTableKeys.EndpointManagerId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        [KeyVaultSchema.General.Id] = GeneralTableKeys.EndpointManagerId.ToString(),
                        [KeyVaultSchema.General.Data] = endpointManagerId.ToString()
                    };
                builder.BuildCommand();

                command.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// Inserts the General row keyed by the EndpointManagerId name. Calling it again when the
        /// row exists asks for a second row with the same key, so later changes go through
        /// UpdateEndpointManagerId.
        /// </summary>
        public void SaveEndpointManagerId(Guid endpointManagerId)
        {
            using (var command = context.CreateCommand())
            {

                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Insert;
                builder.SelectFromTable(KeyVaultSchema.General.TableName);
                builder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        [KeyVaultSchema.General.Id] = GeneralTableKeys.EndpointManagerId.ToString(),
                        [KeyVaultSchema.General.Data] = endpointManagerId.ToString()
                    };
                builder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the stored manager id from General. Guid.Empty signals that no row exists, and new
        /// Guid throws FormatException if the stored text is not a Guid.
        /// </summary>
        public Guid GetEndpointManagerId()
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Select;
                builder.SelectColumn(KeyVaultSchema.General.Data.Name);
                builder.SelectFromTable(KeyVaultSchema.General.TableName);
                builder.AddWhere(KeyVaultSchema.General.Id.Name, Comparison.Equal, GeneralTableKeys.EndpointManagerId.ToString(), ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var dataReader = command.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        return new Guid(dataReader.ParseDataRowMember<string>(KeyVaultSchema.General.Data.Name));
                    }

                    return Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Attaches a database to the sqlite connection. The sqlite engine will use the same
        /// transaction for every statement after attaching the database. This is required as changes
        /// are made in the same transaction without a commit in-between, also sqlite will not close the db 
        /// if it is still attached, and a transaction is running.
        /// </summary>
        /// <param name="databasePath">The path to the database.</param>
        /// <param name="name">The name of the database.</param>
        public void AttachDatabase(string databasePath, string name)
        {
            // The file path is bound as parameter @D, while the name is written into the SQL text
            // through QuoteIdentifier so that it reads as one quoted identifier.
            using (var command = context.CreateCommand())
            {
                command.CommandText = "ATTACH DATABASE @D as " + QuoteIdentifier(name);
                command.Parameters.Add(new SQLiteParameter("@D", databasePath));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Detaches a sqlite database. This function also requires the transaction to have been committed beforehand,
        /// so that the database is not locked.
        /// </summary>
        /// <param name="databaseName">The name of the attached database.</param>
        public void DetachDatabase(string databaseName)
        {
            // The quoting matches AttachDatabase's, so the same name refers to the same attached
            // schema; a name cfg becomes "cfg" in both statements.
            using (var command = context.CreateCommand())
            {
                command.CommandText = "DETACH DATABASE " + QuoteIdentifier(databaseName);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Wraps an identifier in double quotes and doubles any embedded double quote, so the text
        /// stays one identifier. For example, cfg becomes "cfg" and a"b becomes "a""b". A null name
        /// is treated as an empty string before quoting.
        /// </summary>
        private static string QuoteIdentifier(string identifier)
        {
            return "\"" + (identifier ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Adds or overwrites the configuration with the provided data, presented by a ConfigBackup.
        /// </summary>
        /// <param name="configBackup">The data containing the customer, endpoints, and policies to replace into the configuration.</param>
        /// <param name="configDbAttachName">The attach name of the database.</param>
        /// <param name="configEncryptionKey">The encryption key to use for the configuration fields in the backup which are encrypted.</param>
        /// <param name="encryptedPassword">The already encrypted password to be set for the customer.</param>
        public void ImportConfig(ConfigBackup configBackup, string configDbAttachName, EncryptionKey configEncryptionKey, string encryptedPassword)
        {
            // Append the attached database name and the dot for use in sql.
            var attach = configDbAttachName + ".";

            // Add all of the endpoints.
            if (configBackup.Endpoints != null)
            {
                // Each endpoint gets its own command, built by Results.BuildAddEndpointStatement
                // with the attach prefix, for example "cfg." when the attach name is cfg. A null
                // Endpoints list skips this step.
                foreach (var endpoint in configBackup.Endpoints)
                {
                    // Each id is logged before its insert, so a failing statement can be tied to
                    // the last id logged.
                    Tracer.Info("Inserting endpoint with id " + endpoint.Id);

                    using (var command = context.CreateCommand())
                    {
                        var builder = database.GetCommandBuilder(command);
                        Results.BuildAddEndpointStatement(endpoint, builder, attach);
                        command.ExecuteNonQuery();
                    }
                }
            }

            // Add the default policy for the customer.
            if (!string.IsNullOrEmpty(configBackup.DefaultPolicyId))
            {
                // Runs only when DefaultPolicyId is non-empty. CustomerInfo.Id is read here
                // without a null check, so CustomerInfo must be present in that case.
                Tracer.Info("Inserting policy with id " + configBackup.DefaultPolicyId + " as default policy");
                using (var command = context.CreateCommand())
                {
                    var builder = database.GetCommandBuilder(command);
                    Results.BuildInsertNewDefaultPolicyCommand(configBackup.CustomerInfo.Id, configBackup.DefaultPolicyId, builder,attach);
                    command.ExecuteNonQuery();
                }
            }

            // Add all of the policies.
            if (configBackup.Policies != null)
            {
                // Every policy is inserted through its own command. The config key goes to
                // BuildInsertPolicyCommand for the policy fields that the backup stores encrypted.
                foreach (var endpointPolicy in configBackup.Policies)
                {
                    Tracer.Info("Inserting policy with id " + endpointPolicy.Id);

                    using (var command = context.CreateCommand())
                    {
                        var builder = database.GetCommandBuilder(command);
                        Results.BuildInsertPolicyCommand(endpointPolicy, builder, configEncryptionKey, attach);
                        command.ExecuteNonQuery();
                    }
                }
            }

            // Add the customer information.
            using (var command = context.CreateCommand())
            {
                // The customer row is always written, even when every list in the backup is null,
                // so CustomerInfo must never be null here. The password is passed through as
                // already encrypted, while the config key is handed over for the other encrypted
                // fields.
                var builder = database.GetCommandBuilder(command);
                Results.BuildInsertCustomerCommand(configBackup.CustomerInfo, builder, configEncryptionKey, encryptedPassword,attach);
                command.ExecuteNonQuery();
                Tracer.Info("Inserted customer info");
            }

            // Add the backuplocations.
            if (configBackup.BackupLocations != null)
            {
                // Backup locations are inserted last, one command each, with the config key for
                // their encrypted fields; a null list skips this step.
                foreach (var backupLocation in configBackup.BackupLocations)
                {
                    Tracer.Info("Inserting backup location with id " + backupLocation.Id);

                    using (var command = context.CreateCommand())
                    {
                        var builder = database.GetCommandBuilder(command);
                        Results.BuildInsertBLStatement(backupLocation, configEncryptionKey, builder,  attach);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the distinct endpoint ids whose realm also appears in BackupLocationRealms. The
        /// inner join on RealmId leaves out endpoints whose realm has no backup location link.
        /// </summary>
        public IEnumerable<string> GetCustomerEndpoints(string customerId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Select;
                builder.Distinct = true;
                builder.SelectColumn(KeyVaultSchema.EndpointRealms.EndPointId.Name);
                builder.SelectFromTable(KeyVaultSchema.EndpointRealms.TableName);
                // With a null or empty customerId no filter is added, and endpoints of all
                // customers are returned.
                if (!string.IsNullOrEmpty(customerId)) {
                    builder.AddWhere(KeyVaultSchema.BackupLocationRealms.CustomerId.Name, Comparison.Equal, customerId, ComparisonMode.AddQuotations, LogicOperator.And);
                }
                builder.AddJoin(JoinType.Inner, KeyVaultSchema.BackupLocationRealms.TableName, KeyVaultSchema.BackupLocationRealms.RealmId, Comparison.Equal,
                     KeyVaultSchema.EndpointRealms.TableName, KeyVaultSchema.EndpointRealms.RealmId, ComparisonMode.AddQuotations);
                builder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.ParseDataRowMember<string>(KeyVaultSchema.EndpointRealms.EndPointId.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the distinct customers that have at least one realm in the backup location.
        /// Distinct collapses a customer with several realms there into one entry.
        /// </summary>
        public IEnumerable<string> GetBackupLocationCustomers(string backupLocationId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Select;
                builder.Distinct = true;
                builder.SelectColumn(KeyVaultSchema.BackupLocationRealms.CustomerId.Name);
                builder.SelectFromTable(KeyVaultSchema.BackupLocationRealms.TableName);
                builder.AddWhere(KeyVaultSchema.BackupLocationRealms.BackupLocationId.Name, Comparison.Equal, backupLocationId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.ParseDataRowMember<string>(KeyVaultSchema.BackupLocationRealms.CustomerId.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the realms of one endpoint that are also linked to the given backup location,
        /// found by joining the two link tables on RealmId.
        /// </summary>
        public IEnumerable<Guid> GetAllEndpointRealmsInBackupLocation(string backupLocationId, string endpointId)
        {
            using (var command = context.CreateCommand())
            {
                var builder = database.GetCommandBuilder(command);

                builder.QueryType = QueryType.Select;
                // RealmId exists in both joined tables, so the selected column is prefixed with
                // the BackupLocationRealms table name to keep it unambiguous. The same qualified
                // text is used to read the value back.
                var realmIdName = "BackupLocationRealms." + KeyVaultSchema.BackupLocationRealms.RealmId.Name;
                builder.SelectColumn(realmIdName);
                builder.SelectFromTable(KeyVaultSchema.BackupLocationRealms.TableName);
                builder.AddJoin(JoinType.Inner, KeyVaultSchema.EndpointRealms.TableName, KeyVaultSchema.EndpointRealms.RealmId, Comparison.Equal, KeyVaultSchema.BackupLocationRealms.TableName, KeyVaultSchema.BackupLocationRealms.RealmId, ComparisonMode.AddQuotations);
                builder.AddWhere(KeyVaultSchema.BackupLocationRealms.BackupLocationId.Name, Comparison.Equal, backupLocationId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.AddWhere(KeyVaultSchema.EndpointRealms.EndPointId.Name, Comparison.Equal, endpointId, ComparisonMode.AddQuotations, LogicOperator.And);
                builder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new Guid(reader.ParseDataRowMember<string>(realmIdName));
                    }
                }
            }
        }

        /// <summary>
        /// Names the keys of rows in the General table. ToString on a member yields its name, which
        /// is stored and matched as the Id column value.
        /// </summary>
        private enum GeneralTableKeys
        {
            EndpointManagerId
        }
    }
}
