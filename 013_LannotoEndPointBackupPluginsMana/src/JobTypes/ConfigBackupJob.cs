/*
 * Scheduled job that logs, runs the base Job work, then asks EndpointManagerEngine for a full
 * configuration backup. Any exception is logged rather than let out of DoWork. Completed logs that
 * the trigger finished before passing the result to the base class.
 */
using Lannoto.Common.JobScheduler;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.EndPointBackup.Plugins.Manager.Main.JobTypes
{
    public class ConfigBackupJob : Job
    {
        private readonly ITraceSource log;

		/// <summary>
		/// The base constructor receives false and a one-day TimeSpan; their meaning is defined in
		/// Job.
		/// </summary>
		public ConfigBackupJob() : base(false, TimeSpan.FromDays(1))
        {
            log = Lannoto.EndPointBackup.Common.ServiceTracing.InitTraceSource("EndpointManagerEngine");
        }

        public override object DoWork()
        {
            log.Info("Performing full config backup...");

            object jobResult = false;

            try
            {
                base.DoWork();

                EndpointManagerEngine.FullConfigBackup();
            }
            catch (Exception ex)
            {
                log.Error("Failed to trigger full config backup.", ex);
            }

            return jobResult;
        }

        public override void Completed(object resultObj)
        {
            log.Info("Performing full config backup trigger done.");
            base.Completed(resultObj);
        }
    }
}
