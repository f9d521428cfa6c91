/*
 * Registers this machine as an offsite server with a BaaS cloud SDK, authenticates it with a
 * generated agent password, and sends it MSP lookups, settings, account syncs, socket replies and
 * a public key. Each cloud call blocks on the SDK task and converts the result with
 * ToAosCloudResult. The result is then either returned to the caller or passed to
 * CheckOperationResult, which throws on any non-success outcome. Shared state is baasUsername
 * (non-null means registered), IsAuthenticated, AgentLoginDetails and AosMspDetails. Register or
 * an existing client id comes first, and most operations call Authenticate before their request.
 * Every public operation logs a failure and rethrows it wrapped in a plain Exception whose message
 * is a fixed per-method error code.
 */
using Lannoto.Base.Security;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Provider.Security;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Data.AosMspClient;
using Lannoto.Contracts.OffsiteServer.Interfaces.Helpers;
using Lannoto.Providers.OffsiteServer.CmcLink.Mappers;
using WelleRix.Contracts.Dto.Api;
using WelleRix.Contracts.Dto.AuthenticationApi;
using WelleRix.Contracts.Dto.BaasApi;
using WelleRix.Contracts.Dto.Constants;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Security;

namespace Lannoto.Providers.OffsiteServer.CmcLink
{
    public class AosCmcApiClientProvider : IAosCmcApiClientProvider
    {
        private readonly Lannoto.Base.Utilities.DataSerializers.JsonSerializer jsonSerializer = new Base.Utilities.DataSerializers.JsonSerializer();
        private readonly ILogProvider logProvider;
        private readonly IBaasSdkProvider baasSdkProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IAosServiceHelper aosServiceHelper;
        /// <summary>
        /// Invoked by UnRegister only when clearCmcData is true, whether or not the client was
        /// registered. The constructor does not null-check it.
        /// </summary>
        private Action ClearCmcDataAction;

        /// <summary>
        /// Client id used as the authentication username. Null means unregistered, because
        /// IsRegistered tests only this field. Register sets it and UnRegister clears it.
        /// </summary>
        private string baasUsername;
        /// <summary>
        /// Guard flag for SyncData. A call made while it is true returns false instead of starting
        /// a second sync.
        /// </summary>
        private bool isAlreadySyncing;

        //Properties
        public bool IsRegistered => baasUsername != null;
        /// <summary>
        /// Set true only after Authenticate succeeds. Set false by a forced or failed Authenticate,
        /// by UnRegister and by ClearAuthentication. While true, Authenticate returns at once
        /// without calling the cloud.
        /// </summary>
        public bool IsAuthenticated { get; private set; }
        public string BaasUsername => baasUsername;
        /// <summary>
        /// Filled by GenerateAndSendPkc once the public key has been accepted and saved. It can
        /// also be assigned from outside.
        /// </summary>
        public System.Security.Cryptography.RSACryptoServiceProvider AgentRsaKey { get; set; }

        /// <summary>
        /// Rejects null for the four service dependencies; clearCmcDataAction is not checked.
        /// Registration state is taken from the client id the SDK helpers return at construction,
        /// so a non-null id makes IsRegistered true before any Register call.
        /// </summary>
        public AosCmcApiClientProvider(IProfileFolderProvider profileFolderProvider, IBaasSdkProvider baasSdkProvider, IAosServiceHelper aosServiceHelper, ILogProvider logProvider, Action clearCmcDataAction)
        {
            if (logProvider == null) { throw new ArgumentNullException(nameof(logProvider)); }

            if (profileFolderProvider == null) { throw new ArgumentNullException(nameof(profileFolderProvider)); }

            if (baasSdkProvider == null) { throw new ArgumentNullException(nameof(baasSdkProvider)); }

            if (aosServiceHelper == null) { throw new ArgumentNullException(nameof(aosServiceHelper)); }

            this.logProvider = logProvider;
            this.baasSdkProvider = baasSdkProvider;
            this.profileFolderProvider = profileFolderProvider;
            this.aosServiceHelper = aosServiceHelper;
            this.ClearCmcDataAction = clearCmcDataAction;
            this.baasUsername = baasSdkProvider.Helpers.RetrieveClientId();
        }

