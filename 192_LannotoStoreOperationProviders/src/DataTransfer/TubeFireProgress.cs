/*
 * Adds each block's plaintext length to a running total and reports progress through the supplied
 * IProgress. Reports are throttled to at most one per reportFrequency. The first block always
 * triggers a report because the next-report time starts at the minimum UTC date. On shutdown the
 * tube records its elapsed time. If the session ended without an error, it also sends one final
 * report so the last count is delivered.
 */
using Lannoto.Common.Utils.Measurements;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Tubes;
using System;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    class TubeFireProgress : TubeSourceConnector<BlockInfo>
    {
        private readonly IProgress<BaseProgress> reportProgress;
        private readonly TimeSpan reportFrequency;
        private readonly BaseProgress progress;
        private readonly TelemetryTimer timer;

        private DateTime nextProgress = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        public TubeFireProgress(TubeSession session, ITubeSource<BlockInfo> innerTube, IProgress<BaseProgress> reportProgress, long total, TimeSpan reportFrequency)
            : base(session, innerTube)
        {
            this.reportProgress = reportProgress;
            this.reportFrequency = reportFrequency;
            this.progress = new BaseProgress { Total = total };
            timer = new TelemetryTimer();
            Session.ShutdownEvent.AddHandler(OnShutdownEvent);
        }
        private void OnShutdownEvent(object sender, EventArgs args)
        {
            Session.Statistics.Add(new TimerMetric(SecondaryRestoreMetrics.FireProgress, timer.Value));
            if (Session.Error == default(Exception)) ReportProgressNow();
        }
        private void ReportProgressNow()
        {
            // A new object is sent each time, so a consumer that keeps a report does not see later
            // changes to the running counter.
            BaseProgress report = new BaseProgress { Current = progress.Current, Total = progress.Total };
            reportProgress.Report(report);
        }
        protected override bool Process(ref BlockInfo block)
        {
            using (timer.StartTimedSection())
            {
                progress.Current += block.PlaintextLength;

                if (DateTime.UtcNow >= nextProgress)
                {
                    ReportProgressNow();

                    // The next time is measured from now rather than from the previous schedule,
                    // so a slow stretch does not cause a burst of catch-up reports.
                    nextProgress = DateTime.UtcNow + reportFrequency;
                }
                return true;
            }
        }
    }
}
