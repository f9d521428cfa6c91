using System;
using System.Collections.Generic;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Encryption;
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup.Providers.Manager.KeyVault.Interfaces
{
    /// <summary>
    /// Key Vault provider interface.
    /// </summary>
    public interface IKeyVaultProvider
    {
        /// <summary>
        /// DBContext
        /// </summary>
        IBaseContext<IKeyVaultUow> DbContext { get; }
    }

    /// <summary>
    /// Unit of work
    /// </summary>
    public interface IKeyVaultUow : IBaseUow, IDisposable
    {
        /// <summary>
        /// Key vault
        /// </summary>
        IKeyVault KeyVault { get; }
    }

    /// <summary>
    /// Key vault interface.
    /// </summary>
    public interface IKeyVault
    {
        /// <summary>
        /// Insert BackupLocation Realm
        /// </summary>
        /// <param name="backuplocationId"></param>
        /// <param name="customerId"></param>
        /// <param name="realmId"></param>
        void InsertBackupLocationRealm(string backuplocationId, string customerId, Guid realmId);

        /// <summary>
        /// Check for BackupLocation Realm existence
        /// </summary>
        /// <param name="backupLocationId"></param>
        /// <param name="realmId"></param>
        /// <returns></returns>
        bool RealmExistsInBackupLocation(string backupLocationId, Guid realmId);

        /// <summary>
        /// Delete BackupLocation Realm
        /// </summary>
        /// <param name="backupLocationId"></param>
        /// <param name="realmId"></param>
        void DeleteBackupLocationRealm(string backupLocationId, Guid realmId);

        /// <summary>
        /// Get BackupLocation info for a Realm
        /// </summary>
        /// <param name="realmId"></param>
        /// <returns></returns>
        (string backuplocationId, string customerId) GetRealmBackupLocationInfo(Guid realmId);

        /// <summary>
        /// Get BackupLocation Realms
        /// </summary>
        /// <param name="backupLocationId"></param>
        /// <param name="entityId"></param>
        /// <returns></returns>
        IEnumerable<Guid> GetBackupLocationRealms(string backupLocationId, string entityId);

        /// <summary>
        /// Insert Endpoint Realm
        /// </summary>
        /// <param name="endpointId"></param>
        /// <param name="realmId"></param>
        void InsertEndpointRealm(string endpointId, Guid realmId);

        /// <summary>
        /// Check for Endpoint Realm existence
        /// </summary>
        /// <param name="endpointId"></param>
        /// <param name="realmId"></param>
        /// <returns></returns>
        bool EndpointExistsInRealm(string endpointId, Guid realmId);

        /// <summary>
        /// Delete Endpoint Realm
        /// </summary>
        /// <param name="endpointId"></param>
        /// <param name="realmId"></param>
        void DeleteEndpointRealm(string endpointId, Guid realmId);

        /// <summary>
        /// Delete all Realm Endpoints.
        /// </summary>
        /// <param name="realmId"></param>
        void DeleteAllEndpointsInRealm(Guid realmId);

        /// <summary>
        /// Get Endpoint Realms
        /// </summary>
        /// <param name="endpointId"></param>
        /// <returns></returns>
        IEnumerable<Guid> GetEndpointRealms(string endpointId);

        /// <summary>
        /// Return id's of all endpoints that belong to current realm (DON'T include the endpoint calling).
        /// </summary>
        /// <param name="realmId">Realm to return endpoints from</param>
        IEnumerable<string> GetAllEndpointsInRealm(Guid realmId);

        /// <summary>
        /// Check for Encryption Key existence
        /// </summary>
        /// <param name="keyGroupId"></param>
        /// <param name="encryptionKey"></param>
        /// <param name="configEncryptionKey"></param>
        bool EncryptionKeyExists(string keyGroupId, string encryptionKey, EncryptionKey configEncryptionKey);

        /// <summary>
        /// Insert Encryption Key
        /// </summary>
        /// <param name="keyGroupId"></param>
        /// <param name="encryptionKey"></param>
        /// <param name="kcv"></param>
        /// <param name="configEncryptionKey"></param>
        void InsertEncryptionKey(string keyGroupId, string encryptionKey, long kcv, EncryptionKey configEncryptionKey);

        /// <summary>
        /// Delete Encryption Key for Realm
        /// </summary>
        /// <param name="keyGroupId"></param>
        /// <param name="encryptionKey"></param>
        /// <param name="configEncryptionKey"></param>
        void DeleteEncryptionKey(string keyGroupId, string encryptionKey, EncryptionKey configEncryptionKey);

        /// <summary>
        /// Delete all encryption keys for a keyGroup
        /// </summary>
        /// <param name="keyGroupId"></param>
        void DeleteAllEncryptionKeysForGroup(string keyGroupId);

        /// <summary>
        /// Updates all IKeyVault encrypted values for a KeyGroup
        /// </summary>
        /// <param name="entityId"></param>
        /// <param name="oldCustomerEncryptionKey"></param>
        /// <param name="newCustomerEncryptionPassword"></param>
        void UpdateEncryptedValues(string entityId, EncryptionKey oldCustomerEncryptionKey, string newCustomerEncryptionPassword);

        /// <summary>
        /// Get Encryption Key by kcv
        /// </summary>
        /// <param name="kcv"></param>
        /// <param name="configEncryptionKey"></param>
        /// <returns></returns>
        string GetEncryptionKey(long kcv, EncryptionKey configEncryptionKey);

        /// <summary>
        /// Get KeyGroup Id from kcv
        /// </summary>
        /// <param name="kcv"></param>
        /// <returns></returns>
        string GetKeyGroupFromKcv(long kcv);

        /// <summary>
        /// Get all keyGroup encryption keys
        /// </summary>
        /// <param name="keyGroupId"></param>
        /// <param name="configEncryptionKey"></param>
        /// <returns></returns>
        IEnumerable<string> GetAllKeyGroupEncryptionKeys(string keyGroupId, EncryptionKey configEncryptionKey);

        /// <summary>
        /// Insert KeyGroup
        /// </summary>
        /// <param name="keyGroupId"></param>
        /// <param name="realmId"></param>
        /// <param name="customerId"></param>
        void InsertKeyGroup(string keyGroupId, Guid realmId, string customerId);

        /// <summary>
        /// Update KeyGroup Realm
        /// </summary>
        /// <param name="keyGroupId"></param>
        /// <param name="prevRealmId"></param>
        /// <param name="realmId"></param>
        /// <param name="customerId"></param>
        void UpdateKeyGroupRealm(string keyGroupId, Guid prevRealmId, Guid realmId, string customerId);

        /// <summary>
        /// Check if KeyGroup exists
        /// </summary>
        /// <param name="keyGroupId"></param>
        /// <param name="realmId"></param>
        /// <returns></returns>
        bool KeyGroupExists(string keyGroupId, Guid realmId);

        /// <summary>
        /// Get Realm KeyGroup
        /// </summary>
        /// <param name="realmId"></param>
        /// <returns></returns>
        string GetRealmKeyGroup(Guid realmId);

        /// <summary>
        /// Get Customer KeyGroups.
        /// </summary>
        /// <param name="entityId"></param>
        /// <returns></returns>
        List<KeyGroup> GetCustomerKeyGroups(string entityId);

        /// <summary>
        /// Delete KeyGroup
        /// </summary>
        /// <param name="realmId"></param>
        void DeleteKeyGroup(Guid realmId);

        /// <summary>
        /// Delete KeyGroup by id
        /// </summary>
        /// <param name="keyGroupId"></param>
        void DeleteKeyGroup(string keyGroupId);

        /// <summary>
        /// Get Customer Realm Ids
        /// </summary>
        /// <param name="customerId"></param>
        /// <returns></returns>
        IEnumerable<Guid> GetCustomerRealms(string customerId);

        /// <summary>
        /// Update new endpoint manager id
        /// </summary>
        /// <param name="endpointManagerId"></param>
        void UpdateEndpointManagerId(Guid endpointManagerId);

        /// <summary>
        /// Save existing endpoint manager id
        /// </summary>
        /// <param name="endpointManagerId"></param>
        void SaveEndpointManagerId(Guid endpointManagerId);

        /// <summary>
        /// Get the endpoint manager id
        /// </summary>
        /// <returns></returns>
        Guid GetEndpointManagerId();

        /// <summary>
        /// Attach a database to connection.
        /// </summary>
        /// <param name="databasePath">path to db</param>
        /// <param name="name">Attached database name</param>
        void AttachDatabase(string databasePath, string name);

        /// <summary>
        /// Detach a database from connection.
        /// </summary>
        /// <param name="name">Attached database name</param>
        void DetachDatabase(string name);

        /// <summary>
        /// Imports the config backup into a specified key vault
        /// </summary>
        /// <param name="configBackup"></param>
        /// <param name="configDbAttachName"></param>
        /// <param name="configEncryptionKey"></param>
        /// <param name="encryptedPassword"></param>
        void ImportConfig(ConfigBackup configBackup, string configDbAttachName, EncryptionKey configEncryptionKey, string encryptedPassword);

        /// <summary>
        /// Return all encryption keys that belong to a given realm
        /// </summary>
        /// <param name="realmId"></param>
        /// <param name="configEncryptionKey"></param>
        IEnumerable<string> GetRealmEncryptionKeys(Guid realmId, EncryptionKey configEncryptionKey);

        /// <summary>
        /// Get all endpoints associated with customer
        /// </summary>
        /// <param name="customerId"></param>
        IEnumerable<string> GetCustomerEndpoints(string customerId);

        /// <summary>
        /// Returns a list of every customer with at least one realm in a given backup location
        /// </summary>
        /// <param name="backupLocationId"></param>
        IEnumerable<string> GetBackupLocationCustomers(string backupLocationId);

        /// <summary>
        /// Return all endpoints for a given backup location
        /// </summary>
        /// <param name="backupLocationId"></param>
        /// <param name="endpointId">Endpoint to exclude from the return list</param>
        /// <returns></returns>
        IEnumerable<Guid> GetAllEndpointRealmsInBackupLocation(string backupLocationId, string endpointId);

        /// <summary>
        /// If errored repo provider being used then ensures that encryption keys match the key being used
        /// (Even though customer encryption passwords may not be in errored repo provider)
        /// </summary>
        void SanitiseEncryptionKeysForErrorProvider();
    }
}
