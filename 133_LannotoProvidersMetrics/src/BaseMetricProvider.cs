/*
 * Sends a metrics payload to Metrics.Hub on a timer for agents that derive from this class. The
 * constructor gets the SDK instance for the given profile folder and starts the timer. On each
 * tick the subclass's GetMetrics runs and the thread blocks until the report finishes. Any
 * exception is traced and swallowed, including one thrown while building the payload, so later
 * ticks still run.
 */
using Lannoto.Common.Tracing;
using Lannoto.Providers.Metrics.Contracts;
using Metrics.Hub.Contracts.Services.Data;
using Metrics.Hub.Sdk;
using Metrics.Hub.Sdk.Contracts.Data.Settings;
using System;
using System.Threading;

namespace Lannoto.Providers.Metrics
{
    public abstract class BaseMetricProvider
    {
        protected readonly string agentId; 
        protected readonly Timer timer; 
        protected readonly MetricsHubSdk metricsHubSdk;
        private readonly ProductType productType;

        protected BaseMetricProvider(string agentId, string profileFolderPath, ProductType productType)
        {
            this.agentId = agentId;
            this.productType = productType;
            
            var settings = new MetricsHubSdkSettings(profileFolderPath);
            metricsHubSdk = MetricsHubSdk.GetInstance(settings);
            // The first report comes five minutes after construction, then one comes each day.
            timer = new Timer(TimerElapsed, null, TimeSpan.FromMinutes(5), TimeSpan.FromDays(1));
        }

        protected abstract IMetricPayload GetMetrics();

        protected void TimerElapsed(object state)
        {
            ReportMetrics();
        }

        protected void ReportMetrics()
        {
            try
            {
                metricsHubSdk.Metrics.ReportMetricAsync(productType, agentId, GetMetrics(), CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Tracer.Info("ReportMetrics failed", ex, this);
            }
        }

    }
}
