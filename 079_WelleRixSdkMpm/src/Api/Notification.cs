/*
 * Sends MPM notification payloads to a remote service through the shared RoeClient and returns the
 * reply as a CloudReturnResult. Each synchronous method writes a trace entry, posts its payload
 * with an MpmApiCallIdentifier, and maps the response. An exception on that path is traced and
 * mapped into a CloudReturnResult instead of being rethrown. The Async variants run the matching
 * synchronous method on a new task.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Mpm;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.Mpm.Roe;
using WelleRix.Contracts.Dto;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Mpm;
using WelleRix.Contracts.Dto.Mpm.Violations;

namespace WelleRix.Sdk.Mpm.Api
{
    internal class Notification : INotification
    {
        private readonly RoeClient roeClient;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Both dependencies are required. A null argument throws ArgumentNullException, so the
        /// other methods use the fields without null checks.
        /// </summary>
        internal Notification(ILogProvider logProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        public CloudReturnResult ReportDiscoveryResult(DiscoveryResult discoveryResult)
        {
            try
            {
                // GetCurrentMethod reports this synchronous method even when the call comes
                // through ReportDiscoveryResultAsync, so both entry points trace under one label.
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), 
                    "Processing Mpm discovery result request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, 
                    MpmApiCallIdentifier.DiscoveryComplete, discoveryResult);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                // Failures in the request or in mapping the response land here. The error is
                // traced and returned as a CloudReturnResult, so callers check the result rather
                // than catching exceptions.
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// The lambda captures the argument and runs ReportDiscoveryResult on a task from a new
        /// TaskFactory. Because that method catches its own exceptions, the task usually completes
        /// with a mapped result rather than faulting.
        /// </summary>
        public Task<CloudReturnResult> ReportDiscoveryResultAsync(DiscoveryResult discoveryResult)
            => new TaskFactory<CloudReturnResult>().StartNew(() => ReportDiscoveryResult(discoveryResult));

        public CloudReturnResult ReportJobNotification(NotificationBrief jobNotification)
        {
            try
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing job notification result request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, 
                    MpmApiCallIdentifier.JobNotification, jobNotification);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> ReportJobNotificationAsync(NotificationBrief jobNotification)
            => new TaskFactory<CloudReturnResult>().StartNew(() => ReportJobNotification(jobNotification));

        /// <summary>
        /// Follows the same flow, posting under MpmApiCallIdentifier.PerformedActionsUpdate. Unlike
        /// the two methods above, it has no Async counterpart in this class.
        /// </summary>
        public CloudReturnResult PerformedActionsUpdate(PerformedActionsUpdate performedActionsUpdate)
        {
            try
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing performed actions update request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, MpmApiCallIdentifier.PerformedActionsUpdate, performedActionsUpdate);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }
    }
}
