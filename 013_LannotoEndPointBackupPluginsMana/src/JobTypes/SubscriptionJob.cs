/*
 * Polls licensing as a scheduled job and traces under the Licensing source. DoWork runs the base
 * job logic and then EndpointManagerEngine.LicensePoll(true). Completed logs a message before
 * deferring to the base class.
 */
using Lannoto.Common.JobScheduler;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService;
using System;

namespace Lannoto.EndPointBackup.Plugins.Manager.Main.JobTypes
{
    public class SubscriptionJob : Job
    {
        private readonly ITraceSource log;

        public SubscriptionJob() : base(false, new TimeSpan(days: 1, hours: 0, minutes: 0, seconds: 0))
        {
            log = Lannoto.EndPointBackup.Common.ServiceTracing.InitTraceSource("Licensing");
        }

        public override object DoWork()
        {
            object obj = false;

            try
            {
                base.DoWork();

                log.Info("Starting subscription job");

                EndpointManagerEngine.LicensePoll(true);

                // Reached only when both the base call and LicensePoll return without throwing.
                // Any exception skips this line and leaves the false value set above.
                obj = true;
            }
            catch (Exception ex)
            {
                log.Error($"Error in subscription job", ex);
            }

            return obj;
        }

        public override void Completed(object resultObj)
        {
            log.Info("Subscription job completed.");

            base.Completed(resultObj);
        }
    }
}
