/*
 * Keeps the agent's offsite backup accounts in step with instructions from the management side,
 * updates offsite server connection details, sends notification mail, launches and queries the
 * profile migration tool, and stores and applies proxy settings. The offsite handlers work through
 * config units of work from providerFactory, save their changes and then call
 * OnConfigurationUpdateTrigger or SetBackupLocationSubscribers so other parts of the agent see the
 * new state. Proxy settings go round a file: SaveProxySettings writes encrypted JSON to the
 * profile folder, and ConfigureProxySettings reads it back through LoadProxySettings to set the
 * process-wide WebRequest.DefaultWebProxy. The session-token methods check VerifySessionToken
 * before doing any work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using static Lannoto.Base.Constants;
using Lannoto.Base.Drives;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.Proxmox;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Timer = System.Threading.Timer;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.Instructions;
using Lannoto.Providers.MspClient.Mappers;
using Newtonsoft.Json;
using Renci.SshNet;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using HashType = Lannoto.Vmb.SharedContracts.Data.Config.HashType;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using ServerBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService
    {
        /// <summary>
        /// Stores a forwarded password for the pool whose ID equals the account id. The result is
        /// Success only when that pool is CMC-managed and its first location has a credential. Any
        /// other case falls through to SAVE_PASSWORD_FAILED, and any exception, such as bad base64
        /// or a decrypt error, returns SAVE_PASSWORD_UPSERT_FAILED.
        /// </summary>
        private ServiceReturn SaveForwardPassword(ForwardPasswordInstruction forwardPassword)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow())
                {
                    string message = $"Trying to Update account {forwardPassword.AccountId} with new password";
                    this.logProvider.Trace(methodName, message);

                    // Pool IDs and account IDs share the same value, as pools created in
                    // OnRefreshOffsiteLocationDetails take ID = AccountId.
                    var backupLocationPool = configUow.BackupLocationPools.Get(forwardPassword.AccountId);

                    if (backupLocationPool.IsCMCManaged)
                    {
                        //decrypt password string
                        string unencryptedPassword;
                        // The Password field arrives as base64 ciphertext. It is decrypted with
                        // the key loaded from MspPkiPath and read as UTF-8, and the key object is
                        // disposed as soon as the plaintext is obtained.
                        using (var mspPublicKey = PkcManager.LoadAndUnprotect(this.providerFactory.ProfileFolderProvider.MspPkiPath))
                        {
                            var encryptedPassword = Convert.FromBase64String(forwardPassword.Password);
                            unencryptedPassword = Encoding.UTF8.GetString(mspPublicKey.Decrypt(encryptedPassword, false));
                        }
                            

                        // Only the first location is considered. If it is not a
                        // ServerBackupLocation, the as-cast yields null, the Credential access
                        // throws, and the catch returns SAVE_PASSWORD_UPSERT_FAILED.
                        var backupLocation = backupLocationPool.BackupLocations.First() as ServerBackupLocation;
                        if( backupLocation.Credential != null)
                        {
                            // Builds a replacement credential that keeps the existing credential
                            // ID and username and carries the new plain password; the remaining
                            // arguments are passed as given.
                            var newUserAccountCredential = new UserAccountCredential(backupLocation.Credential.ID,
                                                                                     backupLocation.Credential.Username,
                                                                                     unencryptedPassword,
                                                                                     HashType.MD5,
                                                                                     0,
                                                                                     true);

                            // The change is committed before the trigger fires, so listeners
                            // reading the config see the new password.
                            configUow.Credentials.Update(newUserAccountCredential);
                            configUow.SaveChanges();
                            this.logProvider.Trace(methodName,$"Account {forwardPassword.AccountId} updated with new password");

                            OnConfigurationUpdateTrigger();
                            return Response.Map(ServiceReturnResult.Success);
                        }
                    }                            
                }
            }
            catch (Exception exp)
            {
                this.logProvider.Trace(methodName, $"Failed Save Password for account id {forwardPassword.AccountId}", exp);
                return Response.Map(ServiceReturnResult.Error,
                                    new ErrorMessageItem("SAVE_PASSWORD_UPSERT_FAILED").AsList());
            }

            // Reached when the pool is not CMC-managed or its first location has no credential.
            return Response.Map(ServiceReturnResult.Error,
                                new ErrorMessageItem("SAVE_PASSWORD_FAILED").AsList());
        }
        /// <summary>
        /// Reconciles the stored CMC-managed pools with the incoming list. A matching pool is
        /// updated, an unknown account gets a new pool, and stored pools missing from the list are
        /// demoted. For example, stored A and B with incoming B and C: B is updated, C is created,
        /// and A loses its CMC-managed flag and has its password blanked.
        /// </summary>
        private void OnRefreshOffsiteLocationDetails(List<RefreshOffsiteLocationDetails> refreshOffsiteLocationDetails)
        {
            // While offsite location migrations are pending, the refresh is skipped entirely and
            // nothing is read or written.
            if (offsiteLocationsDatabaseMigrationsPending)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    "OnRefreshOffsiteLocationDetails will not start for now because there are database migrations pending");
                return;
            }

            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "OnRefreshOffsiteLocationDetails - Start");

            string currentMethodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                // A null list changes nothing. An empty list is not caught here: it proceeds and
                // demotes every CMC-managed pool.
                if (refreshOffsiteLocationDetails == null)
                {
                    return;
                }

                List<BackupLocationPool> backupLocations;
                bool haveLegacyObsAccounts = false;

                // This first unit of work is only read from and is disposed before any writes
                // happen.
                using (var configUow = this.providerFactory.Config.GetConfigUow(true))
                {
                    backupLocations = configUow.BackupLocationPools.GetMangedByCMC().ToList();

                    // The legacy check runs only when no CMC-managed pools exist. It looks for
                    // unmanaged pools with a Server location that have at least one virtual
                    // machine assigned.
                    if (!backupLocations.Any())
                    {
                        var legacyObs = configUow.BackupLocationPools.Get(false).Where(w =>
                            !w.IsCMCManaged &&
                            w.BackupLocations.Any(a => a.LocationType == LocationType.Server)).ToList();

                        if (legacyObs is {Count: > 0})
                        {
                            foreach (var obsAccount in legacyObs)
                            {
                                var vms = configUow.VirtualMachines
                                    .GetVmDetailsOnlyByBackupLocationPoolId(obsAccount.ID, obsAccount.IsPrimary,
                                        false,
                                        obsAccount.IsDefault, false).ToList();

                                // One such pool is enough, so the loop stops at the first match.
                                if (vms.Any())
                                {
                                    haveLegacyObsAccounts = true;
                                    break;
                                }
                            }
                        }
                    }
                }


                //upsert backuplocationpools and subscriptions cmc related
                foreach (var account in refreshOffsiteLocationDetails)
                {
                    // Match by pool ID against the incoming account id.
                    var accountToUpsert = backupLocations.FirstOrDefault(f => f.ID.Equals(account.AccountId));

                    if (accountToUpsert is null)
                    {
                        // With a legacy account present, every incoming account is unknown here,
                        // since no managed pools exist, so no new pools are created.
                        if (haveLegacyObsAccounts)
                        {
                            this.logProvider.Trace(currentMethodName,
                                $"We have a legacy OBS account ignoring: {account.AccountId}");
                            continue;
                        }

                        this.logProvider.Trace(currentMethodName, $"Create a new account {account.AccountId}");
                        // A new pool is CMC-managed, neither default nor primary, has no backup
                        // priority, and holds a single server location mapped from the details.
                        accountToUpsert = new BackupLocationPool
                        {
                            ID = account.AccountId,
                            IsDefault = false,
                            IsCMCManaged = true,
                            IsPrimary = false,
                            OffsiteServerId = account.OffsiteServerId,
                            BackupLocations = new List<BackupLocation>
                            {
                                BackupLocationMapper
                                    .ToServerBackupLocation(account)
                            },
                            BackupPriority = null
                        };
                    }
                    else
                    {
                        this.logProvider.Trace(currentMethodName, $"Updating an existing account {account.AccountId}");
                        // The locations of an existing pool are replaced by one mapped from both
                        // the details and the current pool. Removing the pool from the list marks
                        // it as still present, so the demotion step below skips it.
                        accountToUpsert.BackupLocations = new List<BackupLocation>
                        {
                            BackupLocationMapper.ToServerBackupLocation(account, accountToUpsert)
                        };

                        backupLocations.Remove(accountToUpsert);
                    }

                    var locationPools = new List<BackupLocationPool>() {accountToUpsert};

                    // Each pool is upserted in its own call, so pools handled before a later
                    // exception stay saved.
                    ConfigUpsertBackupLocationPools(locationPools, out var failures);

                    // The account's virtual machine assignments become the subscribers of the pool
                    // with the same ID.
                    SetBackupLocationSubscribers(new SetBackupLocationSubscribersInstruction()
                    {
                        PoolId = account.AccountId,
                        Subscribers = account.VirtualMachineAssignments
                    });
                }

                //if anything is left it means they are removed in cmp, remove ismcmanaged
                if (backupLocations.Any())
                {
                    // Whatever remains was not in the refresh. All demotions share one unit of
                    // work, and SaveChanges runs once after the loop.
                    using (var configUow = this.providerFactory.Config.GetConfigUow())
                    {
                        foreach (var backupLocationPool in backupLocations)
                        {
                            configUow.BackupLocationPools.ToggleIsCMCManaged(backupLocationPool.ID, false);

                            // This uses the same first-location cast as SaveForwardPassword. A
                            // non-server location throws here, which skips SaveChanges and goes to
                            // the catch.
                            var backupLocation = backupLocationPool.BackupLocations.First() as ServerBackupLocation;
                            if( backupLocation.Credential != null)
                            {
                                // The stored password is replaced with an empty string while the
                                // credential ID and username are kept.
                                var newUserAccountCredential = new UserAccountCredential(backupLocation.Credential.ID,
                                                                                        backupLocation.Credential.Username,
                                                                                        string.Empty,
                                                                                        HashType.MD5,
                                                                                        0,
                                                                                        true);

                                configUow.Credentials.Update(newUserAccountCredential);
                                this.logProvider.Trace(currentMethodName,$"Account {backupLocationPool.ID} updated with new password");
                            }    
                        }

                        configUow.SaveChanges();
                    }
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "OnRefreshOffsiteLocatinDetails - End");
            }
            catch (Exception exp)
            {
                // Failures are logged and not rethrown, so the caller gets no result from the
                // refresh.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "OnRefreshOffsiteLocatinDetails - Fail");
                this.logProvider.Trace(currentMethodName, exp);
            }
        }

        /// <summary>
        /// Writes a new IP address and data and control ports for one account. Missing data returns
        /// NO_DATA before the database is touched. Success requires SetOffsiteServerIPandPorts to
        /// report true, a false result returns CONNECTION_FAILED, and an exception returns
        /// DB_FAILED.
        /// </summary>
        private ServiceReturn UpdateOffsiteServerIpAndPorts(UpdateOffsiteServerIpAndPortsInstruction instruction)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            if (instruction?.OffsiteServerIpAndPorts == null)
            {
                return Response.Map(ServiceReturnResult.Error,
                                    new ErrorMessageItem("UPDATE_OFFSITESERVER_CONNECTION_NO_DATA_FAILED").AsList());
            }

            try
            {
                bool dbUpdated = false;
                using (var configUow = this.providerFactory.Config.GetConfigUow())
                {
                    dbUpdated = configUow.BackupLocations.SetOffsiteServerIPandPorts(
                                                                instruction.OffsiteServerIpAndPorts.AccountId,
                                                                instruction.OffsiteServerIpAndPorts.IpAddress,
                                                                instruction.OffsiteServerIpAndPorts.DataPort,
                                                                instruction.OffsiteServerIpAndPorts.ControlPort);
                    // SaveChanges runs whether or not the setter reported an update.
                    configUow.SaveChanges();
                }

                if (dbUpdated)
                {
                    logProvider.Trace(methodName, $"Account Id {instruction.OffsiteServerIpAndPorts.AccountId} updated");
                    // The config update trigger fires only after a reported update.
                    OnConfigurationUpdateTrigger();
                    return Response.Map(ServiceReturnResult.Success);
                }
            }
            catch (Exception ex)
            {
                // The instruction cannot be null here, because the guard above returned on null.
                logProvider.Trace(methodName, $"Failed to update account id {instruction.OffsiteServerIpAndPorts.AccountId}", ex);
                return Response.Map(ServiceReturnResult.Error,
                                    new ErrorMessageItem("UPDATE_OFFSITESERVER_CONNECTION_DB_FAILED").AsList());                
            }

            return Response.Map(ServiceReturnResult.Error,
                                new ErrorMessageItem("UPDATE_OFFSITESERVER_CONNECTION_FAILED").AsList());
        }
        #region IAgentNotifications

        /// <summary>
        /// Sends email using the provided notification settings.
        /// </summary>
        public ServiceReturn SendEmail(string sessionToken, NotificationSetting notificationSetting, string subject, string body, bool isHtml, int token, List<string> filesToAttach, out bool success, out string message)
        {
            // The out values are set first, so they hold false and an empty string when the token
            // check fails or an exception is thrown.
            success = false;
            message = string.Empty;

            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken,
                                        new Exception("ALTERR_AGENTSERVICE_340"));
                }

                // The outcome of the send is reported through success and message. The service
                // result is Success whenever no exception was thrown, even if the mail was not
                // sent.
                success = this.providerFactory.EmailProvider.SendEmail(this.Map(notificationSetting), subject, body, isHtml, token, filesToAttach, out message);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                return Response.Map(ServiceReturnResult.Error,
                                    new Exception("ALTERR_AGENTSERVICE_160", exc));
            }
        }
        /// <summary>
        /// The service result reports only that no exception occurred and the token was valid.
        /// Whether notifications were enabled comes back through success.
        /// </summary>
        public ServiceReturn ReloadNotificationSettings(string sessionToken, out bool success)
        {
            success = false;

            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken,
                                      new Exception("ALTERR_AGENTSERVICE_341"));
                }

                // success takes whatever EnableNotifications returns.
                success = this.providerFactory.NotificationProvider.EnableNotifications();

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                return Response.Map(ServiceReturnResult.Error,
                                    new Exception("ALTERR_AGENTSERVICE_161", exc));
            }
        }

        /// <summary>
        /// Only the first notification server is used, and only if it is an
        /// EmailNotificationServer; otherwise default settings are returned. The digest time is
        /// today's local date at the stored hour and minute with zero seconds, so hour 18 and
        /// minute 30 give today at 18:30:00. An out-of-range hour such as 24 makes the DateTime
        /// constructor throw, which SendEmail turns into ALTERR_AGENTSERVICE_160.
        /// </summary>
        private NotificationProviderSettings Map(NotificationSetting notificationSetting)
        {
            var smtpServer = notificationSetting.NotificationServers.FirstOrDefault() as EmailNotificationServer;

            if (smtpServer == null)
            {
                return new NotificationProviderSettings();
            }

            return new NotificationProviderSettings
            {
                NotifyFailure = notificationSetting.NotifyFailure,
                NotifySuccess = notificationSetting.NotifySuccess,
                NotifyRestoreSuccess = notificationSetting.NotifyRestoreSuccess,
                SendAsDailyDigest = notificationSetting.SendAsDailyDigest,
                SendAsDailyDigestTime = new DateTime(DateTime.Now.Year,DateTime.Now.Month,DateTime.Now.Day,notificationSetting.SendAsDailyDigestHour,notificationSetting.SendAsDailyDigestMinute, 0),
                SmtpEnableSSL = smtpServer.SmtpEnableSsl,
                SmtpFrom = smtpServer.SmtpFrom,
                SmtpPort = smtpServer.SmtpPort,
                SmtpUserName = smtpServer.SmtpCredential == null ? string.Empty : smtpServer.SmtpCredential.Username,
                SmtpPasswordEncrypted = smtpServer.SmtpCredential == null ? string.Empty :smtpServer.SmtpCredential.Password,
                SmtpServer = smtpServer.SmtpServer,
                SmtpRecipients = smtpServer.SmtpRecipients
            };
        }
        #endregion

        #region IAgentProfileMigration implementation

        /// <summary>
        /// Returns Error when the launcher gives a null or empty process id, and Success otherwise.
        /// ReturnData is set to the id in both cases.
        /// </summary>
        public ServiceReturn StartProfileMigrationTool()
        {
            try
            {
                var processId = this.profileMigrationProvider.LaunchProfileMigratorExe(ProfileMigratorStarter.VMB);

                var serviceReturn = string.IsNullOrEmpty(processId)
                    ? Response.Map(ServiceReturnResult.Error)
                    : Response.Map(ServiceReturnResult.Success);

                serviceReturn.ReturnData = processId;

                return serviceReturn;
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    "An error occurred while launching the profile migration tool",
                    exception);

                return Response.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_PROFILEMIGRATION_001", exception));
            }
        }

        /// <summary>
        /// Passes the provider's support result through unchanged and wraps it as Success.
        /// </summary>
        public ServiceReturn<ProfileMigrationSupport> GetV8ProfileMigrationStatus()
        {
            try
            {
                var migrationPossible = this.profileMigrationProvider.GetV8ProfileMigrationStatus();

                return Response.Map(migrationPossible, ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    "An error occurred while checking migration status",
                    exception);

                return Response.Map<ProfileMigrationSupport>(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_PROFILEMIGRATION_002", exception));
            }
        }        
        #endregion

        #region IAgentProxySettings

        /// <summary>
        /// The existing settings file is deleted before any new one is written, so a null proxy
        /// clears the stored settings. In that case ConfigureProxySettings finds no file, returns
        /// early, and leaves WebRequest.DefaultWebProxy and the config sync untouched.
        /// </summary>
        public ServiceReturn SaveProxySettings(string sessionToken, ProxyData proxy)
        {
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception("ALTERR_AGENTSERVICE_348"));
                }

                if (File.Exists(this.providerFactory.ProfileFolderProvider.ProfileFolderProxyConfigPath))
                {
                    File.Delete(this.providerFactory.ProfileFolderProvider.ProfileFolderProxyConfigPath);
                }

                if (proxy != null)
                {
                    // Settings are serialized to JSON and protected with entropyKey;
                    // LoadProxySettings must use the same entropy and flag to read them back.
                    byte[] data = Encoding.UTF8.GetBytes(this.jsonSerializer.Serialize(proxy, false));

                    byte[] encryptedData =
                        this.providerFactory.DataProtector.ProtectData(data, entropyKey, true);

                    File.WriteAllBytes(this.providerFactory.ProfileFolderProvider.ProfileFolderProxyConfigPath,
                        encryptedData);
                }

                // The settings are applied by reading back the file just written, not the proxy
                // argument, and true also pushes them to configSync.
                this.ConfigureProxySettings(true);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    e);

                return Response.Map(ServiceReturnResult.Error);
            }
        }
        /// <summary>
        /// Applies the stored proxy to WebRequest.DefaultWebProxy, which affects every later web
        /// request in the process that uses the default. Nothing happens when no settings can be
        /// loaded. An Options value not handled by the switch leaves the proxy unchanged but still
        /// syncs when syncWithConfig is true.
        /// </summary>
        private void ConfigureProxySettings(bool syncWithConfig)
        {
            var proxyData = this.LoadProxySettings();

            if (proxyData == null)
            {
                return;
            }

            switch (proxyData.Options)
            {
                case ProxyOptions.NoProxy:
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "No Proxy Setting it to null");
                    // A null default proxy makes requests that use the default connect directly.
                    WebRequest.DefaultWebProxy = null;
                    break;
                case ProxyOptions.ManualProxy:
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                                    $"Using Manual Proxy with IP: {proxyData?.Ip} Port: {proxyData?.Port}");
                    var myPorxy = new WebProxy(proxyData.Ip, proxyData.Port);

                    // Credentials are attached only when both username and password are non-blank;
                    // otherwise the proxy is used without credentials.
                    if (!string.IsNullOrWhiteSpace(proxyData.Username) && !string.IsNullOrWhiteSpace(proxyData.Password))
                    {
                        myPorxy.Credentials = new System.Net.NetworkCredential(proxyData.Username, proxyData.Password);                        
                    }

                    WebRequest.DefaultWebProxy = myPorxy;
                    break;
                case ProxyOptions.AutomaticallyDetectSettings:
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Using Automatically Detect Settings");
                    // Takes the proxy from the system settings instead of a fixed address.
                    WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                    break;
            }

            if (syncWithConfig)
            {
                this.configSync.SyncProxyData(proxyData);
            }
        }

        /// <summary>
        /// Returns null both when the file is missing and when reading, decryption or
        /// deserialization fails. Failures are logged, so callers cannot tell an absent file from
        /// an unreadable one.
        /// </summary>
        private ProxyData LoadProxySettings()
        {
            try
            {
                if(!FileOp.Exists(this.providerFactory.ProfileFolderProvider.ProfileFolderProxyConfigPath))
                {
                    return null;
                }

                var encryptedData = File.ReadAllBytes(this.providerFactory.ProfileFolderProvider.ProfileFolderProxyConfigPath);

                byte[] decryptedData = this.providerFactory.DataProtector.UnprotectData(encryptedData, entropyKey, true);
                string data = Encoding.UTF8.GetString(decryptedData, 0, decryptedData.Length);
                return this.jsonSerializer.Deserialize<ProxyData>(data);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    e);
            }
            return null;
        }

        /// <summary>
        /// Because LoadProxySettings also returns null on an unreadable file, such a file is
        /// reported here as Success with null data as well.
        /// </summary>
        public ServiceReturn<ProxyData> GetProxySettings(string sessionToken)
        {
            try
            {
                if (!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map<ProxyData>(ServiceReturnResult.InvalidSessionToken,
                        new Exception("ALTERR_AGENTSERVICE_351"));
                }

                // When no settings file exists, the result is still Success, with null data.
                return Response.MapSuccess(this.LoadProxySettings());
            }
            catch (Exception e)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    e);

                return Response.Map<ProxyData>(ServiceReturnResult.Error);
            }
        }
        #endregion
    }
}
