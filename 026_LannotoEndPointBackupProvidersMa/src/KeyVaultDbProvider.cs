/*
 * Holds the application's key vault: a SQLite store that maps backup locations, customers, realms
 * and endpoints to key groups and encryption keys, plus one endpoint manager id. Callers usually
 * share one provider from GetInstance. The database opens lazily: the first public call finds
 * database null and runs Open, which builds the connection, the SQLite provider and the
 * KeyVaultProvider whose DbContext hands out units of work. One static ReaderWriterLockSlim guards
 * both the singleton and the per-object fields: Open and Dispose use its write side, the query and
 * update methods its read side. Import, AttachAndStartTransaction and InsertVaultInfo take no lock
 * and share one caller-owned unit of work across an attached config database.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Database.SqliteManagement;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Providers.Manager.Config;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault.Interfaces;
using Lannoto.EndPointBackup.Providers.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lannoto.EndPointBackup.Providers.Manager.KeyVault
{
    using Constants = Lannoto.EndPointBackup.Providers.Security.Constants;

    /// <summary>
    /// Each public data method follows one shape: open if needed, take the read side of
    /// instanceLock, create a DbContext factory and a unit of work, run one KeyVault call, then log
    /// at Fatal (Error in UpdateKeyGroupRealm) and rethrow on failure.
    /// </summary>
    public class KeyVaultDbProvider : Lannoto.EndPointBackup.Common.BaseComponent, IDisposable
    {
        /// <summary>
        /// Stays null unless the constructor gets an override; OpenConnection fills it from
        /// Paths.GetKeyVaultDatabasePath on first open and never changes it after that.
        /// </summary>
        public string DatabasePath { get; set; }
        /// <summary>
        /// Created as a SqliteProvider in OpenConnection only if still null, so a value assigned
        /// beforehand is kept. The public methods test this field to decide whether to call Open.
        /// </summary>
        internal Lannoto.Common.Database.Contract.Interface.IDatabase database;

        /// <summary>
        /// Built once from database and connection; its DbContext is the factory every method uses
        /// to create units of work.
        /// </summary>
        internal KeyVaultProvider keyVault;
        /// <summary>
        /// Acts as the opened marker: OpenConnection does its work only while this is null, and
        /// sets it back to null when opening fails.
        /// </summary>
        private ConnectionStringDetails connection;

        /// <summary>
        /// Shared singleton returned by GetInstance; Dispose on any provider sets it back to null.
        /// </summary>
        private static KeyVaultDbProvider instance;
        /// <summary>
        /// Static, so every provider, including ones built with a path override, contends on this
        /// single lock.
        /// </summary>
        private static readonly ReaderWriterLockSlim instanceLock = new ReaderWriterLockSlim();

        /// <summary>
        /// The base component is named "KeyVault". A null or empty override leaves DatabasePath
        /// null, so the default path is picked at open time, not here.
        /// </summary>
        public KeyVaultDbProvider(string dbPathOverride = null) : base("KeyVault")
        {
            if (!string.IsNullOrEmpty(dbPathOverride))
            {
                DatabasePath = dbPathOverride;
            }
        }

        /// <summary>
        /// The provider returned here is not opened yet; the database opens on the first data call.
        /// </summary>
        public static KeyVaultDbProvider GetInstance()
        {
            // This first check skips locking once the singleton exists.
            if (instance == null)
            {
                using (instanceLock.Write())
                {
                    // Checked again under the lock because two threads can both pass the outer
                    // check; without it each would build its own provider and one would overwrite
                    // the other.
                    if (instance == null)
                    {
                        instance = new KeyVaultDbProvider();
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// Runs inside OpenConnection's write section, which is why it and both helpers it calls
        /// take no lock of their own.
        /// </summary>
        private void CreateEndpointManagerId()
        {
            var epmId = GetOpenedDbManagerId();

            // Guid.Empty means the vault has no manager id yet. Example: on a fresh database the
            // read returns Guid.Empty, a new Guid is saved, and every later open finds it and
            // skips this block.
            if (epmId == Guid.Empty)
            {
                Logger.Info("No manager id had been created, creating a new one", this);

                epmId = Guid.NewGuid();

                SetEndpointManagerId(epmId);

                Logger.Info($"Set manager id as {epmId}", this);
            }
        }

        /// <summary>
        /// Passing false opens without generating a manager id; AttachAndStartTransaction uses that
        /// so an import can set the id from the backup instead.
        /// </summary>
        public virtual void Open(bool createEpmId = true)
        {
            OpenConnection(createEpmId);
        }

        /// <summary>
        /// Does nothing if a connection already exists, so repeated calls are cheap and the manager
        /// id is only created on the first successful open.
        /// </summary>
        private void OpenConnection(bool createEpmId)
        {
            // The write side keeps readers out while database, connection and keyVault are being
            // replaced, and serialises concurrent first opens.
            using (instanceLock.Write())
            {
                if (connection == null)
                {
                    // Default path is only resolved here, so an override given to the constructor
                    // wins.
                    if (string.IsNullOrEmpty(DatabasePath))
                    {
                        DatabasePath = Paths.GetKeyVaultDatabasePath();
                    }

                    try
                    {
                        Logger.Info($"Opening Key Vault database", this);

                        connection = new ConnectionStringDetails
                        {
                            DataSource = DatabasePath
                        };

                        if (database == null)
                        {
                            database = new SqliteProvider();
                        }

                        if (keyVault == null)
                        {
                            keyVault = new KeyVaultProvider(database, connection);
                        }

                        // Runs last because it needs keyVault's DbContext to read and save the id.
                        if (createEpmId)
                        {
                            CreateEndpointManagerId();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Resetting all three fields makes the next call see database null and try
                        // a full open again, rather than using a half-built provider.
                        Logger.Warn($"Failed to open connection.", ex, this);

                        database = null;
                        connection = null;
                        keyVault = null;

                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Also clears the static singleton, so the next GetInstance builds a new provider and the
        /// next data call reopens the database.
        /// </summary>
        public void Dispose()
        {
            Logger.Info("Disposing config", this);

            using (instanceLock.Write())
            {
                instance = null;
                connection = null;
                database = null;
                keyVault = null;
            }
        }

        /// <summary>
        /// Get the realms registered to a given backup location and endpoint
        /// </summary>
        /// <param name="backupLocationId"></param>
        /// <returns></returns>
        public IList<Guid> GetAllBackupLocationRealms(string backupLocationId, string entityId)
        {
            // This null check happens before any lock, so two threads can both call Open;
            // OpenConnection's own connection check under the write lock keeps the second call
            // from rebuilding anything.
            if (database == null)
            {
                Open(true);
            }

            try
            {
                // Read side lets many queries and updates run together while still blocking Open
                // or Dispose from swapping the fields mid-call.
                using (instanceLock.Read())
                {
                    // The factory and the unit of work are both disposed at the end of every call;
                    // nothing is kept open between calls.
                    using (var uowFactory = keyVault.DbContext)
                    {
                        // Read methods pass true and never call SaveChanges; write methods pass
                        // false and call SaveChanges before disposal.
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            // ToList forces the query to run while the unit of work is still open,
                            // so the caller gets a list that does not depend on the disposed
                            // context.
                            return uow.KeyVault.GetBackupLocationRealms(backupLocationId, entityId).ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetAllEndpointsInRealm for backup location {backupLocationId}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Get backup location id and entity id for a given realm id.
        /// </summary>
        /// <param name="realmId"></param>
        /// <returns></returns>
        public (string backupLocationId, string entityId) GetRealmBackupLocationId(Guid realmId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetRealmBackupLocationInfo(realmId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetRealmBackupLocationId for realm {realmId}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Removes one backup location to realm link and commits it straight away.
        /// </summary>
        public void DeleteBackupLocationRealm(string backupLocationId, Guid realmId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(false))
                        {
                            uow.KeyVault.DeleteBackupLocationRealm(backupLocationId, realmId);
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in DeleteBackupLocationRealm for backup location {backupLocationId} and realm {realmId}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// The existence check makes this idempotent: calling it twice for the same endpoint and
        /// realm inserts one row and logs only once.
        /// </summary>
        private void InsertEpRealmIfNotExists(Guid realmId, string endpointId, IKeyVaultUow vaultUow)
        {
            if (!vaultUow.KeyVault.EndpointExistsInRealm(endpointId, realmId))
            {
                vaultUow.KeyVault.InsertEndpointRealm(endpointId, realmId);

                Logger.Info($"Created relation between endpoint : {endpointId} and realm : {realmId}", this);
            }
        }

        /// <summary>
        /// Links the realm to the backup location and the endpoint to the realm in one unit of
        /// work, so both inserts are committed together by a single SaveChanges.
        /// </summary>
        public void InsertEndpointRealm(string backupLocationId, Guid realmId, string customerId, string endpointId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(false))
                        {
                            // The backup location link is written before the endpoint link; each
                            // is skipped if already present, so repeating the call adds nothing.
                            InsertBLRealmIfNotExists(backupLocationId, customerId, realmId, uow);
                            InsertEpRealmIfNotExists(realmId, endpointId, uow);
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in InsertEndpointRealm", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Same skip-if-present rule as InsertEpRealmIfNotExists; the customer id is stored with
        /// the link only when a new row is inserted.
        /// </summary>
        private void InsertBLRealmIfNotExists(string backupLocationId, string customerId, Guid realmId, IKeyVaultUow vaultUow)
        {
            if (!vaultUow.KeyVault.RealmExistsInBackupLocation(backupLocationId, realmId))
            {
                vaultUow.KeyVault.InsertBackupLocationRealm(backupLocationId, customerId, realmId);

                Logger.Info($"Created relation between backup location : {backupLocationId} and realm : {realmId}", this);
            }
        }

        /// <summary>
        /// Returns every realm the endpoint is linked to, across all backup locations.
        /// </summary>
        public IList<Guid> GetAllEndpointRealms(string endpointId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetEndpointRealms(endpointId).ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetAllEndpointRealms for endpoint {endpointId}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Removes only the one endpoint to realm link; the realm, its backup location link and its
        /// key group are left in place.
        /// </summary>
        public void DeleteEndpointRealm(string endpointId, Guid realmId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(false))
                        {
                            uow.KeyVault.DeleteEndpointRealm(endpointId, realmId);
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in DeleteEndpointRealm for endpoint {endpointId}, realm {realmId}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Inverse of GetAllEndpointRealms: lists the endpoint ids linked to a realm.
        /// </summary>
        public IList<string> GetAllEndpointsInRealm(Guid realmId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetAllEndpointsInRealm(realmId).ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetRealmEndpoint for realm {realmId}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Looks up which key group holds the key whose check value is kcv;
        /// DeleteAllEndpointDetails does the same lookup inside its own unit of work.
        /// </summary>
        public string GetKeyGroupFromKcv(long kcv)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetKeyGroupFromKcv(kcv);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetKeyGroupFromKcv", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Existence is tested by group, key and config key, while the kcv is only written on
        /// insert; an existing row keeps its stored kcv.
        /// </summary>
        private void InsertEncKeyIfNotExists(string keyGroupId, string encryptionKey, long kcv, EncryptionKey configEncryptionKey, IKeyVaultUow uow)
        {
            if (!uow.KeyVault.EncryptionKeyExists(keyGroupId, encryptionKey, configEncryptionKey))
            {
                uow.KeyVault.InsertEncryptionKey(keyGroupId, encryptionKey, kcv, configEncryptionKey);

                Logger.Info($"Created relation between keyGroupId : {keyGroupId} and KCV: {kcv}", this);
            }
        }

        /// <summary>
        /// Inserts the key under its group with its check value, skipping it if it already exists,
        /// then commits.
        /// </summary>
        public void InsertEncryptionKey(string keyGroupId, string encryptionKey, long kcv, EncryptionKey configEncryptionKey)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(false))
                        {
                            InsertEncKeyIfNotExists(keyGroupId, encryptionKey, kcv, configEncryptionKey, uow);

                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in InsertEncryptionKey", ex, this);
                throw;
            }
        }

        /// <summary>
        /// The success log sits after the using blocks, so it is written only once the change is
        /// saved and the unit of work disposed.
        /// </summary>
        public void DeleteEncryptionKey(string keyGroupId, string encryptionKey, EncryptionKey configEncryptionKey)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(false))
                        {
                            uow.KeyVault.DeleteEncryptionKey(keyGroupId, encryptionKey, configEncryptionKey);
                            uow.SaveChanges();
                        }
                    }
                }

                Logger.Info($"Deleted encryption key for key group {keyGroupId}", this);
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in DeleteEncryptionKey for key group {keyGroupId}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// configEncryptionKey is passed through to the KeyVault layer with the group id; the
        /// returned strings come from that call.
        /// </summary>
        public IList<string> GetAllKeyGroupEncryptionKeys(string keyGroupId, EncryptionKey configEncryptionKey)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetAllKeyGroupEncryptionKeys(keyGroupId, configEncryptionKey).ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetAllKeyGroupEncryptionKeys for key group {keyGroupId}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Reverse lookup by check value, handing configEncryptionKey through to the KeyVault call.
        /// </summary>
        public string GetEncryptionKeyFromKcv(long kcv, EncryptionKey configEncryptionKey)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetEncryptionKey(kcv, configEncryptionKey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetEncryptionKeyFromKcv for kcv {kcv}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Takes the old config key and the new password together so the KeyVault layer can rewrite
        /// the entity's stored values in one committed unit of work.
        /// </summary>
        public void UpdateEncryptedValues(string entityId, EncryptionKey oldConfigEncryptionKey, string newConfigPassword)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(false))
                        {
                            uow.KeyVault.UpdateEncryptedValues(entityId, oldConfigEncryptionKey, newConfigPassword);
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in UpdateEncryptedValues for entity {entityId}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other insert helpers, this one also logs when the row already exists, then
        /// returns without touching it.
        /// </summary>
        private void InsertKeyGroupIfNotExists(string keyGroupId, Guid realmId, string customerId, IKeyVaultUow uow)
        {
            var exists = uow.KeyVault.KeyGroupExists(keyGroupId, realmId);

            if (exists)
            {
                Logger.Info($"Key Group with id {keyGroupId} already exists", this);

                return;
            }

            uow.KeyVault.InsertKeyGroup(keyGroupId, realmId, customerId);

            Logger.Info($"Created relation between keyGroupId : {keyGroupId} ," +
                $" Realm: {realmId} and customer id {customerId}", this);
        }

        /// <summary>
        /// Repeating the call with the same group and realm leaves a single key group row.
        /// </summary>
        public void InsertKeyGroup(string keyGroupId, Guid realmId, string customerId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(false))
                        {
                            InsertKeyGroupIfNotExists(keyGroupId, realmId, customerId, uow);
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in InsertKeyGroup with key group id {keyGroupId} and realm {realmId}.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Open sits inside the try here, so a failure to open is logged at Error with this
        /// method's message before being rethrown.
        /// </summary>
        public void UpdateKeyGroupRealm(string keyGroupId, Guid prevRealmId, Guid realmId, string customerId)
        {
            try
            {
                if (database == null)
                {
                    Open(true);
                }

                using (instanceLock.Read())
                {
                    using (var uowFactory = this.keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(false))
                        {
                            uow.KeyVault.UpdateKeyGroupRealm(keyGroupId, prevRealmId, realmId, customerId);
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to update a key group's realm with key group id " + keyGroupId + ".", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Deletes by realm id; DeleteAllEndpointDetails uses the overload that takes a key group
        /// id.
        /// </summary>
        public void DeleteKeyGroup(Guid realmId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(false))
                        {
                            // The log is written before SaveChanges, so it can appear even if the
                            // commit then fails.
                            uow.KeyVault.DeleteKeyGroup(realmId);

                            Logger.Info($"Deleted key group for realm : {realmId}.", this);
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in DeleteKeyGroup for realm {realmId}.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Returns the key group id mapped to the realm, as stored by InsertKeyGroup.
        /// </summary>
        public string GetRealmKeyGroup(Guid realmId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetRealmKeyGroup(realmId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetRealmKeyGroup with realm id {realmId}.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Returns the list from the KeyVault call as is, without copying it with ToList like the
        /// other list methods.
        /// </summary>
        public List<KeyGroup> GetCustomerKeyGroups(string entityId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetCustomerKeyGroups(entityId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetCustomerKeyGroups for customer {entityId}.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Lists the realm ids stored against the customer id.
        /// </summary>
        public IList<Guid> GetCustomerRealms(string customerId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetCustomerRealms(customerId).ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetCustomerRealms for customer {customerId}.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Gathers the keys for a realm, passing configEncryptionKey through to the KeyVault call.
        /// </summary>
        public IList<string> GetRealmEncryptionKeys(Guid realmId, EncryptionKey configEncryptionKey)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetRealmEncryptionKeys(realmId, configEncryptionKey).ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetRealmEncryptionKeys for realm {realmId}.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Lists the endpoint ids linked to the customer.
        /// </summary>
        public IList<string> GetCustomerEndpoints(string customerId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetCustomerEndpoints(customerId).ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetCustomerEndpoints for customer {customerId}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Lists the customer ids linked to the backup location.
        /// </summary>
        public IList<string> GetBackupLocationCustomers(string backupLocationId)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetBackupLocationCustomers(backupLocationId).ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetBackupLocationCustomers for backup location {backupLocationId}.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Gets all the realms that this endpoint has been defined in certain backup location
        /// </summary>
        /// <param name="backupLocationId"></param>
        /// <param name="endpointId"></param>
        /// <returns></returns>
        public IList<Guid> GetAllEndpointRealmsInBackupLocation(string backupLocationId, string endpointId)
        {
            // Narrower than GetAllEndpointRealms: only realms the endpoint has under the given
            // backup location.
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(true))
                        {
                            return uow.KeyVault.GetAllEndpointRealmsInBackupLocation(backupLocationId, endpointId).ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetAllEndpointRealmsInBackupLocation for backup location {backupLocationId}.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Works on the caller's unit of work: it does not open the database, take the lock or
        /// save, so the caller must commit. Import is the caller shown here.
        /// </summary>
        public void InsertVaultInfo(ConfigBackup config,
            EncryptionKey configEncryptionKey,
            IKeyVaultUow keyVaultUow)
        {
            // Reads through the caller's unit of work, so it sees the same transaction that the
            // writes below go into.
            var currentEpmId = keyVaultUow.KeyVault.GetEndpointManagerId();

            // When an id already exists, a mismatch only logs a warning; the id from config
            // replaces it either way, so after import the vault always carries the backup's id.
            if (currentEpmId != Guid.Empty)
            {
                Logger.Info($"Current Endpoint Manager Id: {currentEpmId}",
                    this);

                if (config.EndpointManagerId != currentEpmId)
                {
                    Logger.Warn($"Current manager id {currentEpmId} does not match {config.EndpointManagerId}", this);
                }

                keyVaultUow.KeyVault.UpdateEndpointManagerId(config.EndpointManagerId);
            }
            else
            {
                // An empty id means no row yet, so the id is saved instead of updated.
                keyVaultUow.KeyVault.SaveEndpointManagerId(config.EndpointManagerId);

                Logger.Info($"Set Endpoint Manager Id to {config.EndpointManagerId}", this);
            }

            //realms
            if (config.Realms != null)
            {
                // config.CustomerInfo is dereferenced for every realm and key group, so it must be
                // set whenever either collection holds items.
                foreach (var realm in config.Realms)
                {
                    Logger.Info($"Restoring config realm {realm.Id}", this);

                    // The realm's backup location link is written before its endpoints, matching
                    // InsertEndpointRealm.
                    InsertBLRealmIfNotExists(realm.BackupLocationId, config.CustomerInfo.Id, realm.Id, keyVaultUow);

                    // endpoints
                    if (realm.Endpoints != null)
                    {
                        // A null Endpoints list is skipped, leaving the realm with no endpoint
                        // links.
                        foreach (var endpoint in realm.Endpoints)
                        {
                            InsertEpRealmIfNotExists(realm.Id, endpoint, keyVaultUow);
                        }
                    }
                }
            }

            // key groups
            if (config.KeyGroups != null)
            {
                // Each group is inserted before its keys so the keys land in an existing group.
                foreach (var kg in config.KeyGroups)
                {
                    InsertKeyGroupIfNotExists(kg.Id, kg.RealmId, config.CustomerInfo.Id, keyVaultUow);

                    //encryption keys in the group
                    if (kg.EncryptionKeys != null)
                    {
                        // The backup stores raw key strings, not their check values, so each check
                        // value is derived again below.
                        foreach (var encKey in kg.EncryptionKeys)
                        {
                            // Zero is only a starting value; it is always replaced by the
                            // generated check value before use.
                            var kcv = 0L;

                            // The key object is built with Constants.AgentPepper and disposed as
                            // soon as its check value is read.
                            using (var key = new CryptographyProvider().CreateEncryptionKey(encKey, Constants.AgentPepper))
                            {
                                kcv = key.GenerateKeyCheckValue();
                            }

                            // Skips keys already stored for this group, so importing the same
                            // backup twice adds no duplicate keys.
                            this.InsertEncKeyIfNotExists(kg.Id, encKey, kcv, configEncryptionKey, keyVaultUow);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the full restore in one unit of work: attach the config file, write vault links and
        /// keys, import config rows from the attached database, commit, then detach.
        /// </summary>
        public void Import(ConfigBackup config, string configDbPath, EncryptionKey configEncryptionKey, string encryptedPassword)
        {
            // Alias under which the config file is attached; ImportConfig and DetachDatabase must
            // use the same value.
            var name = "ConfigDb";

            // Disposing this unit of work at the end of the block is the caller's job, since
            // AttachAndStartTransaction returns it open.
            using (var uow = AttachAndStartTransaction(configDbPath, name))
            {
                InsertVaultInfo(config, configEncryptionKey, uow);
                Logger.Info("Finished importing vault, will import config", this);

                // Comes after InsertVaultInfo, so the config rows are written after the realms,
                // key groups and keys in the same transaction.
                uow.KeyVault.ImportConfig(config, name, configEncryptionKey, encryptedPassword);
                uow.SaveChanges();
                // Detaching happens after SaveChanges, once the committed work no longer needs the
                // attached file.
                uow.KeyVault.DetachDatabase(name);
            }
        }

        /// <summary>
        /// Returns an open, writable unit of work with the file attached under name; the caller
        /// owns it and must dispose it. No lock is taken here or held while the caller uses it.
        /// </summary>
        public IKeyVaultUow AttachAndStartTransaction(string attachDatabasePath, string name)
        {
            if (database == null)
            {
                // Opens with false so no new manager id is made; the imported config supplies it
                // through InsertVaultInfo.
                Open(false);
            }

            try
            {
                // The factory from DbContext is not wrapped in using here because the unit of work
                // has to outlive this method.
                var uow = keyVault.DbContext.CreateUnitOfWork(false);

                try
                {
                    Logger.Info($"Attaching database {attachDatabasePath}", this);

                    uow.KeyVault.AttachDatabase(attachDatabasePath, name);
                }
                catch
                {
                    // If attaching fails the unit of work is disposed here, since the caller never
                    // receives it; the outer catch then logs and rethrows.
                    uow.Dispose();
                    throw;
                }

                return uow;
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in AttachAndStartTransaction", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Takes no lock and never opens, so it can run inside OpenConnection's write section; it
        /// returns Guid.Empty when no id is stored.
        /// </summary>
        private Guid GetOpenedDbManagerId()
        {
            try
            {
                using (var uowFactory = keyVault.DbContext)
                {
                    using (var uow = uowFactory.CreateUnitOfWork(true))
                    {
                        return uow.KeyVault.GetEndpointManagerId();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in GetEndpointManagerId", ex, this);
                throw;
            }
        }

        /// <summary>
        /// The open runs first, so on a fresh database this returns the Guid just created by
        /// CreateEndpointManagerId rather than Guid.Empty.
        /// </summary>
        public Guid GetEndpointManagerId()
        {
            if (database == null)
            {
                Open(true);
            }

            // The read side is taken here, outside GetOpenedDbManagerId, so the helper stays
            // usable while the write side is held.
            using (instanceLock.Read())
            {
                return GetOpenedDbManagerId();
            }
        }

        /// <summary>
        /// Takes no lock and does not open, so keyVault must already be set; inside this file it is
        /// called from CreateEndpointManagerId during OpenConnection.
        /// </summary>
        public void SetEndpointManagerId(Guid endpointManagerId)
        {
            try
            {
                using (var uowFactory = keyVault.DbContext)
                {
                    using (var uow = uowFactory.CreateUnitOfWork(false))
                    {
                        uow.KeyVault.SaveEndpointManagerId(endpointManagerId);
                        uow.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in SetEndpointManagerId", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Cleans up all key group mappings and encryption keys
        /// </summary>
        /// <param name="realmId"></param>
        public void ClearRealmFromVault(string backupLocationId, Guid realmId)
        {
            // Every step below shares one unit of work and one SaveChanges, so either the whole
            // realm is removed or nothing is committed.
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(false))
                        {
                            // Unlinks the realm from the given backup location first, then drops
                            // every endpoint link for the realm.
                            uow.KeyVault.DeleteBackupLocationRealm(backupLocationId, realmId);

                            Logger.Info($"Deleted association between the backup location and realm {realmId}", this);

                            uow.KeyVault.DeleteAllEndpointsInRealm(realmId);

                            Logger.Info($"Deleted all endpoint references in realm {realmId}", this);
                            // The group id is looked up before DeleteKeyGroup runs, because it is
                            // needed to delete that group's keys.
                            var keyGroupId = uow.KeyVault.GetRealmKeyGroup(realmId);

                            // Keys are removed by group id before the group itself is removed by
                            // realm id.
                            uow.KeyVault.DeleteAllEncryptionKeysForGroup(keyGroupId);

                            Logger.Info($"Deleted all encryption keys for key group {keyGroupId}", this);

                            uow.KeyVault.DeleteKeyGroup(realmId);

                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in ClearRealmFromVault", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Clears one endpoint's vault data: its key and key group, found through endpoint.KCV, and
        /// each backup location to realm pair in backupLocationRealms.
        /// </summary>
        public void DeleteAllEndpointDetails(EndpointInfo endpoint,
            IList<Tuple<string, Guid>> backupLocationRealms,
            EncryptionKey configEncryptionKey)
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(false))
                        {
                            // Both lookups use the endpoint's check value inside this unit of
                            // work, before anything is deleted.
                            var keyGroupId = uow.KeyVault.GetKeyGroupFromKcv(endpoint.KCV);
                            var encryptionKey = uow.KeyVault.GetEncryptionKey(endpoint.KCV, configEncryptionKey);

                            Logger.Info($"Deleting encryption key", this);

                            // The key is deleted before its group, and the group is deleted by its
                            // id using the string overload.
                            uow.KeyVault.DeleteEncryptionKey(keyGroupId, encryptionKey, configEncryptionKey);


                            Logger.Info($"Deleting Key group with id {keyGroupId}", this);

                            uow.KeyVault.DeleteKeyGroup(keyGroupId);

                            // Each Tuple is deconstructed into its backup location and realm; an
                            // empty list deletes no links.
                            foreach (var (backupLocationId, realmId) in backupLocationRealms)
                            {
                                Logger.Info($"Deleting relationship between backup location {backupLocationId} " +
                                                $"and realm {realmId}", this);
                                uow.KeyVault.DeleteBackupLocationRealm(backupLocationId, realmId);
                            }

                            // One SaveChanges commits the key, group and all link deletions
                            // together.
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in DeleteAllEndpointDetails", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Runs the KeyVault sanitise step in one committed unit of work.
        /// </summary>
        public bool SanitiseEncryptionKeysForErrorProvider()
        {
            if (database == null)
            {
                Open(true);
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var uowFactory = keyVault.DbContext)
                    {
                        using (var uow = uowFactory.CreateUnitOfWork(false))
                        {
                            uow.KeyVault.SanitiseEncryptionKeysForErrorProvider();
                            uow.SaveChanges();
                        }
                    }
                }

                // Only reached after a successful save; any failure is rethrown, so this method
                // never returns false.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Error in SanitiseEncryptionKeysForErrorProvider", ex, this);
                throw;
            }
        }
    }
}
