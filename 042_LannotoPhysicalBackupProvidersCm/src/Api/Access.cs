/*
 * Registers this physical server with the CMC cloud service through the physical-server SDK.
 * GetMspDetails must run first on the same instance, because it keeps the access key and the
 * mapped MSP details that Register later sends and saves. Register saves the generated agent
 * password, the returned client id and the customer to the shared config. It then authenticates,
 * uploads a new RSA public key if no key pair is stored yet, and reports the local time zone. The
 * shared CmcClientProvider connection status is set to Connected or NotRegistered when an instance
 * is built, and to Connected after a full registration.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Provider.Security;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Providers.CmcClient.Common;
using Lannoto.PhysicalBackup.Providers.CmcClient.Mappers;
using Lannoto.PhysicalBackup.Providers.Config;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Api
{
    public class Access : BaseApi, Contracts.Data.Cloud.Api.IAccess
    {
        /// <summary>
        /// Set by GetMspDetails and sent by Register, so it stays null if Register runs on this
        /// instance before GetMspDetails.
        /// </summary>
        private string accessKey;

        /// <summary>
        /// Holds the last MSP details fetched; Register narrows its customers to one and stores it
        /// in the CMC settings.
        /// </summary>
        private PhysicalServerMspDetailsBrief mspDetails;

        internal Access(ITraceSource logProvider, IPhysicalServerSdkProvider physicalServerSdkProvider) : base(logProvider, physicalServerSdkProvider)
        {
            // Each new Access resets the shared connection status from the SDK's registration
            // check.
            if (IsRegistered())
            {
                CmcClientProvider.LatestCmcConnectionStateUpdate.CmcConnectionStatus = Contracts.Data.Cloud.CmcConnectionStatus.Connected;
            }
            else
            {
                CmcClientProvider.LatestCmcConnectionStateUpdate.CmcConnectionStatus = Contracts.Data.Cloud.CmcConnectionStatus.NotRegistered;
            }
        }

        public PhysicalServerMspDetailsBrief GetMspDetails(PhysicalServerAuthenticationDetailsBrief physicalServerAuthenticationDetails)
        {
            try
            {
                accessKey = physicalServerAuthenticationDetails.AccessKey;

                var psAuthDetails = PhysicalServerAuthenticationDetailsBriefMapper.ToPhysicalServerAuthenticationDetails(physicalServerAuthenticationDetails);

                var getMspDetailsResult = physicalServerSdkProvider.Access.GetMspDetails(psAuthDetails);

                LogCMCResult(getMspDetailsResult);

                // Mapping comes after logging, so even a failed result is logged; if mapping
                // throws, the catch below logs it and null is returned.
                mspDetails = PhysicalServerMspDetailsBriefMapper.ToPhysicalServerMspDetailsBrief(getMspDetailsResult.Data);

                return mspDetails;
            }
            catch (Exception exception)
            {
                logger.Error(nameof(GetMspDetails), exception, this);
            }

            // Null tells the caller the lookup failed, though accessKey may already have been
            // replaced by then.
            return null;
        }

        public bool Register(string customerEntityId)
        {
            var result = false;
            try
            {
                if (!IsRegistered())
                {
                    // The password is made locally and saved only after the server accepts
                    // registration, because Authenticate later pairs it with the client id.
                    var password = Utilities.GenerateSecurePassword();

                    var psInformation = new WelleRix.Contracts.Dto.PhysicalServerApi.PhysicalServerInformation
                    {
                        Name = Utilities.GetMachineName(),
                        CustomerEntityId = customerEntityId,
                        Password = password,
                        PhysicalServerAuthenticationDetails = new WelleRix.Contracts.Dto.PhysicalServerApi.PhysicalServerAuthenticationDetails
                        {
                            AccessKey = accessKey,
                            InstallationSupportsVellaRel = true
                        },
                        Version = Utilities.GetServiceVersion()
                    };

                    var registerResult = physicalServerSdkProvider.Access.Register(psInformation);
                    LogCMCResult(registerResult);

                    // On success Data holds the client id, which is saved so GetClientId and
                    // Authenticate can find it after this point.
                    if (registerResult.Outcome == Outcome.Success)
                    {
                        // Filtering before saving means only the chosen customer's details reach
                        // the config.
                        FilterCustomerDetails(customerEntityId);

                        var configProvider = ConfigProvider.GetInstance();
                        var configFile = configProvider.GetCurrentConfig();
                        var cmcSettings = configFile.GetCmcSettings();
                        cmcSettings.AgentPassword = password;
                        cmcSettings.ClientId = registerResult.Data;
                        cmcSettings.CustomerEntityId = customerEntityId;
                        cmcSettings.MspDetails = mspDetails;
                        configFile.UpdateCmcSettings(cmcSettings);
                        configProvider.UpdateSettings(configFile, true);
                        logger.Info("Register call successful", this);
                    }
                    else
                    {
                        logger.Info("Register call failed", this);
                        return result;
                    }
                }
                else
                {
                    logger.Info("Register call has already been made, skipping the call.", this);
                    // A machine that is already registered gets false back, and the key and
                    // time-zone steps are not repeated.
                    return result;
                }

                //Authenticate here, due to Authentication information Client Id not being stored until after registration - Inside Register causes GetClientId to fail
                Authenticate();


                // Key generation is skipped when a pair is already stored, so a key the server
                // already holds is kept.
                if (!HasPrivateKey())
                {
                    if (!SetPublicKey())
                    {
                        logger.Info("SetPublicKey call failed", this);
                        return result;
                    }
                    else
                    {
                        logger.Info("SetPublicKey call successful", this);
                    }
                }
                else
                {
                    logger.Info("Set public key call has already been made, skipping the call.", this);
                }

                // A time-zone failure makes Register return false even though registration and the
                // key upload already succeeded and were saved.
                if (!SetTimeZone())
                {
                    logger.Info("SetTimeZone call failed", this);
                    return result;
                }
                else
                {
                    logger.Info("SetTimeZone call successful", this);
                }


                CmcClientProvider.LatestCmcConnectionStateUpdate.CmcConnectionStatus = Contracts.Data.Cloud.CmcConnectionStatus.Connected;
                result = true;
            }
            catch (Exception exception)
            {
                logger.Error("Error in Register", exception, this);
            }
            return result;
        }

        /// <summary>
        /// Filters the MSP details to only the customer passed in
        /// </summary>
        /// <param name="customerEntityId">The customer to filter to</param>
        public void FilterCustomerDetails(string customerEntityId)
        {
            if (mspDetails.Customers == null)
            {
                return;
            }

            // Example: customers A, B and C with id B leaves only B; an id that matches none
            // leaves the list as it was.
            var customerEntityDetailsBrief = mspDetails.Customers.FirstOrDefault(customer => customer.Id == customerEntityId);

            if (customerEntityDetailsBrief != null)
            {
                mspDetails.Customers.Clear();
                mspDetails.Customers.Add(customerEntityDetailsBrief);
            }
        }

        public bool Unregister()
        {
            logger.Info("Unregister process started from APB UI", this);

            // The base method is named explicitly because this one hides it rather than overriding
            // it.
            return base.Unregister();
        }

        private bool SetPublicKey()
        {
            var result = false;
            logger.Info("Setting public key", this);

            try
            {
                var cryptographyProvider = new CryptographyProvider();
                RSACryptoServiceProvider rSACryptoServiceProvider = cryptographyProvider.Generate();
                // The full key XML is kept locally under PrivatePublicKeyPair, which HasPrivateKey
                // checks; only the public part below is sent.
                var rsaKeyxml = cryptographyProvider.ToXmlString(rSACryptoServiceProvider, true);
                var rsaPublicKey = cryptographyProvider.GetPublicKeyXml(rSACryptoServiceProvider);
                logger.Info("Public key successfully generated", this);

                var sdkResult = InvokeSDKCall(() =>
                {
                    return physicalServerSdkProvider.Access.SetPublicKey(rsaPublicKey);
                });

                LogCMCResult(sdkResult);

                // The pair is saved only after the server accepts the public key, so a rejected
                // upload leaves HasPrivateKey false.
                if (sdkResult.Outcome == Outcome.Success)
                {
                    var configProvider = ConfigProvider.GetInstance();
                    var configFile = configProvider.GetCurrentConfig();
                    var cmcSettings = configFile.GetCmcSettings();
                    cmcSettings.PrivatePublicKeyPair = rsaKeyxml;
                    configFile.UpdateCmcSettings(cmcSettings);
                    configProvider.UpdateSettings(configFile, true);
                    result = true;
                }
            }
            catch (Exception exception)
            {
                logger.Error("SetPublicKey", exception, this);
            }

            return result;
        }

        private bool SetTimeZone()
        {
            var result = false;
            logger.Info("Setting time zone", this);

            try
            {
                var physicalServerTimeZone = new WelleRix.Contracts.Dto.PhysicalServerApi.PhysicalServerTimeZone
                {
                    TimeZoneId = TimeZoneInfo.Local.Id,
                    TimeZoneOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes)
                };

                // InvokeSDKCall authenticates first and repeats the call once after a 401 or 403.
                var sdkResult = InvokeSDKCall(() =>
                {
                    return physicalServerSdkProvider.Access.SetTimeZone(physicalServerTimeZone);
                });

                LogCMCResult(sdkResult);

                if (sdkResult.Outcome == Outcome.Success)
                {
                    result = true;
                }
            }
            catch (Exception exception)
            {
                logger.Error("SetTimeZone", exception, this);
            }

            return result;
        }
    }
}
