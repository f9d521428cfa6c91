/*
 * Sends replies to instructions received over a socket by posting an instruction response through
 * the Roe client's base client, authorised with the cached JSON web token and tagged with the
 * cached entity id. Every public reply method follows the same pattern: log the instruction id,
 * validate the context, build and post the response, and turn any exception into a
 * CloudReturnResult instead of letting it escape. Most payloads go through the generic
 * ReplyWithSuccess to the shared respond endpoint. Account add, update and delete replies post to
 * their own endpoints and update the delta provider only after an OK status. Each synchronous
 * method has an Async twin that runs it on a new task.
 */
using WelleRix.Sdk.Baas.Roe;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Baas;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Baas;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.BaasApi;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;


using WelleRix.Sdk.Contracts.Interfaces.Delta;
using System.Collections.Generic;
using WelleRix.Sdk.Contracts.Data.Http;

namespace WelleRix.Sdk.Baas.Socket.Replies
{
    /// <summary>
    /// One class serves all five reply interfaces, so every reply shares the same cache, Roe client
    /// and error handling; callers get failures as CloudReturnResult values rather than exceptions.
    /// </summary>
    internal class SocketReplies : IBackupLocationReplies, ICmcReplies, IDriveManagementReplies, ISettingsReplies, ISocketReplies
    {
        #region Globals
        /// <summary>
        /// Used twice per call: an Info entry when processing starts and a Trace entry when an
        /// exception is caught.
        /// </summary>
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Only ReplyToForwardPassword uses this, to encrypt the password with the caller-supplied
        /// public key before it is posted.
        /// </summary>
        private readonly ICryptographyProvider cryptographyProvider;
        /// <summary>
        /// Read on every reply for the current JSON web token and entity id, so a token refreshed
        /// in the cache is picked up by the next reply without rebuilding this class.
        /// </summary>
        private readonly ICacheProvider cacheProvider;
        private readonly ISetting settingApi;
        /// <summary>
        /// Kept in step with the server only by the add, update and delete account replies, and
        /// only when the post returns HttpStatusCode.OK.
        /// </summary>
        private readonly IBaasDeltaProvider baasDeltaProvider;
        /// <summary>
        /// Every outgoing reply goes through GetBaseRoeClient().ProcessRequest with an HTTP POST.
        /// </summary>
        private readonly RoeClient roeClient;
        #endregion

        #region Constructors

        /// <summary>
        /// Any null dependency throws ArgumentNullException here, so the reply methods can use
        /// every checked field without null checks of their own.
        /// </summary>
        internal SocketReplies(ILogProvider logProvider, ICryptographyProvider cryptographyProvider, ICacheProvider cacheProvider, ISetting settingApi, RoeClient roeClient, IBaasDeltaProvider baasDeltaProvider)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
            this.baasDeltaProvider = baasDeltaProvider ?? throw new ArgumentNullException(nameof(baasDeltaProvider));
            this.cryptographyProvider = cryptographyProvider ?? throw new ArgumentNullException(nameof(cryptographyProvider));
            this.settingApi = settingApi ?? throw new ArgumentNullException(nameof(settingApi));
        }

        #endregion

        #region Mgmt

        //CMC Replies

