/*
 * Adds and removes a job's session token on an admin service, and reports which job operation
 * types use token authentication. Each token call gets a new admin service wrapper from
 * SblStoreHelper's inception object, calls Init on it, makes one token call, and disposes the
 * wrapper when the using block ends.
 */
using Lannoto.Common.Castle;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;

namespace Lannoto.Providers.SblStore
{
    public static class SblAdminHelper
    {
        public static void AddAuthToken(Guid jobId, string authToken)
        {
            using (IComponentWrapper<IAdminService> instanceByType = SblStoreHelper.GetInception().CreateAdminService())
            {
                instanceByType.Component.Init();
                // The job id and token are paired into one ServiceAuthDetails value.
                instanceByType.Component.AddSessionToken(new ServiceAuthDetails(jobId, authToken));
            }
        }

        public static void RemoveAuthToken(Guid jobId, string authToken)
        {
            using (IComponentWrapper<IAdminService> instanceByType = SblStoreHelper.GetInception().CreateAdminService())
            {
                instanceByType.Component.Init();
                // Builds the same job id and token pair as AddAuthToken.
                instanceByType.Component.RemoveSessionToken(new ServiceAuthDetails(jobId, authToken));
            }
        }

        /// <summary>
        /// Returns true only for the thirteen listed operation types; any other value takes the
        /// default branch and returns false.
        /// </summary>
        public static bool SupportsAuthTokenAuthentication(JobOperationType jobOperationType)
        {
            switch (jobOperationType)
            {
                case JobOperationType.Backup:
                case JobOperationType.FullSync:
                case JobOperationType.CopyToExternalDevice:
                case JobOperationType.ConsistencyCheck:
                case JobOperationType.OrphansCheck:
                case JobOperationType.SpaceReclaiming:
                case JobOperationType.ForkBackup:
                case JobOperationType.OffsiteCopy:
                case JobOperationType.OffsiteFullSync:
                case JobOperationType.OffsiteConsistencyCheck:
                case JobOperationType.OffsiteOrphansCheck:
                case JobOperationType.OffsiteSpaceReclaiming:
                case JobOperationType.ForkOffsiteCopy:
                    return true;
                default:
                    return false;
            }
        }
    }
}
