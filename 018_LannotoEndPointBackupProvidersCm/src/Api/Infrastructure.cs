/*
 * Wraps the CMC SDK's infrastructure calls for the endpoint manager: registering an agent, syncing
 * agent summaries, and reporting installation details and config backup status. Each method builds
 * the SDK's request object from local data, runs the call through BaseApi.InvokeSDKCall and
 * reduces the result to a bool or a mapped brief. SyncData is the only method that retries, doing
 * a single full resync when the service answers that a config backup is needed.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Cloud.Api;
using Lannoto.EndPointBackup.Providers.CmcClient.Common;
using Lannoto.EndPointBackup.Providers.CmcClient.Mappers;
using WelleRix.Contracts.Dto.EndpointApi;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Contracts.Enums.Results;
using Lannoto.EndPointBackup.Common;
using WelleRix.Sdk.Contracts.Data.Results;
using static System.TimeZoneInfo;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using System.Configuration;
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Api
{
    public class Infrastructure : BaseApi, IInfrastructure
    {
        internal Infrastructure(ITraceSource logProvider, IEndpointSdkProvider endpointSdkProvider) : base(logProvider, endpointSdkProvider)
        {

        }

        /// <summary>
        /// Any exception from building the request, the SDK call or the mapping is logged as a
        /// warning and turns into a null result.
        /// </summary>
        public EndpointAgentDetailsBrief RegisterEndpointAgent(EndpointDiscoveryInfo endpointDiscoveryDetails)
        {
            try
            {
                // The timezone comes from the local machine. BaseUtcOffset ignores daylight
                // saving, so UTC+05:30 is sent as 330 minutes all year, and Convert.ToInt16 rounds
                // the minute value.
                EndpointAgentInformation endpointAgentInfo = new EndpointAgentInformation()
                {
                    Name = endpointDiscoveryDetails.MachineName,
                    Version = endpointDiscoveryDetails.AgentVersion,
                    EndpointAgentAccessKey = endpointDiscoveryDetails.AccessKey,
                    GroupLabelDescription = endpointDiscoveryDetails.GroupLabel,
                    TimezoneId = Local.Id,
                    TimezoneOffset = Convert.ToInt16(Local.BaseUtcOffset.TotalMinutes)
                };

                return InvokeSDKCall(() =>
                {
                    return endpointSdkProvider.Infrastructure.RegisterEndpointAgent(endpointAgentInfo);
                }).ToEndpointAgentDetailsBrief();
            }
            catch(Exception ex)
            {
                logger.Warn("Error in RegisterEndpointAgent", ex);
            }
            return null;
        }

        public bool SyncData(List<EndpointAgentSummary> endpointAgentSummaryList, bool resyncAll = false)
        {
            CloudReturnResult result = InvokeSDKCall(() =>
            {
                return endpointSdkProvider.Infrastructure.SyncData(endpointAgentSummaryList, resyncAll);
            });

            // There is one retry only, forced to resync all, and whatever that second call returns
            // is final.
            if (result.Outcome == Outcome.ConfigBackupNeeded)
            {
                result = InvokeSDKCall(() =>
                {
                    return endpointSdkProvider.Infrastructure.SyncData(endpointAgentSummaryList, true);
                });
            }

            // Success after the retry counts as success, while ConfigBackupNeeded twice reads as
            // failure.
            return result.Outcome == Outcome.Success;
        }

        public void UpdateInstallationDetails(bool configBackupSet, bool hasBackupPolicy)
        {
            EndpointManagerInstallationDetails endpointInstallationDetails = new EndpointManagerInstallationDetails();
            endpointInstallationDetails.HasBackupPolicy = hasBackupPolicy;
            endpointInstallationDetails.ConfigBackupSet = configBackupSet;
            endpointInstallationDetails.Version = Utilities.GetServiceVersion();
            // Falls back to port 35483 when the epm_port app setting is absent.
            endpointInstallationDetails.DataPort = ConfigurationManager.AppSettings["epm_port"] ?? "35483";

            // The outcome is discarded, so a failed update is not reported to the caller.
            InvokeSDKCall(() =>
            {
                return endpointSdkProvider.Infrastructure.UpdateInstallationDetails(endpointInstallationDetails);
            });
        }

        public bool UpdateConfigBackupStatus(bool success, FailedConfigBackupReason reason)
        {
            // The reason only matters when success is false: a failure with TooLarge maps to
            // FailedTooLarge, and any other reason maps to Failed.
            ConfigBackupStatus status =
                success ?
                    ConfigBackupStatus.Complete :
                    reason == FailedConfigBackupReason.TooLarge ?
                        ConfigBackupStatus.FailedTooLarge :
                        ConfigBackupStatus.Failed;

            // An email is requested for every failed backup and never for a complete one.
            var configBackupStatus = new EndpointManagerConfigBackupDetails
            {
                Status = status,
                SendEmail = !success
            };

            return InvokeSDKCall(() =>
            {
                return endpointSdkProvider.Infrastructure.UpdateConfigBackupStatus(configBackupStatus);
            }).Outcome == Outcome.Success;
        }
    }
}