        /// <summary>
        /// Logs in with baasUsername and AgentLoginDetails.AgentPassword, so AgentLoginDetails must
        /// be set first. If it is null, the property access throws inside the try and surfaces as
        /// the 001 wrapper.
        /// </summary>
        public void Authenticate(bool forceAuthentication = false)
        {
            //Check client is authenticated
            if (IsAuthenticated && !forceAuthentication) { return; }

            // Clearing the flag first makes IsAuthenticated read false while a forced re-login is
            // in flight, not true from the earlier session.
            if (forceAuthentication)
            {
                IsAuthenticated = false;
            }
            try
            {
                var task = baasSdkProvider.Authentication.AuthenticateAsync(new CredentialsBrief { Username = baasUsername, Password = AgentLoginDetails.AgentPassword });
                task.Wait();
                // Passing false makes a failed login throw with the server's message text rather
                // than its error code. The inner exception is then wrapped as 001 by the catch
                // below.
                CheckOperationResult(task.Result.ToAosCloudResult(), false);

                IsAuthenticated = true;
                Log(MethodBase.GetCurrentMethod().Name, "Authentication successful");
            }
            catch (Exception ex)
            {
                // Any failure, including a rejected result from CheckOperationResult or a faulted
                // task (Wait throws an AggregateException), leaves the client unauthenticated. The
                // next call to Authenticate therefore retries the login.
                IsAuthenticated = false;
                Log(MethodBase.GetCurrentMethod().Name, "Could not authenticate", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_001", ex);
            }
        }

        /// <summary>
        /// Holds the agent password that Authenticate sends. Register replaces it only after the
        /// server accepts the registration.
        /// </summary>
        public AgentLoginDetails AgentLoginDetails { get; set; }

        /// <summary>
        /// Cached by GetMspDetails. GetAosAccountsManagedByCmc reads ParentEntityDetails.Id from
        /// it, so SyncData needs it to be set first.
        /// </summary>
        public AosMspDetails AosMspDetails { get; set; }

        /// <summary>
        /// Uses the portal key and portal credentials directly and does not call Authenticate, so
        /// it works before the agent has registered.
        /// </summary>
        public AosMspDetails GetMspDetails(string portalKey, string portalUsername, string portalPassword)
        {
            try
            {
                var cloudResult = baasSdkProvider.Access.MspDetail(new BaasAuthenticationDetails { AccessKey = portalKey, Username = portalUsername, Password = portalPassword, InstallationSupportsVellaRel = true });
                var cloudResultData = CheckOperationResult(cloudResult.ToAosCloudResult());

                // Merges the MSP details with the returned customer list and caller public IP into
                // one AosMspDetails. The result is cached in the property before being returned.
                AosMspDetails = cloudResultData.MspDetails.ToAosMspDetails(cloudResultData.Customers, cloudResultData.UserPublicIP);
                Log(MethodBase.GetCurrentMethod().Name, "MSP Details retrieved.");

                return AosMspDetails;
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Could not retrieve the MSP details for this Aos", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_002", ex);
            }
        }