        public CloudReturnResult ReplyToVerifyBackupLocation(InstructionContext instructionContext, VerifyBackupLocationResponse verifyBackupLocationResponse)
        {
            // Exceptions from validation, token lookup or posting all land in the catch below, so
            // this method returns a result rather than throwing.
            try
            {
                // The null-conditional access keeps a null context from failing in the log call,
                // so it reaches the validity check and becomes a mapped error result.
                logProvider.Info($"Processing {nameof(ReplyToVerifyBackupLocation)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToVerifyBackupLocation));

                // Throwing with a code string rather than returning lets the catch below log it
                // and map it through the same path as any other failure; no request is sent for an
                // invalid context.
                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                // ReplyWithSuccess has its own catch, so a failure while posting is logged and
                // mapped there and never reaches the catch in this method.
                return ReplyWithSuccess(instructionContext, verifyBackupLocationResponse);
            }
            catch (Exception exc)
            {
                // The label combines the runtime type name and this method's name, so log entries
                // identify which reply failed.
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                // The exception is mapped to a result, so callers test the returned value instead
                // of catching.
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        /// <summary>
        /// The synchronous method catches its own exceptions and maps them, so the task normally
        /// completes with a CloudReturnResult rather than faulting.
        /// </summary>
        public Task<CloudReturnResult> ReplyToVerifyBackupLocationAsync(InstructionContext instructionContext, VerifyBackupLocationResponse verifyBackupLocationResponse)
        {
            // StartNew on a default TaskFactory queues the blocking HTTP call on the default
            // scheduler, so the caller is not blocked while the reply is sent.
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToVerifyBackupLocation(instructionContext, verifyBackupLocationResponse);
            });
        }

        /// <summary>
        /// Acknowledges a push update with no data of its own; the payload is the constant true.
        /// </summary>
        public CloudReturnResult ReplyToPushUpdate(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToPushUpdate)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToPushUpdate));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                // The boolean is serialised by JsonConvert, so the response parameters carry the
                // JSON text true.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToPushUpdateAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToPushUpdate(instructionContext);
            });
        }

        /// <summary>
        /// Unlike the success replies, the error brief is handed to the ToInstructionReponse
        /// overload as an object instead of being serialised to a JSON string first, and the post
        /// is made here rather than through ReplyWithSuccess.
        /// </summary>
        public CloudReturnResult ReplyWithFailure(InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyWithFailure)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyWithFailure));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                // The token and entity id are read fresh from the cache for this request, in the
                // same way ReplyWithSuccess reads them.
                var jsonWebToken = cacheProvider.GetJsonWebToken();
                var backupServicerId = cacheProvider.GetEntityId();
                var instructionResponse = InstructionMapper.ToInstructionReponse(instructionContext, errorNotificationBrief);

                // Failures go to the same RespondUrl endpoint as success replies; only the content
                // of the instruction response differs.
                return CloudReturnResultMapper.ToCloudReturnResult(roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, BaasApiCallIdentifier.RespondUrl, instructionResponse, new System.Collections.Generic.Dictionary<string, string> { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, backupServicerId));
            }
            catch (Exception exc)
            {
                // This log entry carries the method name and the instruction id instead of the
                // type-method label used by the other reply methods.
                logProvider.Trace(exc, MethodBase.GetCurrentMethod().Name, $"Failed to Reply to Instruction: {instructionContext?.RespondToInstructionId}");
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyWithFailureAsync(InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyWithFailure(instructionContext, errorNotificationBrief);
            });
        }

        #endregion

        #region Drive Management

        //Drive Management Replies

        public CloudReturnResult ReplyToCreateNewFolder(InstructionContext instructionContext, CreateNewFolderResponse createNewFolderResponse)
        {
            // A directory-creation result is passed through unchanged as the success payload after
            // the context check.
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToCreateNewFolder)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToCreateNewFolder));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                // The response object is serialised to JSON inside ReplyWithSuccess, so its public
                // properties decide what the server receives.
                return ReplyWithSuccess(instructionContext, createNewFolderResponse);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToCreateNewFolderAsync(InstructionContext instructionContext, CreateNewFolderResponse createNewFolderResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToCreateNewFolder(instructionContext, createNewFolderResponse);
            });
        }

        /// <summary>
        /// Posts the caller's directory listing to the respond endpoint after the usual context
        /// check.
        /// </summary>
        public CloudReturnResult ReplyToDirectoryList(InstructionContext instructionContext, DirectoryListResponse directoryListResponse)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToDirectoryList)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToDirectoryList));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                // An empty listing is still posted, serialised as whatever JsonConvert produces
                // for the empty response object.
                return ReplyWithSuccess(instructionContext, directoryListResponse);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToDirectoryListAsync(InstructionContext instructionContext, DirectoryListResponse directoryListResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToDirectoryList(instructionContext, directoryListResponse);
            });
        }

        /// <summary>
        /// Posts the drive list to the respond endpoint; the list is not checked for null or empty
        /// before serialisation.
        /// </summary>
        public CloudReturnResult ReplyToGetDriveList(InstructionContext instructionContext, DriveListResponse driveListResponse)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToGetDriveList)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToGetDriveList));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                return ReplyWithSuccess(instructionContext, driveListResponse);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToGetDriveListAsync(InstructionContext instructionContext, DriveListResponse driveListResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToGetDriveList(instructionContext, driveListResponse);
            });
        }

        #endregion

        #region Baas Accounts

        /// <summary>
        /// Unlike the generic replies, this posts to the ReplyToAddAccounts endpoint and then adds
        /// the same accounts to the delta provider, so the local delta state follows what the
        /// server accepted.
        /// </summary>
        public CloudReturnResult ReplyToAddAccount(InstructionContext instructionContext, List<BaasAccount> baasAccounts)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToAddAccount)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToAddAccount));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                var jsonWebToken = cacheProvider.GetJsonWebToken();
                var backupServicerId = cacheProvider.GetEntityId();
                // A list of two accounts becomes one JSON array string with two objects, carried
                // as the parameters of the instruction response.
                var @params = JsonConvert.SerializeObject(baasAccounts);
                var instructionResponse = InstructionMapper.ToInstructionReponse(instructionContext, @params);
                var roeResult =  roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, BaasApiCallIdentifier.ReplyToAddAccounts, instructionResponse, new System.Collections.Generic.Dictionary<string, string> { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, backupServicerId);

                // Only an exact 200 OK updates the delta provider; any other status, including
                // other 2xx codes, leaves local state untouched while its result is still
                // returned.
                if (roeResult.StatusCode == HttpStatusCode.OK)
                {
                    // If this call throws, the catch returns a result mapped from that exception
                    // even though the server has already accepted the reply.
                    baasDeltaProvider.AddBaasAccounts(baasAccounts);
                }

                // The HTTP result, not the delta update, decides the returned value on this path.
                return CloudReturnResultMapper.ToCloudReturnResult(roeResult);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToAddAccountAsync(InstructionContext instructionContext, List<BaasAccount> baasAccounts)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToAddAccount(instructionContext, baasAccounts);
            });
        }

        /// <summary>
        /// Same flow as ReplyToAddAccount, but posts to ReplyToUpdateAccounts and applies the
        /// accounts to the delta provider as updates.
        /// </summary>
        public CloudReturnResult ReplyToUpdateAccount(InstructionContext instructionContext, List<BaasAccount> baasAccounts)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToUpdateAccount)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToUpdateAccount));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                var jsonWebToken = cacheProvider.GetJsonWebToken();
                var backupServicerId = cacheProvider.GetEntityId();
                var @params = JsonConvert.SerializeObject(baasAccounts);
                var instructionResponse = InstructionMapper.ToInstructionReponse(instructionContext, @params);
                var roeResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, BaasApiCallIdentifier.ReplyToUpdateAccounts, instructionResponse, new System.Collections.Generic.Dictionary<string, string> { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, backupServicerId);

                if (roeResult.StatusCode == HttpStatusCode.OK)
                {
                    // Runs only after an OK response, so a rejected update never changes the local
                    // account delta.
                    baasDeltaProvider.UpdateBaasAccounts(baasAccounts);
                }

                return CloudReturnResultMapper.ToCloudReturnResult(roeResult);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToUpdateAccountAsync(InstructionContext instructionContext, List<BaasAccount> baasAccounts)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToUpdateAccount(instructionContext, baasAccounts);
            });
        }

        /// <summary>
        /// Takes account ids rather than full accounts; the ids are posted to ReplyToDeleteAccounts
        /// and removed from the delta provider only after an OK status.
        /// </summary>
        public CloudReturnResult ReplyToDeleteAccount(InstructionContext instructionContext, List<string> accountIds)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToDeleteAccount)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToDeleteAccount));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                var jsonWebToken = cacheProvider.GetJsonWebToken();
                var backupServicerId = cacheProvider.GetEntityId();
                // A list such as "a" and "b" is serialised to the JSON array ["a","b"] before
                // being placed in the response.
                var @params = JsonConvert.SerializeObject(accountIds);
                var instructionResponse = InstructionMapper.ToInstructionReponse(instructionContext, @params);
                var roeResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, BaasApiCallIdentifier.ReplyToDeleteAccounts, instructionResponse, new System.Collections.Generic.Dictionary<string, string> { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, backupServicerId);

                if (roeResult.StatusCode == HttpStatusCode.OK)
                {
                    // The same id list that was posted is removed locally, so both sides drop the
                    // same accounts.
                    baasDeltaProvider.RemoveBaasAccounts(accountIds);
                }

                return CloudReturnResultMapper.ToCloudReturnResult(roeResult);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToDeleteAccountAsync(InstructionContext instructionContext, List<string> accountIds)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToDeleteAccount(instructionContext, accountIds);
            });
        }

        /// <summary>
        /// Wraps the account id and an encrypted password in a ForwardPasswordResponse and posts it
        /// through ReplyWithSuccess; the plain password goes only to the encrypt call.
        /// </summary>
        public CloudReturnResult ReplyToForwardPassword(InstructionContext instructionContext, string accountId, string publicKey, string password)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToForwardPassword)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToForwardPassword));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }
                // Each input is checked in turn with IsNullOrWhiteSpace and has its own code, so
                // the first missing or blank value decides the reported error; a value of only
                // spaces counts as missing.
                if (string.IsNullOrWhiteSpace(accountId)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_002"); }
                if (string.IsNullOrWhiteSpace(publicKey)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_003"); }
                if (string.IsNullOrWhiteSpace(password)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_004"); }

                // The password is encrypted with the public key passed in by the caller, not one
                // held by this class.
                string encryptedPassword = cryptographyProvider.Encrypt(publicKey, password);
                var forwardPasswordResponse = new ForwardPasswordResponse()
                {
                    AccountId = accountId,
                    Password = encryptedPassword
                };

                // Only the account id and the encrypted text are serialised into the response.
                return ReplyWithSuccess(instructionContext, forwardPasswordResponse);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToForwardPasswordAsync(InstructionContext instructionContext, string accountId, string publicKey, string password)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToForwardPassword(instructionContext, accountId, publicKey, password);
            });
        }

        /// <summary>
        /// Acknowledges a password regeneration with the constant payload true; no password data is
        /// sent in this reply.
        /// </summary>
        public CloudReturnResult ReplyToRegenerateAccountPassword(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToRegenerateAccountPassword)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToRegenerateAccountPassword));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToRegenerateAccountPasswordAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToRegenerateAccountPassword(instructionContext);
            });
        }

        /// <summary>
        /// Posts the serialised access info to the ReplyToSetAccountAccess endpoint and, unlike the
        /// add, update and delete replies, leaves the delta provider untouched whatever status
        /// comes back.
        /// </summary>
        public CloudReturnResult ReplyToSetAccountAccess(InstructionContext instructionContext, AccountAccessInfo accountAccessInfo)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToSetAccountAccess)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToSetAccountAccess));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                var jsonWebToken = cacheProvider.GetJsonWebToken();
                var backupServicerId = cacheProvider.GetEntityId();
                var @params = JsonConvert.SerializeObject(accountAccessInfo);
                // The access info is serialised to a JSON string first, matching the parameter
                // form used by the other account replies.
                var instructionResponse = InstructionMapper.ToInstructionReponse(instructionContext, @params);

                return CloudReturnResultMapper.ToCloudReturnResult(roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, BaasApiCallIdentifier.ReplyToSetAccountAccess, instructionResponse, new System.Collections.Generic.Dictionary<string, string> { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, backupServicerId));
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToSetAccountAccessAsync(InstructionContext instructionContext, AccountAccessInfo accountAccessInfo)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToSetAccountAccess(instructionContext, accountAccessInfo);
            });
        }

        #endregion

        #region Account Backup Locations

        /// <summary>
        /// The list of backup-location responses is serialised as one JSON array and posted to the
        /// shared respond endpoint.
        /// </summary>
        public CloudReturnResult ReplyToRequestAccountBackupLocation(InstructionContext instructionContext, List<AccountBackupLocationResponse> accountBackupLocationResponse)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToRequestAccountBackupLocation)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToRequestAccountBackupLocation));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                return ReplyWithSuccess(instructionContext, accountBackupLocationResponse);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToRequestAccountBackupLocationAsync(InstructionContext instructionContext, List<AccountBackupLocationResponse> accountBackupLocationResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToRequestAccountBackupLocation(instructionContext, accountBackupLocationResponse);
            });
        }

        /// <summary>
        /// The flag is posted as the payload through the success path, so a false value still goes
        /// out as a normal reply carrying the JSON text false.
        /// </summary>
        public CloudReturnResult ReplyToUpdateAccountBackupLocation(InstructionContext instructionContext, bool success)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToUpdateAccountBackupLocation)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToUpdateAccountBackupLocation));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                return ReplyWithSuccess(instructionContext, success);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToUpdateAccountBackupLocationAsync(InstructionContext instructionContext, bool success)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToUpdateAccountBackupLocation(instructionContext, success);
            });
        }

        #endregion

        #region CMC to BaaS API

        /// <summary>
        /// Sends the full account list back to the respond endpoint; unlike ReplyToAddAccount, this
        /// does not touch the delta provider.
        /// </summary>
        public CloudReturnResult ReplyToOnGetAllOffsiteServerAccounts(InstructionContext instructionContext, List<BaasAccount> baasAccounts)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToOnGetAllOffsiteServerAccounts)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToOnGetAllOffsiteServerAccounts));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                return ReplyWithSuccess(instructionContext, baasAccounts);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToOnGetAllOffsiteServerAccountsAsync(InstructionContext instructionContext, List<BaasAccount> baasAccounts)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToOnGetAllOffsiteServerAccounts(instructionContext, baasAccounts);
            });
        }

        /// <summary>
        /// Reports the password verification outcome as a JSON boolean; true and false both take
        /// the success path.
        /// </summary>
        public CloudReturnResult ReplyToVerifyOffsiteServerAccountPassword(InstructionContext instructionContext, bool success)
        {
            try
            {
                logProvider.Info($"Processing {nameof(ReplyToVerifyOffsiteServerAccountPassword)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}", nameof(ReplyToVerifyOffsiteServerAccountPassword));

                if (!InstructionMapper.IsValid(instructionContext)) { throw new Exception("INTERR_SDK_SOCKET_REPLIES_001"); }

                return ReplyWithSuccess(instructionContext, success);
            }
            catch (Exception exc)
            {
                logProvider.Trace(exc, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        public Task<CloudReturnResult> ReplyToVerifyOffsiteServerAccountPasswordAsync(InstructionContext instructionContext, bool success)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToVerifyOffsiteServerAccountPassword(instructionContext, success);
            });
        }

        #endregion

        #region Generic

        /// <summary>
        /// Shared sender for every reply posted to RespondUrl: it serialises the payload with
        /// JsonConvert, wraps it in an instruction response, adds the Authorization header from the
        /// mapped token and passes the entity id to ProcessRequest. Callers validate the context
        /// first, because this method does not.
        /// </summary>
        private CloudReturnResult ReplyWithSuccess<T>(InstructionContext instructionContext, T payload)
        {
            try
            {
                var jsonWebToken = cacheProvider.GetJsonWebToken();
                var backupServicerId = cacheProvider.GetEntityId();
                // A null payload is serialised to the JSON text null, so the request is still
                // sent.
                var @params = JsonConvert.SerializeObject(payload);
                var instructionResponse = InstructionMapper.ToInstructionReponse(instructionContext, @params);

                // A new header dictionary is built per request, so no header state is shared
                // between concurrent replies.
                return CloudReturnResultMapper.ToCloudReturnResult(roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, BaasApiCallIdentifier.RespondUrl, instructionResponse, new System.Collections.Generic.Dictionary<string, string> { { "Authorization", JsonWebTokenMapper.Map(jsonWebToken) } }, backupServicerId));
            }
            catch (Exception exc)
            {
                // Failures are logged with the instruction id and mapped here, so the calling
                // reply method receives a result and its own catch stays unused for errors raised
                // in this method.
                logProvider.Trace(exc, MethodBase.GetCurrentMethod().Name, $"Failed to Reply to Instruction: {instructionContext?.RespondToInstructionId}");
                return CloudReturnResultMapper.ToCloudReturnResult(exc);
            }
        }

        #endregion
    }
}
