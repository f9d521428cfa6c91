/*
 * Registers this machine's agent with a remote portal API, authenticates it, and pushes its key,
 * timezone, sync errors and operation history. Register creates a random agent password and stores
 * it encrypted on disk. Authenticate uses that password to get authentication details holding a
 * JSON web token, saves them to the token file, and sets a renew date one day ahead;
 * RenewAuthenticate repeats Authenticate once that date has passed. GenerateAndSendPkc,
 * SendTimezone and Unregister read the token file and send it as a bearer header, so Authenticate
 * must have succeeded first, and a 401 reply sets the shared jwtExpired flag. The two Add methods
 * append to shared in-memory queues under a lock and write the whole queue to disk before trying
 * to send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Web.Security;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.HttpClient;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Enums;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Providers.MspClient.Mappers;
using WelleRix.Contracts.Dto.AgentApi.Access;
using WelleRix.Contracts.Dto.AgentApi.OperationHistory;
using WelleRix.Contracts.Dto.AgentApi.SyncError;
using WelleRix.Contracts.Dto.Constants;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.Access;
using WelleRix.Contracts.Dto.RulesOfEngagement;
using Newtonsoft.Json;

namespace Lannoto.Providers.MspClient
{
    using Constants = WelleRix.Contracts.Dto.Constants.Constants;

    public partial class MspApiClientProvider : IMspApiClientProvider
    {
        /// <summary>
        /// Reports the portal's verdict on the agent and portal credentials without storing
        /// anything. It never throws: every failure, including a missing agent ID, turns into a
        /// status value.
        /// </summary>
        public AgentConnectionStatus TestConnection(string portalKeyOrUsername = "", string portalPassword = "")
        {
            try
            {
                if (string.IsNullOrEmpty(providerFactory.MspProvider.AgentId))
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Cannot test connection to API since Msp Agent ID does not exist");
                    // This exception is caught by the general handler below, so a missing agent ID
                    // returns UnknownError to the caller.
                    throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001");
                }

                var identification = portalKeyOrUsername;
                ApiKeyPair apiKeyPair;
                // The out key pair supplies the API key header added to the request further down.
                var apiUrl = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.DataApi, out apiKeyPair);
                // The portal key or username goes into the URL build, not into the request body.
                var baseUri = providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.AuthenticateTestAgentConnection, apiUrl, identification);

                // Unlike registration, this payload carries no agent password, only the portal
                // password.
                var agentRegistration = new AgentInformation
                {
                    AgentId = providerFactory.MspProvider.AgentId,
                    AgentName = Environment.MachineName,
                    AgentFriendlyName = Environment.MachineName,
                    AgentVersion = providerFactory.ProductVersion,
                    PortalPassword = portalPassword
                };

                var httpHeaders = new Dictionary<string, string> { { apiKeyPair.HeaderKey, apiKeyPair.HeaderValue } };
                var agentRegistrationResult = JsonConvert.DeserializeObject<AgentAuthenticationResponse>(
                    HttpClientHelper.InvokeHttpCall(
                        HttpMethodType.Post, baseUri, ApiCallIdentifier.AuthenticateTestAgentConnection, providerFactory.CmcRuleProvider,
                        JsonConvert.SerializeObject(agentRegistration), httpHeaders).Data);
                // If the response data is missing or does not deserialize, the resulting exception
                // lands in the general handler and the method returns UnknownError.
                return agentRegistrationResult.AgentConnectionStatus;
            }
            catch (WebException ex)
            {
                var agentConnectionStatus = AgentConnectionStatus.UnknownError;

                // Only ConnectFailure maps to NetworkError. Every other status, for example
                // NameResolutionFailure or Timeout, gives UnknownError and differs only in the
                // logged text.
                if (ex.Status == WebExceptionStatus.ConnectFailure)
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Could not Test Connection to Portal due to network issues", ex);
                    agentConnectionStatus = AgentConnectionStatus.NetworkError;
                }
                else
                {
                    Log(MethodInfo.GetCurrentMethod().Name, $"Could not Test Connection to Portal - Status: {ex.Status}", ex);                    
                }

                return agentConnectionStatus;
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Could not Test Connection to Portal", ex);
                return AgentConnectionStatus.UnknownError;
            }
        }

        /// <summary>
        /// Registers the agent and, on success, keeps the newly generated agent password both
        /// encrypted on disk and in AgentLoginDetails, where Authenticate reads it. Every failure
        /// is rethrown as a plain Exception whose message is an error code, with the cause kept as
        /// the inner exception.
        /// </summary>
        public void Register(string entityId, string portalKeyOrUsername = "", string portalPassword = "", bool allowManagement = true, string migratedAgentId = "")
        {
            try
            {
                if (String.IsNullOrEmpty(providerFactory.MspProvider.AgentId))
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Cannot test connection to API since Msp Agent ID does not exist");
                    throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001");
                }

                // Membership.GeneratePassword builds a random password of the configured length
                // with at least the configured number of non-alphanumeric characters. A new one is
                // made on every call, and it replaces the stored one only after the portal accepts
                // the registration.
                var agentLogin = new AgentLoginDetails
                {
                    AgentPassword = Membership.GeneratePassword(Constants.AgentPasswordLength,
                        Constants.AgentPasswordMinNonAlpaNumericCharacters)
                };

                // The separate portal login check runs only when a password is given. Its response
                // body is ignored, so only an exception from the call stops registration.
                if (!string.IsNullOrEmpty(portalPassword))
                {
                    // The key pair is discarded, so this check is sent without the API key header.
                    var apiIdentifier = providerFactory.CmcRuleProvider.GetFullApiUrl(ApiCallIdentifier.CheckPortalLogin, out _);

                    var userCredentials = new UserCredentials(){ Email = portalKeyOrUsername, Password = portalPassword };

                    HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, apiIdentifier, ApiCallIdentifier.CheckPortalLogin,
                                                    providerFactory.CmcRuleProvider, JsonConvert.SerializeObject(userCredentials));
                }

                var apiUrl = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.DataApi, out var apiKeyPair);
                // The portal key or username is passed into the registration URL whether or not a
                // password was given.
                var baseUri = providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.AgentRegistration, apiUrl, portalKeyOrUsername);

                var agentRegistration = new AgentInformation
                {
                    AgentId = providerFactory.MspProvider.AgentId,
                    AgentName = Environment.MachineName,
                    AgentFriendlyName = Environment.MachineName,
                    AgentVersion = providerFactory.ProductVersion,
                    PortalPassword = portalPassword,
                    AgentPassword = agentLogin.AgentPassword,
                    AllowManagement = allowManagement,
                    EndUserEntityId = entityId,
                    InstallationSupportsVellaRel = true
                };

                // The migration header is always sent, carrying an empty string when no migrated
                // agent ID is passed.
                var httpHeaders = new Dictionary<string, string>
                    {{ apiKeyPair.HeaderKey, apiKeyPair.HeaderValue }, { "X-V8-Agent-Id", migratedAgentId }};
                var agentRegistrationResult = JsonConvert.DeserializeObject<AgentRegistrationResponse>(
                    HttpClientHelper.InvokeHttpCall(
                        HttpMethodType.Post, baseUri, ApiCallIdentifier.AgentRegistration, providerFactory.CmcRuleProvider,
                        JsonConvert.SerializeObject(agentRegistration), httpHeaders).Data);

                // failed agent registration based on connection status
                if (agentRegistrationResult.AgentConnectionStatus != AgentConnectionStatus.Success)
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Portal Authentication Failed");
                    // This is caught by the AuthenticationException handler below and rethrown
                    // with the same message code.
                    throw new AuthenticationException("ALTERR_MSPAPICLIENTPROVIDER_001");
                }

                // success registering
                if (agentRegistrationResult.AgentConnectionStatus == AgentConnectionStatus.Success)
                {
                    // The file is written before the field is set. If the write throws, the
                    // in-memory details stay unchanged and the general handler reports failure,
                    // even though the portal has already answered Success.
                    protectedDataFileProtector.SerializeAndProtect(agentLogin, providerFactory.ProfileFolderProvider.MspAgentLoginDetails);
                    AgentLoginDetails = agentLogin;
                }
                
                // Applies the current value of the shared managed-by field to the global
                // configuration on every successful registration.
                SetGlobalConfigManagedByVellaRel(mspDetailsIndicateMspIsManagedByVellaRel);

                Log(MethodInfo.GetCurrentMethod().Name, "Registration successful");
                // Clears the shared expiry flag that the bearer-token calls set on a 401.
                jwtExpired = false;
            }
            catch (AuthenticationException ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Portal authentication was not successful", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001", ex);
            }
            catch (WebException ex)
            {
                // A 400 reply whose JSON message equals Constants.AgentConflictError becomes the
                // separate _003 code. Any other 400 falls through to the status checks below.
                if (ex.Response is HttpWebResponse httpResponse)
                {
                    if (httpResponse.StatusCode == HttpStatusCode.BadRequest)
                    {
                        // read the HTTP response
                        var result = httpResponse.GetResponseStream();
                        if (result != null)
                        {
                            // Disposing the reader also disposes the response stream it wraps.
                            using (var stream = new StreamReader(result))
                            {
                                var deserializedResponse = JsonConvert
                                    .DeserializeObject<BadRequestResponse>(stream.ReadToEnd());

                                if (deserializedResponse.Message == Constants.AgentConflictError)
                                {
                                    Log(MethodInfo.GetCurrentMethod().Name, "Conflict in agent record on portal", ex);
                                    throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_003", ex);
                                }
                            }
                        }
                    }
                }

                // Connection failures and all other statuses are rethrown with the same message
                // code; only the log text tells them apart.
                if (ex.Status == WebExceptionStatus.ConnectFailure)
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Could not authenticate to Portal due to network issues", ex);
                    throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001", ex);
                }

                Log(MethodInfo.GetCurrentMethod().Name, $"Could not authenticate to Portal - Status: {ex.Status}", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001", ex);
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Could not authenticate to Portal", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001", ex);
            }
        }

        /// <summary>
        /// Re-authenticates only when authentication details are loaded and the renew date has
        /// passed. Errors are logged and swallowed. Example: authenticating at 10:00 UTC sets the
        /// renew date to 10:00 the next day, so a call at 09:59 that day does nothing and a call at
        /// 10:01 re-authenticates. A failed attempt leaves the date unchanged, so the next call
        /// tries again.
        /// </summary>
        public void RenewAuthenticate()
        {
            try
            {
                if (this.AgentAuthenticationDetails != null && this.jwtRenewDate != null)
                {
                    if (this.jwtRenewDate < DateTime.UtcNow)
                    {
                        Log(MethodInfo.GetCurrentMethod().Name, "Going to Renew JWT since Renew has been reached");
                        // Reuses the entity ID from the current authentication details.
                        this.Authenticate(AgentAuthenticationDetails.EntityId);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Failed Renew JWT", ex);
            }
        }

        /// <summary>
        /// Exchanges the agent ID and the password stored by Register for authentication details,
        /// then saves them to the token file and to memory. It needs a non-empty agent ID and agent
        /// password, and it sends no API key header because the key pair is discarded.
        /// </summary>
        public void Authenticate(string entityId)
        {
            try
            {
                if (string.IsNullOrEmpty(providerFactory.MspProvider.AgentId))
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Cannot test connection to API since Msp Agent ID does not exist");
                    throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001");
                }

                // AgentLoginDetails is only filled by a successful Register in this code, so
                // calling this before registration throws.
                if (AgentLoginDetails == null || string.IsNullOrEmpty(AgentLoginDetails.AgentPassword))
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Cannot authenticate without a password");
                    throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001");
                }

                var apiUrl = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.DataApi, out _);
                var baseUri = providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.AuthenticateAgent, apiUrl, entityId);

                var agentAuth = new AgentAuthDetails
                {
                    AgentId = providerFactory.MspProvider.AgentId,
                    AgentPassword = AgentLoginDetails.AgentPassword,
                    EntityId = entityId
                };

                var agentAuthResult = JsonConvert.DeserializeObject<AgentAuthenticationResponse>(
                    HttpClientHelper.InvokeHttpCall(
                        HttpMethodType.Post, baseUri, ApiCallIdentifier.AuthenticateAgent, providerFactory.CmcRuleProvider,
                        JsonConvert.SerializeObject(agentAuth)).Data);

                // failed agent registration based on connection status
                if (agentAuthResult.AgentConnectionStatus != AgentConnectionStatus.Success)
                {
                    // Only the lockout and payment-block statuses unregister the agent from the
                    // portal before throwing. Every other non-success status just throws.
                    if (agentAuthResult.AgentConnectionStatus == AgentConnectionStatus.PasswordLockedAfterRepeatedFailedPasswordAttempts)
                    {
                        // Account has been locked - Activation process had to be completed succesfully for this error
                        // resolves to code 11 and in turn means too many invalid login attempts
                        Log(MethodInfo.GetCurrentMethod().Name, "Authentication Failed and account has been locked - Unregistering");
                        this.providerFactory.MspProvider.PortalUnregister();

                    }
                    else if (agentAuthResult.AgentConnectionStatus == AgentConnectionStatus.BlockedDueToPayment)
                    {
                        // Agent is blocked - resolves to code 14
                        Log(MethodInfo.GetCurrentMethod().Name, "Authentication Failed, this Agent has been blocked - Unregistering");
                        this.providerFactory.MspProvider.PortalUnregister();
                    }

                    Log(MethodInfo.GetCurrentMethod().Name, "Portal Authentication Failed");
                    throw new AuthenticationException("ALTERR_MSPAPICLIENTPROVIDER_001");
                }

                // The token file is written before the in-memory state changes. A failed write
                // leaves the old details and renew date in place, and the general handler marks
                // the call as failed.
                protectedDataFileProtector.SerializeAndProtect(agentAuthResult.AgentAuthenticationDetails,
                    providerFactory.ProfileFolderProvider.MspTokenPath);

                AgentAuthenticationDetails = agentAuthResult.AgentAuthenticationDetails;
                // RenewAuthenticate compares this date with the current UTC time to decide whether
                // to refresh.
                jwtRenewDate = DateTime.UtcNow.AddDays(1);
                jwtExpired = false;
                // A success is the only place that clears the failure flag; every catch block
                // below sets it.
                jwtAuthenticationCallFailed = false;
                
                Log(MethodInfo.GetCurrentMethod().Name, "Authentication successful");
            }
            catch (AuthenticationException ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Portal authentication was not successful", ex);
                jwtAuthenticationCallFailed = true;

                // Only a rejection by the portal disconnects the signaler connection. Network and
                // other failures leave it alone.
                providerFactory.MspProvider.DisconnectSignalerConnection();

                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001", ex);
            }
            catch (WebException ex)
            {
                jwtAuthenticationCallFailed = true;

                if (ex.Status == WebExceptionStatus.ConnectFailure)
                {
                    Log(MethodInfo.GetCurrentMethod().Name, "Could not authenticate to Portal due to network issues", ex);
                    throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001", ex);
                }

                Log(MethodInfo.GetCurrentMethod().Name, $"Could not authenticate to Portal - Status: {ex.Status}", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001", ex);
            }
            catch (Exception ex)
            {
                jwtAuthenticationCallFailed = true;
                Log(MethodInfo.GetCurrentMethod().Name, "Could not authenticate to Portal", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001", ex);
            }
        }

        /// <summary>
        /// Creates a new RSA key pair, sends its public key XML to the portal using the stored
        /// token, and only after the post returns saves the protected key to disk and sets
        /// AgentRsaKey. If the post throws, the new key is dropped and the previously saved key
        /// file is not touched.
        /// </summary>
        public void GenerateAndSendPkc()
        {
            try
            {
                // generate the PKI and get the public key xml
                var rsa = PkcManager.Generate();
                var publicKeyXml = PkcManager.GetPublicKeyXml(rsa);

                // The token is read from the file written by Authenticate, not from the in-memory
                // details, so that file must exist.
                var agentAuth = this.protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(
                    providerFactory.ProfileFolderProvider.MspTokenPath);

                // wrap up the public key xml
                var apiUrl = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.DataApi, out var _);
                var baseUri = providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.AgentSavePkc, apiUrl, agentAuth.EntityId);

                // The JSON web token from the file is sent as a bearer authorization header; no
                // API key header is added.
                var httpHeaders = new Dictionary<string, string> { { "Authorization", $"bearer {agentAuth.JsonWebToken}" } };

                HttpClientHelper.InvokeHttpCall(
                    HttpMethodType.Post, baseUri, ApiCallIdentifier.AgentSavePkc, providerFactory.CmcRuleProvider,
                    JsonConvert.SerializeObject(publicKeyXml), httpHeaders);

                // if authentication is successful, protect and store serialized pkc
                PkcManager.ProtectAndSave(rsa, providerFactory.ProfileFolderProvider.MspPkiPath);

                // Note: Only on successful registration, this needs to be set to null (read always from file)                
                AgentRsaKey = rsa;

                Log(MethodInfo.GetCurrentMethod().Name, "PKC successful");
            }
            catch (WebException ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, $"PKC Save Web Exception: {ex.Status}", ex);
                // A 401 sets the shared jwtExpired flag; any other status only adds log entries
                // before the rethrow.
                if (ex.Response is HttpWebResponse httpResponse)
                {
                    if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Log(MethodInfo.GetCurrentMethod().Name, "PKC Save call could not be authenticated using JWT", ex);
                        jwtExpired = true;
                    }
                }
                Log(MethodInfo.GetCurrentMethod().Name, "A WebException occured while sending PKC", ex);
                // All failures here are rethrown with the _002 code, unlike the _001 code used by
                // registration and authentication.
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_002", ex);

            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Could not generate/send PKC", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_002", ex);
            }
        }

        /// <summary>
        /// Sends the local time zone ID and offset to the portal using the bearer token read from
        /// the token file. Failures are rethrown with the _002 code after a 401 has set jwtExpired.
        /// </summary>
        public void SendTimezone()
        {
            try
            {
                var agentAuth = this.protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(
                    providerFactory.ProfileFolderProvider.MspTokenPath);

                var apiUrl = this.providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.DataApi, out _);
                var baseUri = this.providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.SendTimezone, apiUrl, agentAuth.EntityId);

                // BaseUtcOffset is the standard offset and ignores daylight saving. A UTC+05:30
                // zone sends 330, and a zone with a UTC+01:00 base still sends 60 during summer
                // time.
                var agentTimezone = new AgentTimezone
                {
                    AgentTzId = TimeZoneInfo.Local.Id,
                    AgentTzOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes)
                };

                var httpHeaders = new Dictionary<string, string> { { "Authorization", $"bearer {agentAuth.JsonWebToken}" } };

                HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, baseUri, ApiCallIdentifier.SendTimezone, providerFactory.CmcRuleProvider,
                                                JsonConvert.SerializeObject(agentTimezone), httpHeaders);

                Log(MethodInfo.GetCurrentMethod().Name, "Timezone successful");
            }
            catch (WebException ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, $"Timezone Save Web Exception: {ex.Status}", ex);
                if (ex.Response is HttpWebResponse httpResponse)
                {
                    if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Log(MethodInfo.GetCurrentMethod().Name, "Timezone Save call could not be authenticated using JWT", ex);
                        jwtExpired = true;
                    }
                }
                Log(MethodInfo.GetCurrentMethod().Name, "Web exception occured while sending timezone", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_002", ex);
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Could not send agent timezone information", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_002", ex);
            }
        }

        /// <summary>
        /// Asks the portal to unregister this agent with an empty body and the bearer token from
        /// the token file. Local files and in-memory state are not changed here.
        /// </summary>
        public void Unregister()
        {
            try
            {
                // Unregistering needs the token file written by Authenticate; without it the read
                // fails and the general handler rethrows.
                var agentAuth = this.protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(
                    providerFactory.ProfileFolderProvider.MspTokenPath);

                var apiUrl = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.DataApi, out _);
                var baseUri = providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.UnregisterAgent, apiUrl, agentAuth.EntityId);

                var httpHeaders = new Dictionary<string, string> { { "Authorization", $"bearer {agentAuth.JsonWebToken}" } };

                HttpClientHelper.InvokeHttpCall(
                    HttpMethodType.Post, baseUri, ApiCallIdentifier.UnregisterAgent, providerFactory.CmcRuleProvider, null, httpHeaders);

                Log(MethodInfo.GetCurrentMethod().Name, "Unregister successful");
            }
            catch (WebException ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, $"PKC Save Web Exception: {ex.Status}", ex);
                if (ex.Response is HttpWebResponse httpResponse)
                {
                    if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Log(MethodInfo.GetCurrentMethod().Name, "Unregister call could not be authenticated using JWT", ex);
                        // A 401 sets the shared jwtExpired flag; other statuses are only logged
                        // before the rethrow.
                        jwtExpired = true;
                    }
                }
                Log(MethodInfo.GetCurrentMethod().Name, "A WebException occured while unregistering agent", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_002", ex);

            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Could not Unregister agent", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_002", ex);
            }
        }

        /// <summary>
        /// Adds one sync error to the shared queue and writes the whole queue to disk, then returns
        /// the result of SendSyncErrors. Any exception returns false. The entry is queued before
        /// sending is tried, so a failed send still leaves it in the queue.
        /// </summary>
        public bool AddErrorSync(AgentSyncErrorInformation agentSyncErrorinformation)
        {
            var syncErrorWasSend = false;
            try
            {
                // The lock covers both the add and the disk write, so the file matches the queue
                // at that moment. Sending runs after the lock is released.
                lock (queuedAgentSyncErrors)
                {
                    queuedAgentSyncErrors.Add(agentSyncErrorinformation);

                    this.jsonSerializer.SerializeToDisk(queuedAgentSyncErrors,
                        providerFactory.ProfileFolderProvider.MspSyncErrorsQueuePath);
                }
                syncErrorWasSend = this.SendSyncErrors();
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Failed to add Error Sync", ex);
                syncErrorWasSend = false;
            }

            return syncErrorWasSend;
        }

        /// <summary>
        /// Filters archived jobs, maps the rest to operation history entries, queues them under a
        /// lock and writes the whole queue to disk, then sends it. Example: two successful
        /// retention jobs give addedCount 0, so the queue is rewritten and true is returned without
        /// sending. One failed backup is mapped, enriched with schedule times, queued and sent. A
        /// null list throws inside the try and returns false.
        /// </summary>
        public bool AddOperationHistory(List<Lannoto.Contracts.Data.Jobs.ArchivedJob> archivedJobs)
        {
            var addedCount = 0;
            var allOperationsAreSend = false;
            try
            {
                lock (queuedOperationHistories)
                {
                    foreach (var archivedJob in archivedJobs)
                    {
                        // Retention and local retention merge jobs are dropped only when they
                        // succeeded; failed ones are still queued.
                        if (archivedJob.JobType.OperationType == Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.Retention
                            || archivedJob.JobType.OperationType == Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.LocalRetentionMerge) 
                        {
                            //Dont have to send them to CP if they where succesfull
                            if (archivedJob.OperationResult.JobResult == Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Success)
                            {
                                Log(MethodInfo.GetCurrentMethod().Name, "Skipping submission of retention Job to CP");
                                continue;
                            }
                        }

                        // do not add 'Lannoto Self Backup' operations that are finished
                        if (archivedJob.JobType.OperationType == Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.LannotoSelfBackup &&
                            archivedJob.OperationResult.JobResult != Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.ErrorOperationCancelled) 
                            continue;

                        // Counted before mapping, so an entry whose mapping throws still raises
                        // the count, but the general handler then returns false.
                        addedCount++;
                        // Each mapped entry gets a new GUID string as its identifier.
                        var agentOperation = OperationMapper.MapOperationHistory(archivedJob, Guid.NewGuid().ToString());
                        // This check uses the mapped entry's operation type enum, which is a
                        // different enum from the job type compared above.
                        if (agentOperation.JobOperationType == JobOperationType.Backup || 
                            agentOperation.JobOperationType == JobOperationType.OffsiteCopyAgent || 
                            agentOperation.JobOperationType == JobOperationType.VerificationAgent)
                        {
                            var summary = providerFactory.VirtualMachineSummaryProvider.GetSummary(agentOperation.SourceHostId, agentOperation.ClusterId, agentOperation.SourceVmSystemId);
                            if (summary != null)
                            {
                                if (summary.NextBackupTime != null)
                                {
                                    // Only the next backup time is converted with ToUniversalTime;
                                    // the offsite copy and verification times are copied
                                    // unchanged.
                                    agentOperation.NextBackupTime = summary.NextBackupTime.Value.ToUniversalTime();
                                }

                                if (summary.NextOffsiteCopyTime != null)
                                {
                                    agentOperation.NextOffsiteCopyTime = summary.NextOffsiteCopyTime;
                                }
                                
                                if (summary.NextVerificationTime != null)
                                {
                                    agentOperation.NextVerificationTime = summary.NextVerificationTime;
                                }
                            }
                        }

                        queuedOperationHistories.Add(agentOperation);
                    }

                    // The whole queue is rewritten even when every job in this batch was skipped.
                    this.jsonSerializer.SerializeToDisk(queuedOperationHistories,
                        providerFactory.ProfileFolderProvider
                                       .MspOperationHistoryQueuePath);
                }

                if (addedCount == 0)
                {
                    // only thing we did is cleanup so we will return true here
                    return true;
                }

                // Sending happens outside the lock, and only when at least one entry was added in
                // this call.
                allOperationsAreSend = this.SendOperationHistory();
            }
            catch (Exception ex)
            {
                // Entries added to the in-memory queue before an exception stay there, but they
                // are not written to disk in this call.
                Log(MethodInfo.GetCurrentMethod().Name, "Failed to add operation history", ex);
                allOperationsAreSend = false;
            }

            return allOperationsAreSend;

        }
    }
}
