/*
 * Connects a socket channel from the remote management side to the local offsite-server setup. The
 * constructor subscribes one handler per SDK socket event, and most handlers pass their work to a
 * thread-pool task so the socket callback returns at once. Each Process method reads or changes
 * local drives, folders, accounts or backup locations through the service helper. It maps the
 * outcome to the remote reply type, sends it through the API client provider, and returns an
 * AosCmcSocketEventResult. GeneralHandleSocketEvent checks that result and, on an exception, sends
 * a failure notice and may resync. IsSocketConnected and ActiveMode are shared state updated from
 * event handlers.
 */
namespace Lannoto.Providers.OffsiteServer.CmcLink
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Reflection;
    using Lannoto.Base.Errors;
    using WelleRix.Sdk.Contracts.Data.SocketResponses.Baas;
    using WelleRix.Sdk.Contracts.Interfaces.Sdk;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Mappers.Errors;
    using Lannoto.Contracts.OffsiteServer.Data;
    using Lannoto.Contracts.OffsiteServer.Interfaces;
    using Lannoto.Contracts.OffsiteServer.Interfaces.Helpers;
    using Lannoto.Providers.OffsiteServer.CmcLink.Helpers;
    using WelleRix.Contracts.Dto.BaasApi;
    using WelleRix.Contracts.Dto.InstructionResponses;
    using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
    using WelleRix.Contracts.Dto.PublicApi.DriveManagement;
    using WelleRix.Contracts.Dto.PublicApi.Errors;
    using WelleRix.Contracts.Dto.PublicApi.OffsiteServer;
    using accountBrief = Lannoto.Contracts.OffsiteServer.Service.Data.Dto.AccountBrief;
    using backupLocationBrief = Lannoto.Contracts.OffsiteServer.Service.Data.Dto.BackupLocationBrief;

    #endregion

    /// <summary>
    /// Lannoto.Providers.OffsiteServer.CmcLink
    /// </summary>
    public class AosCmcSocketClientProvider : IAosCmcSocketClientProvider
    {
        #region Fields

        /// <summary>
        /// Supplies the socket client whose events are subscribed and released here, and the helper
        /// whose RetrieveClientId feeds the account-list reply.
        /// </summary>
        private WelleRix.Sdk.Contracts.Interfaces.Sdk.IBaasSdkProvider baasSdkProvider;

        /// <summary>
        /// Target of every Log call; the constructor rejects null for it.
        /// </summary>
        private ILogProvider logProvider;

        /// <summary>
        /// Opens and closes the socket and sends every reply and failure notice. It also runs
        /// SyncData and holds the agent key used to decrypt passwords, plus the parent entity
        /// details and BaasUsername used when mapping accounts.
        /// </summary>
        private IAosCmcApiClientProvider aosCmcApiClientProvider;

        /// <summary>
        /// Does the local work behind each instruction: drive and directory listing, folder
        /// creation, and account lookup, creation, update, deletion, conversion and password
        /// checks.
        /// </summary>
        private IAosServiceHelper aosServiceHelper;

        /// <summary>
        /// Run on a pool task when the clear-data event arrives; its work and any exception it
        /// throws stay on that task.
        /// </summary>
        private Action ClearCmcDataAction;
        /// <summary>
        /// Receives the seconds value of a connection-interval override exactly as the event
        /// delivered it.
        /// </summary>
        private Action<int> SetSocketReconnectInterval;

        #endregion

        #region Members

        /// <summary>
        /// True from a connect event until the next disconnect event. Connect and Disconnect do not
        /// set it, so it changes only when the SDK raises those events.
        /// </summary>
        public bool IsSocketConnected { get; private set; }

        /// <summary>
        /// This class sets it only to true, when a partial resync after a failed reply returns
        /// false. Nothing in this class resets it.
        /// </summary>
        public bool FullReSyncRequired { get; set; }

        /// <summary>
        /// A counter rather than a flag. Active-mode events move it up or down but never below
        /// zero, and a disconnect event puts it back to zero.
        /// </summary>
        public int ActiveMode { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Checks the four service dependencies for null in the order log, API client, SDK, helper,
        /// and stores the two callbacks as given. It subscribes all socket events last, so handlers
        /// can run as soon as construction ends, even before Connect is called.
        /// </summary>
        public AosCmcSocketClientProvider(
            IAosCmcApiClientProvider aosCmcApiClientProvider,
            IBaasSdkProvider baasSdkProvider,
            IAosServiceHelper aosServiceHelper,
            ILogProvider logProvider,
            Action clearCmcDataAction,
            Action<int> setSocketReconnectInterval)
        {
            if (logProvider == null)
                throw new ArgumentNullException("logProvider");

            if (aosCmcApiClientProvider == null)
                throw new ArgumentNullException("aosCmcApiClientProvider");

            if (baasSdkProvider == null)
                throw new ArgumentNullException("baasSdkProvider");

            if (aosServiceHelper == null)
                throw new ArgumentNullException("aosServiceHelper");

            this.aosCmcApiClientProvider = aosCmcApiClientProvider;
            this.logProvider = logProvider;
            this.baasSdkProvider = baasSdkProvider;
            this.aosServiceHelper = aosServiceHelper;

            this.ClearCmcDataAction = clearCmcDataAction;
            this.SetSocketReconnectInterval = setSocketReconnectInterval;

            this.IsSocketConnected = false;

            RegisterEventHandlers();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Asks the API client to open the socket. On failure it logs, then throws a plain
        /// Exception whose message is the error id, with the original error kept as the inner
        /// exception.
        /// </summary>
        public void Connect()
        {
            try
            {
                this.aosCmcApiClientProvider.SocketConnect();
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to connect", ex);
                //socket connect to cmc error
                throw new Exception("ALTERR_AOSCMCSCK_002",
                    ex);
            }
        }

        /// <summary>
        /// Closes the socket through the API client. A failure is logged and rethrown wrapped the
        /// same way as in Connect, under its own error id.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                this.aosCmcApiClientProvider.SocketDisconnect();
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to Disconnect", ex);
                //socket disconnect from cmc error
                throw new Exception("ALTERR_AOSCMCSCK_003",
                    ex);
            }
        }
        #endregion

        #region Private Events Methods

        #region Socket Events

        /// <summary>
        /// Subscribes twenty handlers, and ReleaseEventHandlers removes the same twenty. An event
        /// added here needs a matching removal there, or the instance keeps receiving it after
        /// release.
        /// </summary>
        private void RegisterEventHandlers()
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Registering events.");

            this.baasSdkProvider.SocketClient.OnConnect +=
                this.SocketClient_OnConnect;

            this.baasSdkProvider.SocketClient.OnDisconnect +=
                this.SocketClient_OnDisconnect;

            this.baasSdkProvider.SocketClient.OnGetDriveList +=
                this.SocketClient_OnGetDriveList;

            this.baasSdkProvider.SocketClient.OnAddAccount +=
                this.SocketClient_OnAddAccount;
            this.baasSdkProvider.SocketClient.OnGetDirectoryList +=
                this.SocketClient_OnGetDirectoryList;
            this.baasSdkProvider.SocketClient.OnCreateNewFolder +=
                this.SocketClient_OnCreateNewFolder;
            this.baasSdkProvider.SocketClient.OnVerifyBackupLocation +=
                this.SocketClient_OnVerifyBackupLocation;
            this.baasSdkProvider.SocketClient.OnForwardPassword +=
                 this.SocketClient_OnForwardPassword;

            this.baasSdkProvider.SocketClient.OnDeleteAccount +=
                this.SocketClient_OnDeleteAccount;

            this.baasSdkProvider.SocketClient.OnClearMspData +=
                this.SocketClient_OnClearMspData;

            this.baasSdkProvider.SocketClient.OnSetAccountAccess +=
                this.SocketClient_OnSetAccountAccess;

            this.baasSdkProvider.SocketClient.OnUpdateAccount +=
                this.SocketClient_OnUpdateAccount;

            this.baasSdkProvider.SocketClient.OnActiveModeUpdate +=
                this.SocketClient_OnActiveModeUpdate;

            this.baasSdkProvider.SocketClient.OnPushUpdate +=
                this.SocketClient_OnPushUpdate;

            this.baasSdkProvider.SocketClient.OnRequestAccountBackupLocation +=
                this.SocketClient_OnRequestAccountBackupLocation;

            this.baasSdkProvider.SocketClient.OnUpdateAccountBackupLocation +=
                this.SocketClient_OnUpdateAccountBackupLocation;

            this.baasSdkProvider.SocketClient.OnConnectionIntervalOverride +=
                this.SocketClient_OnConnectionIntervalOverride;

            this.baasSdkProvider.SocketClient.OnGetAllOffsiteServerAccounts +=
                this.SocketClient_OnGetAllOffsiteServerAccounts;

            this.baasSdkProvider.SocketClient.OnVerifyOffsiteServerAccountPassword +=
                this.SocketClient_OnVerifyOffsiteServerAccountPassword;

            this.baasSdkProvider.SocketClient.OnSwitchUnmanagedOffsiteServerAccountToManaged +=
                this.SocketClient_OnSwitchUnmanagedOffsiteServerAccountToManaged;
        }
        /// <summary>
        /// An interval override has no reply to send, so it is started as a bare task instead of
        /// going through GeneralHandleSocketEventAsync.
        /// </summary>
        private void SocketClient_OnConnectionIntervalOverride(int seconds)
        {
            //Delegate out for not blocking the cmc socket
            System.Threading.Tasks.Task.Factory.StartNew(() => ProcessConnectionIntervalOverride(seconds));
        }

        /// <summary>
        /// Queues the update on a pool task so the socket callback returns before the account is
        /// changed and the reply is sent.
        /// </summary>
        private void SocketClient_OnUpdateAccountBackupLocation(InstructionContext instructionContext, BackupLocationBrief backupLocationBrief)
        {
            GeneralHandleSocketEventAsync(() => ProcessUpdateAccountBackupLocation(instructionContext, backupLocationBrief));
        }

        /// <summary>
        /// Queues the lookup; the id list goes to the task as received.
        /// </summary>
        private void SocketClient_OnRequestAccountBackupLocation(InstructionContext instructionContext, List<string> accountIds)
        {
            GeneralHandleSocketEventAsync(() => ProcessRequestAccountBackupLocation(instructionContext, accountIds));
        }

        /// <summary>
        /// Logs on the calling thread first, then queues ProcessPushUpdate.
        /// </summary>
        private void SocketClient_OnPushUpdate(InstructionContext instructionContext)
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Event Fired: SocketClient_OnPushUpdate");

            GeneralHandleSocketEventAsync(() => ProcessPushUpdate(instructionContext));
        }

        /// <summary>
        /// The instruction context is dropped because active-mode changes only adjust the
        /// ActiveMode counter and send no reply.
        /// </summary>
        private void SocketClient_OnActiveModeUpdate(InstructionContext instructionContext, bool active)
        {
            //Delegate out for not blocking the cmc socket
            System.Threading.Tasks.Task.Factory.StartNew(() => ProcessActiveModeUpdate(active));
        }

        /// <summary>
        /// No update is applied and no reply is sent for this event.
        /// </summary>
        private void SocketClient_OnUpdateAccount(InstructionContext instructionContext, BaasAccount baasAccount)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Ignoring event.");
        }

        /// <summary>
        /// Access changes are only logged; the remote side gets no reply.
        /// </summary>
        private void SocketClient_OnSetAccountAccess(InstructionContext instructionContext, AccountAccessInfo accountAccessInfo)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Ignoring Event.");
        }

        /// <summary>
        /// Deletion runs on a pool task, and the ownership check inside ProcessDeleteAccount
        /// decides whether anything is removed.
        /// </summary>
        private void SocketClient_OnDeleteAccount(InstructionContext instructionContext, string accountID)
        {
            GeneralHandleSocketEventAsync(() => ProcessDeleteAccount(instructionContext, accountID));
        }

        /// <summary>
        /// Queues the forward. The reply pairs the stored account password with the public key from
        /// the request.
        /// </summary>
        private void SocketClient_OnForwardPassword(InstructionContext instructionContext, AccountForwardPassword accountForwardPassword)
        {
            GeneralHandleSocketEventAsync(() => ProcessorForwardingPassword(instructionContext, accountForwardPassword));
        }

        /// <summary>
        /// Queues verification; the password in the brief is decrypted inside
        /// ProcessVerifyBackupLocation.
        /// </summary>
        private void SocketClient_OnVerifyBackupLocation(InstructionContext instructionContext, BackupLocationBrief backupLocationBrief)
        {
            GeneralHandleSocketEventAsync(() => ProcessVerifyBackupLocation(instructionContext, backupLocationBrief));
        }

        /// <summary>
        /// Queues folder creation under the requested parent path.
        /// </summary>
        private void SocketClient_OnCreateNewFolder(InstructionContext instructionContext, CreateFolderInfo createFolderInfo)
        {
            GeneralHandleSocketEventAsync(() => ProcessCreateNewFolder(instructionContext, createFolderInfo));
        }

        /// <summary>
        /// Queues the directory listing for the requested path.
        /// </summary>
        private void SocketClient_OnGetDirectoryList(InstructionContext instructionContext, ListDirectoryInfo listDirectoryInfo)
        {
            GeneralHandleSocketEventAsync(() => ProcessGetDirectoryList(instructionContext, listDirectoryInfo));
        }

        /// <summary>
        /// Queues creation of the local account from the incoming account data.
        /// </summary>
        private void SocketClient_OnAddAccount(InstructionContext instructionContext, WelleRix.Contracts.Dto.BaasApi.UnsafeBaasAccount unsafeBaasAccount)
        {
            GeneralHandleSocketEventAsync(() => ProcessAddAccount(instructionContext, unsafeBaasAccount));
        }

        /// <summary>
        /// Runs ClearCmcDataAction on a pool task, so this catch only covers logging and
        /// scheduling. The second log line is written as soon as the task is queued.
        /// </summary>
        private void SocketClient_OnClearMspData(InstructionContext instructionContext)
        {
            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Clearing MSP Data.");

                System.Threading.Tasks.Task.Factory.StartNew(() => this.ClearCmcDataAction());

                this.Log(MethodBase.GetCurrentMethod().Name, "MSP Data Cleared.");
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Clearing MSP Data failed.", ex);
            }
        }

        /// <summary>
        /// Queues the full account listing.
        /// </summary>
        private void SocketClient_OnGetAllOffsiteServerAccounts(InstructionContext instructionContext)
        {
            GeneralHandleSocketEventAsync(() => ProcessGetAllOffsiteServerAccounts(instructionContext));
        }

        /// <summary>
        /// Queues the password check with the id and password exactly as received.
        /// </summary>
        private void SocketClient_OnVerifyOffsiteServerAccountPassword(InstructionContext instructionContext, string accountId, string password)
        {
            GeneralHandleSocketEventAsync(() => ProcessVerifyOffsiteServerAccountPassword(instructionContext, accountId, password));
        }

        /// <summary>
        /// Queues the conversion of an existing local account to the managed state.
        /// </summary>
        private void SocketClient_OnSwitchUnmanagedOffsiteServerAccountToManaged(InstructionContext instructionContext, UnsafeOffsiteServerAccount account)
        {
            GeneralHandleSocketEventAsync(() => ProcessSwitchUnmanagedOffsiteServerAccountToManaged(instructionContext, account));
        }

        /// <summary>
        /// Removes exactly the handlers RegisterEventHandlers added, in the same order.
        /// </summary>
        private void ReleaseEventHandlers()
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Releasing events.");

            this.baasSdkProvider.SocketClient.OnConnect -=
                this.SocketClient_OnConnect;

            this.baasSdkProvider.SocketClient.OnDisconnect -=
                this.SocketClient_OnDisconnect;

            this.baasSdkProvider.SocketClient.OnGetDriveList -=
                this.SocketClient_OnGetDriveList;

            this.baasSdkProvider.SocketClient.OnAddAccount -=
                this.SocketClient_OnAddAccount;
            this.baasSdkProvider.SocketClient.OnGetDirectoryList -=
                this.SocketClient_OnGetDirectoryList;
            this.baasSdkProvider.SocketClient.OnCreateNewFolder -=
                this.SocketClient_OnCreateNewFolder;
            this.baasSdkProvider.SocketClient.OnVerifyBackupLocation -=
                this.SocketClient_OnVerifyBackupLocation;
            this.baasSdkProvider.SocketClient.OnForwardPassword -=
                 this.SocketClient_OnForwardPassword;

            this.baasSdkProvider.SocketClient.OnDeleteAccount -=
                this.SocketClient_OnDeleteAccount;

            this.baasSdkProvider.SocketClient.OnClearMspData -=
                this.SocketClient_OnClearMspData;

            this.baasSdkProvider.SocketClient.OnSetAccountAccess -=
                this.SocketClient_OnSetAccountAccess;

            this.baasSdkProvider.SocketClient.OnUpdateAccount -=
                this.SocketClient_OnUpdateAccount;

            this.baasSdkProvider.SocketClient.OnActiveModeUpdate -= this.SocketClient_OnActiveModeUpdate;

            this.baasSdkProvider.SocketClient.OnPushUpdate -=
                this.SocketClient_OnPushUpdate;

            this.baasSdkProvider.SocketClient.OnRequestAccountBackupLocation -=
                this.SocketClient_OnRequestAccountBackupLocation;

            this.baasSdkProvider.SocketClient.OnUpdateAccountBackupLocation -=
                this.SocketClient_OnUpdateAccountBackupLocation;

            this.baasSdkProvider.SocketClient.OnConnectionIntervalOverride -=
                this.SocketClient_OnConnectionIntervalOverride;

            this.baasSdkProvider.SocketClient.OnGetAllOffsiteServerAccounts -=
                this.SocketClient_OnGetAllOffsiteServerAccounts;

            this.baasSdkProvider.SocketClient.OnVerifyOffsiteServerAccountPassword -=
                this.SocketClient_OnVerifyOffsiteServerAccountPassword;

            this.baasSdkProvider.SocketClient.OnSwitchUnmanagedOffsiteServerAccountToManaged -=
                this.SocketClient_OnSwitchUnmanagedOffsiteServerAccountToManaged;
        }

        /// <summary>
        /// Also puts ActiveMode back to zero, so active-mode counts from before a reconnect do not
        /// carry over.
        /// </summary>
        private void SocketClient_OnDisconnect()
        {
            this.IsSocketConnected = false;
            this.ActiveMode = 0;

            Log(MethodBase.GetCurrentMethod().Name, "Disconnected.");
        }

        /// <summary>
        /// Only the connection flag changes; ActiveMode keeps whatever value the disconnect handler
        /// or earlier events left.
        /// </summary>
        private void SocketClient_OnConnect()
        {
            this.IsSocketConnected = true;
            this.Log(MethodBase.GetCurrentMethod().Name, "Connected.");
        }

        /// <summary>
        /// Queues the drive listing.
        /// </summary>
        private void SocketClient_OnGetDriveList(InstructionContext instructionContext)
        {
            GeneralHandleSocketEventAsync(() => ProcessGetDriveList(instructionContext));
        }
        #endregion
        #region Plugin Events Processors

        /// <summary>
        /// Follows the pattern of every reply-producing processor. The helper's data is mapped and
        /// sent, and the send outcome plus the instruction context become the result. Any exception
        /// instead yields a PreconditionFailed error result, so the processor itself never throws
        /// to GeneralHandleSocketEvent.
        /// </summary>
        private AosCmcSocketEventResult ProcessGetDriveList(InstructionContext instructionContext)
        {
            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Retrieve Drive List.");

                // The helper's drive list is converted to remote backup-location briefs before it
                // is wrapped in the reply.
                var driveListMapped = Mappers.AosCmcDriveMapper.ToBackupLocationBrief(this.aosServiceHelper.GetDriveList());

                var driveListResponse = new DriveListResponse
                {
                    DriveList
                        = driveListMapped
                };

                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Get Drive list");

                // The outcome of the send, not of the drive lookup, is what CheckOperationResult
                // later inspects.
                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToGetDriveList(instructionContext, driveListResponse), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Get Drive list failed.", ex);

                // No reply is sent on this path, only the error outcome is returned.
                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        /// <summary>
        /// The account is looked up by the id in the request, and its stored password is sent back
        /// with that id and the request's public key. A lookup that throws ends in the generic
        /// error result and no forward reply.
        /// </summary>
        private AosCmcSocketEventResult ProcessorForwardingPassword(InstructionContext instructionContext, AccountForwardPassword accountForwardPassword)
        {
            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Retrieve Account user.");

                var userAccount = this.aosServiceHelper.GetAccountById(accountForwardPassword.AccountId);

                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to password forwarding");

                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToForwardPassword(instructionContext, accountForwardPassword.AccountId, accountForwardPassword.PublicKey, userAccount.Password), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to password forwarding failed.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        private AosCmcSocketEventResult ProcessVerifyBackupLocation(InstructionContext instructionContext, BackupLocationBrief backupLocationBrief)
        {
            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Verifying Backup Location.");

                // Unlike the add and update paths, the password is decrypted here for every
                // location type. A null or non-Base64 password makes ConvertToPlain throw, which
                // leads to the error result.
                var backupLocationBriefMapped = Mappers.AosCmcDriveMapper.ToBackupLocationBrief(backupLocationBrief);
                backupLocationBriefMapped.Password = this.ConvertToPlain(backupLocationBriefMapped.Password);

                // Only the availability status and the path-exists flag from the helper's answer
                // are copied into the reply.
                var verifyBackupLocationResponseBrief = this.aosServiceHelper.VerifyBackupLocationResponse(backupLocationBriefMapped);

                var verifyBackupLocationResponse = new VerifyBackupLocationResponse
                {
                    BackupLocationAvailabilityStatus = verifyBackupLocationResponseBrief.BackupLocationAvailabilityStatus,
                    LocalOrUncPathExists = verifyBackupLocationResponseBrief.LocalOrUncPathExists
                };

                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Verify Backup Location");

                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToVerifyBackupLocation(instructionContext, verifyBackupLocationResponse), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Verify Backup Location failed.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        /// <summary>
        /// Creates the local account, reads it back, and replies with its remote form. When the
        /// helper reports no new id, it returns the only coded error in this class instead.
        /// </summary>
        private AosCmcSocketEventResult ProcessAddAccount(InstructionContext instructionContext, WelleRix.Contracts.Dto.BaasApi.UnsafeBaasAccount unsafeBaasAccount)
        {
            try
            {
                // A fresh random password is generated for the new local account and handed to the
                // mapper.
                var randomPassword = Utilities.GenerateUserPassword();

                var accountBrief = Mappers.UserAccountMapper.ToAosUserAccount(unsafeBaasAccount, randomPassword);

                // Only Azure backup locations have their password decrypted before creation; other
                // types keep the mapped value.
                if(accountBrief.BackupLocation.LocationType == Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType.Azure)
                {
                    accountBrief.BackupLocation.Password = this.ConvertToPlain(accountBrief.BackupLocation.Password);
                }

                this.Log(MethodBase.GetCurrentMethod().Name, "Creating UserAccount " + accountBrief.DisplayName + " in OBS config");

                var newAccountId = this.aosServiceHelper.CreateAccount(accountBrief);

                // A null or empty id from CreateAccount is treated as the username already
                // existing, and no add reply is sent.
                if(string.IsNullOrEmpty(newAccountId))
                {
                    var errorMessage = $"{accountBrief.Username} already exists in OBS. Failed to Add Account " + accountBrief.DisplayName + " in OBS";
                    var errorId = "ALTERR_AOSCMCSCK_001";
                    this.Log(MethodBase.GetCurrentMethod().Name, errorMessage);
                    // This is the only result built with isErrorCode set and error details
                    // attached, so CheckOperationResult gets the id and message instead of a bare
                    // outcome.
                    return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error, new AosCloudErrorDetails(errorId, errorMessage, AosCloudErrorSeverity.Error)), instructionContext, isErrorCode: true);
                }

                // The account is read back after creation so the reply reflects what the helper
                // stored.
                var cmcAccount = this.aosServiceHelper.GetAccountById(newAccountId);

                // The parent entity id and BaasUsername fill the ownership fields of the mapped
                // account.
                var entityId = this.aosCmcApiClientProvider.AosMspDetails.ParentEntityDetails.Id;
                var userId = this.aosCmcApiClientProvider.BaasUsername;

                var u = Mappers.UserAccountMapper.ToAosCmcUserAccount(cmcAccount, entityId, userId);

                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Add user account");

                // The reply carries a one-element list.
                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToAddAccount(instructionContext, new List<BaasAccount>() { u }), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Add user account failed.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        /// <summary>
        /// The response list is created before the helper is called, so an empty directory still
        /// replies with an empty, non-null SubDirectories list. A null request object fails on the
        /// path access and ends in the error result.
        /// </summary>
        private AosCmcSocketEventResult ProcessGetDirectoryList(InstructionContext instructionContext, ListDirectoryInfo listDirectoryInfo)
        {
            try
            {
                var directoryListResponse = new DirectoryListResponse()
                {
                    SubDirectories = new List<LannotoDirectoryInfo>()
                };

                // Entries are mapped one at a time in the order the helper returns them.
                foreach (var d in this.aosServiceHelper.ListDirectory(listDirectoryInfo.DirectoryPath))
                {
                    directoryListResponse.SubDirectories.Add(Mappers.AosCmcDirectoryMapper.ToWelleRixDirectoryInfo(d));
                }

                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Get Directory List");

                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToDirectoryList(instructionContext, directoryListResponse), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Get Directory List failed.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        private AosCmcSocketEventResult ProcessCreateNewFolder(InstructionContext instructionContext, CreateFolderInfo createFolderInfo)
        {
            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Creating new folder.");

                var newFolderPath = string.Empty;

                // The new folder path is filled in through the out argument by the service helper.
                var result = this.aosServiceHelper.CreateNewFolder(createFolderInfo.ParentPath, createFolderInfo.NewFolderName, out newFolderPath);

                // The helper's status is mapped to the remote type and sent with the out path in a
                // normal reply.
                var mappedResult = Mappers.AosCmcFolderMapper.ToAosCmcNewFolderResult(result);

                var createNewFolderResponse = new CreateNewFolderResponse
                {
                    NewFolderPath = newFolderPath,
                    Result = mappedResult
                };

                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Creating new folder.");

                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToCreateNewFolder(instructionContext, createNewFolderResponse), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Creating new folder failed.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        /// <summary>
        /// Order matters here. The ownership check runs first and throws for accounts without
        /// GrantedToEntityId, so those accounts are never deleted and get the generic error result.
        /// </summary>
        private AosCmcSocketEventResult ProcessDeleteAccount(InstructionContext instructionContext, string accountId)
        {
            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Deleting Account " + accountId + ".");

                this.CheckUserIsManagedByCmc(accountId);

                // A false return from the helper gives the error result without any delete reply.
                if (!this.aosServiceHelper.DeleteAccountById(accountId))
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Failed to Delete Account " + accountId + " from AOS.");

                    return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
                }

                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Delete Account " + accountId + ".");

                // The reply lists only the deleted id.
                return new
                    AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToDeleteAccount(instructionContext, new List<string>() { accountId }), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Delete Account " + accountId + " failed.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        /// <summary>
        /// Acknowledges the push without any local work.
        /// </summary>
        private AosCmcSocketEventResult ProcessPushUpdate(InstructionContext instructionContext)
        {
            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to SocketClient_OnPushUpdate.");

                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToPushUpdate(instructionContext), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to SocketClient_OnPushUpdate failed.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        /// <summary>
        /// Resolves each account id on its own, so one failing id does not block the others. For
        /// ids a, b and c where b throws, the reply holds entries for a and c. An empty list gives
        /// an empty reply, and a null list fails at the loop and ends in the error result.
        /// </summary>
        private AosCmcSocketEventResult ProcessRequestAccountBackupLocation(InstructionContext instructionContext, List<string> accountIds)
        {
            try
            {
                var backupLocationBriefList = new List<AccountBackupLocationResponse>();

                foreach (var accountId in accountIds)
                {
                    try
                    {
                        // Each location is mapped to the remote brief together with its account
                        // id.
                        var backupLocation = this.aosServiceHelper.GetBackupLocationByAccountId(accountId);
                        backupLocationBriefList.Add(
                            new AccountBackupLocationResponse()
                            {
                                AccountId = accountId,
                                BackupLocation = Mappers.AosCmcBackupLocationBriefMapper.ToCmcBackupLocationBrief(backupLocation)
                            });
                    }
                    catch (Exception exception)
                    {
                        // The failing id is left out of the reply; the log entry carries its id
                        // and the exception.
                        Log(MethodBase.GetCurrentMethod().Name, $"Account Id {accountId} has issue when getting his statues" , exception);
                        continue;
                    }
                }

                // The reply is sent even when every id failed, in which case the list is empty.
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to RequestAccountBackupLocation.");

                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToRequestAccountBackupLocation(instructionContext, backupLocationBriefList), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to RequestAccountBackupLocation failed.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        /// <summary>
        /// Uses the brief's Id as the account id. The whole backup location is replaced with the
        /// mapped update, and the account is stored with false as the helper's second argument.
        /// </summary>
        private AosCmcSocketEventResult ProcessUpdateAccountBackupLocation(InstructionContext instructionContext, BackupLocationBrief backupLocationBrief)
        {
            try
            {
                var account = this.aosServiceHelper.GetAccountById(backupLocationBrief.Id);
                account.BackupLocation = Mappers.AosCmcDriveMapper.ToBackupLocationBriefUpdate(backupLocationBrief);

                // As in account creation, only Azure locations have their password decrypted.
                if (account.BackupLocation.LocationType == Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType.Azure)
                {
                    account.BackupLocation.Password = this.ConvertToPlain(account.BackupLocation.Password);
                }

                // The helper's return value is forwarded unchanged in the reply.
                var accountResult = this.aosServiceHelper.UpdateAccount(account, false);

                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to UpdateAccountBackupLocation.");

                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToUpdateAccountBackupLocation(instructionContext, accountResult), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to UpdateAccountBackupLocation failed.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        /// <summary>
        /// Runs on the pool task started by the socket handler. For example, events true, true,
        /// false leave ActiveMode at 1, and a further false, false leaves it at 0, because a false
        /// event at zero does nothing.
        /// </summary>
        private void ProcessActiveModeUpdate(bool active)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Active mode update is {0}", active));

            try
            {
                if (active)
                {
                    this.ActiveMode++;
                }
                else if (this.ActiveMode > 0)
                {
                    this.ActiveMode--;
                }
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Failed to Active mode update.", ex);
            }
        }

        /// <summary>
        /// Passes the value to the callback without any range check, so zero or negative seconds
        /// arrive as received.
        /// </summary>
        private void ProcessConnectionIntervalOverride(int seconds)
        {
            Log(MethodBase.GetCurrentMethod().Name, string.Format("Connection interval override of {0} seconds set.", seconds));
            this.SetSocketReconnectInterval(seconds);
        }

        /// <summary>
        /// Not in use.
        /// </summary>
        /// <returns></returns>
        private AosCmcSocketEventResult ProcessUpdateAccount(InstructionContext instructionContext, BaasAccount baasAccount)
        {
            // As in deletion, the ownership check comes first, so accounts not granted to an
            // entity are rejected before any change.
            try
            {
                CheckUserIsManagedByCmc(baasAccount.Id);

                this.Log(MethodBase.GetCurrentMethod().Name, "Updating Account " + baasAccount.Id + ".");

                // A false return from the helper gives the error result without an update reply.
                if (!aosServiceHelper.UpdateAccount(Providers.OffsiteServer.CmcLink.Mappers.UserAccountMapper.ToAosUserAccount(baasAccount), false))
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Failed to Update Account " + baasAccount.Id + " in OBS.");

                    return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
                }

                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Update Account " + baasAccount.Id + ".");

                // The reply echoes the incoming account rather than a re-read copy.
                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToUpdateAccount(instructionContext, new List<BaasAccount>() { baasAccount }), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Update Account " + baasAccount.Id + " failed.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        /// <summary>
        /// Maps every local account using the parent entity id and the client id from the SDK
        /// helpers, then sends them all in one reply.
        /// </summary>
        private AosCmcSocketEventResult ProcessGetAllOffsiteServerAccounts(InstructionContext instructionContext)
        {
            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Retrieve Account List.");

                var accountListMappedList =
                    Providers.OffsiteServer.CmcLink.Mappers.UserAccountMapper.ToAosCmcUserAccount(
                        this.aosServiceHelper.GetUserAccountList(),
                        this.aosCmcApiClientProvider.AosMspDetails.ParentEntityDetails.Id,
                        this.baasSdkProvider.Helpers.RetrieveClientId());

                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Get All Offsite Server Accounts");

                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToGetAllOffsiteServerAccounts(instructionContext, accountListMappedList), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Get All Offsite Server Accounts failed.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        /// <summary>
        /// Whatever VerifyAccountPassword returns is forwarded unchanged; only an exception turns
        /// into the generic error result.
        /// </summary>
        private AosCmcSocketEventResult ProcessVerifyOffsiteServerAccountPassword(InstructionContext instructionContext, string accountId, string password)
        {
            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Verify account password.");

                var result = this.aosServiceHelper.VerifyAccountPassword(accountId, password);

                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Verify account password.");

                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToVerifyOffsiteServerAccountPassword(instructionContext, result), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Verify account password.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }

        private AosCmcSocketEventResult ProcessSwitchUnmanagedOffsiteServerAccountToManaged(InstructionContext instructionContext, UnsafeOffsiteServerAccount account)
        {
            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Converting existing unmanaged account to managed by CP.");

                // The conversion must finish before the read-back so the reply shows the account
                // in its new state.
                this.aosServiceHelper.ConvertUnmanagedAccountToManaged(account);

                // Get the updated account after the update.
                var obsAccount = this.aosServiceHelper.GetAccountById(account.AccountId);

                var entityId = this.aosCmcApiClientProvider.AosMspDetails.ParentEntityDetails.Id;
                var userId = this.aosCmcApiClientProvider.BaasUsername;

                // Mapped with the parent entity id and BaasUsername, the same as for a newly added
                // account.
                var mappedAccount = Providers.OffsiteServer.CmcLink.Mappers.UserAccountMapper.ToAosCmcUserAccount(obsAccount, entityId, userId);

                this.Log(MethodBase.GetCurrentMethod().Name, "Sending Reply to Switch Unmanaged Offsite Server Account To Managed.");

                // The reply goes through ReplyToAddAccount, so the remote side receives the
                // converted account in the same form as a new one.
                return new AosCmcSocketEventResult(this.aosCmcApiClientProvider.ReplyToAddAccount(instructionContext, new List<BaasAccount>() { mappedAccount }), instructionContext);
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Switch Unmanaged Offsite Server Account To Managed.", ex);

                return new AosCmcSocketEventResult(new AosCloudResult(System.Net.HttpStatusCode.PreconditionFailed, AosCloudOutcome.Error), instructionContext);
            }
        }
        #endregion
        #region Private Reply and check Methods

        /// <summary>
        /// The task is neither awaited nor stored, so the socket handler returns at once. All
        /// outcome handling happens in GeneralHandleSocketEvent on the pool thread.
        /// </summary>
        private void GeneralHandleSocketEventAsync(Func<AosCmcSocketEventResult> action)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() => GeneralHandleSocketEvent(action));
        }

        /// <summary>
        /// Runs the processor, then passes its outcome and IsErrorCode to CheckOperationResult.
        /// Processors turn their own exceptions into results, so this catch mainly sees exceptions
        /// from that check. It then replies with failure using the result's instruction context and
        /// resync flag.
        /// </summary>
        private void GeneralHandleSocketEvent(Func<AosCmcSocketEventResult> action)
        {
            AosCmcSocketEventResult result = null;
            try
            {
                result = action();

                this.aosCmcApiClientProvider.CheckOperationResult(result.CloudReturnResult, result.IsErrorCode);

                Log(MethodBase.GetCurrentMethod().Name, "Reply Event sent successfully.");
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to reply.", ex);
                ReplyWithFailure(result.InstructionContext, result.ResyncRequired, ex);
            }
        }

        /// <summary>
        /// Builds an error notification from the exception, stamped with local time and the product
        /// name, and sends it. Any send failure is logged and swallowed so the resync step below
        /// still runs.
        /// </summary>
        private void ReplyWithFailure(InstructionContext instructionContext, bool resyncRequired, Exception ex)
        {
            try
            {
                ErrorNotificationBrief errorNotificationBrief = CmcErrorNotificationMapper.Map(ErrorMessageHandler.BuildFromException(DateTime.Now, ex), Utilities.ProductName);
                this.aosCmcApiClientProvider.ReplyWithFailure(instructionContext, errorNotificationBrief);
                Log(MethodBase.GetCurrentMethod().Name, "Reply with failure sent.");
            }
            catch (Exception exception)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Failed to send Reply with failure sent.", exception);
            }

            // The resync runs even when the failure notice could not be sent. A partial resync is
            // tried first, and a full one is only flagged when that returns false, which includes
            // SyncData throwing.
            if (resyncRequired)
            {
                if (!ReSync(fullReSync: false))
                {
                    // Requesting a future full re-sync
                    FullReSyncRequired = true;
                }
            }
        }

        /// <summary>
        /// Turns the ownership test into an exception, so a caller inside a try stops before
        /// changing anything. The thrown message names the account.
        /// </summary>
        private void CheckUserIsManagedByCmc(string accountId)
        {
            if (IsAccountManagedByCmc(accountId))
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Account " + accountId + " is managed by CP.");
            }
            else
            {
                var message = "Account " + accountId + " is NOT managed by CP.";
                this.Log(MethodBase.GetCurrentMethod().Name, message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// An account counts as managed when its stored GrantedToEntityId is not null, so an empty
        /// string still counts. A lookup that throws passes straight to the caller.
        /// </summary>
        private bool IsAccountManagedByCmc(string accountId)
        {
            return this.aosServiceHelper.GetAccountById(accountId).GrantedToEntityId != null;
        }

        /// <summary>
        /// Returns SyncData's own answer, or false when it throws, so a caller cannot tell a
        /// refused sync from a failed one.
        /// </summary>
        private bool ReSync(bool fullReSync)
        {
            try
            {
                var reSyncResult = this.aosCmcApiClientProvider.SyncData(fullReSync);
                this.Log(MethodBase.GetCurrentMethod().Name, "ReSync Config completed.");
                return reSyncResult;
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Failed to ReSync Config.", ex);
                return false;
            }
        }

        /// <summary>
        /// Expects Base64 text, decodes it, and decrypts the bytes with the API client's agent key,
        /// passing false as the second argument. The result is read as UTF-8. Any failure is logged
        /// and rethrown, so each caller falls into its own error result.
        /// </summary>
        private string ConvertToPlain(string password)
        {

            try
            {
                var encStringBytes = Convert.FromBase64String(password);

                return System.Text.Encoding.UTF8.GetString(this.aosCmcApiClientProvider.AgentRsaKey.Decrypt(encStringBytes, false));
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Failed to Convert password", ex);
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// Traces the text under a label built from the runtime type name and the given method
        /// name, adding the exception when one is passed. When the process runs interactively, the
        /// text alone is also written to the console.
        /// </summary>
        private void Log(string type, string text, System.Exception ex = null)
        {
            if (this.logProvider != null)
            {
                if (ex == null)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), type), text);
                }
                else
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), type), text, ex);
                }

                if (System.Environment.UserInteractive)
                {
                    Console.WriteLine(text);
                }
            }
        }
        #endregion
    }
}
