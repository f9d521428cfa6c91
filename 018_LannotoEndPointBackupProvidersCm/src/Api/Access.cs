/*
 * Registers this machine as an endpoint with a management service through an SDK provider, then
 * pushes a freshly generated RSA public key and the local time zone, and saves each stage's
 * outcome to a settings cache. GetMspDetails must run before Register, because it fills the access
 * key and MSP details fields that Register reads. Register drives the sequence registration,
 * authentication, public key, time zone. Any failed stage returns null. Each step also publishes
 * the connection status through a shared static state on CmcClientProvider.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Provider.Security;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Providers.CmcClient.Common;
using Lannoto.EndPointBackup.Contracts.Data.Cloud.Api;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Providers.CmcClient.Mappers;
using System;
using System.Security.Cryptography;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Api
{
    /// <summary>
    /// Exposes the registration flow. The fields below carry state from GetMspDetails into
    /// Register.
    /// </summary>
    public class Access : BaseApi, IAccess
    {
        /// <summary>
        /// Set only by GetMspDetails and sent as the authentication access key during Register; it
        /// stays null if GetMspDetails was never called.
        /// </summary>
        private string accessKey;
        /// <summary>
        /// Kept from the last GetMspDetails call so that a successful Register can copy it into the
        /// returned settings.
        /// </summary>
        private EndpointMspDetailsBrief mspDetails;
        /// <summary>
        /// Seeds the shared connection status from the registration state found when the object is
        /// built, so observers see a status before Register is called.
        /// </summary>
        internal Access(ITraceSource logProvider, IEndpointSdkProvider endpointSdkProvider) : base(logProvider, endpointSdkProvider)
        {
            if (IsRegistered())
            {
                CmcClientProvider.CmcConnectionStateUpdate.CmcConnectionStatus = CmcConnectionStatus.Registered;
            }
            else
            {
                CmcClientProvider.CmcConnectionStateUpdate.CmcConnectionStatus = CmcConnectionStatus.NotRegistered;
            }
        }

        /// <summary>
        /// Provides MSP details.
        /// </summary>
        /// <param name="endpointBackupAuthenticationDetails">The details to be used for the API call.</param>
        /// <returns>MSP details on success or null otherwise.</returns>
        public EndpointMspDetailsBrief GetMspDetails(EndpointBackupAuthenticationDetailsBrief endpointBackupAuthenticationDetails)
        {
            try
            {
                // Stored before the SDK call, so the key is kept for Register even if the mapping
                // or the call below throws.
                accessKey = endpointBackupAuthenticationDetails.AccessKey;
                var endpointAuthenticationDetails = PhysicalServerAuthenticationDetailsBriefMapper.ToEndpointAuthenticationDetails(endpointBackupAuthenticationDetails);
                var result = endpointSdkProvider.Access.GetMspDetails(endpointAuthenticationDetails);
                LogCMCResult(result);
                mspDetails = PhysicalServerMspDetailsBriefMapper.ToEndpointMspDetailsBrief(result);
                return mspDetails;
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, and the caller receives null.
                logger.Error("GetMspDetails", ex, this);
            }

            return null;
        }

        /// <summary>
        /// Returns null when already registered or when the registration, public key or time zone
        /// step fails. If an exception is thrown, the settings filled so far are returned instead.
        /// </summary>
        public CmcSettings Register(string customerEntityId, System.Collections.Generic.List<string> migratedCustomerIds, bool ReplaceExistingEpm = false)
        {
            var cmcSettings = new CmcSettings();

            try
            {
                // Registration runs only once per machine; a repeat call is logged and yields null
                // without contacting the service.
                if (!IsRegistered())
                {
                    // The generated password goes to the service and is also kept as AgentPassword
                    // once registration succeeds.
                    var password = Utilities.GenerateSecurePassword();
                    // ReplaceExistingEpm chooses between replacing an existing registration and a
                    // regular one.
                    WelleRix.Contracts.Dto.Enums.Common.EndpointRegistrationMode registrationMode = ReplaceExistingEpm ? WelleRix.Contracts.Dto.Enums.Common.EndpointRegistrationMode.ReplaceExisting : WelleRix.Contracts.Dto.Enums.Common.EndpointRegistrationMode.RegularRegistration;

                    var endpointInformation = new WelleRix.Contracts.Dto.EndpointApi.EndpointManagerInformation
                    {
                        Name = Utilities.GetMachineName(),
                        ConsumerEntityId = customerEntityId,
                        Password = password,
                        MigratedCustomerEntityIds = migratedCustomerIds,
                        RegistrationMode = registrationMode,
                        AuthenticationDetails = new WelleRix.Contracts.Dto.EndpointApi.EndpointManagerAuthenticationDetails
                        {
                            AccessKey = accessKey
                        },
                        Version = Utilities.GetServiceVersion()
                    };

                    var registerResult = endpointSdkProvider.Access.Register(endpointInformation);
                    LogCMCResult(registerResult);

                    // On success the SDK result's Data is taken as the new client id.
                    if (registerResult.Outcome == WelleRix.Sdk.Contracts.Enums.Results.Outcome.Success)
                    {
                        cmcSettings.AgentPassword = password;
                        cmcSettings.ClientId = registerResult.Data;
                        cmcSettings.CustomerEntityId = customerEntityId;
                        cmcSettings.MspDetails = mspDetails;
                        logger.Info("Register call successful", this);
                        // Caching right away keeps the client id and password even if a later step
                        // fails.
                        UpdateCmcSettingsCache(cmcSettings);
                    }
                    else
                    {
                        logger.Info("Register call failed", this);
                        return null;
                    }
                }
                else
                {
                    logger.Info("Register call has already been made, skipping the call.", this);
                    return null;
                }

                // Authentication has to happen before the key and time zone calls, which go
                // through InvokeSDKCall on the registered identity.
                Authenticate();

                // On failure the partially filled settings stay cached from the earlier updates,
                // but the caller gets null.
                if (!SetPublicKey(ref cmcSettings))
                {
                    logger.Info("SetPublicKey call failed", this);
                    return null;
                }
                logger.Info("SetPublicKey call successful", this);
                cmcSettings.PublicKeySet = true;

                if (!SetTimeZone())
                {
                    logger.Info("SetTimeZone call failed", this);
                    return null;
                }
                logger.Info("SetTimeZone call successful", this);
                cmcSettings.TimeZoneSet = true;

                // Saved again so that the PublicKeySet and TimeZoneSet flags reach the cache
                // before the status changes to Registered.
                UpdateCmcSettingsCache(cmcSettings);
                CmcClientProvider.CmcConnectionStateUpdate.CmcConnectionStatus = CmcConnectionStatus.Registered;
            }
            catch (Exception ex)
            {
                logger.Error("Error in Register", ex, this);
            }

            return cmcSettings;
        }

        /// <summary>
        /// Try to unregister with CMC Client API
        /// </summary>
        /// <returns>True if the unregister was successful, otherwise false.</returns>
        public new bool Unregister()
        {
            // Because this hides the base method with new, the log line is written only when the
            // call goes through an Access reference.
            logger.Info("Unregister process started from EPB UI", this);
            return base.Unregister();
        }

        public bool SetPublicKey(ref CmcSettings cmcSettings)
        {
            var success = false;

            logger.Info("Setting public key", this);

            try
            {
                var cryptoProvider = new CryptographyProvider();
                RSACryptoServiceProvider rsaProvider = cryptoProvider.Generate();
                // The full key pair, including private parameters, is serialized for local
                // storage; only the public part leaves the machine.
                var xmlString = cryptoProvider.ToXmlString(rsaProvider, includePrivateParameters: true);
                var publicKey = cryptoProvider.GetPublicKeyXml(rsaProvider);

                logger.Info("Public key successfully generated", this);

                var result = InvokeSDKCall(() =>
                {
                    return endpointSdkProvider.Access.SetPublicKey(publicKey);
                });
                LogCMCResult(result);

                if (result.Outcome == WelleRix.Sdk.Contracts.Enums.Results.Outcome.Success)
                {
                    // The key pair is stored only after the service accepts the public key, so the
                    // cached private key always matches the registered public one.
                    cmcSettings.PrivatePublicKeyPair = xmlString;
                    success = true;
                    UpdateCmcSettingsCache(cmcSettings);
                }
            }
            catch (Exception ex)
            {
                logger.Error("SetPublicKey", ex, this);
            }

            return success;
        }

        public bool SetTimeZone()
        {
            bool success = false;
            logger.Info("Setting time zone", this);

            try
            {
                // BaseUtcOffset leaves out daylight saving, so a zone one hour ahead of UTC sends
                // 60 minutes all year, and a zone at UTC+05:30 sends 330.
                var timezone = new WelleRix.Contracts.Dto.EndpointApi.EndpointManagerTimeZone()
                {
                    TimeZoneId = TimeZoneInfo.Local.Id,
                    TimeZoneOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes)
                };

                var result = InvokeSDKCall(() =>
                {
                    return endpointSdkProvider.Access.SetTimeZone(timezone);
                });
                LogCMCResult(result);

                // Any outcome other than Success, or an exception, leaves the result false.
                if (result.Outcome == WelleRix.Sdk.Contracts.Enums.Results.Outcome.Success)
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error("SetTimeZone", ex, this);
            }

            return success;
        }
    }
}
