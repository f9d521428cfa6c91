/*
 * Persists the configuration data of the endpoint backup manager: customers, policies,
 * default-policy mappings, backup locations, endpoints, group labels, and the CMC settings and
 * General key/value tables. For each call it creates a command with context.CreateCommand and
 * builds its SQL through the builder that database.GetCommandBuilder returns. Sensitive values are
 * AES-encrypted with a per-customer EncryptionKey derived from that customer's stored password, or
 * wrapped with ProtectString when no key is given, and the Populate and GetKeyValue helpers
 * reverse the same choice on read. Derived customer keys live in a static cache shared by all
 * instances and guarded by a reader/writer lock, and methods that change a customer's password
 * evict that entry. Several writes are upserts that run an UPDATE and fall back to an INSERT when
 * no row changed, while the static Build methods only prepare insert commands for a caller to
 * execute, optionally against a prefixed table name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Lannoto.Common.Database.Builder.Extensions;
using Lannoto.Common.Database.Contract;
using Lannoto.Common.Database.Contract.Enums;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Exceptions;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Providers.Manager.Config.Interfaces;
using Lannoto.EndPointBackup.Providers.Security;
using Newtonsoft.Json;
using ReaderWriterLockSlimExtensions = Lannoto.EndPointBackup.Common.ReaderWriterLockSlimExtensions;
using System.Threading;

namespace Lannoto.EndPointBackup.Providers.Manager.Config.Repositories
{
    using Constants = Lannoto.EndPointBackup.Providers.Security.Constants;

    /// <summary>
    /// The key cache below is read and written only inside customerKeyCacheLock scopes, in
    /// DeleteCustomerEncryptionKeyFromCache, ClearEncryptionKeyCache and GetCustomerEncryptionKey.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
    [SuppressMessage("ReSharper", "ArgumentsStyleLiteral")]

    public class Results : Repository<IConfigUow>, IResults
    {
        /// <summary>
        /// Static lock shared by every Results instance. Cache lookups take the read side and may
        /// run concurrently, while inserts, evictions and clears take the write side.
        /// </summary>
        private static readonly ReaderWriterLockSlim customerKeyCacheLock = new ReaderWriterLockSlim();
        /// <summary>
        /// A single static provider serves both instance methods and the static Build helpers for
        /// AES encryption, ProtectString/UnProtectString and key creation.
        /// </summary>
        private static readonly ICryptographyProvider cryptographyProvider = new CryptographyProvider();
        /// <summary>
        /// Maps a customer entity id to the EncryptionKey derived from that customer's stored
        /// password with Constants.ConfigPepper. GetCustomerEncryptionKey creates entries lazily,
        /// and they stay until evicted or cleared. A customer with no stored password is not
        /// cached, so the next call queries the database again.
        /// </summary>
        private static readonly Dictionary<string, EncryptionKey> customerEncryptionKeyCache = new Dictionary<string, EncryptionKey>();

        /// <summary>
        /// context, database and repositoryProvider are handed to the base Repository, which
        /// supplies the context and database members that every method here uses to create and
        /// build commands.
        /// </summary>
        public Results(IBaseContext<IConfigUow> context, IDatabase database, IRepositoryProvider<IConfigUow> repositoryProvider) : base(context, database, repositoryProvider)
        {
        }

        /// <summary>
        /// Moves data protected by the single master key to per-customer keys. Each customer,
        /// deleted ones included, is read with the master key and then rewritten with the master
        /// key string as its own encryption password. The CMC settings and license information are
        /// then stored again with ProtectString.
        /// </summary>
        public void MigrateToCustomerEncryptionKeys()
        {
            // A null or empty master key means there is nothing to migrate, so the method returns
            // without touching any row.
            var masterEncryptionKey = GetMasterEncryptionKey();
            if (string.IsNullOrEmpty(masterEncryptionKey))
            {
                return;
            }

            // The master key is derived with the same ConfigPepper used for customer keys. It is
            // disposed when this block ends, after every read that needs it.
            using (var masterKey = cryptographyProvider.CreateEncryptionKey(masterEncryptionKey, Constants.ConfigPepper))
            {
                // The full customer list is read before any update, so every name is decrypted
                // with the master key. Passing true includes soft-deleted customers so they
                // migrate too.
                foreach (var customer in ListCustomers(masterKey, true))
                {
                    // The string overload of UpdateCustomer stores the master key string as this
                    // customer's protected password, derives a key from it, writes a new KCV,
                    // re-encrypts the name and writes Deleted as 0.
                    UpdateCustomer(customer.Id, customer.Name, masterEncryptionKey);
                }

                masterEncryptionKey = string.Empty;

                // The CMC settings are still encrypted with the master key when read. Writing them
                // back with a null key makes UpdateKeyValuePair store each value with
                // ProtectString instead of AES.
                var cmcSettings = GetCmcSettings(masterKey);
                UpdateCmcSettings(cmcSettings, null);

                // License information follows the same pattern: decrypted with the master key,
                // then saved again with ProtectString through the null key.
                var licenseInformation = GetLicenseInformation(masterKey);
                UpdateLicenseInformation(licenseInformation, null);
            }
        }

        /// <summary>
        /// Evicts one customer's cached key under the write lock and disposes it, so the next
        /// lookup derives a key from the password now stored. An id that is not cached is ignored.
        /// </summary>
        private void DeleteCustomerEncryptionKeyFromCache(string entityId)
        {
            using (customerKeyCacheLock.Write())
            {
                if (customerEncryptionKeyCache.ContainsKey(entityId))
                {
                    ((IDisposable)customerEncryptionKeyCache[entityId]).Dispose();
                    customerEncryptionKeyCache.Remove(entityId);
                }
            }
        }

        /// <summary>
        /// Drops every cached customer key under the write lock. The entries are removed without
        /// calling Dispose, unlike DeleteCustomerEncryptionKeyFromCache.
        /// </summary>
        public void ClearEncryptionKeyCache()
        {
            using (customerKeyCacheLock.Write())
            {
                customerEncryptionKeyCache.Clear();
            }
        }

        /// <summary>
        /// Hard-deletes every policy row of one customer. Default-policy mappings and endpoint rows
        /// are not changed here.
        /// </summary>
        public void DeleteAllCustomerPolicies(string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.Policy.TableName);
                queryBuilder.AddWhere(Schema.Policy.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes one policy matched on both its id and its owning customer, so a policy id
        /// belonging to another customer deletes nothing.
        /// </summary>
        public void DeletePolicy(string entityId, string policyId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.Policy.TableName);
                queryBuilder.AddWhere(Schema.Policy.Id.Name, Comparison.Equals, policyId);
                queryBuilder.AddWhere(Schema.Policy.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upsert keyed on the policy id. A null Id inserts a new row under a freshly generated
        /// GUID, and any other Id runs an UPDATE on that id. The id that was written is returned,
        /// so a caller adding a policy learns the new GUID.
        /// </summary>
        public string UpdatePolicy(EndpointPolicy endpointPolicy, EncryptionKey encryptionKey)
        {
            var policyId = endpointPolicy.Id;
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                // The statement starts as an INSERT and is switched to an UPDATE below only when
                // the policy already has an id.
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.SelectFromTable(Schema.Policy.TableName);

                if (policyId == null)
                {
                    policyId = Guid.NewGuid().ToString();
                }
                else
                {
                    // The UPDATE matches by Id only, not by customer. If no row has this Id,
                    // nothing is written and no insert follows.
                    queryBuilder.QueryType = QueryType.Update;
                    queryBuilder.AddWhere(Schema.Policy.Id.Name, Comparison.Equals, policyId);
                }

                // Without a key the directory list column is written as an empty string and the
                // list itself is not saved. With a key the list is serialized to JSON and
                // AES-encrypted, so only ciphertext reaches the table.
                string includedDirectoryListJson = "";
                if (encryptionKey != null)
                {
                    includedDirectoryListJson = JsonConvert.SerializeObject(endpointPolicy.IncludedDirectoryList);
                    includedDirectoryListJson = cryptographyProvider.AesEncrypt(includedDirectoryListJson, encryptionKey);
                }

                // Id is also in the update set, so an UPDATE rewrites it with the value it already
                // matched on.
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.Policy.Id, policyId},
                    {Schema.Policy.Name, endpointPolicy.Name},
                    {Schema.Policy.EntityId, endpointPolicy.EntityId},
                    {Schema.Policy.BackupType, endpointPolicy.BackupType},
                    {Schema.Policy.IncludedDirectoryList, includedDirectoryListJson},
                    {Schema.Policy.BackupSchedule, endpointPolicy.BackupSchedule},
                    {Schema.Policy.BackupLimitTime, endpointPolicy.BackupLimitTime},
                    {Schema.Policy.RetentionPolicy, endpointPolicy.RetentionPolicy},
                    {Schema.Policy.BackupLocationId, endpointPolicy.BackupLocationId},
                    {Schema.Policy.BandwidthThrottle, endpointPolicy.BandwidthThrottle},
                    {Schema.Policy.WarnOverdueBackup, endpointPolicy.WarnOverdueBackup},
                    {Schema.Policy.BackupLimitTimeEnd, endpointPolicy.BackupLimitTimeEnd},
                    {Schema.Policy.BackupLimitTimeStart, endpointPolicy.BackupLimitTimeStart},
                    {Schema.Policy.RetentionPolicyValue, endpointPolicy.RetentionPolicyValue},
                    {Schema.Policy.WarnSkippedCompOrEnc, endpointPolicy.WarnSkippedCompOrEnc},
                    {Schema.Policy.WarnMissingDirectory, endpointPolicy.WarnMissingDirectory},
                    {Schema.Policy.WarnSkippedSparseFiles, endpointPolicy.WarnSkippedSparseFiles},
                    {Schema.Policy.BandwidthThrottleValue, endpointPolicy.BandwidthThrottleValue}
                };

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }

            return policyId;
        }

        /// <summary>
        /// Moves all of one customer's policies from one backup location to another and returns the
        /// number of rows updated, 0 when no policy used the previous location.
        /// </summary>
        public int UpdatePoliciesBackupLocationId(string previousBackupLocationId, string newBackupLocationId, string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Policy.TableName);
                queryBuilder.AddWhere(Schema.Policy.BackupLocationId.Name, Comparison.Equals, previousBackupLocationId);
                queryBuilder.AddWhere(Schema.Policy.EntityId.Name, Comparison.Equals, entityId);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.Policy.BackupLocationId, newBackupLocationId}
                };

                queryBuilder.BuildCommand();
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Loads one policy and decrypts its directory list with the customer's cached key. The
        /// WHERE clause filters on the policy id only, and entityId is used just to pick the key.
        /// Returns null when no row matches.
        /// </summary>
        public EndpointPolicy GetPolicy(string entityId, string policyId)
        {
            // The key is fetched before the command is built. A null key leaves
            // IncludedDirectoryList unset in the result.
            var encryptionKey = GetCustomerEncryptionKey(entityId);
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectAllColumns();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Policy.TableName);
                queryBuilder.AddWhere(Schema.Policy.Id.Name, Comparison.Equals, policyId);

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    // Only the first matching row is mapped. The using blocks dispose the reader
                    // and command on this early return as well.
                    if (reader.Read())
                    {
                        return PopulateEndpointPolicy(reader, encryptionKey);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Each filter is optional: a null or empty entityId, policyId or backupLocationId adds no
        /// condition, so passing none lists every policy of every customer. All rows are decrypted
        /// with the single key passed in.
        /// </summary>
        public List<EndpointPolicy> ListPolicies(string entityId, EncryptionKey encryptionKey, string policyId = null, string backupLocationId = null)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Policy.TableName);
                if (!string.IsNullOrEmpty(entityId))
                {
                    queryBuilder.AddWhere(Schema.Policy.EntityId.Name, Comparison.Equals, entityId);
                }

                if (!string.IsNullOrEmpty(policyId))
                {
                    queryBuilder.AddWhere(Schema.Policy.Id.Name, Comparison.Equals, policyId);
                }

                if (!string.IsNullOrEmpty(backupLocationId))
                {
                    queryBuilder.AddWhere(Schema.Policy.BackupLocationId.Name, Comparison.Equals, backupLocationId);
                }

                queryBuilder.BuildCommand();

                var endpointPolicies = new List<EndpointPolicy>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var endpointPolicy = PopulateEndpointPolicy(reader, encryptionKey);
                        endpointPolicies.Add(endpointPolicy);
                    }
                }

                return endpointPolicies;
            }
        }

        /// <summary>
        /// Builds an INSERT for a full policy row into attachName plus the policy table name,
        /// without executing it. attachName is prepended with no separator added, so it must carry
        /// its own. Unlike UpdatePolicy, the Id is written as given and no GUID is generated.
        /// </summary>
        public static void BuildInsertPolicyCommand(EndpointPolicy endpointPolicy, IQueryBuilder queryBuilder, EncryptionKey encryptionKey, string attachName = null)
        {
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(attachName + Schema.Policy.TableName);

            // Same rule as UpdatePolicy: an empty string without a key, encrypted JSON with one.
            string includedDirectoryListJson = "";
            if (encryptionKey != null)
            {
                includedDirectoryListJson = JsonConvert.SerializeObject(endpointPolicy.IncludedDirectoryList);
                includedDirectoryListJson = cryptographyProvider.AesEncrypt(includedDirectoryListJson, encryptionKey);
            }

            queryBuilder.Updates = new Dictionary<FieldProperty, object>()
            {
                {Schema.Policy.Id, endpointPolicy.Id},
                {Schema.Policy.Name, endpointPolicy.Name},
                {Schema.Policy.EntityId, endpointPolicy.EntityId},
                {Schema.Policy.BackupType, endpointPolicy.BackupType},
                {Schema.Policy.IncludedDirectoryList, includedDirectoryListJson},
                {Schema.Policy.BackupSchedule, endpointPolicy.BackupSchedule},
                {Schema.Policy.BackupLimitTime, endpointPolicy.BackupLimitTime},
                {Schema.Policy.RetentionPolicy, endpointPolicy.RetentionPolicy},
                {Schema.Policy.BackupLocationId, endpointPolicy.BackupLocationId},
                {Schema.Policy.BandwidthThrottle, endpointPolicy.BandwidthThrottle},
                {Schema.Policy.WarnOverdueBackup, endpointPolicy.WarnOverdueBackup},
                {Schema.Policy.BackupLimitTimeEnd, endpointPolicy.BackupLimitTimeEnd},
                {Schema.Policy.WarnSkippedCompOrEnc, endpointPolicy.WarnSkippedCompOrEnc},
                {Schema.Policy.WarnMissingDirectory, endpointPolicy.WarnMissingDirectory},
                {Schema.Policy.BackupLimitTimeStart, endpointPolicy.BackupLimitTimeStart},
                {Schema.Policy.RetentionPolicyValue, endpointPolicy.RetentionPolicyValue},
                {Schema.Policy.WarnSkippedSparseFiles, endpointPolicy.WarnSkippedSparseFiles},
                {Schema.Policy.BandwidthThrottleValue, endpointPolicy.BandwidthThrottleValue}
            };

            // BuildCommand fills the caller's command through queryBuilder. Executing it is left
            // to the caller.
            queryBuilder.BuildCommand();
        }

        /// <summary>
        /// Maps the current reader row to an EndpointPolicy. Each column is parsed by name through
        /// ParseDataRowMember, so every mapped column must be in the result set.
        /// </summary>
        private EndpointPolicy PopulateEndpointPolicy(IDataReader reader, EncryptionKey encryptionKey)
        {
            var endpointPolicy = new EndpointPolicy()
            {
                Id = reader.ParseDataRowMember<string>(Schema.Policy.Id.Name),
                Name = reader.ParseDataRowMember<string>(Schema.Policy.Name.Name),
                EntityId = reader.ParseDataRowMember<string>(Schema.Policy.EntityId.Name),
                BackupType = reader.ParseDataRowMember<BackupTypes>(Schema.Policy.BackupType.Name),
                RetentionPolicy = reader.ParseDataRowMember<bool>(Schema.Policy.RetentionPolicy.Name),
                BackupLimitTime = reader.ParseDataRowMember<bool>(Schema.Policy.BackupLimitTime.Name),
                BackupSchedule = reader.ParseDataRowMember<TimeSpan>(Schema.Policy.BackupSchedule.Name),
                BackupLocationId = reader.ParseDataRowMember<string>(Schema.Policy.BackupLocationId.Name),
                BandwidthThrottle = reader.ParseDataRowMember<bool>(Schema.Policy.BandwidthThrottle.Name),
                RetentionPolicyValue = reader.ParseDataRowMember<int>(Schema.Policy.RetentionPolicyValue.Name),
                BackupLimitTimeEnd = reader.ParseDataRowMember<TimeSpan>(Schema.Policy.BackupLimitTimeEnd.Name),
                BandwidthThrottleValue = reader.ParseDataRowMember<int>(Schema.Policy.BandwidthThrottleValue.Name),
                BackupLimitTimeStart = reader.ParseDataRowMember<TimeSpan>(Schema.Policy.BackupLimitTimeStart.Name),
                WarnOverdueBackup = reader.ParseDataRowMember<bool>(Schema.Policy.WarnOverdueBackup.Name),
                WarnSkippedSparseFiles = reader.ParseDataRowMember<bool>(Schema.Policy.WarnSkippedSparseFiles.Name),
                WarnMissingDirectory = reader.ParseDataRowMember<bool>(Schema.Policy.WarnMissingDirectory.Name),
                WarnSkippedCompOrEnc = reader.ParseDataRowMember<bool>(Schema.Policy.WarnSkippedCompOrEnc.Name)
            };

            // The directory list is decrypted and deserialized only when a key is present and the
            // column is not empty. Otherwise IncludedDirectoryList keeps whatever value
            // EndpointPolicy gives it on construction.
            var jsonString = reader.ParseDataRowMember<string>(Schema.Policy.IncludedDirectoryList.Name);
            if (encryptionKey != null && !string.IsNullOrEmpty(jsonString))
            {
                jsonString = cryptographyProvider.AesDecrypt(jsonString, encryptionKey);
                endpointPolicy.IncludedDirectoryList = JsonConvert.DeserializeObject<List<PolicyIncludedDirectory>>(jsonString);
            }

            return endpointPolicy;
        }

        /// <summary>
        /// Removes one customer's default-policy mapping row. The policy row itself stays.
        /// </summary>
        public void DeleteDefaultPolicyForCustomer(string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.DefaultPolicy.TableName);
                queryBuilder.AddWhere(Schema.DefaultPolicy.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upsert of a customer's default policy. It first runs an UPDATE on the existing mapping
        /// row, and only when no row was affected does it insert a new mapping through
        /// BuildInsertNewDefaultPolicyCommand.
        /// </summary>
        public void SetDefaultPolicy(string customerId, string policyId)
        {
            int rowsAffected = 0;
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.DefaultPolicy.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    { Schema.DefaultPolicy.PolicyId, policyId }
                };
                queryBuilder.AddWhere(Schema.DefaultPolicy.EntityId.Name, Comparison.Equals, customerId);

                queryBuilder.BuildCommand();
                rowsAffected = command.ExecuteNonQuery();
            }

            // Zero affected rows means the customer had no default yet. Example: the first call
            // for customer X updates 0 rows and inserts (X, policyId), and later calls update that
            // same row.
            if (rowsAffected == 0)
            {
                // Insert new Default
                using (var command = context.CreateCommand())
                {
                    var queryBuilder = database.GetCommandBuilder(command);
                    BuildInsertNewDefaultPolicyCommand(customerId, policyId, queryBuilder);

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Soft-deletes all of one customer's backup locations by setting Deleted to 1. The rows
        /// stay, so GetBackupLocationState can later report Deleted and UpdateBackupLocation can
        /// revive them.
        /// </summary>
        public void MarkAllCustomerBackupLocationsDeleted(string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.AzureBackupLocation.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.AzureBackupLocation.Deleted, 1}
                };
                queryBuilder.AddWhere(Schema.AzureBackupLocation.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads only the PolicyId column of the customer's default-policy row and returns null
        /// when the customer has none. ListEndpointsWithPolicy and GetPolicyEndpointCount compare
        /// against this value.
        /// </summary>
        public string GetDefaultPolicyId(string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                var columnNames = new List<string>
                {
                    Schema.DefaultPolicy.PolicyId.Name
                };
                queryBuilder.SelectColumns(columnNames.ToArray());
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.DefaultPolicy.TableName);
                queryBuilder.AddWhere(Schema.DefaultPolicy.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.ParseDataRowMember<string>(Schema.DefaultPolicy.PolicyId.Name);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds an INSERT of the (EntityId, PolicyId) mapping into attachName plus the table
        /// name, without executing it. SetDefaultPolicy executes it after its UPDATE matched no
        /// row.
        /// </summary>
        public static void BuildInsertNewDefaultPolicyCommand(string customerId, string policyId, IQueryBuilder queryBuilder, string attachName = null)
        {
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(attachName + Schema.DefaultPolicy.TableName);

            queryBuilder.Updates = new Dictionary<FieldProperty, object>()
            {
                { Schema.DefaultPolicy.EntityId, customerId },
                { Schema.DefaultPolicy.PolicyId, policyId }
            };

            queryBuilder.BuildCommand();
        }

        /// <summary>
        /// Hard-deletes all of one customer's backup location rows, unlike
        /// MarkAllCustomerBackupLocationsDeleted, which keeps them and sets their flag.
        /// </summary>
        public void DeleteCustomerBackupLocations(string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.AzureBackupLocation.TableName);
                queryBuilder.AddWhere(Schema.AzureBackupLocation.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Hard-deletes one backup location matched on both customer and id. UpdateBackupLocation
        /// calls it to remove the old row before reusing a deleted row under a new id.
        /// </summary>
        public void DeleteBackupLocation(string entityId, string backupLocationId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.AzureBackupLocation.TableName);
                queryBuilder.AddWhere(Schema.AzureBackupLocation.EntityId.Name, Comparison.Equals, entityId);
                queryBuilder.AddWhere(Schema.AzureBackupLocation.Id.Name, Comparison.Equals, backupLocationId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Saves a backup location whose stored Id is the account name taken from its connection
        /// string, and returns that account name. The connection string is always AES-encrypted
        /// with the given key. changedBackupLocationId reports whether an existing location now
        /// points at a different account. keepDeleted leaves the Deleted column untouched instead
        /// of resetting it to 0.
        /// </summary>
        public string UpdateBackupLocation(AzureBackupLocation azureBackupLocation, EncryptionKey encryptionKey, out bool changedBackupLocationId, bool keepDeleted = false)
        {
            changedBackupLocationId = false;
            var backupLocationId = azureBackupLocation.Id;
            // Check if account name has changed
            string actualAccountName = Utilities.GetAccountNameFromConnString(azureBackupLocation.ConnectionString);
            // The comparison ignores case, so Id "Acct" with account "acct" counts as unchanged.
            // Only an existing, non-null Id that differs from the account name sets the flag.
            if (backupLocationId != null && !string.Equals(backupLocationId, actualAccountName, StringComparison.InvariantCultureIgnoreCase))
            {
                changedBackupLocationId = true;
            }

            // Encryption happens once, before any query, and the same ciphertext is used whichever
            // statement runs below.
            var encrypted = cryptographyProvider.AesEncrypt(azureBackupLocation.ConnectionString, encryptionKey);

            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                // The statement starts as an INSERT. isUpdateNeeded switches it to an UPDATE
                // further down.
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.SelectFromTable(Schema.AzureBackupLocation.TableName);

                bool isUpdateNeeded = false;
                // Its first time in Add mode
                if (backupLocationId == null || changedBackupLocationId)
                {
                    // We need to decide what to do
                    // i.e. either we have a Delete || Insert clash we need to update the existing Deleted backup location with new values and keep the Deleted flag set
                    // Or, there is no clash so just insert
                    var backupLocationState = GetBackupLocationState(actualAccountName, azureBackupLocation.EntityId);
                    // This check runs only when adding a location or when the account changed.
                    // Alive means a live row already has this account id for the customer, so the
                    // method throws BackupLocationAlreadyExistsException and writes nothing.
                    // Deleted means a soft-deleted row can be reused, so the write becomes an
                    // UPDATE of that row. New falls through unchanged.
                    switch (backupLocationState)
                    {
                        case BackupLocationState.Alive:
                            throw new BackupLocationAlreadyExistsException();
                        case BackupLocationState.Deleted:
                            Tracer.Info($"Found backup location which was deleted with the same id, will update it", this);
                            isUpdateNeeded = true;
                            // When the account changed, the old row, still stored under the
                            // previous Id, is deleted first because the UPDATE below targets the
                            // revived row under the new account name. Example: Id "a1", a
                            // connection string now for "a2", and a deleted "a2" row: row "a1" is
                            // deleted and row "a2" is updated.
                            if (changedBackupLocationId)
                            {
                                // Before changing the id of the backup location delete the old one first
                                DeleteBackupLocation(azureBackupLocation.EntityId, backupLocationId);
                            }

                            // and treat it as Update
                            backupLocationId = actualAccountName;
                            break;
                    }
                }

                // backupLocationId is still null only for a new location with no clash, so the Id
                // becomes the account name and the statement stays an INSERT. Any non-null Id
                // leads to an UPDATE. Example: an edit of "a1" with an unchanged account, or "a1"
                // changed to "a2" with no "a2" row, which updates row "a1" and renames its Id to
                // "a2".
                if (backupLocationId == null)
                {
                    backupLocationId = actualAccountName;
                }
                else
                {
                    isUpdateNeeded = true;
                }

                if (isUpdateNeeded)
                {
                    queryBuilder.QueryType = QueryType.Update;
                    // The UPDATE targets backupLocationId, which may differ from the Id written in
                    // the update set. That difference is how a location is renamed to its new
                    // account name.
                    queryBuilder.AddWhere(Schema.AzureBackupLocation.Id.Name, Comparison.Equals, backupLocationId);
                    queryBuilder.AddWhere(Schema.AzureBackupLocation.EntityId.Name, Comparison.Equals, azureBackupLocation.EntityId);
                }
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.AzureBackupLocation.Id, actualAccountName},
                    {Schema.AzureBackupLocation.Name, azureBackupLocation.Name},
                    {Schema.AzureBackupLocation.EntityId, azureBackupLocation.EntityId},
                    {Schema.AzureBackupLocation.ConnectionString, encrypted}
                };
                // Only when keepDeleted is false is Deleted reset to 0, which revives a
                // soft-deleted row. UpdateEncryptedValues passes true, so re-encryption keeps
                // deleted locations deleted.
                if (!keepDeleted)
                {
                    queryBuilder.Updates.Add(Schema.AzureBackupLocation.Deleted, 0);
                }

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }

            return actualAccountName;
        }

        /// <summary>
        /// Returns one backup location, or null when none matches. Without includeConnectionString
        /// no key is fetched, and PopulateAzureBackupLocation blanks the connection string, so it
        /// is decrypted only on request.
        /// </summary>
        public AzureBackupLocation GetBackupLocation(string entityId, string backupLocationId, bool includeConnectionString)
        {
            EncryptionKey encryptionKey = null;
            if (includeConnectionString)
            {
                encryptionKey = GetCustomerEncryptionKey(entityId);
            }

            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.AzureBackupLocation.TableName);
                queryBuilder.AddWhere(Schema.AzureBackupLocation.Id.Name, Comparison.Equals, backupLocationId);
                queryBuilder.AddWhere(Schema.AzureBackupLocation.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return PopulateAzureBackupLocation(reader, encryptionKey);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Lists backup locations for one customer, or for all customers when entityId is null or
        /// empty, optionally leaving out soft-deleted rows. A null key yields empty connection
        /// strings.
        /// </summary>
        public List<AzureBackupLocation> ListBackupLocations(string entityId, EncryptionKey encryptionKey, bool withDeleted)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.AzureBackupLocation.TableName);
                if (!string.IsNullOrEmpty(entityId))
                {
                    queryBuilder.AddWhere(Schema.AzureBackupLocation.EntityId.Name, Comparison.Equals, entityId);
                }

                if (!withDeleted)
                {
                    // The Deleted = 0 condition is added with an explicit And next to the optional
                    // customer condition.
                    queryBuilder.AddWhere(Schema.AzureBackupLocation.Deleted.Name, Comparison.Equals, 0, ComparisonMode.CaseSensitive, LogicOperator.And);
                }

                queryBuilder.BuildCommand();

                var azureBackupLocations = new List<AzureBackupLocation>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var azureBackupLocation = PopulateAzureBackupLocation(reader, encryptionKey);
                        azureBackupLocations.Add(azureBackupLocation);
                    }
                }

                return azureBackupLocations;
            }
        }

        /// <summary>
        /// Classifies a prospective backup location id for one customer. No row gives New, a row
        /// with Deleted = 1 gives Deleted, and any other Deleted value gives Alive. Only the first
        /// matching row is read.
        /// </summary>
        public BackupLocationState GetBackupLocationState(string newBackupLocationId, string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.AzureBackupLocation.TableName);
                queryBuilder.AddWhere(Schema.AzureBackupLocation.Id.Name, Comparison.Equals, newBackupLocationId);
                queryBuilder.AddWhere(Schema.AzureBackupLocation.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        if (reader.ParseDataRowMember<int>(Schema.AzureBackupLocation.Deleted.Name) == 1)
                            return BackupLocationState.Deleted;

                        return BackupLocationState.Alive;
                    }
                }
            }

            return BackupLocationState.New;
        }

        /// <summary>
        /// Builds an INSERT of a backup location into attachName plus the table name, without
        /// executing it. A null or empty connection string is stored as an empty string rather than
        /// encrypted. The caller's Id and Deleted flag are written unchanged.
        /// </summary>
        public static void BuildInsertBLStatement(AzureBackupLocation azureBackupLocation, EncryptionKey encryptionKey, IQueryBuilder queryBuilder, string attachName = null)
        {
            string encrypted = string.Empty;
            if (!string.IsNullOrEmpty(azureBackupLocation.ConnectionString))
            {
                encrypted = cryptographyProvider.AesEncrypt(azureBackupLocation.ConnectionString, encryptionKey);
            }

            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(attachName + Schema.AzureBackupLocation.TableName);
            queryBuilder.Updates = new Dictionary<FieldProperty, object>()
            {
                {Schema.AzureBackupLocation.Id, azureBackupLocation.Id},
                {Schema.AzureBackupLocation.Name, azureBackupLocation.Name},
                {Schema.AzureBackupLocation.EntityId, azureBackupLocation.EntityId},
                {Schema.AzureBackupLocation.ConnectionString, encrypted},
                {Schema.AzureBackupLocation.Deleted, azureBackupLocation.Deleted}
            };

            queryBuilder.BuildCommand();
        }

        /// <summary>
        /// Maps a reader row to an AzureBackupLocation. A null key replaces the stored ciphertext
        /// with an empty string, so the result never carries encrypted text. An empty stored value
        /// is left as it is rather than decrypted.
        /// </summary>
        private AzureBackupLocation PopulateAzureBackupLocation(IDataReader reader, EncryptionKey encryptionKey)
        {
            var azureBackupLocation = new AzureBackupLocation()
            {
                Id = reader.ParseDataRowMember<string>(Schema.AzureBackupLocation.Id.Name),
                Name = reader.ParseDataRowMember<string>(Schema.AzureBackupLocation.Name.Name),
                EntityId = reader.ParseDataRowMember<string>(Schema.AzureBackupLocation.EntityId.Name),
                ConnectionString = reader.ParseDataRowMember<string>(Schema.AzureBackupLocation.ConnectionString.Name),
                Deleted = reader.ParseDataRowMember<bool>(Schema.AzureBackupLocation.Deleted.Name)
            };

            if (encryptionKey == null)
            {
                azureBackupLocation.ConnectionString = string.Empty;
            }
            else if (!string.IsNullOrEmpty(azureBackupLocation.ConnectionString))
            {
                azureBackupLocation.ConnectionString = cryptographyProvider.AesDecrypt(azureBackupLocation.ConnectionString, encryptionKey);
            }

            return azureBackupLocation;
        }

        /// <summary>
        /// Writes each CMC setting as its own key/value row through the encrypting
        /// UpdateKeyValuePair overload. Each value is AES-encrypted with the key or, with a null
        /// key, wrapped with ProtectString. Non-string values are stored in their ToString form and
        /// parsed back by GetCmcSettings.
        /// </summary>
        public void UpdateCmcSettings(CmcSettings cmcSettings, EncryptionKey encryptionKey)
        {
            UpdateKeyValuePair(Schema.CmcSettings.Key, Schema.CmcSettings.Value, Schema.CmcSettings.TableName, CmcSettingsTableKeys.ClientId.ToString(), cmcSettings.ClientId, encryptionKey);
            UpdateKeyValuePair(Schema.CmcSettings.Key, Schema.CmcSettings.Value, Schema.CmcSettings.TableName, CmcSettingsTableKeys.AgentPassword.ToString(), cmcSettings.AgentPassword, encryptionKey);
            UpdateKeyValuePair(Schema.CmcSettings.Key, Schema.CmcSettings.Value, Schema.CmcSettings.TableName, CmcSettingsTableKeys.CustomerEntityId.ToString(), cmcSettings.CustomerEntityId, encryptionKey);
            UpdateKeyValuePair(Schema.CmcSettings.Key, Schema.CmcSettings.Value, Schema.CmcSettings.TableName, CmcSettingsTableKeys.PrivatePublicKeyPair.ToString(), cmcSettings.PrivatePublicKeyPair, encryptionKey);
            UpdateKeyValuePair(Schema.CmcSettings.Key, Schema.CmcSettings.Value, Schema.CmcSettings.TableName, CmcSettingsTableKeys.LastSubscriptionUsageSync.ToString(), cmcSettings.LastSubscriptionUsageSync.ToString(), encryptionKey);
            UpdateKeyValuePair(Schema.CmcSettings.Key, Schema.CmcSettings.Value, Schema.CmcSettings.TableName, CmcSettingsTableKeys.PublicKeySet.ToString(), cmcSettings.PublicKeySet.ToString(), encryptionKey);
            UpdateKeyValuePair(Schema.CmcSettings.Key, Schema.CmcSettings.Value, Schema.CmcSettings.TableName, CmcSettingsTableKeys.TimeZoneSet.ToString(), cmcSettings.TimeZoneSet.ToString(), encryptionKey);

            // MspDetails is stored as JSON text. A null MspDetails serializes to the JSON literal
            // null.
            string mspDetailsJson = JsonConvert.SerializeObject(cmcSettings.MspDetails);
            UpdateKeyValuePair(Schema.CmcSettings.Key, Schema.CmcSettings.Value, Schema.CmcSettings.TableName, CmcSettingsTableKeys.MspDetails.ToString(), mspDetailsJson, encryptionKey);
        }

        /// <summary>
        /// Reads the whole CMC settings table into a dictionary with one query, then decodes each
        /// known key with the same key-or-ProtectString rule used on write. Missing keys leave the
        /// string properties null.
        /// </summary>
        public CmcSettings GetCmcSettings(EncryptionKey encryptionKey)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.CmcSettings.TableName);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    var keyValuePairs = ReadKeyValuePairs(reader);
                    var settings = new CmcSettings()
                    {
                        ClientId = GetKeyValue(keyValuePairs, CmcSettingsTableKeys.ClientId.ToString(), encryptionKey),
                        AgentPassword = GetKeyValue(keyValuePairs, CmcSettingsTableKeys.AgentPassword.ToString(), encryptionKey),
                        CustomerEntityId = GetKeyValue(keyValuePairs, CmcSettingsTableKeys.CustomerEntityId.ToString(), encryptionKey),
                        PrivatePublicKeyPair = GetKeyValue(keyValuePairs, CmcSettingsTableKeys.PrivatePublicKeyPair.ToString(), encryptionKey)
                    };

                    // An absent or empty MspDetails value leaves settings.MspDetails at its
                    // default.
                    var mspDetailsJson = GetKeyValue(keyValuePairs, CmcSettingsTableKeys.MspDetails.ToString(), encryptionKey);
                    if (!string.IsNullOrEmpty(mspDetailsJson))
                    {
                        settings.MspDetails = JsonConvert.DeserializeObject<EndpointMspDetailsBrief>(mspDetailsJson);
                    }

                    // The flags are parsed only when present. bool.Parse accepts the "True" and
                    // "False" text that bool.ToString wrote and throws on any other text.
                    var timeZoneSet = GetKeyValue(keyValuePairs, CmcSettingsTableKeys.TimeZoneSet.ToString(), encryptionKey);
                    if (!string.IsNullOrEmpty(timeZoneSet))
                    {
                        settings.TimeZoneSet = bool.Parse(timeZoneSet);
                    }

                    var publicKeySet = GetKeyValue(keyValuePairs, CmcSettingsTableKeys.PublicKeySet.ToString(), encryptionKey);
                    if (!string.IsNullOrEmpty(publicKeySet))
                    {
                        settings.PublicKeySet = bool.Parse(publicKeySet);
                    }

                    // A missing sync time maps to DateTime.MinValue. A stored time is parsed and
                    // then marked as UTC with SpecifyKind, which changes only the Kind and not the
                    // clock value.
                    var lastSubscriptionUsageSync = GetKeyValue(keyValuePairs, CmcSettingsTableKeys.LastSubscriptionUsageSync.ToString(), encryptionKey);
                    if (string.IsNullOrEmpty(lastSubscriptionUsageSync))
                    {
                        settings.LastSubscriptionUsageSync = DateTime.MinValue;
                    }
                    else
                    {
                        var time = DateTime.Parse(lastSubscriptionUsageSync);
                        settings.LastSubscriptionUsageSync = DateTime.SpecifyKind(time, DateTimeKind.Utc);
                    }

                    return settings;
                }
            }
        }

        /// <summary>
        /// Hard-deletes the customer row, then evicts its cached key so that the next lookup for
        /// this id queries the table again. Policies, backup locations and endpoints are not
        /// removed here.
        /// </summary>
        public void DeleteCustomer(string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.AddWhere(Schema.Customer.Id.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }

            DeleteCustomerEncryptionKeyFromCache(entityId);
        }

        /// <summary>
        /// Soft-deletes a customer by setting Deleted to 1. Its cached key stays, so the customer's
        /// encrypted data can still be read.
        /// </summary>
        public void MarkCustomerDeleted(string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.Customer.Deleted, 1}
                };
                queryBuilder.AddWhere(Schema.Customer.Id.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Re-encrypts one customer's data under a key derived from newEncryptionPassword. The old
        /// key comes from the cache or from the currently stored password, and if none can be found
        /// nothing happens. Only data rows are rewritten: the EncryptionPassword column, the KCV
        /// and the cache entry are changed by UpdateCustomerEncryptionKey.
        /// </summary>
        public void UpdateEncryptedValues(string entityId, string newEncryptionPassword)
        {
            var oldCustomerKey = GetCustomerEncryptionKey(entityId);
            if (oldCustomerKey != null)
            {
                // The new key uses the same ConfigPepper, so it matches the key
                // GetCustomerEncryptionKey will later derive from the new password. It is disposed
                // after the last rewrite.
                using (var customerKey = cryptographyProvider.CreateEncryptionKey(newEncryptionPassword, Constants.ConfigPepper))
                {
                    // Customer name
                    var customerInfo = GetCustomerInfo(entityId);
                    // GetCustomerInfo decrypts the name with the old cached key. The key overload
                    // of UpdateCustomer re-encrypts it with the new key and, because keepDeleted
                    // is true, leaves the Deleted flag alone. It throws if the customer row is
                    // gone.
                    UpdateCustomer(customerInfo.Id, customerInfo.Name, customerKey, true);

                    // Policy json
                    foreach (var policy in ListPolicies(entityId, oldCustomerKey))
                    {
                        // Policies are listed with the old key so their directory lists decrypt.
                        // UpdatePolicy then updates each one by its existing Id with the new key.
                        UpdatePolicy(policy, customerKey);
                    }

                    // backup location connection strings
                    foreach (var backupLocation in ListBackupLocations(entityId, oldCustomerKey, true))
                    {
                        // Every location, deleted ones included, is saved again with the new key.
                        // Its Id normally equals its account name, so this takes the plain UPDATE
                        // path, and keepDeleted preserves its Deleted flag. The changed-id out
                        // value is discarded.
                        UpdateBackupLocation(backupLocation, customerKey, out _, true);
                    }
                }
            }
        }

        /// <summary>
        /// Sets only one customer's failure reason. The failure time stays as stored.
        /// </summary>
        public void UpdateLastFailedConfigBackupReason(string customerId, FailedConfigBackupReason reason)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.AddWhere(Schema.Customer.Id.Name, Comparison.Equals, customerId);

                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.Customer.LastFailedConfigBackupReason, reason}
                };

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stores the failure time as ticks together with the reason. Passing DateTime.MinValue
        /// writes 0, which IsAnyConfigBackupFailing and GetLastFailedConfigBackupTime read as no
        /// recorded failure.
        /// </summary>
        public void UpdateLastFailedConfigBackupTime(string entityId, DateTime lastConfigBackupTime, FailedConfigBackupReason reason)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.AddWhere(Schema.Customer.Id.Name, Comparison.Equals, entityId);

                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.Customer.LastFailedConfigBackupTime, lastConfigBackupTime.Ticks},
                    {Schema.Customer.LastFailedConfigBackupReason, reason}
                };

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upsert of a customer with a new encryption password. The password is stored through
        /// ProtectString, and a key derived from it with ConfigPepper produces the KCV and encrypts
        /// the name. The row is then updated or, when none matched, inserted, and Deleted is set to
        /// 0 either way. The key cache is not touched here.
        /// </summary>
        public void UpdateCustomer(string entityId, string customerName, string encryptionPassword)
        {
            var rows = 0;
            var encrypted = cryptographyProvider.ProtectString(encryptionPassword);

            long kcv = 0;
            var name = customerName;
            // The derived key exists only inside this block. It is disposed right after the KCV
            // and the encrypted name are produced.
            using (var hmacKey = cryptographyProvider.CreateEncryptionKey(encryptionPassword, Constants.ConfigPepper))
            {
                kcv = hmacKey.GenerateKeyCheckValue();

                name = cryptographyProvider.AesEncrypt(customerName, hmacKey);
            }

            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.AddWhere(Schema.Customer.Id.Name, Comparison.Equals, entityId);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.Customer.Name, name},
                    {Schema.Customer.EncryptionPassword, encrypted},
                    {Schema.Customer.KCV, kcv},
                    {Schema.Customer.Deleted, 0}
                };

                queryBuilder.BuildCommand();
                rows = command.ExecuteNonQuery();
            }

            // No row exists for entityId, so the same values are inserted with the id added.
            if (rows == 0)
            {
                using (var command = context.CreateCommand())
                {
                    var queryBuilder = database.GetCommandBuilder(command);
                    queryBuilder.QueryType = QueryType.Insert;
                    queryBuilder.SelectFromTable(Schema.Customer.TableName);
                    queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        {Schema.Customer.Id, entityId},
                        {Schema.Customer.Name, name},
                        {Schema.Customer.EncryptionPassword, encrypted},
                        {Schema.Customer.KCV, kcv},
                        {Schema.Customer.Deleted, 0}
                    };

                    queryBuilder.BuildCommand();
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Performs the same upsert as the password overload of UpdateCustomer, then evicts the
        /// customer's cached key. The eviction comes last so the next GetCustomerEncryptionKey call
        /// derives a key from the new password instead of returning the old one.
        /// </summary>
        public void UpdateCustomerEncryptionKey(string entityId, string customerName, string newEncryptionPassword)
        {
            var encrypted = cryptographyProvider.ProtectString(newEncryptionPassword);

            long kcv = 0;
            string name;
            using (var hmacKey = cryptographyProvider.CreateEncryptionKey(newEncryptionPassword, Constants.ConfigPepper))
            {
                kcv = hmacKey.GenerateKeyCheckValue();
                name = cryptographyProvider.AesEncrypt(customerName, hmacKey);
            }

            int rows = 0;
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.AddWhere(Schema.Customer.Id.Name, Comparison.Equals, entityId);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.Customer.EncryptionPassword, encrypted},
                    {Schema.Customer.Name, name},
                    {Schema.Customer.KCV, kcv},
                    {Schema.Customer.Deleted, 0}
                };

                queryBuilder.BuildCommand();
                rows = command.ExecuteNonQuery();
            }

            if (rows == 0)
            {
                using (var command = context.CreateCommand())
                {
                    var queryBuilder = database.GetCommandBuilder(command);
                    queryBuilder.QueryType = QueryType.Insert;
                    queryBuilder.SelectFromTable(Schema.Customer.TableName);
                    queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        {Schema.Customer.Id, entityId},
                        {Schema.Customer.Name, name},
                        {Schema.Customer.EncryptionPassword, encrypted},
                        {Schema.Customer.KCV, kcv},
                        {Schema.Customer.Deleted, 0}
                    };

                    queryBuilder.BuildCommand();
                    command.ExecuteNonQuery();
                }
            }

            DeleteCustomerEncryptionKeyFromCache(entityId);
        }

        /// <summary>
        /// Updates only the name of an existing customer, encrypted with the given key or stored as
        /// given when the key is null. With keepDeleted false, Deleted is also reset to 0. Unlike
        /// the other overloads this never inserts, and zero affected rows throws.
        /// </summary>
        public void UpdateCustomer(string entityId, string customerName, EncryptionKey encryptionKey, bool keepDeleted = false)
        {
            var rows = 0;
            var customerNameEncrypted = customerName;
            if (encryptionKey != null)
            {
                customerNameEncrypted = cryptographyProvider.AesEncrypt(customerName, encryptionKey);
            }

            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.AddWhere(Schema.Customer.Id.Name, Comparison.Equals, entityId);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.Customer.Name, customerNameEncrypted}
                };
                if (!keepDeleted)
                {
                    queryBuilder.Updates.Add(Schema.Customer.Deleted, 0);
                }

                queryBuilder.BuildCommand();
                rows = command.ExecuteNonQuery();
            }

            if (rows == 0)
            {
                throw new Exception("Customer not found.");
            }
        }

        /// <summary>
        /// Returns true when at least one customer row has a LastFailedConfigBackupTime other than
        /// DateTime.MinValue.Ticks, which is 0. It runs a SELECT COUNT and reads the first column
        /// as an Int32.
        /// </summary>
        public bool IsAnyConfigBackupFailing()
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectCount();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.AddWhere(Schema.Customer.LastFailedConfigBackupTime.Name, Comparison.NotEquals, DateTime.MinValue.Ticks);

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.GetInt32(0) != 0;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false when the customer row is missing, which gives null, or when the
        /// unprotected password is empty.
        /// </summary>
        public bool IsCustomerEncryptionPasswordSet(string entityId)
        {
            return !string.IsNullOrEmpty(GetCustomerEncryptionPassword(entityId));
        }

        /// <summary>
        /// Returns the stored key check value, or 0 when no row matches.
        /// </summary>
        public long GetCustomerKcv(string entityId)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.SelectColumn(Schema.Customer.KCV.Name);
                queryBuilder.AddWhere(Schema.Customer.Id.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.ParseDataRowMember<long>(Schema.Customer.KCV.Name);
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Reads the protected password column and returns it unprotected, or null when no customer
        /// row exists. GetCustomerEncryptionKey derives the AES key from this value.
        /// </summary>
        private string GetCustomerEncryptionPassword(string entityId)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.SelectColumn(Schema.Customer.EncryptionPassword.Name);
                queryBuilder.AddWhere(Schema.Customer.Id.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        var encrypted = reader.ParseDataRowMember<string>(Schema.Customer.EncryptionPassword.Name);
                        return cryptographyProvider.UnProtectString(encrypted);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Loads one customer with its name decrypted by the cached key, or returns null when the
        /// row is missing.
        /// </summary>
        public CustomerInfo GetCustomerInfo(string entityId)
        {
            var encryptionKey = GetCustomerEncryptionKey(entityId);
            using (IDbCommand command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.AddWhere(Schema.Customer.Id.Name, Comparison.Equals, entityId);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return PopulateCustomerInfo(reader, encryptionKey);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Collects the reason for every customer whose failure time is not 0, which is the tick
        /// count of DateTime.MinValue. The reason column is read as an int and cast to the enum, so
        /// a number with no named member passes through unchanged.
        /// </summary>
        public List<FailedConfigBackupReason> GetFailedConfigBackupReasons()
        {
            List<FailedConfigBackupReason> failedBackupReasons = new List<FailedConfigBackupReason>();

            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.SelectColumn(Schema.Customer.LastFailedConfigBackupReason.Name);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.AddWhere(Schema.Customer.LastFailedConfigBackupTime.Name, Comparison.NotEquals, 0);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        failedBackupReasons.Add((FailedConfigBackupReason)reader.ParseDataRowMember<int>(Schema.Customer.LastFailedConfigBackupReason.Name));
                    }
                }
            }

            return failedBackupReasons;
        }

        /// <summary>
        /// Converts the stored ticks back to a UTC DateTime. A value of 0 ticks, or no row for
        /// customerId, gives DateTime.MinValue.
        /// </summary>
        public DateTime GetLastFailedConfigBackupTime(string customerId)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectColumn(Schema.Customer.LastFailedConfigBackupTime.Name);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                queryBuilder.AddWhere(Schema.Customer.Id.Name, Comparison.Equals, customerId);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // 0 ticks marks a customer with no recorded failure.
                        long lastFailedConfigBackupTime = reader.ParseDataRowMember<long>(Schema.Customer.LastFailedConfigBackupTime.Name);
                        return lastFailedConfigBackupTime == DateTime.MinValue.Ticks
                            ? DateTime.MinValue
                            : new DateTime(lastFailedConfigBackupTime, DateTimeKind.Utc);
                    }
                }
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Returns the customer's AES key, deriving it once from the stored password with
        /// ConfigPepper and caching it in the static dictionary. The returned key is the cached
        /// instance, which DeleteCustomerEncryptionKeyFromCache disposes on eviction, so callers
        /// must not dispose it.
        /// </summary>
        public EncryptionKey GetCustomerEncryptionKey(string entityId)
        {
            // Fast path under the read lock, which lets concurrent callers hit the cache at the
            // same time.
            using (customerKeyCacheLock.Read())
            {
                if (customerEncryptionKeyCache.ContainsKey(entityId))
                {
                    return customerEncryptionKeyCache[entityId];
                }
            }

            // The read scope has closed before this write scope opens. A ReaderWriterLockSlim with
            // its default recursion policy throws when the write lock is requested while the same
            // thread still holds the read lock.
            using (customerKeyCacheLock.Write())
            {
                // Check again in case another thread get the same customer key
                if (customerEncryptionKeyCache.ContainsKey(entityId))
                {
                    return customerEncryptionKeyCache[entityId];
                }

                // The database is queried while the write lock is held, so threads needing any
                // customer's key wait for this lookup. A missing customer returns null without
                // being cached.
                var encryptionPassword = GetCustomerEncryptionPassword(entityId);
                if (encryptionPassword == null)
                {
                    Tracer.Warn($"Did not find encryption password for customer: {entityId}", this);
                    return null;
                }

                var customerKey = cryptographyProvider.CreateEncryptionKey(encryptionPassword, Constants.ConfigPepper);
                // The key is cached before it is returned. From this point the cache owns it until
                // eviction or clearing.
                customerEncryptionKeyCache[entityId] = customerKey;

                return customerKey;
            }
        }

        /// <summary>
        /// Returns one entry per customer row in reader order: DateTime.MinValue for rows with 0
        /// ticks, otherwise the stored time as UTC.
        /// </summary>
        public List<DateTime> GetFailedConfigBackupTimes()
        {
            var configBackupTimes = new List<DateTime>();

            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectColumn(Schema.Customer.LastFailedConfigBackupTime.Name);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var lastConfigBackupTime = reader.ParseDataRowMember<long>(Schema.Customer.LastFailedConfigBackupTime.Name);
                        configBackupTimes.Add(lastConfigBackupTime == DateTime.MinValue.Ticks ? DateTime.MinValue : new DateTime(lastConfigBackupTime, DateTimeKind.Utc));
                    }
                }
            }

            return configBackupTimes;
        }

        /// <summary>
        /// Lists all customers, or only those with Deleted = 0. With a non-null key every name is
        /// decrypted with that key. With a null key, PopulateCustomerInfo resolves each customer's
        /// own key.
        /// </summary>
        public List<CustomerInfo> ListCustomers(EncryptionKey encryptionKey, bool withDeleted)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Customer.TableName);
                if (!withDeleted)
                {
                    queryBuilder.AddWhere(Schema.Customer.Deleted.Name, Comparison.Equals, 0);
                }

                queryBuilder.BuildCommand();

                var customerInfos = new List<CustomerInfo>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var customerInfo = PopulateCustomerInfo(reader, encryptionKey);
                        customerInfos.Add(customerInfo);
                    }
                }

                return customerInfos;
            }
        }

        /// <summary>
        /// Builds an INSERT for a customer into attachedAsName plus the table name, without
        /// executing it. The name is AES-encrypted with customerEncKey, but the password and KCV
        /// are written exactly as supplied, so the caller passes the password in its already
        /// protected form.
        /// </summary>
        public static void BuildInsertCustomerCommand(CustomerInfo customerInfo, IQueryBuilder queryBuilder, EncryptionKey customerEncKey, string password, string attachedAsName)
        {
            string customerName = cryptographyProvider.AesEncrypt(customerInfo.Name, customerEncKey);

            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(attachedAsName + Schema.Customer.TableName);
            queryBuilder.Updates = new Dictionary<FieldProperty, object>()
            {
                {Schema.Customer.Id, customerInfo.Id},
                {Schema.Customer.Name, customerName},
                {Schema.Customer.EncryptionPassword, password},
                {Schema.Customer.Deleted, customerInfo.Deleted},
                {Schema.Customer.KCV, customerInfo.EncryptionPasswordKcv}
            };

            queryBuilder.BuildCommand();
        }

        /// <summary>
        /// Maps a reader row to CustomerInfo and decrypts the name. The key used is the given key,
        /// otherwise the customer's own key from GetCustomerEncryptionKey. If neither exists, the
        /// name is treated as ProtectString output. An empty name is left as it is.
        /// </summary>
        private CustomerInfo PopulateCustomerInfo(IDataReader reader, EncryptionKey encryptionKey)
        {
            var customerInfo = new CustomerInfo
            {
                Id = reader.ParseDataRowMember<string>(Schema.Customer.Id.Name),
                Name = reader.ParseDataRowMember<string>(Schema.Customer.Name.Name),
                EncryptionPasswordKcv = reader.ParseDataRowMember<long>(Schema.Customer.KCV.Name),
                Deleted = reader.ParseDataRowMember<bool>(Schema.Customer.Deleted.Name)
            };

            if (encryptionKey == null)
            {
                // This fallback key is the one derived from the customer's stored password, which
                // is the same key the password overload of UpdateCustomer used to encrypt the
                // name.
                encryptionKey = GetCustomerEncryptionKey(customerInfo.Id);
            }

            if (!string.IsNullOrEmpty(customerInfo.Name))
            {
                if (encryptionKey == null)
                {
                    customerInfo.Name = cryptographyProvider.UnProtectString(customerInfo.Name);
                }
                else
                {
                    customerInfo.Name = cryptographyProvider.AesDecrypt(customerInfo.Name, encryptionKey);
                }
            }

            return customerInfo;
        }

        /// <summary>
        /// Hard-deletes one endpoint row by id.
        /// </summary>
        public void DeleteEndpoint(string endpointId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Soft-deletes one endpoint by setting Deleted to 1, so ListEndpoints with withDeleted
        /// true and the restorable-endpoint queries can still return it.
        /// </summary>
        public void MarkEndpointDeleted(string endpointId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.Endpoint.Deleted, 1}
                };
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a new endpoint by executing, on this command, the statement that
        /// BuildAddEndpointStatement prepares.
        /// </summary>
        public void AddEndpoint(EndpointInfo endpointInfo)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                BuildAddEndpointStatement(endpointInfo, queryBuilder);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Hard-deletes every endpoint of one customer.
        /// </summary>
        public void DeleteCustomerEndpoints(string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates only the public key, machine name and disconnect time of an existing endpoint.
        /// Other columns keep their stored values, and an id with no row updates nothing.
        /// </summary>
        public void UpdateEndpoint(EndpointInfo endpointInfo)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointInfo.Id);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    { Schema.Endpoint.PublicKey, endpointInfo.PublicKey },
                    { Schema.Endpoint.MachineName, endpointInfo.MachineName },
                    { Schema.Endpoint.LatestDisconnectTime, endpointInfo.LatestDisconnectTime.Ticks }
                };

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Soft-deletes all of one customer's endpoints with a single UPDATE.
        /// </summary>
        public void MarkAllCustomerEndpointsDeleted(string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.Endpoint.Deleted, 1}
                };
                queryBuilder.AddWhere(Schema.Endpoint.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets IsLicensed on the listed endpoints, or on every endpoint row when endpointIds is
        /// null. An empty list returns early, so it means none rather than all.
        /// </summary>
        public void UpdateIsLicensedForEndpoints(bool isLicensed, List<string> endpointIds = null)
        {
            if (endpointIds != null && endpointIds.Count == 0)
            {
                Tracer.Info("Endpoint id list is empty nothing to update", this);
                return;
            }

            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                // With ids, the WHERE clause is Id IN (...). Without ids, no WHERE clause is added
                // and the whole table is updated, deleted rows included.
                if (endpointIds != null)
                    queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.In, endpointIds.ToArray());

                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.Endpoint.IsLicensed, isLicensed}
                };

                queryBuilder.BuildCommand();
                // Zero updated rows is only traced. It is not treated as an error.
                if (command.ExecuteNonQuery() == 0)
                {
                    Tracer.Info($"No endpoint records found to update", this);
                }
            }
        }

        /// <summary>
        /// Writes disabledState into the IsDisabled column using the same rule as
        /// UpdateIsLicensedForEndpoints: null means all rows and an empty list means none. An
        /// update that matches no row is traced as a warning.
        /// </summary>
        public void DisableEndpoints(EndpointDisabledState disabledState, List<string> endpointIds = null)
        {
            if (endpointIds != null && endpointIds.Count == 0)
            {
                Tracer.Info("Endpoint id list is empty nothing to update", this);
                return;
            }

            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                if (endpointIds != null)
                    queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.In, endpointIds.ToArray());

                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.Endpoint.IsDisabled, disabledState}
                };

                queryBuilder.BuildCommand();
                if (command.ExecuteNonQuery() == 0)
                {
                    Tracer.Warn($"No endpoint records found to update with state {disabledState:G}", this);
                }
            }
        }

        /// <summary>
        /// Replaces the stored password hash data of one endpoint, matching agentId against
        /// Endpoint.Id.
        /// </summary>
        public void UpdateAgentPasswordHashData(string agentId, string passwordHashData)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, agentId);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    { Schema.Endpoint.PasswordHashData, passwordHashData }
                };

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Assigns a policy and a realm in a single UPDATE. The realm Guid is stored in its string
        /// form, which PopulateEndpointInfo turns back into a Guid with new Guid(string).
        /// </summary>
        public void UpdateEndpointPolicyAndRealm(string endpointId, string policyId, Guid realmId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    { Schema.Endpoint.PolicyId, policyId },
                    { Schema.Endpoint.RealmId, realmId.ToString() }
                };

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the endpoint's RealmId and stores the given start time as
        /// LastAccessPolicyExtended ticks.
        /// </summary>
        public void UpdateEndpointRealmId(EndpointInfo endpointInfo, DateTime accessPolicyStartTime)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointInfo.Id);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    { Schema.Endpoint.RealmId, endpointInfo.RealmId },
                    { Schema.Endpoint.LastAccessPolicyExtended, accessPolicyStartTime.Ticks }
                };

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Points an endpoint at a group label id. Both the endpoint id and the customer must match
        /// for the row to change.
        /// </summary>
        public void UpdateEndpointGroupLabelId(string endpointId, string entityId, string groupLabelId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);
                queryBuilder.AddWhere(Schema.Endpoint.EntityId.Name, Comparison.Equals, entityId);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    { Schema.Endpoint.GroupLabelId, groupLabelId }
                };

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Records which older endpoint this one replaces. GetReplacedEndpointIfExists later finds
        /// this row by that value.
        /// </summary>
        public void UpdateReplaceEndpointId(string endpointId, string replacedEndpointId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Endpoint.ReplacedEndpointId, replacedEndpointId }
                };

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stores the last access-policy extension time as ticks. A trace line is written only when
        /// a row was actually updated.
        /// </summary>
        public void UpdateEndpointAccessPolicyTime(string endpointId, DateTime lastAccessPolicyExtended)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    { Schema.Endpoint.LastAccessPolicyExtended, lastAccessPolicyExtended.Ticks }
                };

                queryBuilder.BuildCommand();
                if (command.ExecuteNonQuery() > 0)
                {
                    Tracer.Info($"Updated access policy start time for {endpointId}", this);
                }
            }
        }

        /// <summary>
        /// Stores the disconnect time as ticks, which GetDateTimeFromTicks reads back as UTC.
        /// </summary>
        public void UpdateEndpointDisconnectTime(string endpointId, DateTime endpointDisconnectTime)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    { Schema.Endpoint.LatestDisconnectTime, endpointDisconnectTime.Ticks }
                };
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stores the time at which SAS tokens need regenerating as ticks. New endpoints start at
        /// DateTime.MinValue ticks, and GetEndpointRegenerateSasTokens returns that value as
        /// DateTime.MinValue.
        /// </summary>
        public void UpdateEndpointRegenerateSasTokens(string endpointId, DateTime regenerationNeededTime)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    { Schema.Endpoint.RegenerateSasTokens, regenerationNeededTime.Ticks }
                };
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stores the timestamp of the latest backup version as ticks, the value
        /// IsAnyEndpointBackupStale compares against.
        /// </summary>
        public void UpdateEndpointLastBackupTimestamp(string endpointId, DateTime backupVersionTimestamp)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    { Schema.Endpoint.LatestBackupTimestamp, backupVersionTimestamp.Ticks }
                };
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true when at least one non-deleted endpoint's latest backup is older than 24
        /// hours. Example: at 12:00 UTC today the cutoff is 12:00 UTC yesterday, so an endpoint
        /// last backed up at 11:59 yesterday counts. An endpoint whose timestamp was stored as
        /// DateTime.MinValue has 0 ticks and also counts.
        /// </summary>
        public bool IsAnyEndpointBackupStale()
        {
            var twentyFourHoursAgo = DateTime.UtcNow - TimeSpan.FromDays(1);

            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectCount();
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Deleted.Name, Comparison.Equals, 0);
                queryBuilder.AddWhere(Schema.Endpoint.LatestBackupTimestamp.Name, Comparison.LessThan, twentyFourHoursAgo.Ticks);

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.GetInt32(0) != 0;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Counts non-deleted endpoints, optionally only licensed ones, and only one customer's
        /// unless entityId is null or empty.
        /// </summary>
        public int GetEndpointCount(bool filterByLicensed, string entityId)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectCount();
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Deleted.Name, Comparison.Equals, 0);
                if (filterByLicensed)
                {
                    queryBuilder.AddWhere(Schema.Endpoint.IsLicensed.Name, Comparison.Equals, 1);
                }

                if (!string.IsNullOrEmpty(entityId))
                {
                    queryBuilder.AddWhere(Schema.Endpoint.EntityId.Name, Comparison.Equals, entityId);
                }

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.GetInt32(0);
                    }

                    return 0;
                }
            }
        }

        /// <summary>
        /// Counts policy rows for one customer, or for all customers when entityId is null or
        /// empty.
        /// </summary>
        public int GetPolicyCount(string entityId = null)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectCount();
                queryBuilder.SelectFromTable(Schema.Policy.TableName);
                if (!string.IsNullOrEmpty(entityId))
                {
                    queryBuilder.AddWhere(Schema.Policy.EntityId.Name, Comparison.Equals, entityId);
                }

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.GetInt32(0);
                    }

                    return 0;
                }
            }
        }

        /// <summary>
        /// Counts a customer's non-deleted endpoints that use policyId. The conditions go into two
        /// where levels, each added with And: level 1 holds the policy match, and level 2 holds the
        /// customer match and Deleted = 0. When policyId is the customer's default, level 1 also
        /// accepts a NULL PolicyId through an Or, so endpoints with no assigned policy count toward
        /// the default.
        /// </summary>
        public int GetPolicyEndpointCount(string entityId, string policyId)
        {
            string defaultPolicyId = GetDefaultPolicyId(entityId);
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectCount();
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhereLevel(1, LogicOperator.And);
                queryBuilder.AddWhereLevel(2, LogicOperator.And);
                // This is plain string equality, so a null policyId equals a null default id. A
                // customer with no default row then also gets the NULL-PolicyId condition.
                if (policyId == defaultPolicyId)
                {
                    queryBuilder.AddWhere(Schema.Endpoint.PolicyId.Name, Comparison.Equals, DBNull.Value, 1, LogicOperator.Or);
                }
                queryBuilder.AddWhere(Schema.Endpoint.PolicyId.Name, Comparison.Equals, policyId, 1);
                queryBuilder.AddWhere(Schema.Endpoint.EntityId.Name, Comparison.Equals, entityId, 2);
                queryBuilder.AddWhere(Schema.Endpoint.Deleted.Name, Comparison.Equals, 0, 2);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.GetInt32(0);
                    }

                    return 0;
                }
            }
        }

        /// <summary>
        /// Loads one endpoint by id regardless of its Deleted flag, or returns null when it is
        /// missing.
        /// </summary>
        public EndpointInfo GetRestorableEndpointInfo(string endpointId)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return PopulateEndpointInfo(reader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Turns stored ticks into a DateTime while keeping the two sentinels as they are. 0
        /// becomes DateTime.MinValue and MaxValue ticks become DateTime.MaxValue, both with
        /// Unspecified kind. Any other value is returned as a UTC DateTime.
        /// </summary>
        private static DateTime GetDateTimeFromTicks(IDataReader reader, string memberName)
        {
            long ticks = reader.ParseDataRowMember<long>(memberName);
            if (ticks == DateTime.MinValue.Ticks)
                return DateTime.MinValue;

            if (ticks == DateTime.MaxValue.Ticks)
                return DateTime.MaxValue;

            return new DateTime(ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// Loads one endpoint using an explicit column list that leaves out PublicKey, so the
        /// result carries no public key. Soft-deleted rows are returned only when includeDeleted is
        /// true, and null is returned when no row qualifies.
        /// </summary>
        public EndpointInfo GetEndpointInfo(string endpointId, bool includeDeleted)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                var columnNames = new List<string>()
                {
                    Schema.Endpoint.Id.Name,
                    Schema.Endpoint.PolicyId.Name,
                    Schema.Endpoint.EntityId.Name,
                    Schema.Endpoint.MachineName.Name,
                    Schema.Endpoint.KCV.Name,
                    Schema.Endpoint.RealmId.Name,
                    Schema.Endpoint.Deleted.Name,
                    Schema.Endpoint.GroupLabelId.Name,
                    Schema.Endpoint.PasswordHashData.Name,
                    Schema.Endpoint.RegenerateSasTokens.Name,
                    Schema.Endpoint.LatestBackupTimestamp.Name,
                    Schema.Endpoint.IsLicensed.Name,
                    Schema.Endpoint.LatestDisconnectTime.Name,
                    Schema.Endpoint.LastAccessPolicyExtended.Name,
                    Schema.Endpoint.LatestDisconnectTime.Name,
                    Schema.Endpoint.IsDisabled.Name,
                    Schema.Endpoint.ReplacedEndpointId.Name
                };

                queryBuilder.SelectColumns(columnNames.ToArray());

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);
                if (!includeDeleted)
                {
                    queryBuilder.AddWhere(Schema.Endpoint.Deleted.Name, Comparison.Equals, 0, ComparisonMode.CaseSensitive, LogicOperator.And);
                }

                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // IsApproved is set to true for every loaded endpoint. RealmId is parsed
                        // with new Guid(string), which throws on a null or malformed value.
                        var endpointInfo = new EndpointInfo()
                        {
                            IsApproved = true,
                            Id = reader.ParseDataRowMember<string>(Schema.Endpoint.Id.Name),
                            PolicyId = reader.ParseDataRowMember<string>(Schema.Endpoint.PolicyId.Name),
                            EntityId = reader.ParseDataRowMember<string>(Schema.Endpoint.EntityId.Name),
                            MachineName = reader.ParseDataRowMember<string>(Schema.Endpoint.MachineName.Name),
                            KCV = reader.ParseDataRowMember<long>(Schema.Endpoint.KCV.Name),
                            RealmId = new Guid(reader.ParseDataRowMember<string>(Schema.Endpoint.RealmId.Name)),
                            GroupLabelId = reader.ParseDataRowMember<string>(Schema.Endpoint.GroupLabelId.Name),
                            Deleted = reader.ParseDataRowMember<bool>(Schema.Endpoint.Deleted.Name),
                            PasswordHashData = reader.ParseDataRowMember<string>(Schema.Endpoint.PasswordHashData.Name),
                            IsLicensed = reader.ParseDataRowMember<bool>(Schema.Endpoint.IsLicensed.Name),
                            DisabledState = reader.ParseDataRowMember<EndpointDisabledState>(Schema.Endpoint.IsDisabled.Name),
                            ReplacedEndpointId = reader.ParseDataRowMember<string>(Schema.Endpoint.ReplacedEndpointId.Name)
                        };

                        endpointInfo.RegenerateSasTokensTime = GetDateTimeFromTicks(reader, Schema.Endpoint.RegenerateSasTokens.Name);
                        endpointInfo.LatestBackupTimestamp = GetDateTimeFromTicks(reader, Schema.Endpoint.LatestBackupTimestamp.Name);
                        endpointInfo.LastAccessPolicyExtended = GetDateTimeFromTicks(reader, Schema.Endpoint.LastAccessPolicyExtended.Name);
                        endpointInfo.LatestDisconnectTime = GetDateTimeFromTicks(reader, Schema.Endpoint.LatestDisconnectTime.Name);

                        // The group label name is resolved with a second query while this reader
                        // is still open. A label id with no matching label leaves GroupLabelName
                        // unset.
                        if (!string.IsNullOrEmpty(endpointInfo.GroupLabelId))
                        {
                            var groupLabel = GetGroupLabel(endpointInfo.GroupLabelId, endpointInfo.EntityId);
                            if (groupLabel != null)
                            {
                                endpointInfo.GroupLabelName = groupLabel.Name;
                            }
                        }

                        return endpointInfo;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds a live endpoint whose ReplacedEndpointId equals endpointId, meaning the endpoint
        /// that replaced it, or returns null when there is none. Only the first match is returned.
        /// </summary>
        public EndpointInfo GetReplacedEndpointIfExists(string endpointId)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.ReplacedEndpointId.Name, Comparison.Equals, endpointId);
                queryBuilder.AddWhere(Schema.Endpoint.Deleted.Name, Comparison.Equals, 0);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return PopulateEndpointInfo(reader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the last access-policy extension time of a live endpoint. DateTime.MaxValue
        /// comes back both when no live row matches and when the stored value is the MaxValue
        /// sentinel that BuildAddEndpointStatement writes for an unset time.
        /// </summary>
        public DateTime GetLastAccessPolicyExtended(string endpointId)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectColumn(Schema.Endpoint.LastAccessPolicyExtended.Name);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);
                queryBuilder.AddWhere(Schema.Endpoint.Deleted.Name, Comparison.Equals, 0, ComparisonMode.CaseSensitive, LogicOperator.And);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return GetDateTimeFromTicks(reader, Schema.Endpoint.LastAccessPolicyExtended.Name);
                    }
                }
            }

            return DateTime.MaxValue;
        }

        /// <summary>
        /// Returns a live endpoint's regeneration time as UTC, or DateTime.MinValue when the value
        /// is 0 ticks or no live row matches. Unlike GetDateTimeFromTicks, this treats a MaxValue
        /// tick count as an ordinary UTC time.
        /// </summary>
        public DateTime GetEndpointRegenerateSasTokens(string endpointId)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectColumn(Schema.Endpoint.RegenerateSasTokens.Name);
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);
                queryBuilder.AddWhere(Schema.Endpoint.Deleted.Name, Comparison.Equals, 0, ComparisonMode.CaseSensitive, LogicOperator.And);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        long regenerateSasTokens = reader.ParseDataRowMember<long>(Schema.Endpoint.RegenerateSasTokens.Name);
                        return regenerateSasTokens == DateTime.MinValue.Ticks
                            ? DateTime.MinValue
                            : new DateTime(regenerateSasTokens, DateTimeKind.Utc);
                    }
                }
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Lists endpoints whose backups may be restorable, optionally for one customer. After the
        /// optional customer condition, the conditions are added in this order: RealmId not equal
        /// to Guid.Empty, then IsLicensed = 1 joined with Or, then Deleted = 1.
        /// </summary>
        public List<EndpointInfo> ListRestorableEndpoints(string entityId = null)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                if (!string.IsNullOrEmpty(entityId))
                {
                    queryBuilder.AddWhere(Schema.Endpoint.EntityId.Name, Comparison.Equals, entityId);
                }

                // Licensed endpoints OR deleted endpoints that may have backups
                queryBuilder.AddWhere(Schema.Endpoint.RealmId.Name, Comparison.NotEquals, Guid.Empty);
                queryBuilder.AddWhere(Schema.Endpoint.IsLicensed.Name, Comparison.Equals, 1, ComparisonMode.CaseInsensitive, LogicOperator.Or);
                queryBuilder.AddWhere(Schema.Endpoint.Deleted.Name, Comparison.Equals, 1);
                queryBuilder.BuildCommand();

                var results = new List<EndpointInfo>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var endpointInfo = PopulateEndpointInfo(reader);
                        results.Add(endpointInfo);
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// Lists every endpoint flagged DeletionRequested, whatever its Deleted flag or customer.
        /// </summary>
        public List<EndpointInfo> GetEndpointsRequiringAccessPolicyDeletion()
        {
            using (IDbCommand command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.AddWhere(Schema.Endpoint.IsDisabled.Name, Comparison.Equals, EndpointDisabledState.DeletionRequested);
                queryBuilder.BuildCommand();

                var results = new List<EndpointInfo>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var endpointInfo = PopulateEndpointInfo(reader);
                        results.Add(endpointInfo);
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// Lists one customer's endpoints, or all customers' endpoints when entityId is null or
        /// empty, leaving out soft-deleted ones unless withDeleted is true.
        /// </summary>
        public List<EndpointInfo> ListEndpoints(string entityId, bool withDeleted = false)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                if (!string.IsNullOrEmpty(entityId))
                {
                    queryBuilder.AddWhere(Schema.Endpoint.EntityId.Name, Comparison.Equals, entityId);
                }
                if (!withDeleted)
                {
                    queryBuilder.AddWhere(Schema.Endpoint.Deleted.Name, Comparison.Equals, 0);
                }

                queryBuilder.BuildCommand();

                var results = new List<EndpointInfo>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var endpointInfo = PopulateEndpointInfo(reader);
                        results.Add(endpointInfo);
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// Lists a customer's endpoints that use a policy. For the default policy, endpoints whose
        /// PolicyId is an empty string are included through an Or, so an empty assignment counts as
        /// the default. Deleted endpoints are not filtered out.
        /// </summary>
        public IList<EndpointInfo> ListEndpointsWithPolicy(string policyId, string entityId)
        {
            string defaultPolicyId = GetDefaultPolicyId(entityId);
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                if (policyId == defaultPolicyId)
                {
                    queryBuilder.AddWhere(Schema.Endpoint.PolicyId.Name, Comparison.Equals, string.Empty);
                    queryBuilder.AddWhere(Schema.Endpoint.PolicyId.Name, Comparison.Equals, policyId, ComparisonMode.CaseInsensitive, LogicOperator.Or);
                }
                else
                {
                    queryBuilder.AddWhere(Schema.Endpoint.PolicyId.Name, Comparison.Equals, policyId);
                }

                queryBuilder.AddWhere(Schema.Endpoint.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();

                var results = new List<EndpointInfo>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var endpointInfo = PopulateEndpointInfo(reader);
                        results.Add(endpointInfo);
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// Lists licensed, live endpoints that are neither disabled by the customer nor awaiting
        /// deletion and whose last access-policy extension is at or before accessPolicyTime. A null
        /// time removes that limit. Only the identity, policy, realm, group label id and extension
        /// time are filled, so other properties, GroupLabelName included, keep their defaults.
        /// </summary>
        public IList<EndpointInfo> ListExpiringEndpointSasPolicies(DateTime? accessPolicyTime)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);

                if (accessPolicyTime != null)
                {
                    // LessEqual means an endpoint extended exactly at accessPolicyTime is
                    // included.
                    queryBuilder.AddWhere(Schema.Endpoint.LastAccessPolicyExtended.Name, Comparison.LessEqual, accessPolicyTime.Value.Ticks);
                }

                queryBuilder.AddWhere(Schema.Endpoint.IsLicensed.Name, Comparison.Equals, 1);
                // The two NotEquals conditions leave out both of these disabled states. Every
                // other IsDisabled value passes.
                queryBuilder.AddWhere(Schema.Endpoint.IsDisabled.Name, Comparison.NotEquals, EndpointDisabledState.DisabledByCustomer);
                queryBuilder.AddWhere(Schema.Endpoint.IsDisabled.Name, Comparison.NotEquals, EndpointDisabledState.DeletionRequested);
                queryBuilder.AddWhere(Schema.Endpoint.Deleted.Name, Comparison.Equals, 0, ComparisonMode.CaseSensitive, LogicOperator.And);

                queryBuilder.BuildCommand();

                var results = new List<EndpointInfo>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var endpointInfo = new EndpointInfo()
                        {
                            IsApproved = true,
                            Id = reader.ParseDataRowMember<string>(Schema.Endpoint.Id.Name),
                            PolicyId = reader.ParseDataRowMember<string>(Schema.Endpoint.PolicyId.Name),
                            EntityId = reader.ParseDataRowMember<string>(Schema.Endpoint.EntityId.Name),
                            MachineName = reader.ParseDataRowMember<string>(Schema.Endpoint.MachineName.Name),
                            KCV = reader.ParseDataRowMember<long>(Schema.Endpoint.KCV.Name),
                            RealmId = new Guid(reader.ParseDataRowMember<string>(Schema.Endpoint.RealmId.Name)),
                            GroupLabelId = reader.ParseDataRowMember<string>(Schema.Endpoint.GroupLabelId.Name),
                            LastAccessPolicyExtended = GetDateTimeFromTicks(reader, Schema.Endpoint.LastAccessPolicyExtended.Name)
                        };

                        results.Add(endpointInfo);
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// Builds an INSERT of a full endpoint row into dbName plus the table name, without
        /// executing it. Every DateTime is stored as ticks, and RegenerateSasTokens always starts
        /// at DateTime.MinValue ticks.
        /// </summary>
        public static void BuildAddEndpointStatement(EndpointInfo endpointInfo, IQueryBuilder queryBuilder, string dbName = null)
        {
            var lastAccessPolicyExtended = endpointInfo.LastAccessPolicyExtended;
            // Example: a new endpoint whose LastAccessPolicyExtended is still DateTime.MinValue is
            // stored with MaxValue ticks. GetDateTimeFromTicks and GetLastAccessPolicyExtended
            // then return it as DateTime.MaxValue.
            if (lastAccessPolicyExtended == DateTime.MinValue)
            {
                // Uninitialised start time is stored as the maximum value
                lastAccessPolicyExtended = DateTime.MaxValue;
            }

            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(dbName + Schema.Endpoint.TableName);
            queryBuilder.Updates = new Dictionary<FieldProperty, object>()
            {
                { Schema.Endpoint.Id, endpointInfo.Id },
                { Schema.Endpoint.PolicyId, endpointInfo.PolicyId },
                { Schema.Endpoint.EntityId, endpointInfo.EntityId },
                { Schema.Endpoint.PublicKey, endpointInfo.PublicKey },
                { Schema.Endpoint.MachineName, endpointInfo.MachineName },
                { Schema.Endpoint.KCV, endpointInfo.KCV },
                { Schema.Endpoint.RealmId, endpointInfo.RealmId },
                { Schema.Endpoint.Deleted, endpointInfo.Deleted },
                { Schema.Endpoint.GroupLabelId, endpointInfo.GroupLabelId },
                { Schema.Endpoint.LastAccessPolicyExtended, lastAccessPolicyExtended.Ticks },
                { Schema.Endpoint.PasswordHashData, endpointInfo.PasswordHashData },
                { Schema.Endpoint.RegenerateSasTokens, DateTime.MinValue.Ticks },
                { Schema.Endpoint.LatestBackupTimestamp, endpointInfo.LatestBackupTimestamp.Ticks },
                { Schema.Endpoint.IsLicensed, endpointInfo.IsLicensed },
                { Schema.Endpoint.LatestDisconnectTime, endpointInfo.LatestDisconnectTime.Ticks },
                { Schema.Endpoint.IsDisabled, endpointInfo.DisabledState },
                { Schema.Endpoint.ReplacedEndpointId, endpointInfo.ReplacedEndpointId },
            };

            queryBuilder.BuildCommand();
        }

        /// <summary>
        /// Shared row mapper for endpoint queries that read whole rows. PublicKey is not mapped,
        /// and IsApproved is set to true for every row. Each time column goes through
        /// GetDateTimeFromTicks so the MinValue and MaxValue sentinels are kept.
        /// </summary>
        private EndpointInfo PopulateEndpointInfo(IDataReader reader)
        {
            var endpointInfo = new EndpointInfo()
            {
                IsApproved = true,
                Id = reader.ParseDataRowMember<string>(Schema.Endpoint.Id.Name),
                Deleted = reader.ParseDataRowMember<bool>(Schema.Endpoint.Deleted.Name),
                PolicyId = reader.ParseDataRowMember<string>(Schema.Endpoint.PolicyId.Name),
                EntityId = reader.ParseDataRowMember<string>(Schema.Endpoint.EntityId.Name),
                MachineName = reader.ParseDataRowMember<string>(Schema.Endpoint.MachineName.Name),
                KCV = reader.ParseDataRowMember<long>(Schema.Endpoint.KCV.Name),
                RealmId = new Guid(reader.ParseDataRowMember<string>(Schema.Endpoint.RealmId.Name)),
                GroupLabelId = reader.ParseDataRowMember<string>(Schema.Endpoint.GroupLabelId.Name),
                PasswordHashData = reader.ParseDataRowMember<string>(Schema.Endpoint.PasswordHashData.Name),
                IsLicensed = reader.ParseDataRowMember<bool>(Schema.Endpoint.IsLicensed.Name),
                DisabledState = reader.ParseDataRowMember<EndpointDisabledState>(Schema.Endpoint.IsDisabled.Name),
                ReplacedEndpointId = reader.ParseDataRowMember<string>(Schema.Endpoint.ReplacedEndpointId.Name)
            };

            endpointInfo.LastAccessPolicyExtended = GetDateTimeFromTicks(reader, Schema.Endpoint.LastAccessPolicyExtended.Name);
            endpointInfo.LatestDisconnectTime = GetDateTimeFromTicks(reader, Schema.Endpoint.LatestDisconnectTime.Name);
            endpointInfo.RegenerateSasTokensTime = GetDateTimeFromTicks(reader, Schema.Endpoint.RegenerateSasTokens.Name);
            endpointInfo.LatestBackupTimestamp = GetDateTimeFromTicks(reader, Schema.Endpoint.LatestBackupTimestamp.Name);

            if (!string.IsNullOrEmpty(endpointInfo.GroupLabelId))
            {
                var groupLabel = GetGroupLabel(endpointInfo.GroupLabelId, endpointInfo.EntityId);
                if (groupLabel != null)
                {
                    endpointInfo.GroupLabelName = groupLabel.Name;
                }
            }

            return endpointInfo;
        }

        /// <summary>
        /// Reads the whole General table and returns the config backup location unprotected with
        /// UnProtectString, which matches how UpdateConfigBackupLocation stores it. Returns null
        /// when the key is absent.
        /// </summary>
        public string GetConfigBackupLocation()
        {
            using (var command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.General.TableName);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    var keyValuePairs = ReadKeyValuePairs(reader);
                    return GetKeyValue(keyValuePairs, GeneralTableKeys.ConfigBackupLocation.ToString(), null);
                }
            }
        }

        /// <summary>
        /// Stores the MSP id under MyMspId, AES-encrypted with the key or wrapped with
        /// ProtectString when the key is null. GetMyMspId reverses either form using the same key
        /// choice.
        /// </summary>
        public void UpdateMyMspId(string customerEntityId, EncryptionKey encryptionKey)
        {
            UpdateKeyValuePair(Schema.General.Key, Schema.General.Value, Schema.General.TableName, GeneralTableKeys.MyMspId.ToString(), customerEntityId, encryptionKey);
        }

        /// <summary>
        /// Stored through ProtectString because the key argument is null.
        /// </summary>
        public void UpdateConfigBackupLocation(string backupLocation)
        {
            UpdateKeyValuePair(Schema.General.Key, Schema.General.Value, Schema.General.TableName, GeneralTableKeys.ConfigBackupLocation.ToString(), backupLocation, null);
        }

        /// <summary>
        /// Path and password are each written as their own row, both through ProtectString.
        /// </summary>
        public void UpdateUserSslCertInfo(UserSslCertInfo userSslCertInfo)
        {
            UpdateKeyValuePair(Schema.General.Key, Schema.General.Value, Schema.General.TableName, GeneralTableKeys.UserSslCertPath.ToString(), userSslCertInfo.Path, null);
            UpdateKeyValuePair(Schema.General.Key, Schema.General.Value, Schema.General.TableName, GeneralTableKeys.UserSslCertPassword.ToString(), userSslCertInfo.Password, null);
        }

        /// <summary>
        /// Uses the overload without a key, so the version number is stored as plain text that
        /// GetDatabaseVersion parses back.
        /// </summary>
        public void UpdateDatabaseVersion(ConfigDbVersions configDbVersion)
        {
            UpdateKeyValuePair(Schema.General.Key, Schema.General.Value, Schema.General.TableName, GeneralTableKeys.Version.ToString(), (int)configDbVersion);
        }

        /// <summary>
        /// The whole LicenseInformation object is serialized to JSON and then encrypted or
        /// protected as a single value. GetLicenseInformation reverses these steps in the opposite
        /// order.
        /// </summary>
        public void UpdateLicenseInformation(LicenseInformation licenseInformation, EncryptionKey encryptionKey)
        {
            string farmInfoJson = JsonConvert.SerializeObject(licenseInformation);
            UpdateKeyValuePair(Schema.General.Key, Schema.General.Value, Schema.General.TableName, GeneralTableKeys.LicenseInformation.ToString(), farmInfoJson, encryptionKey);
        }

        /// <summary>
        /// Reads only the MasterEncryptionKey row and returns it unprotected.
        /// MigrateToCustomerEncryptionKeys treats a null or empty result as no master key.
        /// </summary>
        public string GetMasterEncryptionKey()
        {
            using (var command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.General.TableName);
                queryBuilder.AddWhere(Schema.General.Key.Name, Comparison.Equals, GeneralTableKeys.MasterEncryptionKey.ToString());
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    var keyValuePairs = ReadKeyValuePairs(reader);
                    string encryptedKey = GetKeyValue(keyValuePairs, GeneralTableKeys.MasterEncryptionKey.ToString());
                    return cryptographyProvider.UnProtectString(encryptedKey);
                }
            }
        }

        /// <summary>
        /// Returns null when no MyMspId row exists. Otherwise the value is decrypted with the given
        /// key or, when the key is null, unprotected.
        /// </summary>
        public string GetMyMspId(EncryptionKey encryptionKey)
        {
            using (var command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.General.TableName);
                queryBuilder.AddWhere(Schema.General.Key.Name, Comparison.Equals, GeneralTableKeys.MyMspId.ToString());
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    var keyValuePairs = ReadKeyValuePairs(reader);
                    string entityId = GetKeyValue(keyValuePairs, GeneralTableKeys.MyMspId.ToString());
                    if (entityId == null)
                    {
                        return null;
                    }

                    string entityIdString = "";
                    if (encryptionKey == null)
                    {
                        entityIdString = cryptographyProvider.UnProtectString(entityId);
                    }
                    else
                    {
                        entityIdString = cryptographyProvider.AesDecrypt(entityId, encryptionKey);
                    }
                    return entityIdString;
                }
            }
        }

        /// <summary>
        /// Parses the plain Version value into ConfigDbVersions. Enum.TryParse accepts the numeric
        /// text written by UpdateDatabaseVersion, so "3" becomes the member numbered 3.
        /// </summary>
        public ConfigDbVersions GetDatabaseVersion()
        {
            using (var command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.General.TableName);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    var keyValuePairs = ReadKeyValuePairs(reader);
                    string versionString = GetKeyValue(keyValuePairs, GeneralTableKeys.Version.ToString());
                    ConfigDbVersions configDbVersion = ConfigDbVersions.NoVersion; // default to v0
                    // On failure TryParse assigns default(ConfigDbVersions), the value numbered 0,
                    // to the out variable, replacing the NoVersion initial value.
                    Enum.TryParse(versionString, out configDbVersion);
                    return configDbVersion;
                }
            }
        }

        /// <summary>
        /// Path and, when requested, password are both unprotected with UnProtectString. Without
        /// includePassword the password is an empty string.
        /// </summary>
        public UserSslCertInfo GetUserSslCertInfo(bool includePassword)
        {
            using (var command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.General.TableName);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    var keyValuePairs = ReadKeyValuePairs(reader);
                    string password = string.Empty;
                    string path = GetKeyValue(keyValuePairs, GeneralTableKeys.UserSslCertPath.ToString(), null);
                    if (includePassword)
                    {
                        password = GetKeyValue(keyValuePairs, GeneralTableKeys.UserSslCertPassword.ToString(), null);
                    }
                    return new UserSslCertInfo { Path = path, Password = password };
                }
            }
        }

        /// <summary>
        /// Returns null when no LicenseInformation row exists. Deserialization ignores nulls and
        /// any JSON members LicenseInformation lacks, so stored JSON with extra fields still loads.
        /// </summary>
        public LicenseInformation GetLicenseInformation(EncryptionKey encryptionKey)
        {
            using (var command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.General.TableName);
                queryBuilder.AddWhere(Schema.General.Key.Name, Comparison.Equals, GeneralTableKeys.LicenseInformation.ToString());
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    var keyValuePairs = ReadKeyValuePairs(reader);
                    string farmInfoJson = GetKeyValue(keyValuePairs, GeneralTableKeys.LicenseInformation.ToString());
                    if (farmInfoJson == null)
                    {
                        return null;
                    }

                    string json = "";
                    if (encryptionKey == null)
                    {
                        json = cryptographyProvider.UnProtectString(farmInfoJson);
                    }
                    else
                    {
                        json = cryptographyProvider.AesDecrypt(farmInfoJson, encryptionKey);
                    }

                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };
                    return JsonConvert.DeserializeObject<LicenseInformation>(json, settings);
                }
            }
        }

        /// <summary>
        /// Inserts a label through BuildAddGroupLabelStatement. Its only caller is
        /// UpdateGroupLabel, which uses it as the insert fallback.
        /// </summary>
        private void AddGroupLabel(GroupLabel groupLabel)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                BuildAddGroupLabelStatement(groupLabel, queryBuilder);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upsert of a group label: renames the row matched by id and customer, and inserts the
        /// label when nothing matched.
        /// </summary>
        public void UpdateGroupLabel(GroupLabel groupLabel)
        {
            int rows = 0;
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.GroupLabel.TableName);
                queryBuilder.AddWhere(Schema.GroupLabel.Id.Name, Comparison.Equals, groupLabel.Id);
                queryBuilder.AddWhere(Schema.GroupLabel.EntityId.Name, Comparison.Equals, groupLabel.EntityId);

                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {Schema.GroupLabel.Name, groupLabel.Name},
                };

                queryBuilder.BuildCommand();

                rows = command.ExecuteNonQuery();
            }

            if (rows == 0)
            {
                AddGroupLabel(groupLabel);
            }
        }

        /// <summary>
        /// Deletes one label matched by id and customer. Endpoints that reference it keep their
        /// GroupLabelId, and their GroupLabelName stays unset when they are loaded.
        /// </summary>
        public void DeleteGroupLabel(string groupLabelId, string entityId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.GroupLabel.TableName);
                queryBuilder.AddWhere(Schema.GroupLabel.Id.Name, Comparison.Equals, groupLabelId);
                queryBuilder.AddWhere(Schema.GroupLabel.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upserts the label first so its id exists, then assigns it to the endpoint matched by id
        /// and customer.
        /// </summary>
        public void UpdateEndpointGroupLabel(string endpointId, string entityId, GroupLabel groupLabel)
        {
            UpdateGroupLabel(groupLabel);
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Endpoint.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    { Schema.Endpoint.GroupLabelId, groupLabel.Id }
                };
                queryBuilder.AddWhere(Schema.Endpoint.Id.Name, Comparison.Equals, endpointId);
                queryBuilder.AddWhere(Schema.Endpoint.EntityId.Name, Comparison.Equals, entityId);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Loads one label by id and customer, or returns null. PopulateEndpointInfo and
        /// GetEndpointInfo use it to fill GroupLabelName.
        /// </summary>
        public GroupLabel GetGroupLabel(string groupLabelId, string entityId)
        {
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.SelectAllColumns();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.GroupLabel.TableName);
                queryBuilder.AddWhere(Schema.GroupLabel.Id.Name, Comparison.Equals, groupLabelId);
                queryBuilder.AddWhere(Schema.GroupLabel.EntityId.Name, Comparison.Equals, entityId);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return new GroupLabel()
                        {
                            Id = reader.ParseDataRowMember<string>(Schema.GroupLabel.Id.Name),
                            Name = reader.ParseDataRowMember<string>(Schema.GroupLabel.Name.Name),
                            EntityId = reader.ParseDataRowMember<string>(Schema.GroupLabel.EntityId.Name)
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds an INSERT of a label into dbName plus the table name, without executing it.
        /// </summary>
        public static void BuildAddGroupLabelStatement(GroupLabel groupLabel, IQueryBuilder queryBuilder, string dbName = null)
        {
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(dbName + Schema.GroupLabel.TableName);
            queryBuilder.Updates = new Dictionary<FieldProperty, object>()
            {
                { Schema.GroupLabel.Id, groupLabel.Id },
                { Schema.GroupLabel.Name, groupLabel.Name },
                { Schema.GroupLabel.EntityId, groupLabel.EntityId }
            };

            queryBuilder.BuildCommand();
        }

        /// <summary>
        /// Raw lookup that returns the stored text, or null for a missing key, with no decryption.
        /// </summary>
        private string GetKeyValue(Dictionary<string, string> keyValuePairs, string key)
        {
            if (!keyValuePairs.ContainsKey(key))
            {
                return null;
            }

            return keyValuePairs[key];
        }

        /// <summary>
        /// Decoding lookup that pairs with the encrypting UpdateKeyValuePair: it decrypts with AES
        /// when a key is given and uses UnProtectString otherwise. Null and empty values are
        /// returned unchanged.
        /// </summary>
        private string GetKeyValue(Dictionary<string, string> keyValuePairs, string key, EncryptionKey encryptionKey)
        {
            var value = GetKeyValue(keyValuePairs, key);
            if (!string.IsNullOrEmpty(value))
            {
                if (encryptionKey != null)
                {
                    value = cryptographyProvider.AesDecrypt(value, encryptionKey);
                }
                else
                {
                    value = cryptographyProvider.UnProtectString(value);
                }
            }

            return value;
        }

        /// <summary>
        /// Reads the reader to its end, using the shared Key and Value column names. When a key
        /// appears in more than one row, the last row read wins.
        /// </summary>
        private Dictionary<string, string> ReadKeyValuePairs(IDataReader reader)
        {
            var keyValuePairs = new Dictionary<string, string>();
            while (reader.Read())
            {
                var key = reader.ParseDataRowMember<string>(Schema.KeyColumnName);
                var value = reader.ParseDataRowMember<string>(Schema.ValueColumnName);
                keyValuePairs[key] = value;
            }

            return keyValuePairs;
        }

        /// <summary>
        /// The int overloads convert the value with ToString and forward it to the encrypting or
        /// the plain string overload.
        /// </summary>
        private void UpdateKeyValuePair(FieldProperty keyFieldProperty, FieldProperty valueFieldProperty, string tableName, string key, int value, EncryptionKey encryptionKey)
        {
            UpdateKeyValuePair(keyFieldProperty, valueFieldProperty, tableName, key, value.ToString(), encryptionKey);
        }

        private void UpdateKeyValuePair(FieldProperty keyFieldProperty, FieldProperty valueFieldProperty, string tableName, string key, int value)
        {
            UpdateKeyValuePair(keyFieldProperty, valueFieldProperty, tableName, key, value.ToString());
        }

        /// <summary>
        /// Encrypts the value with AES when a key is given, otherwise with ProtectString, then
        /// stores the result through the plain upsert.
        /// </summary>
        private void UpdateKeyValuePair(FieldProperty keyFieldProperty, FieldProperty valueFieldProperty, string tableName, string key, string value, EncryptionKey encryptionKey)
        {
            if (encryptionKey != null)
            {
                value = cryptographyProvider.AesEncrypt(value, encryptionKey);
            }
            else
            {
                value = cryptographyProvider.ProtectString(value);
            }

            UpdateKeyValuePair(keyFieldProperty, valueFieldProperty, tableName, key, value);
        }

        /// <summary>
        /// Plain upsert of one key/value row: it runs an UPDATE of the value where the key matches
        /// and inserts the pair when no row was affected. The value is written exactly as passed.
        /// </summary>
        private void UpdateKeyValuePair(FieldProperty keyFieldProperty, FieldProperty valueFieldProperty, string tableName, string key, string value)
        {
            int rows = 0;
            using (IDbCommand command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(tableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                {
                    {valueFieldProperty, value}
                };
                queryBuilder.AddWhere(keyFieldProperty.Name, Comparison.Equals, key);

                queryBuilder.BuildCommand();

                rows = command.ExecuteNonQuery();
            }

            if (rows == 0)
            {
                using (var command = context.CreateCommand())
                {
                    IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                    queryBuilder.QueryType = QueryType.Insert;
                    queryBuilder.SelectFromTable(tableName);
                    queryBuilder.Updates = new Dictionary<FieldProperty, object>()
                    {
                        {keyFieldProperty, key},
                        {valueFieldProperty, value}
                    };

                    queryBuilder.BuildCommand();

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sets each listed column to the same value in every row of the table, since no WHERE
        /// clause is added. A column listed twice simply overwrites the same dictionary entry.
        /// </summary>
        public void UpdateColumnValue(string tableName, List<FieldProperty> columns, object value)
        {
            using (var command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(tableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>();
                foreach (var column in columns)
                {
                    queryBuilder.Updates[column] = value;
                }

                queryBuilder.BuildCommand();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns exactly two entries, both read raw from the General table: the version text, and
        /// the machine name passed through Utilities.MaskEveryTwoCharacters. A missing version key
        /// is added with a null value.
        /// </summary>
        public Dictionary<string, string> ListGeneralTableInfo()
        {
            var generalInfo = new Dictionary<string, string>();
            using (var command = context.CreateCommand())
            {
                IQueryBuilder queryBuilder = database.GetCommandBuilder(command);

                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.General.TableName);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    var keyValuePairs = ReadKeyValuePairs(reader);
                    var version = GetKeyValue(keyValuePairs, GeneralTableKeys.Version.ToString());
                    generalInfo.Add(GeneralTableKeys.Version.ToString(), version);

                    var machineName = GetKeyValue(keyValuePairs, GeneralTableKeys.MachineName.ToString());
                    generalInfo.Add(GeneralTableKeys.MachineName.ToString(), Utilities.MaskEveryTwoCharacters(machineName));
                }
            }

            return generalInfo;
        }
    }
}
