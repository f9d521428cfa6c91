/*
 * Wraps calls to a physical-server cloud SDK with session handling, and reads and writes the
 * client's identity settings in the shared configuration. Each SDK call goes through
 * InvokeSDKCall, which runs Authenticate first and retries the call once if the service answers
 * 401 or 403. Authenticate, the retry logic and Unregister all coordinate through static state on
 * CmcClientProvider: the Authenticated flag, its lock and the IsUnRegistering flag. Client and
 * entity ids are read from configuration first and fetched from the SDK only when missing, then
 * saved back. Unregister tears all of this down and resets the configuration and licence.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Providers.Config;
using System;
using System.Diagnostics;
using System.Net;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Common
{
    /// <summary>
    /// Shared base for API classes that talk to the service; all state beyond the two injected
    /// dependencies lives in static members of CmcClientProvider and in ConfigProvider.
    /// </summary>
    public class BaseApi
    {
        public readonly ITraceSource logger;
        public readonly IPhysicalServerSdkProvider physicalServerSdkProvider;

        /// <summary>
        /// Both dependencies are required, and a null throws ArgumentNullException straight away so
        /// later calls never have to check them.
        /// </summary>
        public BaseApi(ITraceSource logProvider, IPhysicalServerSdkProvider physicalServerSdkProvider)
        {
            logger = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.physicalServerSdkProvider = physicalServerSdkProvider ?? throw new ArgumentNullException(nameof(physicalServerSdkProvider));
        }

        /// <summary>
        /// Runs the delegate at most twice: once after Authenticate, and again only when the first
        /// result is 401 Unauthorized or 403 Forbidden. Any other status, including other failures,
        /// is returned unchanged after one attempt.
        /// </summary>
        public CloudReturnResult<T> InvokeSDKCall<T>(Func<CloudReturnResult<T>> methodToRun)
        {
            var requiredNewSession = false;
            Authenticate();
            var result = methodToRun.Invoke();
            if (result.HttpStatusCode == HttpStatusCode.Unauthorized || result.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                requiredNewSession = true;
            }

            if (requiredNewSession)
            {
                // This second Authenticate only contacts the service if
                // CmcClientProvider.Authenticated is false at that moment; otherwise it logs a
                // skip and the delegate is simply run again.
                Authenticate();
                result = methodToRun.Invoke();
            }

            return result;
        }

        /// <summary>
        /// Same two-attempt logic as the generic overload, for SDK calls whose result carries no
        /// payload.
        /// </summary>
        public CloudReturnResult InvokeSDKCall(Func<CloudReturnResult> methodToRun)
        {
            var requiredNewSession = false;
            Authenticate();
            var result = methodToRun.Invoke();
            if (result.HttpStatusCode == HttpStatusCode.Unauthorized || result.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                requiredNewSession = true;
            }

            if (requiredNewSession)
            {
                Authenticate();
                result = methodToRun.Invoke();
            }

            return result;
        }

        /// <summary>
        /// Logs in with the client id as username and the configured agent password, but only when
        /// the shared Authenticated flag is false. A failed outcome leaves the flag false, so the
        /// next call tries again. Any exception is logged, not rethrown, and forces the flag to
        /// false.
        /// </summary>
        public void Authenticate()
        {
            logger.Info("Starting authenticating process", this);

            try
            {
                // The flag is read without taking AuthenticatedLock; the lock is only held while
                // it is written.
                if (!CmcClientProvider.Authenticated)
                {
                    logger.Info("Attempting to authenticate", this);

                    var cmcSettings = ConfigProvider
                        .GetInstance()
                        .GetCurrentConfig()
                        .GetCmcSettings();

                    var credentialsBrief = new WelleRix.Contracts.Dto.AuthenticationApi.CredentialsBrief
                    {
                        Username = GetClientId(),
                        Password = cmcSettings.AgentPassword
                    };

                    var authenticateResult = physicalServerSdkProvider
                        .Authentication
                        .Authenticate(credentialsBrief);

                    LogCMCResult(authenticateResult);

                    if (authenticateResult.Outcome == Outcome.Success)
                    {
                        logger.Info("Authenticate successful", this);
                        lock (CmcClientProvider.AuthenticatedLock)
                        {
                            CmcClientProvider.Authenticated = true;
                        }
                    }
                    else
                    {
                        logger.Info("Authenticate failed", this);
                    }
                }
                else
                {
                    logger.Info("Skipping authenticate, already authenticated", this);
                }
            }
            catch (Exception exception)
            {
                logger.Error("Authenticate", exception, this);
                lock (CmcClientProvider.AuthenticatedLock)
                {
                    CmcClientProvider.Authenticated = false;
                }
            }
        }

        /// <summary>
        /// Writes the outcome, plus error code and message when it is not Success, using the
        /// calling method's name taken from stack frame 1; for example, a call from Authenticate
        /// logs "Authenticate". Any exception during logging is downgraded to a warning so logging
        /// never breaks the SDK flow.
        /// </summary>
        public void LogCMCResult(CloudReturnResult cloudReturnResult)
        {
            try
            {
                var methodName = new StackTrace().GetFrame(1).GetMethod().Name;
                logger.Info($"CMC Client provider, {methodName}, : Result {cloudReturnResult.Outcome.ToString()}", this);

                if (cloudReturnResult.Outcome != Outcome.Success)
                {
                    logger.Info($"Error code: {cloudReturnResult.ErrorDetails.ErrorCode.ToString()}", this);
                    logger.Info($"Error message: {cloudReturnResult.ErrorDetails.Message.ToString()}", this);
                }
            }
            catch (Exception)
            {
                logger.Warn("LogCMCResult, could not log object for service call.", this);
            }
        }

        /// <summary>
        /// Generic twin of the overload above, for results that carry a payload of type U.
        /// </summary>
        public void LogCMCResult<U>(CloudReturnResult<U> cloudReturnResult)
        {
            try
            {
                var methodName = new StackTrace().GetFrame(1).GetMethod().Name;
                logger.Info($"CMC Client provider, {methodName}, : Result {cloudReturnResult.Outcome.ToString()}", this);

                if (cloudReturnResult.Outcome != Outcome.Success)
                {
                    logger.Info($"Error code: {cloudReturnResult.ErrorDetails.ErrorCode.ToString()}", this);
                    logger.Info($"Error message: {cloudReturnResult.ErrorDetails.Message.ToString()}", this);
                }
            }
            catch (Exception)
            {
                logger.Warn("LogCMCResult, could not log object for service call.", this);
            }
        }

        /// <summary>
        /// Returns the configured ClientId if it is non-empty. Otherwise it asks the SDK for one
        /// and, if that returns a value, stores it in the CMC settings and saves the config so
        /// later calls skip the SDK. If the settings object is null, or the SDK returns nothing,
        /// the result is an empty string.
        /// </summary>
        public string GetClientId()
        {
            var clientId = string.Empty;
            var configProvider = ConfigProvider.GetInstance();
            var configFile = configProvider.GetCurrentConfig();
            var cmcSettings = configFile.GetCmcSettings();
            if (cmcSettings != null)
            {
                if (!String.IsNullOrEmpty(cmcSettings.ClientId))
                {
                    clientId = cmcSettings.ClientId;
                }
                else
                {
                    clientId = physicalServerSdkProvider.Helpers.RetrieveClientId();
                    if (!String.IsNullOrEmpty(clientId))
                    {
                        cmcSettings.ClientId = clientId;
                        configFile.UpdateCmcSettings(cmcSettings);
                        // The updated config file is passed back to the provider so the cached id
                        // is saved.
                        configProvider.UpdateSettings(configFile, true);
                    }
                    else
                    {
                        logger.Warn("Could not retrieve client id from Cloud SDK", this);
                    }
                }
            }
            return clientId;
        }

        /// <summary>
        /// Same cache-then-fetch-then-persist pattern as GetClientId, applied to CustomerEntityId.
        /// </summary>
        public string GetEntityId()
        {
            var entityId = string.Empty;
            var configProvider = ConfigProvider.GetInstance();
            var configFile = configProvider.GetCurrentConfig();
            var cmcSettings = configFile.GetCmcSettings();
            if (cmcSettings != null)
            {
                if (!String.IsNullOrEmpty(cmcSettings.CustomerEntityId))
                {
                    entityId = cmcSettings.CustomerEntityId;
                }
                else
                {
                    entityId = physicalServerSdkProvider.Helpers.RetrieveEntityId();
                    if (!String.IsNullOrEmpty(entityId))
                    {
                        cmcSettings.CustomerEntityId = entityId;
                        configFile.UpdateCmcSettings(cmcSettings);
                        configProvider.UpdateSettings(configFile, true);
                    }
                    else
                    {
                        logger.Warn("Could not retrieve client id from Cloud SDK", this);
                    }
                }
            }
            return entityId;
        }

        /// <summary>
        /// Asks the SDK helpers directly; nothing is read from the local config here.
        /// </summary>
        public bool IsRegistered()
        {
            return physicalServerSdkProvider.Helpers.IsRegistered();
        }

        /// <summary>
        /// True only when the configured PrivatePublicKeyPair is neither null nor empty.
        /// </summary>
        public bool HasPrivateKey()
        {
            if (string.IsNullOrEmpty(ConfigProvider.GetInstance().GetCurrentConfig().GetCmcSettings().PrivatePublicKeyPair))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The unregistering flag is set before the registration check and is cleared inside the
        /// finally block, or in the else branch when the machine is not registered.
        /// </summary>
        public bool Unregister()
        {
            // Returns true only when the unregister call and socket disconnect finish without
            // throwing; an unsuccessful Outcome from the service still yields true, since the
            // result is only logged.
            var result = false;
            CmcClientProvider.IsUnRegistering = true;
            if (IsRegistered())
            {
                try
                {
                    // Routed through InvokeSDKCall so the unregister request gets the usual
                    // authenticate-and-retry-once behaviour.
                    var unRegisterResult = InvokeSDKCall(() =>
                    {
                        return physicalServerSdkProvider.Access.Unregister();
                    });

                    LogCMCResult(unRegisterResult);

                    logger.Info("Attempting disconnect call", this);
                    // The socket is disconnected only when the unregister call returned, whatever
                    // its outcome.
                    physicalServerSdkProvider.SocketClient.Disconnect();
                    result = true;
                }
                catch (Exception exception)
                {
                    logger.Error("Unregister", exception, this);
                }
                finally
                {
                    // The finally block runs whether the unregister call succeeded or threw, so
                    // local state is always reset for a machine that was registered.
                    logger.Info("Setting Authenticated flag to false", this);
                    lock (CmcClientProvider.AuthenticatedLock)
                    {
                        CmcClientProvider.Authenticated = false;
                    }

                    logger.Info("Clearing CMC settings", this);
                    var configProvider = ConfigProvider.GetInstance();
                    var configFile = configProvider.GetCurrentConfig();
                    var cmcSettings = configFile.GetCmcSettings();
                    var licenseInformation = configFile.GetLicenseInformation();

                    // The stored settings are replaced by a newly built CmcSettings rather than
                    // edited, so cached values such as ClientId, CustomerEntityId and the key pair
                    // are not carried over.
                    cmcSettings = new CmcSettings();
                    licenseInformation.IsAPBRegistered = false;

                    configFile.UpdateCmcSettings(cmcSettings);
                    configFile.UpdateLicenseInformation(licenseInformation);
                    // Settings and licence information are changed on the same config file object
                    // and saved together in one UpdateSettings call.
                    configProvider.UpdateSettings(configFile, true);
                    logger.Info("CMC settings cleared", this);

                    CmcClientProvider.IsUnRegistering = false;

                    // The cryptography cache and licence are cleared only after IsUnRegistering
                    // has been reset and the config saved.
                    CmcClientProvider.GetInstance().ClearCryptographyProvider();
                    logger.Info("Cryptography cache cleared", this);

                    Licensing.LicensingProvider.GetInstance().RemoveLicense();
                    logger.Info("Removed license", this);
                }
            }
            else
            {
                logger.Info("Not currently registered, skipping the call.", this);
                CmcClientProvider.IsUnRegistering = false;
            }

            return result;
        }
    }
}
