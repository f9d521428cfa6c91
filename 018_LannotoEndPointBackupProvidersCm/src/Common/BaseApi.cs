/*
 * Runs endpoint SDK calls behind an authenticate-then-retry wrapper. It also answers client id,
 * entity id and key-pair lookups from a settings cache that all instances share. The static
 * CmcSettings object is replaced through UpdateCmcSettingsCache and read under a static
 * reader/writer lock. The authenticated state is CmcClientProvider's static flag, which is written
 * under its own lock. UpdateCmcSettingsCache has to supply settings before Authenticate runs,
 * because Authenticate reads the agent password only from the cache. Unregister reuses the
 * wrapper, then disconnects the socket client and clears the authenticated flag.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;

using WelleRix.Contracts.Dto.AuthenticationApi;

using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Common
{
    public class BaseApi
    {
        /// <summary>
        /// Static like the cache it guards, so readers in every instance share it and an update
        /// waits for them.
        /// </summary>
        private static readonly ReaderWriterLockSlim cmcSettingsCacheLock = new ReaderWriterLockSlim();
        protected readonly ITraceSource logger;
        protected readonly IEndpointSdkProvider endpointSdkProvider;

        /// <summary>
        /// Null until the first update. While it is null, the id getters fall back to the SDK
        /// helpers and the key-pair getter returns null.
        /// </summary>
        private static CmcSettings cmcSettingsCache = null;

        /// <summary>
        /// Replaces the whole object under the write lock, so a reader sees either the old settings
        /// or the new ones, never a mix.
        /// </summary>
        public static void UpdateCmcSettingsCache(CmcSettings cmcSettings)
        {
            using (cmcSettingsCacheLock.Write())
            {
                cmcSettingsCache = cmcSettings;
            }
        }

        public BaseApi(ITraceSource logProvider, IEndpointSdkProvider endpointSdkProvider)
        {
            this.logger = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.endpointSdkProvider = endpointSdkProvider ?? throw new ArgumentNullException(nameof(endpointSdkProvider));
        }

        /// <summary>
        /// Authenticates and runs the delegate. If the result is 401 Unauthorized or 403 Forbidden,
        /// it authenticates again and runs the delegate once more, returning that second result
        /// whatever its status. Any other result, failed or not, comes back after one run, so the
        /// delegate runs at most twice.
        /// </summary>
        public CloudReturnResult<T> InvokeSDKCall<T>(Func<CloudReturnResult<T>> methodToRun)
        {
            var invalidCredentials = false;

            Authenticate();

            var result = methodToRun.Invoke();

            if (result.HttpStatusCode == HttpStatusCode.Unauthorized ||
                result.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                invalidCredentials = true;
            }

            if (!invalidCredentials)
            {
                return result;
            }

            Authenticate();

            result = methodToRun.Invoke();

            return result;
        }

        /// <summary>
        /// Same flow as the generic overload, for results without data.
        /// </summary>
        public CloudReturnResult InvokeSDKCall(Func<CloudReturnResult> methodToRun)
        {
            var invalidCredentials = false;

            Authenticate();

            var result = methodToRun.Invoke();

            if (result.HttpStatusCode == HttpStatusCode.Unauthorized ||
                result.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                invalidCredentials = true;
            }

            if (!invalidCredentials)
            {
                return result;
            }

            Authenticate();

            result = methodToRun.Invoke();

            return result;
        }

        /// <summary>
        /// Calls the authentication service only while CmcClientProvider.Authenticated is false,
        /// sending GetClientId's value and the cached agent password. Success sets the flag under
        /// its lock, and a failed outcome leaves the flag as it was. An exception is logged and
        /// clears the flag instead of propagating.
        /// </summary>
        public void Authenticate()
        {
            logger.Info($"Starting authenticating process", this);
            try
            {
                if (!CmcClientProvider.Authenticated)
                {
                    logger.Info($"Attempting to authenticate", this);
                    string authenticationKey = "";
                    // Copied out under the read lock so the SDK call below runs without holding
                    // it.
                    using (cmcSettingsCacheLock.Read())
                    {
                        authenticationKey = cmcSettingsCache.AgentPassword;
                    }
                    var CredentialsBrief = new CredentialsBrief
                    {
                        Username = GetClientId(),
                        Password = authenticationKey,
                    };
                    CloudReturnResult authenticateResponseResult = this.endpointSdkProvider.Authentication.Authenticate(CredentialsBrief);
                    LogCMCResult(authenticateResponseResult);
                    if (authenticateResponseResult.Outcome == WelleRix.Sdk.Contracts.Enums.Results.Outcome.Success)
                    {
                        logger.Info($"Authenticate successful", this);
                        lock (CmcClientProvider.AuthenticatedLock)
                        {
                            CmcClientProvider.Authenticated = true;
                        }
                    }
                    else
                    {
                        logger.Info($"Authenticate failed", this);
                    }
                }
                else
                {
                    logger.Info($"Skipping authenticate, already authenticated", this);
                }
            }
            catch (Exception e)
            {
                logger.Error("Authenticate", e, this);
                lock (CmcClientProvider.AuthenticatedLock)
                {
                    CmcClientProvider.Authenticated = false;
                }
            }
        }

        /// <summary>
        /// Logs the outcome under the calling method's name, taken from the stack frame above this
        /// one. When the outcome is not Success, it also logs the error code and message.
        /// Exceptions while logging, for example from absent error details, become a warning so
        /// they never reach the caller.
        /// </summary>
        public void LogCMCResult(CloudReturnResult cloudReturnResult)
        {
            try
            {
                string callingMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
                logger.Info($"{callingMethodName}, Result {cloudReturnResult.Outcome}", this);
                if (cloudReturnResult.Outcome != WelleRix.Sdk.Contracts.Enums.Results.Outcome.Success)
                {
                    logger.Info("Error code: " + cloudReturnResult.ErrorDetails.ErrorCode, this);
                    logger.Info("Error message: " + cloudReturnResult.ErrorDetails.Message, this);
                }
            }
            catch (Exception e)
            {
                logger.Warn("LogCMCResult, could not log object for service call.", e, this, null);
            }
        }

        /// <summary>
        /// Same logging as the overload above, for results that carry data.
        /// </summary>
        public void LogCMCResult<U>(CloudReturnResult<U> cloudReturnResult)
        {
            try
            {
                string callingMethodName = new StackTrace().GetFrame(1).GetMethod().Name;
                logger.Info($"{callingMethodName}, Result {cloudReturnResult.Outcome}", this);
                if (cloudReturnResult.Outcome != WelleRix.Sdk.Contracts.Enums.Results.Outcome.Success)
                {
                    logger.Info("Error code: " + cloudReturnResult.ErrorDetails.ErrorCode, this);
                    logger.Info("Error message: " + cloudReturnResult.ErrorDetails.Message, this);
                }
            }
            catch (Exception e)
            {
                logger.Warn("LogCMCResult, could not log object for service call.", e, this, null);
            }
        }

        /// <summary>
        /// Uses the cached ClientId when it is non-empty. Otherwise, including when no settings are
        /// cached, it asks the SDK helper after the read lock is released.
        /// </summary>
        public string GetClientId()
        {
            using (cmcSettingsCacheLock.Read())
            {
                if (cmcSettingsCache != null && !string.IsNullOrEmpty(cmcSettingsCache.ClientId))
                {
                    return cmcSettingsCache.ClientId;
                }
            }
            return this.endpointSdkProvider.Helpers.RetrieveClientId();
        }
        /// <summary>
        /// Same order as GetClientId: the cached CustomerEntityId first, the SDK helper second.
        /// </summary>
        public string GetEntityId()
        {
            using (cmcSettingsCacheLock.Read())
            {
                if (cmcSettingsCache != null && !string.IsNullOrEmpty(cmcSettingsCache.CustomerEntityId))
                {
                    return cmcSettingsCache.CustomerEntityId;
                }
            }
            return this.endpointSdkProvider.Helpers.RetrieveEntityId();
        }
        /// <summary>
        /// The cached value is returned as stored, even when null or empty; there is no SDK
        /// fallback.
        /// </summary>
        public string GetPrivatePublicKeyPair()
        {
            using (cmcSettingsCacheLock.Read())
            {
                if (cmcSettingsCache != null)
                {
                    return cmcSettingsCache.PrivatePublicKeyPair;
                }
            }
            //Not in cache
            return null;
        }
        public bool IsRegistered()
        {
            return this.endpointSdkProvider.Helpers.IsRegistered();
        }

        /// <summary>
        /// Acts only when the SDK reports registration; otherwise it logs and returns false.
        /// IsUnRegistering stays true while it runs. Returns true when the unregister call and the
        /// disconnect both finish without throwing; the unregister outcome does not change the
        /// return value.
        /// </summary>
        public bool Unregister()
        {
            bool boolResult = false;
            CmcClientProvider.IsUnRegistering = true;

            if (IsRegistered())
            {
                try
                {
                    // Going through InvokeSDKCall gives a 401 or 403 one re-authentication and
                    // retry.
                    CloudReturnResult cloudResult = InvokeSDKCall(() => {
                        return this.endpointSdkProvider.Access.Unregister();
                    });
                    LogCMCResult(cloudResult);

                    this.logger.Info($"Attempting disconnect call...", this);
                    this.endpointSdkProvider.SocketClient.Disconnect();
                    boolResult = true;
                }
                catch (Exception e)
                {
                    this.logger.Error("Failed to unregister from CMC.", e, this, null);
                }
                finally
                {
                    // Inside finally, so the flag is cleared after success or exception alike, and
                    // the next wrapped call authenticates again.
                    this.logger.Info($"Setting Authenticated flag to false...", this);
                    lock (CmcClientProvider.AuthenticatedLock)
                    {
                        CmcClientProvider.Authenticated = false;
                    }
                    this.logger.Info($"Clearing CMC settings...", this);
                }
            }
            else
            {
                this.logger.Info($"Not currently registered, skipping the call.", this);
            }

            CmcClientProvider.IsUnRegistering = false;

            return boolResult;
        }
    }
}