        public AgentLoginDetails Register(string portalKey, string portalUsername, string portalPassword, string aosProductVersion, string dataPort, string controlPort, string serverAddress)
        {
            try
            {
                // Creates a fresh random agent password of the configured length and minimum count
                // of non-alphanumeric characters. This password is sent to the server and later
                // used by Authenticate.
                AgentLoginDetails agentLoginDetails = new AgentLoginDetails() { AgentPassword = Membership.GeneratePassword(WelleRix.Contracts.Dto.Constants.Constants.AgentPasswordLength, WelleRix.Contracts.Dto.Constants.Constants.AgentPasswordMinNonAlpaNumericCharacters) };

                // The machine name is sent as both Name and DisplayName, together with the
                // caller's version, ports and address.
                var cloudApiResponse = baasSdkProvider.Access.Register(new OffsiteServerInformation()
                {
                    AuthenticationDetails = new BaasAuthenticationDetails() { Username = portalUsername, Password = portalPassword, AccessKey = portalKey, InstallationSupportsVellaRel = true },
                    Name = Environment.MachineName,
                    DisplayName = Environment.MachineName,
                    OffsiteServerPassword = agentLoginDetails.AgentPassword,
                    Version = aosProductVersion,
                    DataPort = dataPort,
                    ControlPort = controlPort,
                    ServerAddress = serverAddress

                });

                // On success the result's data is the new client id, which becomes baasUsername. A
                // failure throws before this assignment, so the previous username and
                // AgentLoginDetails stay unchanged.
                baasUsername = CheckOperationResult(cloudApiResponse.ToAosCloudResult());
                AgentLoginDetails = agentLoginDetails;
                Log(MethodBase.GetCurrentMethod().Name, "Registration successful");
                // The password is returned to the caller as well as being stored in
                // AgentLoginDetails.
                return agentLoginDetails;
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Portal Registration was not successful", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_003", ex);
            }

        }

        public void UnRegister(bool clearCmcData = false)
        {
            try
            {
                // Contacts the server only when a client id is held. Otherwise it skips straight
                // to the optional data clearing.
                if (IsRegistered)
                {
                    var task = baasSdkProvider.Access.UnregisterAsync();
                    task.Wait();
                    // A non-success outcome is only logged. Local registration state is still
                    // cleared below, so the client ends up unregistered either way.
                    if (task.Result.Outcome != Outcome.Success)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, $"Failed: {task.Result.ErrorDetails?.ErrorCode} - {task.Result.ErrorDetails?.Message}");
                    }

                    baasUsername = null;
                    IsAuthenticated = false;
                    Log(MethodBase.GetCurrentMethod().Name, "Un-Registration successful");
                }

