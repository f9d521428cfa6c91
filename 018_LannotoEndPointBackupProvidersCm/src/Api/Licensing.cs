/*
 * Fetches the newest subscription-based license from the CMC service and maps it to a
 * PhysicalServerLicenseBrief. A null result means no license was obtained: the endpoint isn't
 * registered, the call didn't succeed, or an exception was logged as an error.
 */
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Cloud.Api;
using Lannoto.EndPointBackup.Providers.CmcClient.Common;
using WelleRix.Contracts.Dto.EndpointApi;
using System;
using WelleRix.Sdk.Contracts.Enums.Results;
using Lannoto.EndPointBackup.Providers.CmcClient.Mappers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Contracts.Data;
using WelleRix.Sdk.Contracts.Data.Results;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Api
{
    public class Licensing : BaseApi, ILicensing
    {
        internal Licensing(ITraceSource logProvider, IEndpointSdkProvider endpointSdkProvider) : base(logProvider, endpointSdkProvider)
        {

        }

        public PhysicalServerLicenseBrief RetrieveLatestSubscriptionBasedLicenseKey()
        {
            try
            {
                logger.Info("Retrieving Latest subscription based license key");

                // The service call is skipped entirely when the endpoint is not registered.
                if (!endpointSdkProvider.Helpers.IsRegistered())
                {
                    return null;
                }

                CloudReturnResult<EndpointManagerLicense> licenseResult = InvokeSDKCall(() =>
                    {
                        return endpointSdkProvider.Licensing.RetrieveLatestSubscriptionBasedLicenseKey();
                    }
                );

                LogCMCResult(licenseResult);

                // Data is read only on Success, so a failed result's Data is never mapped.
                return licenseResult.Outcome == Outcome.Success ?
                    licenseResult.Data.ToEndpointLicenseBrief() :
                    null;
            }
            catch (Exception ex)
            {
                logger.Error("Error in RetrieveLatestSubscriptionBasedLicenseKey", ex);
            }

            return null;
        }
    }
}
