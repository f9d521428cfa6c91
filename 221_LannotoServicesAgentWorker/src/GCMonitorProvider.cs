/*
 * Watches full garbage collections on a dedicated thread and traces how long they take. The
 * constructor reads the GC trace options, registers for full-GC notifications and starts the
 * monitor thread. That thread pairs each approach notification with the complete notification that
 * follows and measures the time between them. Collections above the slow threshold are always
 * traced, while faster ones are traced at most once per trace interval, each with running counts
 * and averages from AddCommonDetails. Release cancels the notifications, which ends the loop, and
 * then joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Castle;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.SblStore;

namespace Lannoto.Services.Agent.Worker
{
    public class GCMonitorProvider : Releasable
    {
        readonly Thread gcMonitorThread;

        public readonly Lannoto.Common.Tracing.Sources.ITraceSource Tracer;

        /// <summary>
        /// Counts and totals are written only by the monitor thread; the two average properties
        /// divide each total by its count.
        /// </summary>
        private long shortGCMonitoredCount = 0;
        private long longGCMonitoredCount = 0;
        private TimeSpan shortGCTotalTime = TimeSpan.Zero;
        private TimeSpan longGCTotalTime = TimeSpan.Zero;
        private readonly IGCTraceOptions gcTraceOptions;

        /// <summary>
        /// Integer tick division truncates, so three short collections totalling 1000 ticks average
        /// 333 ticks; with no collections it returns zero instead of dividing by zero.
        /// </summary>
        private TimeSpan ShortGCAverageTime
        {
            get
            {
                if (shortGCMonitoredCount == 0)
                {
                    return TimeSpan.Zero;
                }

                return TimeSpan.FromTicks(this.shortGCTotalTime.Ticks / this.shortGCMonitoredCount);
            }
        }

        private TimeSpan LongGCAverageTime
        {
            get
            {
                if (longGCMonitoredCount == 0)
                {
                    return TimeSpan.Zero;
                }

                return TimeSpan.FromTicks(this.longGCTotalTime.Ticks / this.longGCMonitoredCount);
            }
        }

        /// <summary>
        /// The loop stops after this many failures in a row of either wait; a success resets that
        /// wait's run, while totalFailCount keeps every failure.
        /// </summary>
        const int MaxConsecutiveFailures = 5;
        long totalFailCount = 0;

        const string TracePrefix = "GC monitoring";

        /// <summary>
        /// Starting at MinValue means the first fast collection is traced, unless TraceInterval
        /// exceeds the whole time elapsed since year 1.
        /// </summary>
        DateTime lastTrace = DateTime.MinValue;

        public GCMonitorProvider() : base()
        {
            this.Tracer = Lannoto.Common.Tracing.Contexts.TraceContext.Current.Source;

            using (var gctraceComponent = SblStoreHelper.GetInception().GetOptions<IGCTraceOptions>(false))
            {
                this.gcTraceOptions = gctraceComponent.Component;
            }

            this.Tracer.Debug("GC monitoring registering for notifications", this);

            // Both thresholds are 10 on the runtime's 1 to 99 scale; registering before the thread
            // starts lets its first wait succeed.
            GC.RegisterForFullGCNotification(10, 10);

            this.Tracer.Debug("GC monitoring registered for notifications", this);

            this.gcMonitorThread = Threads.Create(this.GCMonitor, "GCMonitor");
            this.gcMonitorThread.Start();
        }

        private void GCMonitor()
        {
            this.Tracer.Debug("GC monitoring thread started", this);
            GCNotificationStatus status;
            try
            {
                int approachFailCount = 0;
                int completeFailCount = 0;
                do
                {
                    // Blocks until the runtime signals that a full collection is near, or until
                    // notifications are canceled.
                    status = GC.WaitForFullGCApproach();
                    if (status == GCNotificationStatus.Succeeded)
                    {
                        if (approachFailCount > 0)
                        {
                            this.Tracer.Debug(
                                $"{TracePrefix} approach notification failed {approachFailCount} times then recovered", this);
                            approachFailCount = 0;
                        }

                        // The measured time runs from the approach signal to the complete signal,
                        // so it includes any delay before the collection itself starts.
                        var approachNotifyTime = DateTime.UtcNow;

                        status = GC.WaitForFullGCComplete();
                        if (status == GCNotificationStatus.Succeeded)
                        {
                            var finishedNotifyTime = DateTime.UtcNow;

                            if (completeFailCount > 0)
                            {
                                this.Tracer.Debug(
                                    $"{TracePrefix} complete notification failed {completeFailCount} times then recovered", this);
                                completeFailCount = 0;
                            }

                            var timeTaken = finishedNotifyTime - approachNotifyTime;

                            var traceProps = new Dictionary<string, object>();

                            // Slow collections are traced every time and also move lastTrace, so a
                            // fast collection soon after a slow one is not traced as well.
                            if (timeTaken > gcTraceOptions.SlowGCThreshold)
                            {
                                this.longGCMonitoredCount++;
                                this.longGCTotalTime += timeTaken;

                                traceProps["GC approach notify time"] = approachNotifyTime;
                                traceProps["GC finished notify time"] = finishedNotifyTime;
                                traceProps["Time taken"] = timeTaken;
                                this.AddCommonDetails(traceProps);

                                this.Tracer.Debug("GC monitoring slow full GC completed", traceProps, this);

                                this.lastTrace = finishedNotifyTime;
                            }
                            else
                            {
                                this.shortGCMonitoredCount++;
                                this.shortGCTotalTime += timeTaken;

                                // Example: with a 60-second interval and lastTrace at t=0, a fast
                                // collection ending at t=30s is counted but not traced; one ending
                                // at t=65s is traced and becomes the new lastTrace.
                                if (finishedNotifyTime - this.lastTrace > gcTraceOptions.TraceInterval)
                                {
                                    this.lastTrace = finishedNotifyTime;
                                    this.AddCommonDetails(traceProps);
                                    this.Tracer.Debug("GC monitoring info", traceProps, this);
                                }
                            }
                        }
                        else if (status == GCNotificationStatus.Canceled)
                        {
                            // Either cancellation, of the complete wait or of the approach wait,
                            // ends the loop through the while condition.
                            this.Tracer.Debug("GC monitoring complete notification was canceled", this);
                        }
                        else
                        {
                            completeFailCount++;
                            this.totalFailCount++;
                            this.Tracer.Verbose($"{TracePrefix} complete status {status}", this);
                        }
                    }
                    else if (status == GCNotificationStatus.Canceled)
                    {
                        this.Tracer.Debug("GC monitoring approach notification was canceled", this);
                    }
                    else
                    {
                        approachFailCount++;
                        this.totalFailCount++;
                        this.Tracer.Verbose($"{TracePrefix} approach status {status}", this);
                    }
                }
                while ((status != GCNotificationStatus.Canceled) && approachFailCount < MaxConsecutiveFailures && completeFailCount < MaxConsecutiveFailures);
                this.Tracer.Debug(
                    "GC monitoring finished GC monitoring",
                    new Dictionary<string, object>
                    {
                        {"Last status", status },
                        {"Consecutive approach failures", approachFailCount },
                        {"Consecutive complete failures", completeFailCount}
                    },
                    this);
            }
            catch (Exception exception)
            {
                // An unexpected exception ends monitoring; it is traced as a warning and the
                // thread exits.
                this.Tracer.Warn("GC monitoring thread failed", exception, this);
            }
            finally
            {
                // Runs on every exit path, so the final counts and averages are traced once
                // whether the loop ended normally or threw.
                var traceProps = new Dictionary<string, object>();
                this.AddCommonDetails(traceProps);
                this.Tracer.Debug("GC monitoring thread ending", traceProps, this);
            }
        }

        /// <summary>
        /// Adds the running counts, averages and total failures; the slow, interval and final
        /// traces all use it.
        /// </summary>
        void AddCommonDetails(Dictionary<string, object> props)
        {
            props["shortGCMonitoredCount"] = this.shortGCMonitoredCount;
            props["ShortGCAverageTime"] = this.ShortGCAverageTime;
            props["longGCMonitoredCount"] = this.longGCMonitoredCount;
            props["LongGCAverageTime"] = this.LongGCAverageTime;
            props["totalFailCount"] = this.totalFailCount;
        }

        public override void Release()
        {
            this.Tracer.Debug("GC monitoring canceling notifications", this);
            // Canceling makes a blocked WaitForFullGCApproach or WaitForFullGCComplete return
            // Canceled, which lets the loop exit so the join can finish.
            GC.CancelFullGCNotification();

            Threads.Join(new Thread[] { this.gcMonitorThread }, new Deadline(5000), this);
        }
    }
}