                // Runs independently of the registration check, so data can be cleared even when
                // nothing was registered.
                if (clearCmcData)
                {
                    ClearCmcDataAction();
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Portal Un-Registration was not successful", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_004", ex);
            }
        }

        public void UpdateOffsiteServerDetails(OffsiteServerDetails offsiteServerDetails)
        {
            try
            {
                // When unregistered, the update is skipped without error or log.
                if (IsRegistered)
                {
                    ApiPostCalls(() => baasSdkProvider.Setting.UpdateOffsiteServerDetailsAsync(offsiteServerDetails));

                    Log(MethodBase.GetCurrentMethod().Name, "Update Offsite Backup Server Details successful");
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Update Offsite Backup Server Details was not successful", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_005", ex);
            }
        }


        public void ReplyWithFailure(InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief)
        {
            try
            {
                // Unlike the other Reply methods, this one checks the returned result itself, so a
                // rejected failure reply throws and is wrapped as 006 instead of being returned.
                var returnResult = ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyWithFailureAsync(instructionContext, errorNotificationBrief));
                CheckOperationResult(returnResult);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyWithFailureAsync failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_006", ex);
            }
        }


        public bool SyncData(bool isFullSync)
        {
            // Re-entry guard. A call that arrives while another sync holds the flag returns false
            // without contacting the server.
            if (!isAlreadySyncing)
            {
                try
                {
                    isAlreadySyncing = true;
                    Authenticate();
                    // Requires AosMspDetails to be set, because the account mapper is given its
                    // parent entity id. A missing value fails here and is rewrapped as 007.
                    var accountsMarkedForProtection = GetAosAccountsManagedByCmc();
                    var task = baasSdkProvider.Setting.SyncDataAsync(accountsMarkedForProtection, isFullSync);

                    task.Wait();
                    CheckOperationResult(task.Result.ToAosCloudResult());
                    return true;
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "SyncDataAsync failed.", ex);
                    throw new Exception("ALTERR_AOSCMCAPICLT_007", ex);
                }
                finally
                {
                    // Reset in finally, so a failed sync does not block later syncs.
                    isAlreadySyncing = false;
                }
            }
            // False means only that a sync was already running, not that a sync failed; failures
            // throw.
            return false;
        }

        /// <summary>
        /// Only drops the local flag, so the next operation that calls Authenticate logs in again.
        /// No server call is made.
        /// </summary>
        public void ClearAuthentication()
        {
            IsAuthenticated = false;
            Log(MethodBase.GetCurrentMethod().Name, "Authentication cleared.");
        }

        private List<BaasAccount> GetAosAccountsManagedByCmc()
        {
            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Getting user accounts managed by CP.");
                var userAccountsList = aosServiceHelper.GetUserAccountListManagedByCmc();
                // Maps the helper's account list to BaasAccount entries, tagged with the MSP
                // parent entity id and this client's id.
                return userAccountsList.ToAosCmcUserAccount(AosMspDetails.ParentEntityDetails.Id, baasUsername);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to get user accounts managed by CP.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_008", ex);
            }
        }

        /// <summary>
        /// Like every ReplyTo method below, this returns the cloud result unchecked so the caller
        /// can inspect its outcome. It throws only when authentication or the SDK task fails,
        /// wrapping that error with its own code.
        /// </summary>
        public Contracts.OffsiteServer.Data.AosCloudResult
            ReplyToForwardPassword(InstructionContext instructionContext, string accountId, string publicKey, string password)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToForwardPasswordAsync(instructionContext, accountId, publicKey, password));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToForwardPassword failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_009", ex);
            }
        }

        public Contracts.OffsiteServer.Data.AosCloudResult
            ReplyToVerifyBackupLocation(InstructionContext instructionContext, VerifyBackupLocationResponse verifyBackupLocationResponse)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToVerifyBackupLocationAsync(instructionContext, verifyBackupLocationResponse));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToVerifyBackupLocation failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_010", ex);
            }
        }

        public Contracts.OffsiteServer.Data.AosCloudResult
            ReplyToDeleteAccount(InstructionContext instructionContext, List<string> accountIds)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToDeleteAccountAsync(instructionContext, accountIds));

            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToDeleteAccount failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_011", ex);
            }
        }

        public Contracts.OffsiteServer.Data.AosCloudResult
            ReplyToUpdateAccount(InstructionContext instructionContext, List<BaasAccount> baasAccounts)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToUpdateAccountAsync(instructionContext, baasAccounts));

            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToUpdateAccount failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_012", ex);
            }
        }

        public Contracts.OffsiteServer.Data.AosCloudResult
            ReplyToPushUpdate(InstructionContext instructionContext)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToPushUpdateAsync(instructionContext));

            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToPushUpdate failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_013", ex);
            }
        }

        public Contracts.OffsiteServer.Data.AosCloudResult ReplyToGetDriveList(InstructionContext instructionContext, DriveListResponse driveListResponse)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToGetDriveListAsync(instructionContext, driveListResponse));

            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToGetDriveListAsync failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_014", ex);
            }
        }

        public Contracts.OffsiteServer.Data.AosCloudResult ReplyToAddAccount(InstructionContext instructionContext, List<BaasAccount> baasAccounts)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToAddAccountAsync(instructionContext, baasAccounts));

            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToAddAccount failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_015", ex);
            }
        }

        public Contracts.OffsiteServer.Data.AosCloudResult ReplyToDirectoryList(InstructionContext instructionContext, DirectoryListResponse directoryListResponse)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToDirectoryListAsync(instructionContext, directoryListResponse));

            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToDirectoryList failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_016", ex);
            }
        }

        public Contracts.OffsiteServer.Data.AosCloudResult ReplyToCreateNewFolder(InstructionContext instructionContext, CreateNewFolderResponse createNewFolderResponse)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToCreateNewFolderAsync(instructionContext, createNewFolderResponse));

            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToCreateNewFolder failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_017", ex);
            }
        }

        public Contracts.OffsiteServer.Data.AosCloudResult
            ReplyToRequestAccountBackupLocation(InstructionContext instructionContext,
                                                List<AccountBackupLocationResponse> accountBackupLocationResponses)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToRequestAccountBackupLocationAsync(instructionContext, accountBackupLocationResponses));

            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToCreateNewFolder failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_018", ex);
            }
        }

        public Contracts.OffsiteServer.Data.AosCloudResult
            ReplyToUpdateAccountBackupLocation(InstructionContext instructionContext, bool success)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToUpdateAccountBackupLocationAsync(instructionContext, success));

            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToUpdateAccountBackupLocation failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_019", ex);
            }
        }

        public Contracts.OffsiteServer.Data.AosCloudResult
            ReplyToGetAllOffsiteServerAccounts(InstructionContext instructionContext,
                                               List<BaasAccount> baasAccounts)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToOnGetAllOffsiteServerAccountsAsync(instructionContext, baasAccounts));

            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToUpdateAccountBackupLocation failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_024", ex);
            }
        }

        public Contracts.OffsiteServer.Data.AosCloudResult ReplyToVerifyOffsiteServerAccountPassword(InstructionContext instructionContext, bool match)
        {
            try
            {
                return ApiSocketReplyPostCalls(() => baasSdkProvider.SocketReplies.ReplyToVerifyOffsiteServerAccountPasswordAsync(instructionContext, match));

            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "ReplyToVerifyOffsiteServerAccountPassword failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_025", ex);
            }
        }


        /// <summary>
        /// Authenticates before opening the socket. A failed connect result is turned into an
        /// exception and wrapped as 020.
        /// </summary>
        public void SocketConnect()
        {
            try
            {
                Authenticate();

                var result = baasSdkProvider.SocketClient.Connect();

                CheckOperationResult(result.ToAosCloudResult());
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Socket client Connect failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_020", ex);
            }
        }


        /// <summary>
        /// Also authenticates first, so disconnecting after ClearAuthentication triggers a fresh
        /// login before the disconnect is sent.
        /// </summary>
        public void SocketDisconnect()
        {
            try
            {
                Authenticate();
                var result = baasSdkProvider.SocketClient.Disconnect();
                CheckOperationResult(result.ToAosCloudResult());
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Socket Client Disconnect failed.", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_021", ex);
            }
        }


        /// <summary>
        /// Takes a factory rather than a task, so the request is created only after Authenticate
        /// has run. A non-success result throws here.
        /// </summary>
        private void ApiPostCalls(Func<Task<CloudReturnResult>> func)
        {
            Authenticate();
            var task = func();
            task.Wait();
            CheckOperationResult(task.Result.ToAosCloudResult());
        }

        /// <summary>
        /// Same authenticate-then-call sequence as ApiPostCalls, but it returns the converted
        /// result instead of checking it.
        /// </summary>
        private Contracts.OffsiteServer.Data.AosCloudResult ApiSocketReplyPostCalls(Func<Task<CloudReturnResult>> func)
        {
            Authenticate();
            var task = func();
            task.Wait();
            return task.Result.ToAosCloudResult();
        }

        public void GenerateAndSendPkc()
        {
            string pkcPublicAsXml;
            try
            {
                var provider = new CryptographyProvider();
                // Only the public half of the new RSA key is sent to the cloud. The full key pair
                // stays local.
                var rsaKey = provider.Generate();

                // Get and send the public key to the cloud
                pkcPublicAsXml = provider.GetPublicKeyXml(rsaKey);

                ApiPostCalls(() => baasSdkProvider.Access.SavePublicKeyAsync(pkcPublicAsXml));

                //Save key pair if API call is successful
                PkcManager.ProtectAndSave(rsaKey, profileFolderProvider.AosCmcPkiPath);

                AgentRsaKey = rsaKey;
                Log(MethodBase.GetCurrentMethod().Name, "PKC successful");
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Could not generate/send PKC", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_022", ex);
            }

        }

        public void SetTimezone()
        {
            OffsiteServerTimezone timezoneInfo;

            try
            {
                // Sends the local zone id and its base offset in whole minutes, which excludes
                // daylight saving. For example, UTC+05:30 gives 330 and UTC-08:00 gives -480, both
                // well within Int16 range.
                timezoneInfo =
                  new OffsiteServerTimezone()
                  {
                      OffsiteServerTzId = TimeZoneInfo.Local.Id,
                      OffsiteServerTzOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes)
                  };

                ApiPostCalls(() => baasSdkProvider.Access.SetTimezoneAsync(timezoneInfo));

                Log(MethodBase.GetCurrentMethod().Name, "Timezone successful");
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Could not send agent timezone information", ex);
                throw new Exception("ALTERR_AOSCMCAPICLT_023", ex);
            }
        }


        /// <summary>
        /// Extracts any error conditions from the cloudReturn parameter. 
        /// If there is an exception, it reads the message, otherwise it converts the enum to its string equivalent.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cloudReturnResult"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public T CheckOperationResult<T>(Contracts.OffsiteServer.Data.AosCloudResult<T> cloudReturnResult)
        {
            // On success only Data is returned. On failure the code and message are logged, and
            // the thrown Exception carries the message, never the code.
            if (cloudReturnResult.Outcome != Contracts.OffsiteServer.Data.AosCloudOutcome.Success)
            {
                string message = string.Empty;
                string codeMessage = string.Empty;
                ConvertErrorMessage(cloudReturnResult, out message, out codeMessage);

                Log(MethodBase.GetCurrentMethod().Name, $"Failed: {codeMessage} - {message}");
                throw new Exception(message);
            }

            return cloudReturnResult.Data;
        }

        /// <summary>
        /// Throws on any outcome other than Success. isErrorCode picks the exception text: the
        /// error code when true, the message otherwise.
        /// </summary>
        public void CheckOperationResult(Contracts.OffsiteServer.Data.AosCloudResult cloudReturnResult, bool isErrorCode = false)
        {
            if (cloudReturnResult.Outcome != Contracts.OffsiteServer.Data.AosCloudOutcome.Success)
            {
                // A 404 adds an account-locked log line before the general failure log. The
                // exception that follows is the same as for any other failure.
                if (cloudReturnResult.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Authentication Failed and account has been locked");
                }
                string message = string.Empty;
                string codeMessage = string.Empty;
                ConvertErrorMessage(cloudReturnResult, out message, out codeMessage);

                Log(MethodBase.GetCurrentMethod().Name, $"Failed: {codeMessage} - {message}");
                if (isErrorCode)
                {
                    throw new Exception(codeMessage);
                }
                throw new Exception(message);
            }
        }

        private void ConvertErrorMessage<T>(Contracts.OffsiteServer.Data.AosCloudResult<T> cloudReturnResultData, out string message, out string codeMessage)
        {
            // Copies status, outcome and error details into the non-generic result type so that
            // one conversion routine serves both kinds of result.
            var cloudReturnResult = new Contracts.OffsiteServer.Data.AosCloudResult(cloudReturnResultData.HttpStatusCode, cloudReturnResultData.Outcome, cloudReturnResultData.ErrorDetails);
            ConvertErrorMessage(cloudReturnResult, out message, out codeMessage);
        }

        private void ConvertErrorMessage(Contracts.OffsiteServer.Data.AosCloudResult cloudReturnResult, out string message, out string codeMessage)
        {
            // Without error details, the HTTP status name becomes the code and the outcome's enum
            // name becomes the message. For example, a 401 with no details gives the code
            // "Unauthorized".
            if (cloudReturnResult.ErrorDetails == null)
            {
                codeMessage = cloudReturnResult.HttpStatusCode.ToString();
                message = cloudReturnResult.Outcome.ToString();
                return;
            }
            message = cloudReturnResult.ErrorDetails.Message;
            codeMessage = cloudReturnResult.ErrorDetails.ErrorCode;
        }

        /// <summary>
        /// Labels each trace with the runtime type name and the method name the caller passes in.
        /// The exception is attached only when one is given.
        /// </summary>
        private void Log(string type, string text, Exception ex = null)
        {
            if (logProvider == null) { return; }

            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text, ex);
            }
            // When running in an interactive session, the text (not the exception) is also echoed
            // to the console.
            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }
    }
}
