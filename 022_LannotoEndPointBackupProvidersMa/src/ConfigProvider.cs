/*
 * Keeps configuration data in a SQLite database behind one process-wide provider. Each public data
 * method opens a short-lived context and unit of work, calls one or more query methods on
 * uow.Results, and saves when it writes. Open sets up the connection details and SqliteProvider on
 * first use, applies the schema, and then runs CheckForDatabaseUpgrades, which moves the stored
 * version forward one step at a time. The data methods call Open whenever database is null and
 * then take the shared static lock for reading, while GetInstance, Open and Dispose take it for
 * writing. Failure handling differs by method: some log and return null, false, 0 or a fixed
 * state, some log and rethrow, and a few have no handler at all.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Database.SqliteManagement;
using Lannoto.Common.Database.SqliteManagement.Helpers;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Exceptions;
using Lannoto.EndPointBackup.Providers.Manager.Config.Interfaces;
using EndPoint = Lannoto.PortalModels.CBLink.EndPoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lannoto.EndPointBackup.Providers.Manager.Config
{
    /// <summary>
    /// Holds the connection state for the config database. GetInstance hands out a shared object,
    /// but the public constructor allows more to be built, and every one of them uses the same
    /// static lock.
    /// </summary>
    public class ConfigProvider : BaseComponent, IDisposable
    {
        /// <summary>
        /// Static, so it is a single lock for every ConfigProvider object. GetInstance, Open and
        /// Dispose take the write side and the data methods take the read side. Each data method
        /// calls Open before taking its read lock, not inside it, because asking for the write side
        /// while this thread holds the read side is refused by a default non-recursive
        /// ReaderWriterLockSlim.
        /// </summary>
        private static readonly ReaderWriterLockSlim instanceLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Path of the SQLite file. It only takes effect if set before the first successful Open,
        /// because Open reads it only while connection is null. When it is null or empty, Open
        /// fills in the default from Paths and keeps it here.
        /// </summary>
        public string DatabasePath { get; set; }
        /// <summary>
        /// Null until Open succeeds, and null again after a failed Open or after Dispose. The data
        /// methods test this field, not connection, to decide whether to call Open first.
        /// </summary>
        internal SqliteProvider database = null;
        /// <summary>
        /// Built by Open from DatabasePath. Open tests this field, not database, to decide whether
        /// setup still has to run.
        /// </summary>
        internal ConnectionStringDetails connection = null;
        /// <summary>
        /// Singleton slot. GetInstance fills it and Dispose clears it.
        /// </summary>
        private static ConfigProvider instance = default(ConfigProvider);

        #region Constructor
        /// <summary>
        /// Does no database work; the connection is set up later, on the first call that reaches
        /// Open.
        /// </summary>
        public ConfigProvider()
            : base("Config")
        {
        }
        #endregion

        #region Singleton
        /// <summary>
        /// Double-checked creation. The unlocked test skips the lock once an instance exists, and
        /// the second test under the write lock stops two threads that both saw null from each
        /// building a provider. After Dispose has cleared the slot, the next call returns a new
        /// object.
        /// </summary>
        public static ConfigProvider GetInstance()
        {
            if (instance == null)
            {
                using (instanceLock.Write())
                {
                    if (instance == null)
                    {
                        instance = new ConfigProvider();
                    }
                }
            }

            return instance;
        }
        #endregion

        #region Database methods

        /// <summary>
        /// Opens the database connection, setting it up if it doesn't already exist.
        /// </summary>
        public void Open()
        {
            // Held for the whole setup, so no data method can read database or connection while
            // they are half built, and two callers cannot both run schema setup and upgrades.
            using (instanceLock.Write())
            {
                // Once connection is set, later calls do nothing beyond taking and releasing the
                // lock, so the repeated Open calls in the data methods stay cheap.
                if (connection == null)
                {
                    if (string.IsNullOrEmpty(DatabasePath))
                    {
                        // Just use the default
                        DatabasePath = Paths.GetConfigDatabasePath();
                    }

                    // Setup and upgrade failures are only logged as warnings. The connection is
                    // assigned before the schema is set up, so a failure after that point clears
                    // it again and later calls retry Open.
                    try
                    {
                        Logger.Info($"Opening config database {DatabasePath}", this);
                        connection = new ConnectionStringDetails()
                        {
                            DataSource = DatabasePath
                        };

                        // Keeps a provider that already exists. After a failed Open or after
                        // Dispose this field is null, so a new SqliteProvider is made.
                        if (database == null)
                        {
                            database = new SqliteProvider();
                        }
                        // Must run before the upgrade check, because CheckForDatabaseUpgrades
                        // reads and writes the stored version through the tables this sets up.
                        DataDefinitionBuilder.SetupSchema(database, connection, typeof(Schema));

                        Logger.Info($"Checking database for upgrades", this);
                        // Runs while the write lock is still held and takes no lock of its own. It
                        // catches and logs its own exceptions, so an upgrade failure never reaches
                        // the catch below, and connection and database stay assigned.
                        CheckForDatabaseUpgrades();
                    }
                    catch (Exception ex)
                    {
                        // The exception is not rethrown, so Open returns normally. The calling
                        // data method then builds its context from the null fields, and any
                        // exception that follows is handled by that method's own catch, if it has
                        // one.
                        Logger.Warn($"Failed to open config database connection", ex, this);
                        connection = null;
                        database = null;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the stored version in its own context. It neither calls Open nor takes the lock,
        /// so it only works after database and connection have been set up.
        /// </summary>
        public ConfigDbVersions GetDatabaseVersion()
        {
            using (IBaseContext<IConfigUow> ctx = GetDbContext())
            using (IConfigUow uow = ctx.CreateUnitOfWork(true))
            {
                return uow.Results.GetDatabaseVersion();
            }
        }

        #endregion Database methods

        /// <summary>
        /// Clears the static singleton slot and this object's fields under the write lock, so it
        /// waits for data calls that hold the read lock. Afterwards GetInstance builds a new
        /// provider, and any later call on this same object finds database null and runs Open
        /// again.
        /// </summary>
        public void Dispose()
        {
            Logger.Info("Disposing config", this);
            using (instanceLock.Write())
            {
                instance = null;
                connection = null;
                database = null;
            }
        }

        /// <summary>
        /// Each call builds a new ConfigContext over the current database and connection. Callers
        /// dispose it with using, so no context is kept open between calls.
        /// </summary>
        private IBaseContext<IConfigUow> GetDbContext()
        {
            return new ConfigContext(database, connection);
        }

        /// <summary>
        /// Runs every upgrade step in one unit of work. Each branch runs one migration and moves
        /// dbVersion on by one, and the loop stops when dbVersion equals Schema.LatestVersion. For
        /// example, a stored Version2 runs UpgradeToV3, UpgradeToV4 and UpgradeToV5 in that order.
        /// The branches only go as far as Version5. overrideDbVersion replaces the stored value as
        /// the starting point.
        /// </summary>
        public void CheckForDatabaseUpgrades(ConfigDbVersions? overrideDbVersion = null)
        {
            try
            {
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    // A version passed by the caller takes priority. The stored version is read
                    // only when the override is null.
                    ConfigDbVersions dbVersion = overrideDbVersion ?? uow.Results.GetDatabaseVersion();

                    while (dbVersion != Schema.LatestVersion)
                    {
                        // An unset version, the enum's default value, is handled like Version1. A
                        // database with no recorded version therefore gets every step from
                        // UpgradeToV2 onward.
                        if (dbVersion == default(ConfigDbVersions) || dbVersion == ConfigDbVersions.Version1)
                        {
                            Logger.Info("Upgrading database to Version 2", this);
                            UpgradeToV2(uow);
                            // dbVersion is only advanced in memory here. The stored version is
                            // written once, after the loop.
                            dbVersion = ConfigDbVersions.Version2;
                        }
                        else if (dbVersion == ConfigDbVersions.Version2)
                        {
                            Logger.Info("Upgrading database to Version 3", this);
                            UpgradeToV3(uow);
                            dbVersion = ConfigDbVersions.Version3;
                        }
                        else if (dbVersion == ConfigDbVersions.Version3)
                        {
                            Logger.Info("Upgrading database to Version 4", this);
                            UpgradeToV4(uow);
                            dbVersion = ConfigDbVersions.Version4;
                        }
                        else if (dbVersion == ConfigDbVersions.Version4)
                        {
                            Logger.Info("Upgrading database to Version 5", this);
                            UpgradeToV5(uow);
                            dbVersion = ConfigDbVersions.Version5;
                        }
                    }

                    // Writes the final version only after every step has run. The version stamp
                    // and all step changes are saved by this single SaveChanges. If a step throws,
                    // control jumps to the catch and this save is skipped.
                    uow.Results.UpdateDatabaseVersion(Schema.LatestVersion);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so Open and any other caller carry on
                // whether or not the upgrade finished.
                Logger.Error("Failed to upgrade database.", ex, this);
            }
        }

        /// <summary>
        /// Version 2 step. It calls MigrateToCustomerEncryptionKeys inside the shared upgrade unit
        /// of work, and the change is saved with the rest after the loop.
        /// </summary>
        private void UpgradeToV2(IConfigUow uow)
        {
            uow.Results.MigrateToCustomerEncryptionKeys();
        }

        private void UpgradeToV3(IConfigUow uow)
        {
            // Update the isLicensed value of endpoints for when NAS was free, but was not free when moving to ent

            LicenseInformation licenseInformation = uow.Results.GetLicenseInformation();

            // With no stored license information this step changes nothing, and the loop still
            // moves on to Version3.
            if (licenseInformation != null)
            {
                // If it's a nas or advanced license, we invert the isLicensed = true to match the updated logic.
                // If it's not nas or advanced, we assume it's an ent license and we make all endpoints isLicensed = true
                if (licenseInformation.Edition == EndPoint.KeyEdition.KeyEditionNas 
                    || licenseInformation.Edition == EndPoint.KeyEdition.KeyEditionAdvanced)
                {
                    // Forcibly set all isLicensed to false so we can call the logic for how many endpoints are in a license and thus set the endpoints.
                    uow.Results.UpdateIsLicensedForEndpoints(false);
                }
                else
                {
                    uow.Results.UpdateIsLicensedForEndpoints(true);
                }
            }
        }

        private void UpgradeToV4(IConfigUow uow)
        {
            // Version 4 step. UpdateColumnValue writes true into these four warning columns of the
            // policy table, in the same unit of work as the other steps.
            var warningColumns = new List<FieldProperty>
            {
                Schema.Policy.WarnOverdueBackup,
                Schema.Policy.WarnSkippedCompOrEnc,
                Schema.Policy.WarnMissingDirectory,
                Schema.Policy.WarnSkippedSparseFiles,
            };

            uow.Results.UpdateColumnValue(Schema.Policy.TableName, warningColumns, true);
        }

        private void UpgradeToV5(IConfigUow uow)
        {
            // Version 5 step. It passes NotDisabled and no endpoint id list, the same form
            // DisableEndpoints uses when its caller gives no ids.
            uow.Results.DisableEndpoints(EndpointDisabledState.NotDisabled);
        }

        /// <summary>
        /// Returns null for a null or empty id before any database work. There is no try/catch, so
        /// a failure in the query reaches the caller without being logged here.
        /// </summary>
        public EndpointInfo GetRestorableEndpointInfo(string endpointId)
        {
            if (String.IsNullOrEmpty(endpointId))
            {
                return null;
            }

            if (database == null)
            {
                Open();
            }

            // The lock, the context and the unit of work are released in reverse order when the
            // block exits, including when the method returns from inside it.
            using (instanceLock.Read())
            using (IBaseContext<IConfigUow> ctx = GetDbContext())
            using (IConfigUow uow = ctx.CreateUnitOfWork(true))
            {
                return uow.Results.GetRestorableEndpointInfo(endpointId);
            }
        }

        /// <summary>
        /// Saves through SaveChanges in its own unit of work. There is no try/catch, so any
        /// exception goes straight to the caller.
        /// </summary>
        public void UpdateEndpoint(EndpointInfo endpointInfo)
        {
            if (database == null)
            {
                Open();
            }

            using (instanceLock.Read())
            using (IBaseContext<IConfigUow> ctx = GetDbContext())
            using (IConfigUow uow = ctx.CreateUnitOfWork(false))
            {
                uow.Results.UpdateEndpoint(endpointInfo);
                uow.SaveChanges();
            }
        }

        /// <summary>
        /// Passes the agent id and hash data through unchanged and saves them. Exceptions are not
        /// caught here.
        /// </summary>
        public void UpdateAgentPasswordHashData(string agentId, string passwordHashData)
        {
            if (database == null)
            {
                Open();
            }

            using (instanceLock.Read())
            using (IBaseContext<IConfigUow> ctx = GetDbContext())
            using (IConfigUow uow = ctx.CreateUnitOfWork(false))
            {
                uow.Results.UpdateAgentPasswordHashData(agentId, passwordHashData);
                uow.SaveChanges();
            }
        }

        /// <summary>
        /// Writes the policy id and realm id in one Results call followed by one save. Exceptions
        /// go to the caller uncaught.
        /// </summary>
        public void UpdateEndpointPolicyIdAndRealm(string endpointId, string policyId, Guid realmId)
        {
            if (database == null)
            {
                Open();
            }

            using (instanceLock.Read())
            using (IBaseContext<IConfigUow> ctx = GetDbContext())
            using (IConfigUow uow = ctx.CreateUnitOfWork(false))
            {
                uow.Results.UpdateEndpointPolicyAndRealm(endpointId, policyId, realmId);
                uow.SaveChanges();
            }
        }

        #region Policies

        /// <summary>
        /// Updates a backup location
        /// </summary>
        /// <param name="backupLocation">The backup location</param>
        /// <returns>The backup location id</returns>
        public string UpdateBackupLocation(AzureBackupLocation backupLocation, out bool changedBackupLocationId)
        {
            // On success, changedBackupLocationId comes from the Results call. A
            // BackupLocationAlreadyExistsException is logged as a warning and rethrown, so callers
            // must handle it. Every other exception is logged and the method returns null with the
            // flag set to false.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    // Never used as a return value, because the Results call below replaces it.
                    string backupLocationId = string.Empty;

                    // Store the old backup location Id because it may change
                    string oldBackupLocationId = backupLocation.Id;

                    // A customer key is required. Without one the method throws, the general catch
                    // logs the error a second time, and the caller gets null with
                    // changedBackupLocationId false.
                    EncryptionKey customerEncryptionKey = uow.Results.GetCustomerEncryptionKey(backupLocation.EntityId);

                    if (customerEncryptionKey == null)
                    {
                        Logger.Error($"Did not find customer encryption key when updating backup location {backupLocation.Id} for customer {backupLocation.EntityId}", this);
                        throw new Exception("Did not find customer encryption key");
                    }

                    // The id returned here is the one this method returns. The out flag it sets
                    // decides whether the policy and endpoint updates below run.
                    backupLocationId = uow.Results.UpdateBackupLocation(backupLocation, customerEncryptionKey, out changedBackupLocationId);

                    // If the backup location's id has changed, we need to update any policy entries in the database matching the old backup location id.
                    if (changedBackupLocationId)
                    {
                        Logger.Info($"Backup location id has changed, will update the config database", this);
                        // Policies are moved to the new id before the ListPolicies call below.
                        // Listing by the new id can only find them after this update.
                        uow.Results.UpdatePoliciesBackupLocationId(oldBackupLocationId, backupLocationId, backupLocation.EntityId);

                        // Get a list of policies using this backup location that has changed
                        List<EndpointPolicy> policies = uow.Results.ListPolicies(backupLocation.EntityId, backupLocationId: backupLocationId);

                        if (policies.Any())
                        {
                            Logger.Info($"Found policies making use of the backup location", this);

                            // Example: two policies use the location, one with three endpoints and
                            // one with none. The first policy's three endpoints get their realm
                            // ids cleared, and the second policy is skipped because its endpoint
                            // list is empty.
                            foreach (EndpointPolicy policy in policies)
                            {
                                // List endpoints with the policy
                                IList<EndpointInfo> endpoints = uow.Results.ListEndpointsWithPolicy(policy.Id, policy.EntityId);

                                if (endpoints.Any())
                                {
                                    Logger.Info($"Found endpoints making use of policy {policy.Id}", this);
                                    // Clear the realm id
                                    // Not calling UpdateEndpointPolicyAndRealm since this is not coming from the user.
                                    foreach (EndpointInfo endpoint in endpoints)
                                    {
                                        endpoint.RealmId = Guid.Empty;
                                        // Stores Guid.Empty together with DateTime.MaxValue as the
                                        // access policy start time, through the same unit of work
                                        // as the location update.
                                        uow.Results.UpdateEndpointRealmId(endpoint, DateTime.MaxValue);
                                    }
                                }
                            }
                        }
                    }

                    // This one call saves the location update, the policy moves and every realm
                    // reset. An exception before this point skips the save entirely.
                    uow.SaveChanges();

                    return backupLocationId;
                }
            }
            catch (BackupLocationAlreadyExistsException)
            {
                Logger.Warn("Found that backup location already exists", this);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to set backup location.", ex, this);
            }

            // Reached only after the general catch. An out parameter has to be assigned on every
            // path that returns, so it is set to false here alongside the null result.
            changedBackupLocationId = false;
            return null;
        }

        /// <summary>
        /// Deletes a backup location
        /// </summary>
        /// <param name="entityId">The entity id</param>
        /// <param name="backupLocationId">The backup location id</param>
        /// <returns>Success flag</returns>
        public bool DeleteBackupLocation(string entityId, string backupLocationId)
        {
            // Returns true only after SaveChanges completes. Any exception is logged and turned
            // into false.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.DeleteBackupLocation(entityId, backupLocationId);
                    uow.SaveChanges();
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to delete backup location.", ex, this);
            }

            return false;
        }

        /// <summary>
        /// Lists restorable endpoints
        /// </summary>
        /// <returns>List of endpoints</returns>
        public List<EndpointInfo> ListRestorableEndpoints(string entityId = null)
        {
            // A null entityId is passed to the query unchanged. Null is returned only after a
            // logged failure, which keeps it distinct from an empty list.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.ListRestorableEndpoints(entityId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to list restorable endpoints.", ex, this);
            }

            return null;
        }

        /// <summary>
        /// Lists all backup locations
        /// </summary>
        /// <param name="entityId">The entity id</param>
        /// <param name="withDeleted">Include deleted</param>
        /// <param name="includeConnectionStrings">Include connections strings as well</param>
        /// <returns>List of backup locations</returns>
        public List<AzureBackupLocation> ListBackupLocations(string entityId, bool withDeleted, bool includeConnectionStrings)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    // The key is fetched only when a specific entity is given and connection
                    // strings are wanted. Otherwise it stays null and the listing runs without it.
                    EncryptionKey customerEncryptionKey = (string.IsNullOrEmpty(entityId) || !includeConnectionStrings) ? null : uow.Results.GetCustomerEncryptionKey(entityId);

                    // Example: entityId set, includeConnectionStrings true and no stored key. The
                    // condition is false, the block is left, and the method returns null without
                    // logging anything. The same call with includeConnectionStrings false lists
                    // the locations with a null key.
                    if (customerEncryptionKey != null || string.IsNullOrEmpty(entityId) || includeConnectionStrings == false)
                    {
                        return uow.Results.ListBackupLocations(entityId, customerEncryptionKey, withDeleted);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to list backup locations for entity id {entityId} with deleted flag {withDeleted}.", ex, this);
            }

            return null;
        }

        /// <summary>
        /// Deletes a policy
        /// </summary>
        /// <param name="entityId">The entity id</param>
        /// <param name="policyId">Policy id</param>
        /// <returns>Success flag</returns>
        public bool DeletePolicy(string entityId, string policyId)
        {
            // Deletes through Results.DeletePolicy and saves. Returns true on success, or false
            // after logging any exception.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.DeletePolicy(entityId, policyId);
                    uow.SaveChanges();
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to delete policy.", ex, this);
            }

            return false;
        }

        /// <summary>
        /// Sets a policy as the default
        /// </summary>
        /// <param name="customerId">The customer id</param>
        /// <param name="policyId">The policy id</param>
        /// <returns>Success flag</returns>
        public bool SetDefaultPolicy(string customerId, string policyId)
        {
            // Takes a customerId where most methods here take an entityId, and passes it to
            // Results.SetDefaultPolicy as given. Returns true after the save, or false after a
            // logged failure.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.SetDefaultPolicy(customerId, policyId);
                    uow.SaveChanges();
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to set default policy.", ex, this);
            }

            return false;
        }

        /// <summary>
        /// Gets the default policy id for a customer
        /// </summary>
        /// <param name="entityId">The entity id</param>
        /// <returns>The default policy id</returns>
        public string GetDefaultPolicyId(string entityId)
        {
            // Null is returned both when the query finds no default and when it fails, because the
            // catch logs and falls through to the final return.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetDefaultPolicyId(entityId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get default policy.", ex, this);
            }

            return null;
        }

        /// <summary>
        /// Updates a policy
        /// </summary>
        /// <param name="endpointPolicy">The endpoint policy</param>
        /// <returns>The policy id</returns>
        public string UpdatePolicy(EndpointPolicy endpointPolicy)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    // Policy writes need the customer's key, as in UpdateBackupLocation. When it
                    // is missing, the thrown exception is logged here and again in the catch, and
                    // null is returned.
                    EncryptionKey customerEncryptionKey = uow.Results.GetCustomerEncryptionKey(endpointPolicy.EntityId);

                    if (customerEncryptionKey == null)
                    {
                        Logger.Error($"Did not find customer encryption key when updating policy {endpointPolicy.Id} for customer {endpointPolicy.EntityId}", this);
                        throw new Exception("Did not find customer encryption key");
                    }

                    // The id returned by the Results call may differ from endpointPolicy.Id. It is
                    // returned only after SaveChanges succeeds.
                    string policyId = uow.Results.UpdatePolicy(endpointPolicy, customerEncryptionKey);

                    uow.SaveChanges();

                    return policyId;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to set policy.", ex, this);
            }

            return null;
        }

        /// <summary>
        /// Gets a policy
        /// </summary>
        /// <param name="entityId">The entity id, if null all entities will be returned</param>
        /// <param name="policyId">The policy id, if null all policies will be returned</param>
        /// <returns>The endpoint policy</returns>
        public EndpointPolicy GetPolicy(string entityId, string policyId)
        {
            // Unlike ListPolicies, no encryption key is looked up. Both ids go to the query as
            // given, and null comes back after a logged failure.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetPolicy(
                        entityId,
                        policyId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get policy.", ex, this);
            }

            return null;
        }

        /// <summary>
        /// Gets a list of policies
        /// </summary>
        /// <param name="entityId">The entity id, if null all policies will be returned</param>
        /// <param name="policyId">Specifying only policyId will just return 1 policy</param>
        /// <returns>List of endpoint policies</returns>
        public List<EndpointPolicy> ListPolicies(string entityId = null, string policyId = null, string backupLocationId = null)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    // Same pattern as ListBackupLocations: a key is needed only when a specific
                    // entity is named.
                    EncryptionKey customerEncryptionKey = string.IsNullOrEmpty(entityId) ? null : uow.Results.GetCustomerEncryptionKey(entityId);

                    // Example: ListPolicies("x") with no key stored for x skips the query and
                    // returns null. ListPolicies() with no entity runs the query with a null key
                    // over every entity.
                    if (customerEncryptionKey != null || string.IsNullOrEmpty(entityId))
                    {
                        return uow.Results.ListPolicies(entityId, customerEncryptionKey, policyId, backupLocationId);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to list policies.", ex, this);
            }

            return null;
        }

        /// <summary>
        /// Get the number of policies in the database
        /// </summary>
        /// <param name="entityId">Optional filter by entity id</param>
        /// <returns>Number of policies</returns>
        public int GetPolicyCount(string entityId = null)
        {
            // Rethrows after logging. Unlike the other policy reads, it never reports a failure
            // through a default value.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetPolicyCount(entityId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get policy count.", ex, this);
                throw;
            }
        }

        #endregion Policies

        #region Config Backup

        /// <summary>
        /// Gets the backup location for the config database
        /// </summary>
        /// <returns>The connection string</returns>
        public string GetConfigBackupLocation()
        {
            // Returns the value from Results.GetConfigBackupLocation, or null after a logged
            // failure.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetConfigBackupLocation();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get config backup location.", ex, this);
            }

            return null;
        }

        #endregion Config Backup

        #region BackupLocation

        /// <summary>
        /// Gets a backup location
        /// </summary>
        /// <param name="entityId">The entity id</param>
        /// <param name="backupLocationId">The backup location id</param>
        /// <param name="includeConnectionString">Whether to include the connection string</param>
        /// <returns>the backup location details</returns>
        public AzureBackupLocation GetBackupLocation(string entityId, string backupLocationId, bool includeConnectionString)
        {
            // includeConnectionString is passed straight to the query, and no customer key is
            // fetched here, unlike ListBackupLocations. Null is returned after a logged failure.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetBackupLocation(entityId, backupLocationId, includeConnectionString);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to get backup location with id {backupLocationId}.", ex, this);
            }

            return null;
        }

        /// <summary>
        /// Gets the backup locations state
        /// </summary>
        /// <param name="newBackupLocationId">The new (or same) backup location id</param>
        /// <param name="entityId">The entity id</param>
        /// <returns>The state of the backup location</returns>
        public BackupLocationState GetBackupLocationState(string newBackupLocationId, string entityId)
        {
            // Reads the state through Results.GetBackupLocationState in a unit of work opened with
            // true.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetBackupLocationState(newBackupLocationId, entityId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get backup location state.", ex, this);
            }

            // On failure this reports RemainedOnSameContainer instead of throwing, so a caller
            // cannot tell an error apart from that state.
            return BackupLocationState.RemainedOnSameContainer;
        }

        #endregion BackupLocation

        #region Cmc Settings

        /// <summary>
        /// Updates the CMC settings
        /// </summary>
        /// <param name="cmcSettings">CMC settings to update</param>
        public void UpdateCmcSettings(CmcSettings cmcSettings)
        {
            // Saves the settings in one unit of work. Failures are logged and not rethrown, so the
            // method returns normally either way.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateCmcSettings(cmcSettings);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to update CMC settings.", ex, this);
            }
        }

        /// <summary>
        /// Gets the CMC settings
        /// </summary>
        /// <returns>CMC settings</returns>
        public CmcSettings GetCmcSettings()
        {
            // Null means either nothing was stored or a failure was logged.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetCmcSettings();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get CMC settings.", ex, this);
            }

            return null;
        }

        #endregion Cmc Settings

        #region Customer
        /// <summary>
        /// Opens a unit of work with true and never calls SaveChanges; the clearing is done
        /// entirely inside Results.ClearEncryptionKeyCache. Errors are logged and not rethrown.
        /// </summary>
        public void ClearEncryptionKeyCache()
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    uow.Results.ClearEncryptionKeyCache();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to clear encryption key cache", ex, this);
            }
        }

        /// <summary>
        /// Needs the stored key to write the name. If no key exists, the thrown exception is logged
        /// and not rethrown, SaveChanges is never reached, and the caller sees a normal return.
        /// </summary>
        public void UpdateCustomer(string entityId, string customerName)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    EncryptionKey customerEncryptionKey = uow.Results.GetCustomerEncryptionKey(entityId);

                    if (customerEncryptionKey == null)
                    {
                        Logger.Error($"Did not find customer encryption key when updating customer info for customer {entityId}", this);
                        throw new Exception("Did not find customer encryption key");
                    }

                    uow.Results.UpdateCustomer(entityId, customerName, customerEncryptionKey);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to update customer", ex, this);
            }
        }

        /// <summary>
        /// Logs the entity and reason on failure, then rethrows.
        /// </summary>
        public void UpdateLastFailedConfigBackupReason(string entityId, FailedConfigBackupReason reason)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateLastFailedConfigBackupReason(entityId, reason);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to update last configuration backup reason for entity {entityId} with reason {reason}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Stores the time together with the reason in one Results call and one save. It rethrows
        /// after logging.
        /// </summary>
        public void UpdateLastFailedConfigBackupTime(string entityId, DateTime lastConfigBackupTime, FailedConfigBackupReason reason)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateLastFailedConfigBackupTime(entityId, lastConfigBackupTime, reason);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to update last configuration backup time for entity {entityId} with reason {reason}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// UpdateEncryptedValues runs before UpdateCustomerEncryptionKey, both with the same
        /// password, in one unit of work saved once at the end. A failure in either call skips the
        /// save and is logged without being rethrown.
        /// </summary>
        public void UpdateCustomerEncryptionKey(string entityId, string customerName, string encryptionPassword)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateEncryptedValues(entityId, encryptionPassword);

                    uow.Results.UpdateCustomerEncryptionKey(entityId, customerName, encryptionPassword);

                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to update master encryption key.", ex, this);
            }
        }

        /// <summary>
        /// Rethrows after logging, so a false result always comes from the query itself.
        /// </summary>
        public bool IsAnyConfigBackupFailing()
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.IsAnyConfigBackupFailing();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check if any config backup is failing", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Deletes the customer row, then its backup locations, then its endpoints, all saved by
        /// one SaveChanges. Returns false after a logged failure, or true once the save has run.
        /// </summary>
        public bool DeleteCustomerWithConfig(string entityId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.DeleteCustomer(entityId);
                    uow.Results.DeleteCustomerBackupLocations(entityId);
                    uow.Results.DeleteCustomerEndpoints(entityId);

                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to delete customer.", ex, this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marks the customer, its endpoints and its backup locations as deleted, then deletes its
        /// policies with the default policy first. The progress logs show how far it got before any
        /// failure, and SaveChanges is reached only when every step completes.
        /// </summary>
        public bool MarkAllCustomerConfigDeleted(string entityId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.MarkCustomerDeleted(entityId);

                    Logger.Info($"Marked customer as deleted, marking endpoints", this);
                    uow.Results.MarkAllCustomerEndpointsDeleted(entityId);

                    Logger.Info($"Marked endpoints as deleted, marking backup locations", this);
                    uow.Results.MarkAllCustomerBackupLocationsDeleted(entityId);

                    Logger.Info($"Marked backup locations as deleted, deleting default policy", this);
                    uow.Results.DeleteDefaultPolicyForCustomer(entityId);

                    Logger.Info($"Deleted default policy, deleting rest of policies", this);
                    uow.Results.DeleteAllCustomerPolicies(entityId);

                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to mark customer as deleted.", ex, this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// False covers both "no password set" and a logged failure.
        /// </summary>
        public bool IsCustomerEncryptionPasswordSet(string entityId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.IsCustomerEncryptionPasswordSet(entityId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check for customer encryption password.", ex, this);
            }

            return false;
        }

        /// <summary>
        /// Returns 0 after a logged failure, the same value a stored 0 would give.
        /// </summary>
        public long GetCustomerKcv(string entityId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetCustomerKcv(entityId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get customer key check value.", ex, this);
            }

            return 0;
        }

        /// <summary>
        /// Gets the customer information
        /// </summary>
        /// <param name="entityId">The entity id</param>
        /// <returns>Customer info</returns>
        public CustomerInfo GetCustomerInfo(string entityId)
        {
            // Rethrows after logging, unlike GetCustomerEncryptionKey, which returns null on
            // failure.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetCustomerInfo(entityId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get customer information for entity " + entityId + ".", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Takes no entity filter. It rethrows after logging.
        /// </summary>
        public List<FailedConfigBackupReason> GetFailedConfigBackupReasons()
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetFailedConfigBackupReasons();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to get failed config backup reasons for entities", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Rethrows after logging, so no default DateTime is returned on failure.
        /// </summary>
        public DateTime GetLastFailedConfigBackupTime(string entityId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetLastFailedConfigBackupTime(entityId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to get last failed config backup timer for entity {entityId}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Gets the customer encryption key
        /// </summary>
        /// <param name="entityId">The entity id</param>
        /// <returns>The key</returns>
        public EncryptionKey GetCustomerEncryptionKey(string entityId)
        {
            // Null means either no key is stored or a failure was logged. The write methods in
            // this file do not use this method; they fetch the key inside their own unit of work.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetCustomerEncryptionKey(entityId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get customer encryption key for entity " + entityId + ".", ex, this);
            }

            return null;
        }

        /// <summary>
        /// Lists all customers
        /// </summary>
        /// <returns>All the customers</returns>
        public List<CustomerInfo> ListCustomers()
        {
            // Always passes null and true to Results.ListCustomers. Null is returned after a
            // logged failure.
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.ListCustomers(null, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to list customers.", ex, this);
            }

            return null;
        }

        /// <summary>
        /// Takes no entity filter. It rethrows after logging.
        /// </summary>
        public List<DateTime> GetFailedConfigBackupTimes()
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetFailedConfigBackupTimes();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to get failed config backup times", ex, this);
                throw;
            }
        }
        #endregion

        #region Config Backup

        /// <summary>
        /// success becomes true only after SaveChanges returns, so any exception leaves it false.
        /// </summary>
        public bool UpdateConfigBackupLocation(string backupLocationConnectionString)
        {
            bool success = false;

            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateConfigBackupLocation(backupLocationConnectionString);
                    uow.SaveChanges();
                }

                success = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to update config backup location", ex, this);
            }

            return success;
        }

        #endregion Config Backup

        #region User SSL Cert Info

        /// <summary>
        /// Rethrows after logging.
        /// </summary>
        public void UpdateUserSslCertInfo(UserSslCertInfo userSslCertInfo)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateUserSslCertInfo(userSslCertInfo);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to update user SSL certificatie information.", ex, this);
                throw;
            }
        }
        #endregion

        #region Cloudbacko Link License Information

        /// <summary>
        /// Stores the value that UpgradeToV3 reads through Results.GetLicenseInformation. Failures
        /// are logged and not rethrown.
        /// </summary>
        public void UpdateLicenseInformation(LicenseInformation licenseInformation)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateLicenseInformation(licenseInformation);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save license information.", ex, this);
            }
        }

        /// <summary>
        /// Saves the given id through Results.UpdateMyMspId. Failures are logged and not rethrown.
        /// </summary>
        public void UpdateMyMspId(string customerEntityid)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateMyMspId(customerEntityid);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save my msp id.", ex, this);
            }
        }

        /// <summary>
        /// Null means either no id is stored or a failure was logged.
        /// </summary>
        public string GetMyMspId()
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetMyMspId();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get my msp id.", ex, this);
            }

            return null;
        }

        /// <summary>
        /// Null means either no license information is stored or a failure was logged.
        /// </summary>
        public LicenseInformation GetLicenseInformation()
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetLicenseInformation();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get license information.", ex, this);
            }

            return null;
        }

        /// <summary>
        /// includePassword is passed to the query unchanged. It rethrows after logging.
        /// </summary>
        public UserSslCertInfo GetUserSslCertInfo(bool includePassword)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetUserSslCertInfo(includePassword);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get user SSL certificate information.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Opens its unit of work with false, as the write methods do, but never calls SaveChanges.
        /// Null is returned after a logged failure.
        /// </summary>
        public Dictionary<string, string> ListGeneralTableInfo()
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    return uow.Results.ListGeneralTableInfo();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to list general table info", ex, this);
            }

            return null;
        }

        /// <summary>
        /// The same Results call UpdateBackupLocation uses to clear realm ids, here with a start
        /// time chosen by the caller. It rethrows after logging.
        /// </summary>
        public void UpdateEndpointRealmId(EndpointInfo endpointInfo, DateTime accessPolicyStartTime)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateEndpointRealmId(endpointInfo, accessPolicyStartTime);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to update the endpoint's realm id", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Saves the timestamp for one endpoint, and rethrows after logging with the endpoint id.
        /// </summary>
        public void UpdateEndpointLastBackupTimestamp(string endpointId, DateTime backupVersionTimestamp)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateEndpointLastBackupTimestamp(endpointId, backupVersionTimestamp);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to update latest backup timestamp for endpoint {endpointId}.", ex, this);
                throw;
            }
        }
        #region MyLannoto

        /// <summary>
        /// Example: a customer with five non-deleted endpoints and numEndpointsToLicense 3. Every
        /// endpoint is first set unlicensed, then the first three ids in list order are set
        /// licensed, and one SaveChanges stores both steps. A count of 0 or less makes Take return
        /// nothing, so the customer ends with no licensed endpoints.
        /// </summary>
        public void LicenseCustomerEndpoints(string customerId, int numEndpointsToLicense)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    // Set all to false again since customer might have upgraded from a free NAS key
                    Logger.Info("Setting isLicensed false to all endpoints");
                    // No id list is passed, so this reset is not limited to customerId's
                    // endpoints.
                    uow.Results.UpdateIsLicensedForEndpoints(false);

                    // The second argument is withDeleted false, so deleted endpoints never take a
                    // license slot.
                    List<EndpointInfo> endpoints = uow.Results.ListEndpoints(customerId, false);

                    Logger.Info(string.Format("Listed {0} endpoints", endpoints.Count), this);

                    // Take follows the order the query returns the endpoints in, and that order
                    // decides which endpoints get licensed.
                    List<string> endpointIds = endpoints.Take(numEndpointsToLicense).Select(x => x.Id).ToList();

                    if (endpointIds.Any())
                    {
                        // set isLicensed true
                        uow.Results.UpdateIsLicensedForEndpoints(true, endpointIds);

                        Logger.Info(string.Format("Licensed {0} endpoints", endpointIds.Count), this);
                    }

                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Failed to license {0} endpoints for customer {1}", numEndpointsToLicense, customerId), ex, this);
                throw;
            }
        }

        #endregion MyLannoto

        /// <summary>
        /// A null endpointIds is passed through as is. LicenseCustomerEndpoints and UpgradeToV3 use
        /// the same Results call with no id list. It rethrows after logging.
        /// </summary>
        public void UpdateEndpointIsLicensed(bool isLicensed, List<string> endpointIds = null)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateIsLicensedForEndpoints(isLicensed, endpointIds);

                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to set all endpoints to isLicensed {isLicensed}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Null is returned after a logged failure.
        /// </summary>
        public List<EndpointInfo> GetEndpointsRequiringAccessPolicyDeletion()
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetEndpointsRequiringAccessPolicyDeletion();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to list endpoints requiring access policy deletion.", ex, this);
            }

            return null;
        }
        /// <summary>
        /// A null endpointIds is passed through unchanged, the form UpgradeToV5 also uses. It
        /// rethrows after logging.
        /// </summary>
        public void DisableEndpoints(EndpointDisabledState disableState, List<string> endpointIds = null)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.DisableEndpoints(disableState, endpointIds);

                    uow.SaveChanges();
                }

                // The log line runs after the save and only when specific ids were given.
                if (endpointIds != null)
                {
                    // ToString("G") writes the enum value by name.
                    Logger.Info("Set disabled state " + disableState.ToString("G") + ", to " + string.Join(", ", endpointIds), this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to set all endpoints to isDisabled " + disableState.ToString("G"), ex, this);
                throw;
            }
        }

        /// <summary>
        /// Returns 0 after a logged failure, the same value an empty result gives. Both filters are
        /// passed to the query unchanged.
        /// </summary>
        public int GetEndpointCount(bool filterByLicense = false, string entityId = null)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetEndpointCount(filterByLicense, entityId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get the number of endpoints.", ex, this);
            }

            return 0;
        }

        /// <summary>
        /// Returns 0 after a logged failure, the same value a policy with no endpoints gives.
        /// </summary>
        public int GetPolicyEndpointCount(string entityId, string policyId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetPolicyEndpointCount(entityId, policyId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get number of endpoints in a policy.", ex, this);
            }

            return 0;
        }

        /// <summary>
        /// Rethrows after logging, so false always comes from the query.
        /// </summary>
        public bool IsAnyEndpointBackupStale()
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.IsAnyEndpointBackupStale();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check for stale endpoint backups.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Returns false after a logged failure, or true once SaveChanges has run.
        /// </summary>
        public bool DeleteEndpoint(string endpointId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.DeleteEndpoint(endpointId);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to delete endpoint with id " + endpointId + ".", ex, this);
                return false;
            }

            return true;
        }
 
        /// <summary>
        /// Adds and saves the endpoint. Returns false after a logged failure, or true once the save
        /// has run.
        /// </summary>
        public bool AddEndpoint(EndpointInfo endpointInfo)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.AddEndpoint(endpointInfo);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to add endpoint.", ex, this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false after a logged failure, or true once SaveChanges has run.
        /// </summary>
        public bool MarkEndpointDeleted(string endpointId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.MarkEndpointDeleted(endpointId);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to mark endpoint deleted with id " + endpointId + ".", ex, this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Calls Results.UpdateReplaceEndpointId with both ids in the order given. Returns false
        /// after a logged failure.
        /// </summary>
        public bool UpdateReplacedEndpointId(string endpointId, string replacedEndpointId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateReplaceEndpointId(endpointId, replacedEndpointId);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to update endpoint {endpointId}'s replaced endpoint id with {replacedEndpointId}", ex, this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves the new start time for one endpoint. Returns false after a logged failure, or true
        /// once the save has run.
        /// </summary>
        public bool UpdateEndpointAccessPolicyTime(string endpointId, DateTime accessPolicyStartTime)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateEndpointAccessPolicyTime(endpointId, accessPolicyStartTime);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to update endpoint {endpointId}'s access policy start time.", ex, this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves the time the endpoint was flagged. GetEndpointRegenerateSasTokens reads this value
        /// back.
        /// </summary>
        public bool UpdateEndpointRegenerateSasTokens(string endpointId, DateTime sasGenerationFlaggedTime)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateEndpointRegenerateSasTokens(endpointId, sasGenerationFlaggedTime);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to update endpoint {endpointId} regenerate SAS tokens.", ex, this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false after a logged failure, or true once SaveChanges has run.
        /// </summary>
        public bool UpdateEndpointDisconnectTime(string endpointId, DateTime disconnectedTime)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateEndpointDisconnectTime(endpointId, disconnectedTime);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to update endpoint {endpointId} with disconnected time {disconnectedTime}", ex, this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rethrows after logging, so no default DateTime is returned on failure.
        /// </summary>
        public DateTime GetLastAccessPolicyExtended(string endpointId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetLastAccessPolicyExtended(endpointId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to get endpoint {endpointId}'s last access policy extended time.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Returns the stored time through Results.GetEndpointRegenerateSasTokens, and rethrows
        /// after logging.
        /// </summary>
        public DateTime GetEndpointRegenerateSasTokens(string endpointId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetEndpointRegenerateSasTokens(endpointId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to get if endpoint {endpointId} requires SAS token regeneration.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// An empty id gives null before Open runs. Failures are logged at Fatal level and
        /// rethrown.
        /// </summary>
        public EndpointInfo GetEndpointInfo(string endpointId, bool includeDeleted)
        {
            try
            {
                if (String.IsNullOrEmpty(endpointId))
                {
                    return null;
                }

                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetEndpointInfo(endpointId, includeDeleted);
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Failed to get endpoint info for endpoint id {endpointId} with include deleted {includeDeleted}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// An empty id gives null before any database work. Failures are logged at Fatal level and
        /// rethrown.
        /// </summary>
        public EndpointInfo GetReplacedEndpointIfExists(string endpointId)
        {
            try
            {
                if (String.IsNullOrEmpty(endpointId))
                {
                    return null;
                }

                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetReplacedEndpointIfExists(endpointId);
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal("Failed to check if endpoint with id " + endpointId + " was replaced ", ex, this);
                throw;
            }
        }

        /// <summary>
        /// A null expireTime is passed to the query unchanged. It rethrows after logging.
        /// </summary>
        public IList<EndpointInfo> ListExpiringEndpointSasPolicies(DateTime? expireTime)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.ListExpiringEndpointSasPolicies(expireTime);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to list endpoints with expiring policies.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// UpdateBackupLocation runs the same query inside its own unit of work; this method opens
        /// a separate one, and it rethrows after logging.
        /// </summary>
        public IList<EndpointInfo> ListEndpointsWithPolicy(string policyId, string entityId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.ListEndpointsWithPolicy(policyId, entityId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get endpoints with policy: " + policyId + ".", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Both arguments are passed through, and withDeleted defaults to false. Null is returned
        /// after a logged failure.
        /// </summary>
        public List<EndpointInfo> ListEndpoints(string entityId = null, bool withDeleted = false)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.ListEndpoints(entityId, withDeleted);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to list endpoints.", ex, this);
            }

            return null;
        }

        #endregion Config Backup

        #region Group Labels

        /// <summary>
        /// Saves the label in one unit of work, and rethrows after logging.
        /// </summary>
        public void UpdateGroupLabel(GroupLabel groupLabel)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.UpdateGroupLabel(groupLabel);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to update group label.", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Deletes the label for the given entity and saves, then rethrows after logging on
        /// failure.
        /// </summary>
        public void DeleteGroupLabel(string groupLabelId, string entityId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(false))
                {
                    uow.Results.DeleteGroupLabel(groupLabelId, entityId);
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to delete group label with group label id " + groupLabelId + ".", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Has no try/catch, unlike the other group label methods, so exceptions reach the caller
        /// without being logged.
        /// </summary>
        public void UpdateEndpointGroupLabel(string endpointId, string entityId, GroupLabel groupLabel)
        {
            if (database == null)
            {
                Open();
            }

            using (instanceLock.Read())
            using (IBaseContext<IConfigUow> ctx = GetDbContext())
            using (IConfigUow uow = ctx.CreateUnitOfWork(false))
            {
                uow.Results.UpdateEndpointGroupLabel(endpointId, entityId, groupLabel);
                uow.SaveChanges();
            }
        }

        /// <summary>
        /// Rethrows after logging, so a null result comes from the query itself.
        /// </summary>
        public GroupLabel GetGroupLabel(string groupLabelId, string entityId)
        {
            try
            {
                if (database == null)
                {
                    Open();
                }

                using (instanceLock.Read())
                using (IBaseContext<IConfigUow> ctx = GetDbContext())
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    return uow.Results.GetGroupLabel(groupLabelId, entityId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get group label with id " + groupLabelId + ".", ex, this);
                throw;
            }
        }
        #endregion
    }
}
