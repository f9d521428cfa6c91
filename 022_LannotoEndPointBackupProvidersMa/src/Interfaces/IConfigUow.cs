/*
 * Declares the unit-of-work contract for configuration data. IConfigUow adds a Results accessor on
 * top of IBaseUow and IDisposable, and IResults lists the deletes, updates, reads, counts and
 * listings callers perform through it. As interfaces, they carry no behaviour: what a null
 * argument or an absent record yields is up to each implementing class. RepositoryProvider is
 * typed over IConfigUow, which ties its DbContext to this contract.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Encryption;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;

namespace Lannoto.EndPointBackup.Providers.Manager.Config.Interfaces
{
    /// <summary>
    /// Because it extends IDisposable, a unit of work can be scoped with a using statement. Results
    /// is the only member it adds.
    /// </summary>
    public interface IConfigUow : IBaseUow, IDisposable
    {
        /// <summary>
        /// This property is get-only, so callers cannot replace the IResults instance through this
        /// interface.
        /// </summary>
        IResults Results { get; }
    }

    public interface IResults
    {
        // delete-related
        void DeleteEndpoint(string endpointId);

        void DeletePolicy(string entityId, string policyId);

        void DeleteBackupLocation(string entityId, string backupLocationId);

        // update-related
        void UpdateEndpoint(EndpointInfo endpointInfo);

        void MarkEndpointDeleted(string endpointId);

        void AddEndpoint(EndpointInfo endpointInfo);

        /// <summary>
        /// endpointIds defaults to null, so omitting it and passing null explicitly reach the
        /// implementation the same way.
        /// </summary>
        void UpdateIsLicensedForEndpoints(bool isLicensed, List<string> endpointIds = null);

        /// <summary>
        /// Same optional null list as UpdateIsLicensedForEndpoints, combined with an
        /// EndpointDisabledState instead of a bool.
        /// </summary>
        void DisableEndpoints(EndpointDisabledState disableState, List<string> endpointIds = null);

        void UpdateEndpointRealmId(EndpointInfo endpointInfo, DateTime accessPolicyStartTime);

        List<EndpointInfo> GetEndpointsRequiringAccessPolicyDeletion();

        void UpdateEndpointRegenerateSasTokens(string endpointId, DateTime regenerationNeededTime);

        /// <summary>
        /// This returns a non-nullable DateTime, so an implementation cannot report a missing value
        /// as null and must return some DateTime instead.
        /// </summary>
        DateTime GetEndpointRegenerateSasTokens(string endpointId);

        DateTime GetLastAccessPolicyExtended(string endpointId);

        void UpdateReplaceEndpointId(string endpointId, string replacedEndpointId);

        void UpdateEndpointAccessPolicyTime(string endpointId, DateTime accessPolicyStartTime);

        void UpdateEndpointDisconnectTime(string endpointId, DateTime endpointDisconnectTime);

        EndpointInfo GetReplacedEndpointIfExists(string endpointId);

        void ClearEncryptionKeyCache();

        void MigrateToCustomerEncryptionKeys();

        void UpdateConfigBackupLocation(string backupLocationId);

        void SetDefaultPolicy(string customerId, string policyId);

        void UpdateUserSslCertInfo(UserSslCertInfo userSslCertInfo);

        List<DateTime> GetFailedConfigBackupTimes();

        DateTime GetLastFailedConfigBackupTime(string customerId);

        List<FailedConfigBackupReason> GetFailedConfigBackupReasons();

        void UpdateLastFailedConfigBackupReason(string customerId, FailedConfigBackupReason reason);

        void UpdateLastFailedConfigBackupTime(string customerId, DateTime lastConfigBackupTime, FailedConfigBackupReason reason);

        /// <summary>
        /// columnNames is a list, so one call can name several columns. value is typed dynamic, so
        /// any type compiles at the call site.
        /// </summary>
        void UpdateColumnValue(string tableName, List<FieldProperty> columnNames, dynamic value);

        void UpdateEncryptedValues(string entityId, string newEncryptionPassword);

        void UpdateAgentPasswordHashData(string agentId, string passwordHashData);

        /// <summary>
        /// Like UpdateMyMspId, UpdateLicenseInformation, GetMyMspId, GetCmcSettings and
        /// GetLicenseInformation, this takes an optional EncryptionKey that defaults to null.
        /// </summary>
        void UpdateCmcSettings(CmcSettings cmcSettings, EncryptionKey encryptionKey = null);

        void UpdateEndpointPolicyAndRealm(string endpointId, string policyId, Guid realmId);

        void UpdateCustomerEncryptionKey(string entityId, string customerName, string newEncryptionPassword);

        /// <summary>
        /// This overload takes an EncryptionKey object plus an optional keepDeleted flag. A call
        /// whose third argument is a string binds to the overload below instead.
        /// </summary>
        void UpdateCustomer(string entityId, string customerName, EncryptionKey encryptionKey, bool keepDeleted = false);

        /// <summary>
        /// This overload takes a plain password string and has no keepDeleted parameter.
        /// </summary>
        void UpdateCustomer(string entityId, string customerName, string encryptionPassword);

        void MarkAllCustomerEndpointsDeleted(string entityId);

        void MarkAllCustomerBackupLocationsDeleted(string entityId);

        void MarkCustomerDeleted(string entityId);

        void DeleteAllCustomerPolicies(string entityId);

        void DeleteDefaultPolicyForCustomer(string entityId);

        void DeleteCustomer(string entityId);

        void DeleteCustomerBackupLocations(string entityId);

        void DeleteCustomerEndpoints(string entityId);

        void UpdateGroupLabel(GroupLabel groupLabel);

        void DeleteGroupLabel(string groupLabelId, string entityId);

        void UpdateDatabaseVersion(ConfigDbVersions configDbVersion);

        void UpdateMyMspId(string customerEntityId, EncryptionKey encryptionKey = null);

        void UpdateEndpointGroupLabel(string endpointId, string entityId, GroupLabel groupLabel);

        void UpdateEndpointGroupLabelId(string endpointId, string entityId, string groupLabelId);

        void UpdateEndpointLastBackupTimestamp(string endpointId, DateTime backupVersionTimestamp);

        void UpdateLicenseInformation(LicenseInformation licenseInformation, EncryptionKey encryptionKey = null);

        bool IsAnyEndpointBackupStale();

        bool IsAnyConfigBackupFailing();

        bool IsCustomerEncryptionPasswordSet(string entityId);

        int GetPolicyCount(string entityId = null);

        /// <summary>
        /// Both parameters are optional, so GetEndpointCount() is the same call as
        /// GetEndpointCount(false, null).
        /// </summary>
        int GetEndpointCount(bool filterByLicensed = false, string entityId = null);

        int GetPolicyEndpointCount(string entityId, string policyId);

        int UpdatePoliciesBackupLocationId(string previousBackupLocationId, string newBackupLocationId, string entityId);

        /// <summary>
        /// The result is a long, while the other counts in this interface are int.
        /// </summary>
        long GetCustomerKcv(string entityId);

        // get-related
        string GetConfigBackupLocation();

        string GetDefaultPolicyId(string entityId);

        string GetMyMspId(EncryptionKey encryptionKey = null);

        string UpdatePolicy(EndpointPolicy endpointPolicy, EncryptionKey encryptionKey);

        /// <summary>
        /// Because changedBackupLocationId is an out parameter, every implementation must assign it
        /// before returning, and callers must supply a variable for it.
        /// </summary>
        string UpdateBackupLocation(AzureBackupLocation azureBackupLocation, EncryptionKey encryptionKey, out bool changedBackupLocationId, bool keepDeleted = false);

        /// <summary>
        /// This returns the same ConfigDbVersions enum that UpdateDatabaseVersion accepts.
        /// </summary>
        ConfigDbVersions GetDatabaseVersion();

        CustomerInfo GetCustomerInfo(string entityId);

        UserSslCertInfo GetUserSslCertInfo(bool includePassword);

        /// <summary>
        /// includeDeleted has no default, so every caller must choose it explicitly.
        /// </summary>
        EndpointInfo GetEndpointInfo(string endpointId, bool includeDeleted);

        CmcSettings GetCmcSettings(EncryptionKey encryptionKey = null);

        EndpointInfo GetRestorableEndpointInfo(string endpointId);

        EndpointPolicy GetPolicy(string entityId, string policyId);

        LicenseInformation GetLicenseInformation(EncryptionKey encryptionKey = null);

        EncryptionKey GetCustomerEncryptionKey(string entityId);

        GroupLabel GetGroupLabel(string groupLabelId, string entityId);

        AzureBackupLocation GetBackupLocation(string entityId, string backupLocationId, bool includeConnectionStrings);

        BackupLocationState GetBackupLocationState(string newBackupLocationId, string entityId);

        // list-related

        List<EndpointInfo> ListEndpoints(string entityId, bool withDeleted = false);

        List<CustomerInfo> ListCustomers(EncryptionKey encryptionKey, bool withDeleted);

        List<EndpointInfo> ListRestorableEndpoints(string entityId = null);

        /// <summary>
        /// Every parameter after entityId is optional. A caller that wants only backupLocationId
        /// must use a named argument or pass nulls for the earlier ones.
        /// </summary>
        List<EndpointPolicy> ListPolicies(string entityId, EncryptionKey encryptionKey = null, string policyId = null, string backupLocationId = null);

        List<AzureBackupLocation> ListBackupLocations(string entityId, EncryptionKey encryptionKey, bool withDeleted);

        /// <summary>
        /// Unlike most listings here, this method and the next return IList rather than List.
        /// </summary>
        IList<EndpointInfo> ListEndpointsWithPolicy(string policyId, string entityId);

        /// <summary>
        /// accessPolicyTime is a nullable DateTime, so null is a legal argument that
        /// implementations must accept.
        /// </summary>
        IList<EndpointInfo> ListExpiringEndpointSasPolicies(DateTime? accessPolicyTime);

        /// <summary>
        /// The result maps string keys to string values, so callers must convert any numeric or
        /// date entries themselves.
        /// </summary>
        Dictionary<string, string> ListGeneralTableInfo();

    }
}
