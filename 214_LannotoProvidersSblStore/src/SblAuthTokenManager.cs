/*
 * Registers and removes per-job authentication tokens by passing each request to a token manager
 * component obtained from SblServerHelper, and reports which job operation types can use such
 * tokens. The static overloads wrap a job id and token in ServiceAuthDetails and call the shared
 * instance. Each call opens a trace scope, logs the job id and disposes the component wrapper when
 * done.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Providers.SblStore;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;

namespace Lannoto.Providers.SblStore
{
    public class SblAuthTokenManager : IAuthTokenManager
    {
        public readonly ITraceSource AuthTokenTracer = DefaultSources.Main;

        /// <summary>
        /// With the constructor private, this is the only instance, and the static AddToken and
        /// RemoveToken route through it.
        /// </summary>
        public static readonly SblAuthTokenManager Instance = new SblAuthTokenManager();

        private SblAuthTokenManager() { }

        public static void AddToken(Guid jobId, string authToken)
        {
            Instance.AddToken(new ServiceAuthDetails(jobId, authToken));
        }

        public static void RemoveToken(Guid jobId, string authToken)
        {
            Instance.RemoveToken(new ServiceAuthDetails(jobId, authToken));
        }

        public void AddToken(ServiceAuthDetails authDetails)
        {
            using (new Common.Tracing.Contexts.ScopedTraceSource(AuthTokenTracer))
            {
                AuthTokenTracer.Debug($"Adding job {authDetails.JobId} auth token", this, "AddToken");

                // A new wrapper is created for each call and disposed on leaving the block, so no
                // component is kept between calls.
                using (var authTokenManagerWrapper = SblServerHelper.CreateAuthTokenManager())
                {
                    authTokenManagerWrapper.Component.AddToken(authDetails);
                }
            }
        }

        public void RemoveToken(ServiceAuthDetails authDetails)
        {
            using (new Common.Tracing.Contexts.ScopedTraceSource(AuthTokenTracer))
            {
                AuthTokenTracer.Debug($"Removing job {authDetails.JobId} auth token", this, "RemoveToken");
                // Removal mirrors AddToken, using its own wrapper, so the two calls share no state
                // here.
                using (var authTokenManagerWrapper = SblServerHelper.CreateAuthTokenManager())
                {
                    authTokenManagerWrapper.Component.RemoveToken(authDetails);
                }
            }
        }

        /// <summary>
        /// Operation types not listed fall to the default branch and return false, so a type must
        /// be added here to use token authentication.
        /// </summary>
        public static bool SupportsAuthTokenAuthentication(JobOperationType jobOperationType)
        {
            switch (jobOperationType)
            {
                case JobOperationType.Backup:
                case JobOperationType.BackupAndVerify:
                case JobOperationType.Replication:
                case JobOperationType.Migrate:
                case JobOperationType.CopyBackups:
                case JobOperationType.Restore:
                case JobOperationType.VmRestore:
                case JobOperationType.VmFileRestore:
                case JobOperationType.InstantBoot:
                case JobOperationType.FastReplicaRestore:
                case JobOperationType.Export:
                case JobOperationType.DeleteBackup:
                case JobOperationType.Verification:
                case JobOperationType.SeededImport:
                case JobOperationType.OffsiteBackup:
                case JobOperationType.RetentionCleanup:
                    return true;
                default:
                    return false;
            }
        }
    }
}
