/*
 * Scheduled job that asks the ConfigProvider instance whether any endpoint backup is stale and, if
 * so, starts a data sync through EndpointManagerService. DoWork returns the check's result, or
 * false when the check itself throws; exceptions are logged, not rethrown.
 */
using Lannoto.Common.JobScheduler;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Providers.Manager.Config;
using Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.EndPointBackup.Plugins.Manager.Main.JobTypes
{
    public class StaleEndpointBackupCheckJob : Job
    {
        private readonly ITraceSource log;

        /// <summary>
        /// The base constructor receives false and a one-hour TimeSpan.
        /// </summary>
        public StaleEndpointBackupCheckJob() : base(false, TimeSpan.FromHours(1))
        {
            log = Lannoto.EndPointBackup.Common.ServiceTracing.InitTraceSource("EndpointManagerEngine");
        }

        public override object DoWork()
        {
            log.Info("Checking for stale endpoint backups...");

            object jobResult = false;

            try
            {
                base.DoWork();

                jobResult = ConfigProvider.GetInstance().IsAnyEndpointBackupStale();

                // jobResult now holds the stale-check result, so a sync starts only when it is
                // true.
                if ((bool)jobResult)
                {
                    log.Info("Stale endpoint backups detected. Calling SyncData...");
                    
                    // The returned value is neither awaited nor stored.
                    EndpointManagerService.SyncDataAsync();
                }
            }
            catch (Exception ex)
            {
                log.Error("Stale endpoint backup check failed.", ex);
            }

            return jobResult;
        }

        public override void Completed(object resultObj)
        {
            log.Info("Stale endpoint backup check done.");
            base.Completed(resultObj);
        }
    }
}
