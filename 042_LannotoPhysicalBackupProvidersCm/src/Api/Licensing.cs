/*
 * Fetches the latest subscription-based license key from the cloud service through the SDK and
 * maps it to a PhysicalServerLicenseBrief.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud.Api;
using Lannoto.PhysicalBackup.Providers.CmcClient.Common;
using Lannoto.PhysicalBackup.Providers.CmcClient.Mappers;
using Lannoto.PhysicalBackup.Resources.Strings;
using WelleRix.Contracts.Dto.PhysicalServerApi;
using System;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Api
{
    public class Licensing : BaseApi, ILicensing
    {
        internal Licensing(ITraceSource logProvider, IPhysicalServerSdkProvider physicalServerSdkProvider) : base(logProvider, physicalServerSdkProvider)
        {
        }

        /// <summary>
        /// Returns the mapped brief only when the outcome is Success. Any other outcome gives null,
        /// as does an exception from the call, the logging or the mapping, which is logged as an
        /// error. Callers must handle null.
        /// </summary>
        public PhysicalServerLicenseBrief RetrieveLatestSubscriptionBasedLicenseKey()
        {
            try
            {
                logger.Info("Retrieving Latest subscription based license key", this);

                CloudReturnResult<PhysicalServerLicense> result = this.InvokeSDKCall(() => physicalServerSdkProvider.Licensing.RetrieveLatestSubscriptionBasedLicenseKey());

                // Logged before the outcome is checked, so failed calls are traced too.
                this.LogCMCResult(result);

                if (result.Outcome == Outcome.Success)
                {
                    return PhysicalServerLicenseBriefMapper.ToPhysicalServerLicenseBrief(result.Data);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error in RetrieveLatestSubscriptionBasedLicenseKey", ex, this);
            }
            return null;
        }
    }
}
