/*
 * Gives the offsite server service layer one place to read and change user accounts, their primary
 * and replication backup locations, replication host links, credentials and a few global settings,
 * and to query the agent's local drives and folders. Each public method that touches configuration
 * opens its own unit of work from the provider factory's config provider, read-only for queries
 * and writable for changes, and most writes commit with SaveChanges and then ask the job manager
 * to refresh worker details. CreateAccount either builds a new account or reactivates an inactive
 * one by reusing its stored ids and passing the brief to the private UpdateAccount overload inside
 * the same unit of work. Passwords from the management side arrive as base64 ciphertext and are
 * decrypted with a key loaded from the profile folder's PKI path. Failures are traced through the
 * default logger and then either rethrown or turned into a false result, depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Helpers;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using static Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums;
using Lannoto.Providers.Config.Backup.TaskParams;
using Lannoto.Providers.OffsiteServer.Config;
using Lannoto.Resources.Strings;
using Lannoto.Services.OffsiteServer.Library.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto.PublicApi.OffsiteServer;
using Global = Lannoto.Contracts.Data.Config.Global;

namespace Lannoto.Services.OffsiteServer.Library.Helpers
{
    /// <summary>
    /// Thin coordinator over IOffsiteServerProviderFactory: every repository, logger, job manager
    /// and environment call goes through the single injected factory, so the class itself keeps no
    /// per-call state.
    /// </summary>
    public class AosServiceHelper : IAosServiceHelper
    {
        /// <summary>
        /// The only source of collaborators; set once in the constructor and never reassigned.
        /// </summary>
        private IOffsiteServerProviderFactory providerFactory;
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();

        public AosServiceHelper(IOffsiteServerProviderFactory providerFactory)
        {
            // Rejecting null here means every later member can dereference providerFactory without
            // checking.
            if (providerFactory == null)
            {
                throw new ArgumentNullException(nameof(providerFactory));
            }

            this.providerFactory = providerFactory;
        }

        public List<LocalBackupLocation> GetDriveList()
        {
            // Delegates directly to the agent environment provider; no config database access is
            // involved.
            return providerFactory.AgentEnvironmentProvider.GetLocalLocationList();
        }

        public List<LannotoDirectoryInfo> ListDirectory(string pathLocation)
        {
            return providerFactory.AgentEnvironmentProvider.GetSubDirectories(pathLocation, true);
        }

        /// <summary>
        /// Builds one brief per stored account in a single read-only unit of work, combining the
        /// account with its primary location, its replication location (returned through the out
        /// argument) and its host links. Exceptions are not caught here and reach the caller
        /// unchanged.
        /// </summary>
        public List<AccountBrief> GetUserAccountList()
        {
            var accountBriefList = new List<AccountBrief>();
            using (IConfigUow uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: true))
            {
                // Materialises the accounts first so the per-account location and host-link
                // lookups in the loop run against a fixed list.
                var userAccounts = uow.UserAccounts.Get().ToList();
                foreach (var account in userAccounts)
                {
                    BackupLocation backupLocation = uow.UserAccountLocations.GetBackupLocation(account.ID, out BackupLocation replicationBackupLocation);

                    var accountHostLinks = uow.AccountHostLinks.GetByAccountId(account.ID);
                    accountBriefList.Add(account.MapAccount(backupLocation, replicationBackupLocation, accountHostLinks));
                }
            }

            return accountBriefList;
        }

        /// <summary>
        /// Same mapping as the list method but for one id; any failure, including a lookup that
        /// yields no account, is traced and rethrown rather than returning null.
        /// </summary>
        public AccountBrief GetAccountById(string userId)
        {
            AccountBrief accountBrief = null;
            try
            {
                using (var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: true))
                {
                    var account = uow.UserAccounts.Get(userId);
                    BackupLocation backupLocation =
                        uow.UserAccountLocations.GetBackupLocation(account.ID, out BackupLocation replicationBackupLocation);
                    var accountHostLinks = uow.AccountHostLinks.GetByAccountId(account.ID);
                    accountBrief = account.MapAccount(backupLocation, replicationBackupLocation,
                        accountHostLinks);
                }

                return accountBrief;
            }
            catch (Exception ex)
            {
                providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name,
                    $"Failed to Get account.", ex);
                throw;
            }
        }

        /// <summary>
        /// Only the primary location is mapped, because this GetBackupLocation overload has no
        /// replication out argument. The account is loaded first and its stored ID is used for the
        /// lookup.
        /// </summary>
        public BackupLocationBrief GetBackupLocationByAccountId(string accountId)
        {
            BackupLocationBrief backupLocationBrief = null;
            try
            {
                using (var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: true))
                {
                    var account = uow.UserAccounts.Get(accountId);
                    backupLocationBrief = uow.UserAccountLocations.GetBackupLocation(account.ID).MapLocation();
                }

                return backupLocationBrief;
            }
            catch (Exception ex)
            {
                providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name,
                    $"Failed to Get BackupLocation.", ex);
                throw;
            }
        }

        /// <summary>
        /// Soft delete: the account is marked inactive, not removed, so a later CreateAccount with
        /// the same username takes the reactivation path. Replication and verification cleanup run
        /// only after the config change is committed; an exception at any step returns false, and
        /// steps already done stay done.
        /// </summary>
        public bool DeleteAccountById(string accountId)
        {
            try
            {
                BackupLocation backupLocation;
                using (var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: false))
                {
                    // The location must be read before the account is deactivated, because its ID
                    // is needed after the unit of work is disposed.
                    backupLocation = uow.UserAccountLocations.GetBackupLocation(accountId);

                    uow.UserAccounts.SetAccountInActive(accountId);
                    uow.SaveChanges();
                }

                providerFactory.ReplicationSummaryProvider.DeleteReplication(accountId);
                // If the account had no primary location, the null-conditional passes null as the
                // location id.
                providerFactory.DataVerificationDatabaseProvider.DeleteBackupLocationVerificationStatus(backupLocation?.ID);
                providerFactory.JobManager.UpdateWorkerDetails();
                return true;
            }
            catch (Exception ex)
            {
                this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return false;
            }
        }

        /// <summary>
        /// When deleteInActive is set, the account stored under the same username is permanently
        /// removed first in the same unit of work, so the removal and the update are committed by
        /// the one SaveChanges inside the private overload. Returns false on failure instead of
        /// throwing.
        /// </summary>
        public bool UpdateAccount(AccountBrief account, bool deleteInActive = false)
        {
            try
            {
                using (var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: false))
                {
                    if (deleteInActive)
                    {
                        var userAccount = uow.UserAccounts.GetByUsername(account.Username);
                        uow.UserAccounts.PermanentDelete(userAccount.ID);
                    }

                    return this.UpdateAccount(uow, account);
                }
            }
            catch (Exception ex)
            {
                this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return false;
            }
        }

        /// <summary>
        /// Applies a brief to an already open unit of work and commits it. The primary and the
        /// replication location each follow three cases. A null location in the brief with one
        /// stored deletes and unlinks it. An empty Id means the location type changed, so any old
        /// one is deleted and a new one is created and linked. A filled Id updates the stored
        /// location in place. Host links are always replaced wholesale. Returns false on any
        /// exception without rethrowing, so callers must check the result.
        /// </summary>
        private bool UpdateAccount(IConfigUow uow, AccountBrief account, bool updatePassword = false)
        {
            try
            {
                var dataAccount = account.MapAccount();
                uow.UserAccounts.UpdateAccountDetails(dataAccount);

                // Credentials are mapped from the brief but only written when updatePassword is
                // set, which CreateAccount's reactivation path does.
                var credentials = account.MapCredentails();
                if (updatePassword)
                {
                    this.providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name,
                        "Updating Password for User Id: " + account.Id);
                    uow.UserAccounts.ChangePassword(credentials);
                }

                BackupLocation replicationBackupLocation;
                var accountLocation = uow.UserAccountLocations.GetBackupLocation(account.Id, out replicationBackupLocation);

                if (account.BackupLocation == null && accountLocation != null)
                {
                    //remove the previous BackupLocation
                    uow.BackupLocations.Delete(accountLocation.ID);
                    // The primary link is cleared by passing an empty string as the new location
                    // id.
                    uow.UserAccountLocations.ChangeBackupLocationFromUserAccount(dataAccount.ID, "");
                }
                else if (account.BackupLocation != null && string.IsNullOrEmpty(account.BackupLocation.Id))
                {
                    //Then the type of Backup location has been changed, just remove old one and create a new one
                    if (accountLocation != null)
                    {
                        providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name,
                            "Backup Location Type for user has changed. Deleting ID " + accountLocation.ID);
                        uow.BackupLocations.Delete(accountLocation.ID);
                    }

                    // Create returns the new location's id, which is both linked to the account
                    // and written to the trace.
                    var saveLocation = uow.BackupLocations.Create(account.BackupLocation.MapLocation());
                    uow.UserAccountLocations.ChangeBackupLocationFromUserAccount(dataAccount.ID, saveLocation);
                    providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name,
                        "New Backup Location ID " + saveLocation + " saved and linked");
                }
                else if (account.BackupLocation != null)
                {
                    // The brief carries the stored Id, so the existing record is updated rather
                    // than replaced.
                    uow.BackupLocations.Update(account.BackupLocation.MapLocation());
                }

                // Same three-way handling as the primary location, applied to the replication
                // location; here the link is cleared with a null id.
                if (account.ReplicationBackupLocation == null && replicationBackupLocation != null)
                {
                    //remove the previous BackupLocation
                    uow.BackupLocations.Delete(replicationBackupLocation.ID);
                    uow.UserAccountLocations.ChangeReplicationBackupLocationFromUserAccount(dataAccount.ID,
                        newReplicationBackupLocationId: null);
                }
                else if (account.ReplicationBackupLocation != null &&
                         string.IsNullOrEmpty(account.ReplicationBackupLocation.Id))
                {
                    //Then the type of Backup location has been changed, just remove old one and create a new one
                    if (replicationBackupLocation != null)
                    {
                        providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name,
                            "Replication Backup Location Type for user has changed. Deleting ID " + replicationBackupLocation.ID);
                        uow.BackupLocations.Delete(replicationBackupLocation.ID);
                    }

                    var saveLocation = uow.BackupLocations.Create(account.ReplicationBackupLocation.MapLocation());
                    uow.UserAccountLocations.ChangeReplicationBackupLocationFromUserAccount(dataAccount.ID, saveLocation);
                    providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name,
                        "New Backup Location ID " + saveLocation + " saved and linked");
                }
                else if (account.ReplicationBackupLocation != null)
                {
                    uow.BackupLocations.Update(account.ReplicationBackupLocation.MapLocation());
                }

                // Every existing host link and the backup location it points to are deleted before
                // the brief's links are recreated. A brief with a null ReplicationLinks list
                // therefore leaves the account with no host links.
                var replicationHostLinks = uow.AccountHostLinks.GetByAccountId(dataAccount.ID);
                if (replicationHostLinks != null)
                {
                    foreach (var accountHotLink in replicationHostLinks)
                    {
                        uow.BackupLocations.Delete(accountHotLink.BackupLocationFk);
                        uow.AccountHostLinks.UnLink(accountHotLink.Id);
                    }
                }

                if (account.ReplicationLinks != null)
                {
                    foreach (var replicationHost in account.ReplicationLinks)
                    {
                        // Each replication host gets its own new backup location; the link refers
                        // to bl.ID as it stands after Create.
                        var bl = replicationHost.BackupLocation.MapLocation();
                        uow.BackupLocations.Create(bl);
                        uow.AccountHostLinks.Link(new AccountHostLink
                        {
                            AccountId = dataAccount.ID,
                            BackupLocationFk = bl.ID,
                            IsDefault = replicationHost.IsDefault,
                            ReplicatonHostId = replicationHost.ReplicationHostId
                        });
                    }
                }

                // Nothing staged above, including a permanent delete from the public overload, is
                // committed unless every step succeeds.
                uow.SaveChanges();
                providerFactory.JobManager.UpdateWorkerDetails();
                return true;
            }
            catch (Exception ex)
            {
                this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return false;
            }
        }

        /// <summary>
        /// Bulk change over all accounts in one commit; the job manager refresh runs only after the
        /// commit succeeds.
        /// </summary>
        public bool SetAllAccountsToUnmanaged()
        {
            try
            {
                using (var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: false))
                {
                    uow.UserAccounts.SetAllAccountsToUnmanaged();
                    uow.SaveChanges();
                }
                providerFactory.JobManager.UpdateWorkerDetails();
                return true;
            }
            catch (Exception ex)
            {
                providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return false;
            }
        }

        /// <summary>
        /// Maps the provider's boolean result and two flags to one enum value. Illegal characters
        /// take precedence: if both flags come back true, the result is ContainsIllegalCharacters.
        /// A false result with neither flag set gives Failed. Exceptions are traced and rethrown.
        /// </summary>
        public CreateNewFolderResult CreateNewFolder(string locationPath, string newFolderName, out string createdFolderName)
        {
            try
            {
                var result = providerFactory.AgentEnvironmentProvider.CreateNewDirectory(locationPath, newFolderName,
                    out createdFolderName,
                    out var folderAlreadyExists, out var containsIllegalCharacters);

                if (result == false)
                {
                    return containsIllegalCharacters
                        ? CreateNewFolderResult.ContainsIllegalCharacters
                        : folderAlreadyExists
                            ? CreateNewFolderResult.DirectoryExists
                            : CreateNewFolderResult.Failed;
                }
                return CreateNewFolderResult.Success;
            }
            catch (Exception ex)
            {
                providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the id of the new or reactivated account. The pair from
        /// IsUsernameUniqueAndActive picks the branch. Key true creates a fresh account. Key false
        /// with Value false reactivates the stored inactive account. Key false with Value true
        /// throws, because the username is already active.
        /// </summary>
        public string CreateAccount(AccountBrief account)
        {
            string accountId = null;
            try
            {
                using (var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: false))
                {
                    var uniqueAndActive = uow.UserAccounts.IsUsernameUniqueAndActive(account.Username);
                    var isUnique = uniqueAndActive.Key;
                    var wasActive = uniqueAndActive.Value;
                    if (isUnique)
                    {
                        var dataAccount = account.MapAccount();
                        // The repository assigns the id that is returned to the caller.
                        accountId = uow.UserAccounts.Create(dataAccount);

                        // Save the initial backup backup location
                        BackupLocation backupLocation = null;
                        // Both locations are optional; a null brief location leaves its id null in
                        // the link call that follows.
                        if (account.BackupLocation != null)
                        {
                            backupLocation = account.BackupLocation.MapLocation();
                            uow.BackupLocations.Create(backupLocation);
                        }

                        // Save the initial replication backup location
                        BackupLocation replicationBackupLocation = null;
                        if (account.ReplicationBackupLocation != null)
                        {
                            replicationBackupLocation = account.ReplicationBackupLocation.MapLocation();
                            uow.BackupLocations.Create(replicationBackupLocation);
                        }

                        // Link the Backup locations to the account
                        uow.UserAccountLocations.LinkBackupLocationToUserAccount(dataAccount.ID, backupLocation?.ID, replicationBackupLocation?.ID);

                        // Create any replication links if provided in the account
                        if (account.ReplicationLinks != null)
                        {
                            foreach (var replicationHost in account.ReplicationLinks)
                            {
                                var bl = replicationHost.BackupLocation.MapLocation();
                                uow.BackupLocations.Create(bl);
                                uow.AccountHostLinks.Link(new AccountHostLink
                                {
                                    AccountId = dataAccount.ID,
                                    BackupLocationFk = bl.ID,
                                    IsDefault = replicationHost.IsDefault,
                                    ReplicatonHostId = replicationHost.ReplicationHostId
                                });
                            }
                        }

                        // Locations, links and the account are committed together before worker
                        // details are refreshed.
                        uow.SaveChanges();
                        providerFactory.JobManager.UpdateWorkerDetails();
                    }
                    else if (!wasActive)
                    {
                        // Reactivation path: the stored account supplies the ids so the update
                        // targets existing records instead of creating duplicates.
                        var existingAccount = uow.UserAccounts.GetByUsername(account.Username);
                        var existingBackupLocation = uow.UserAccountLocations.GetBackupLocation(existingAccount.ID, out var existingReplicationLocation);
                        accountId = existingAccount.ID;

                        // Inject any new required info to the credential object
                        account.Id = accountId;
                        // Reusing the stored credential id makes the password change replace the
                        // existing credential.
                        account.CredentialId = existingAccount.Credentials.ID;
                        // An empty incoming entity id falls back to the stored one.
                        account.GrantedToEntityId = string.IsNullOrEmpty(account.GrantedToEntityId)
                            ? existingAccount.GrantedToEntityId
                            : account.GrantedToEntityId;
                        // Reads the value just resolved above. For example, an empty incoming id
                        // with a stored id present resolves to the stored id, so ManagedByCmc
                        // becomes true. ManagedByCmc keeps the stored flag only when both ids are
                        // empty.
                        account.ManagedByCmc = string.IsNullOrEmpty(account.GrantedToEntityId)
                            ? existingAccount.ManagedByCmc
                            : true;

                        // Copying the stored location Id sends the private overload down its
                        // update-in-place branch. Without a stored location, the brief's Id stays
                        // as sent, and an empty Id there creates a new location.
                        if (existingBackupLocation != null && account.BackupLocation != null)
                        {
                            account.BackupLocation.Id = existingBackupLocation.ID;
                        }

                        if (existingReplicationLocation != null && account.ReplicationBackupLocation != null)
                        {
                            account.ReplicationBackupLocation.Id = existingReplicationLocation.ID;
                        }

                        // The private overload reports failure by returning false, so it is turned
                        // into an exception here to reach the outer catch and the caller.
                        if (!this.UpdateAccount(uow, account, updatePassword: true))
                        {
                            throw new Exception("Failed to reactivate the username: " + account.Username + " with id: " + accountId + ".");
                        }
                    }
                    else
                    {
                        // The message uses the Id from the incoming brief, not a stored one,
                        // because no account is loaded on this path.
                        var message = "The username: " + account.Username + " with id: " + account.Id + " is already active.";
                        providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name, message);
                        throw new Exception(message);
                    }
                }

                return accountId;
            }
            catch (Exception ex)
            {
                providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to create account.",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Stores the attach-config password under the fixed user id and name constants, as
        /// cleartext with no hashing, zero iterations and an empty salt, then commits. Failures are
        /// traced and rethrown.
        /// </summary>
        public void CreateAttachConfigPassword(string password)
        {
            try
            {
                using (var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: false))
                {
                    var credential = new UserAccountCredential(Lannoto.Providers.Config.Backup.TaskParams.Constants.AttachConfigUserId, Lannoto.Providers.Config.Backup.TaskParams.Constants.AttachConfigUser,
                        password, hashtype: HashType.none, hashiterations: 0, passwordcleartext: true);

                    uow.Credentials.Create(credential, salt: "");
                    uow.SaveChanges();
                    providerFactory.JobManager.UpdateWorkerDetails();
                }
            }
            catch (Exception ex)
            {
                providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to create attach config credentials.",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true only when a credential exists under the attach-config user id and its
        /// password is not blank. A stored credential with an empty or whitespace ID counts as not
        /// set.
        /// </summary>
        public bool IsAttachConfigPasswordSet()
        {
            try
            {
                using (var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: true))
                {
                    // check for the existance of the attach config credential
                    if (string.IsNullOrWhiteSpace(uow.Credentials.Get(Lannoto.Providers.Config.Backup.TaskParams.Constants.AttachConfigUserId).ID))
                    {
                        return false;
                    }
                    else
                    {
                        UserAccountCredential config = (UserAccountCredential)uow.Credentials.Get(Lannoto.Providers.Config.Backup.TaskParams.Constants.AttachConfigUserId);
                        return config != null && !string.IsNullOrWhiteSpace(config.Password);
                    }
                }
            }
            catch (Exception ex)
            {
                providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to create attach config credentials.",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Writes only the credentials mapped from the brief; other account fields are untouched.
        /// Returns false on failure.
        /// </summary>
        public bool ChangePassword(AccountBrief account)
        {
            try
            {
                using (var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: false))
                {
                    var credentials = account.MapCredentails();
                    uow.UserAccounts.ChangePassword(credentials);
                    uow.SaveChanges();
                    providerFactory.JobManager.UpdateWorkerDetails();
                    return true;
                }
            }
            catch (Exception ex)
            {
                this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return false;
            }
        }

        /// <summary>
        /// Lists only CMC-managed accounts with their primary location; replication location and
        /// host links are passed as null, so these briefs omit them.
        /// </summary>
        public List<AccountBrief> GetUserAccountListManagedByCmc()
        {
            var accountBriefList = new List<AccountBrief>();
            using (IConfigUow uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: true))
            {
                var userAccounts = uow.UserAccounts.Get(onlyCmcAccounts: true).ToList();
                foreach (var account in userAccounts)
                {
                    BackupLocation backupLocation = uow.UserAccountLocations.GetBackupLocation(account.ID);
                    accountBriefList.Add(account.MapAccount(backupLocation, null, null));
                }
            }

            return accountBriefList;
        }

        /// <summary>
        /// Reports whether the brief's path exists and, only when it does, the network availability
        /// status; otherwise the status keeps its default value. A failure while preparing the
        /// location is only traced, so the existence check still runs.
        /// </summary>
        public VerifyBackupLocationResponseBrief VerifyBackupLocationResponse(BackupLocationBrief backupLocationBrief)
        {
            try
            {
                var verifyBackupLocationResponseBrief = new VerifyBackupLocationResponseBrief();
                // The cast assumes a network location; a mapped location of any other type raises
                // an exception that the outer catch traces and rethrows.
                var location = (NetworkBackupLocation)backupLocationBrief.MapLocation();
                try
                {
                    this.providerFactory.BackupLocationPoolManager.PrepareBackupLocation(location);
                }
                catch (Exception ex)
                {
                    this.providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name,
                        $"Could not verify UNC {location.UncPath}", ex);
                }

                // Existence is checked on the brief's UncPath string, not on the prepared location
                // object.
                verifyBackupLocationResponseBrief.LocalOrUncPathExists = providerFactory.AgentEnvironmentProvider.FolderExists(
                    backupLocationBrief.UncPath);

                if (verifyBackupLocationResponseBrief.LocalOrUncPathExists)
                {
                    var networkLocationStatus =
                        providerFactory.AgentEnvironmentProvider.GetNetworkLocationStatus(location);
                    verifyBackupLocationResponseBrief.BackupLocationAvailabilityStatus =
                        (int)networkLocationStatus.BackupLocationAvailablity;
                }

                return verifyBackupLocationResponseBrief;
            }
            catch (Exception ex)
            {
                this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), ex);
                throw;
            }
        }

        /// <summary>
        /// Decrypts the supplied base64 password and compares it with the stored credential.
        /// Accounts with no hashing and network accounts are compared as plain text. Hashed user
        /// accounts are re-hashed with HashPdkdf2 and an empty salt and compared with the stored
        /// value. Decryption and lookup failures are not caught and reach the caller.
        /// </summary>
        public bool VerifyAccountPassword(string accountId, string password)
        {
            bool result = false;
            string decryptedPassword = "";
            using (var rsaCryptoServiceProvider = PkcManager.LoadAndUnprotect(this.providerFactory.ProfileFolderProvider.AosCmcPkiPath))
            {
                var bytes = Convert.FromBase64String(password);
                // The decrypted bytes are read as UTF-8 so the comparison below works on strings.
                decryptedPassword = Encoding.UTF8.GetString(rsaCryptoServiceProvider.Decrypt(bytes, false));
            }

            UserAccount account = null;
            using (var uow = this.providerFactory.ConfigProvider.GetConfigUow(readonlyMode: true))
            {
                account = uow.UserAccounts.Get(accountId);
            }

            // An account with an empty ID is treated as not found, so the result stays false;
            // credential types other than the two handled cases also give false.
            if (!string.IsNullOrEmpty(account.ID))
                switch (account.Credentials.CredentialType)
                {
                    case CredentialTypes.userAccount:
                        if (account.Credentials is UserAccountCredential accountCredential)
                        {
                            //if the hash type is none, simple compare
                            if (accountCredential.HashType == HashType.none)
                            {
                                result = decryptedPassword.Equals(accountCredential.Password);
                            }
                            else
                            {
                                var storedPassword = accountCredential.Password;
                                // The stored value is recomputed from the supplied password and
                                // the trimmed username rather than decoded, so the result is true
                                // only when both produce the same string.
                                var hashedPassword = Lannoto.Providers.OffsiteServer.Config.Repositories.Credentials.HashUserAccountPassword(
                                    new UserAccountCredential(accountCredential.ID, accountCredential.Username.Trim(),
                                        password: decryptedPassword, HashType.HashPdkdf2, 0, true), salt: "");
                                result = storedPassword.Equals(hashedPassword);
                            }
                        }

                        break;
                    case CredentialTypes.networkAccount:
                        if (account.Credentials is NetworkCredential networkCredential)
                        {
                            result = decryptedPassword.Equals(networkCredential.Password);
                        }

                        break;
                }

            return result;
        }

        /// <summary>
        /// Marks an unmanaged account as managed and resets its password to the decrypted value.
        /// The account is read before the conversion so its credential type and ids are known. All
        /// changes commit together, then the job manager is refreshed; failures are traced and
        /// rethrown.
        /// </summary>
        public void ConvertUnmanagedAccountToManaged(UnsafeOffsiteServerAccount account)
        {
            try
            {
                string decryptedPassword = "";
                using (var rsaCryptoServiceProvider =
                    PkcManager.LoadAndUnprotect(this.providerFactory.ProfileFolderProvider.AosCmcPkiPath))
                {
                    var bytes = Convert.FromBase64String(account.Password);
                    decryptedPassword = Encoding.UTF8.GetString(rsaCryptoServiceProvider.Decrypt(bytes, false));
                }

                using (var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: false))
                {
                    var unmanagedAccount = uow.UserAccounts.Get(account.AccountId);

                    uow.UserAccounts.ConvertUnmanagedAccountToManaged(account.AccountId,
                        account.GrantedToEntityId, account.DisplayName);

                    // User-account passwords become cleartext with no hashing; network passwords
                    // are replaced and keep their domain. Any other credential type changes only
                    // the managed flags.
                    switch (unmanagedAccount.Credentials.CredentialType)
                    {
                        case CredentialTypes.userAccount:
                            if (unmanagedAccount.Credentials is UserAccountCredential accountCredential)
                            {
                                uow.UserAccounts.ChangePassword(
                                    new UserAccountCredential(accountCredential.ID, accountCredential.Username.Trim(),
                                        decryptedPassword, hashtype: HashType.none, hashiterations: 0, passwordcleartext: true));

                                // Keeps the credential's recorded hash type and iteration count in
                                // step with the cleartext password just written, so later checks
                                // use plain comparison.
                                uow.Credentials.UpdateHashType(accountCredential.ID, HashType.none, hashIterations: 0);
                            }

                            break;
                        case CredentialTypes.networkAccount:
                            if (unmanagedAccount.Credentials is NetworkCredential networkCredential)
                            {
                                uow.UserAccounts.ChangePassword(
                                    new NetworkCredential(networkCredential.ID, networkCredential.Username.Trim(),
                                        decryptedPassword, networkCredential.Domain));
                            }

                            break;
                    }

                    uow.SaveChanges();
                    providerFactory.JobManager.UpdateWorkerDetails();
                }
            }
            catch (Exception ex)
            {
                providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to create account.",
                    ex);
                throw;
            }
        }

        public string GetConfigRestoredValue()
        {
            using var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: true);
            // Returns null when no ConfigRestored global has been stored.
            return uow.Globals.Get(Globals.ConfigRestored)?.Value;
        }

        /// <summary>
        /// Writes the ConfigRestored global and commits it. There is no try/catch, so failures
        /// reach the caller, and the job manager is not notified.
        /// </summary>
        public void SetConfigRestoredValue(string value)
        {
            using var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: false);

            var setting = new Global
            {
                Key = Globals.ConfigRestored,
                Value = value
            };
            uow.Globals.Set(setting);

            providerFactory.DefaultLogger.Trace(MethodBase.GetCurrentMethod().Name,
                $"Set ConfigRestored value to {value} in ConfigDB");

            uow.SaveChanges();
        }

        /// <summary>
        /// Reports whether another active offsite location has the same type, description,
        /// directory and UNC path. The brief's own Id is excluded, so an edited location does not
        /// count as conflicting with itself. Any exception yields false.
        /// </summary>
        public bool BackupLocationInUse(BackupLocationBrief backupLocationBrief)
        {
            try
            {
                using (var uow = providerFactory.ConfigProvider.GetConfigUow(readonlyMode: true))
                {
                    // The DTO location type maps Local to local and every other value to network
                    // before the query.
                    return uow.BackupLocations.GetActiveOffsite(
                            locationType: backupLocationBrief.LocationType == Contracts.OffsiteServer.Service.Data.Dto.Enums.
                                LocationType.Local
                                ? Vmb.SharedContracts.Data.Config.LocationType.local
                                : Vmb.SharedContracts.Data.Config.LocationType.network,
                            backupLocationBrief.Description,
                            backupLocationBrief.Directory,
                            backupLocationBrief.UncPath).Where(x => x.ID != backupLocationBrief.Id)
                        .Any();
                }
            }
            catch (Exception ex)
            {
                providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return false;
            }
        }
    }
}
