/*
 * Logs the start of a weekly report and returns the result of LicensingProvider's license check.
 * BaseJob receives a seven-day TimeSpan, where SubscriptionJob passes one day.
 */
using System;
using Lannoto.PhysicalBackup.Providers.Licensing;
using Lannoto.PhysicalBackup.Providers.UiFunctions.JobTypes;
using Lannoto.Common.Tracing;
using Lannoto.WindowsAgent.Providers.Controller;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes
{
    public class WeeklyReportJob : BaseJob
    {
        public WeeklyReportJob() : base(false, TimeSpan.FromDays(7))
        {
        }
        
        public override object DoWork()
        {
            base.DoWork();
            log.Info("Starting job weekly report", this);           

            // Same license check call as SubscriptionJob; its result is returned unchanged.
            return LicensingProvider.GetInstance().LicenseCheck();
        }

        public override void Completed(object resultObj)
        {
            log.Info("Weekly report complete", this);
            // Logs completion before the base handling runs.
            base.Completed(resultObj);
        }
    }
}
