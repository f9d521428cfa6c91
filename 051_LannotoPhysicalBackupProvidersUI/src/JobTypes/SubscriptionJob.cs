/*
 * Runs LicensingProvider's license check and returns its result, logging at start and at
 * completion. BaseJob receives a one-day TimeSpan.
 */
using Lannoto.PhysicalBackup.Providers.Licensing;
using Lannoto.PhysicalBackup.Providers.UiFunctions.JobTypes;
using System;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes
{
    public class SubscriptionJob : BaseJob
    {
        public SubscriptionJob() : base(false, TimeSpan.FromDays(1))
        {
        }

        public override object DoWork()
        {
            base.DoWork();
            log.Info("Starting subscription job", this);

            // The license check result becomes DoWork's return value.
            return LicensingProvider.GetInstance().LicenseCheck();
        }

        public override void Completed(object resultObj)
        {
            log.Info("Subscription Job completed", this);
            base.Completed(resultObj);
        }
    }
}
