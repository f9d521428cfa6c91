/*
 * Session-checked service calls that forward to the MSP provider, the job manager's progress, and
 * the archived-job and error-history providers, each answering with an AgentServiceReturn built by
 * Response.Map. Each public method sets its out values before checking the token, so a failed
 * check returns InvalidSessionToken without touching any provider, and any exception becomes an
 * Error result wrapping the original with a method-specific code. GetProgress stores its latest
 * list and timestamp under progressLock. The MSP activity timer handler reuses that stored list
 * when it is fresh, and sends progress to the portal only while connected.
 */
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Agent.ServiceImplementation.Controllers;
using Lannoto.Agent.ServiceImplementation.Providers;
using Lannoto.BackupServer.Proxy;
using Lannoto.Common;
using Lannoto.Common.Common;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Management;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Offsite;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Errors;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Core;
using Lannoto.Resources.Strings;
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Proxy;
using WelleRix.Contracts.Dto.Common.Windows;
using WelleRix.Contracts.Exchange.Dto;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Lannoto.Agent.ServiceImplementation
{
    public partial class AgentService : IAgentService
    {
        #region MspCalls

        public AgentServiceReturn MspTestConnection(string sessionToken, string portalKeyOrUsername, string portalPassword, out MspStatus mspStatus)
        {
            // Assigned first so the early-return and catch paths both hand back a null status.
            mspStatus = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_456"));
                }

                // Only tests the given credentials and returns the portal status; unlike
                // MspConnect it does not call PortalAuthenticate.
                mspStatus = providerFactory.MspProvider.PortalTestConnection(portalKeyOrUsername, portalPassword);

                return Response.Map(AgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_457", ex));
            }
        }

        public AgentServiceReturn MspConnect(string sessionToken, string entityId, string portalKeyOrUsername, string portalPassword, bool allowManagement)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_452"));
                }

                // The entity, credentials and allowManagement flag go straight to the provider,
                // and the three trailing true arguments are passed unchanged; Ok is returned
                // whenever the call does not throw.
                providerFactory.MspProvider.PortalAuthenticate(entityId, portalKeyOrUsername, portalPassword, allowManagement, true, true, true);

                return Response.Map(AgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_453", ex));
            }
        }

        public AgentServiceReturn MspUnregister(string sessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    // Uses the same 452 and 453 codes as MspConnect, so the code alone does not
                    // tell the two calls apart.
                    return Response.Map(AgentServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_452"));
                }

                providerFactory.MspProvider.PortalUnregister();

                return Response.Map(AgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_453", ex));
            }
        }

        public AgentServiceReturn MspRetrieveRegisterWelcomeMessage(string sessionToken, out string message, out bool isBeta)
        {
            // An empty message and a false beta flag are what the caller receives on an invalid
            // token or an error.
            message = string.Empty;
            isBeta = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_548"));
                }

                // The provider fills the message through the ref argument and returns the beta
                // flag as its result.
                isBeta = providerFactory.MspProvider.MspRetrieveRegisterWelcomeMessage(ref message);

                return Response.Map(AgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_549", ex));
            }
        }

        public AgentServiceReturn MspSendInfrastructureAsync(string sessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_454"));
                }

                // Ok reflects only that this call returned without throwing; no outcome of the
                // send is reported back through this method.
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);

                return Response.Map(AgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_455", ex));
            }
        }

        public AgentServiceReturn GetProgress(string sessionToken, out List<ProgressContainer> progressList)
        {
            // Starts as an empty list rather than null, so callers can enumerate the result even
            // on an invalid token.
            progressList = new List<ProgressContainer>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_342"));
                }

                // The lock keeps the list and its timestamp updated as a pair, which
                // HandleMspActivity relies on when deciding whether the stored list is recent.
                lock (progressLock)
                {
                    progressList = JobManager.GetProgress().ToList();
                    // Stored so the activity timer can reuse this result instead of querying the
                    // job manager again.
                    lastRequestedProgressList = progressList;
                    lastRequestedProgressListDate = DateTime.Now;
                }

                return Response.Map(AgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_162", ex));
            }
        }

        public AgentServiceReturn GetProgressForJob(string sessionToken, string jobId, out ProgressContainer progress)
        {
            progress = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_343"));
                }

                // Unlike GetProgress this takes no lock and does not update the stored list or
                // timestamp, so these calls do not count as recent progress for the activity
                // timer.
                var progressList = JobManager.GetProgress().ToList();

                // The first entry whose job ID matches wins; with no match progress stays null and
                // the result is still Ok. An entry with a null Job would throw and come back as an
                // Error.
                foreach (var progressInList in progressList)
                {
                    if (progressInList.Job.ID == jobId)
                    {
                        progress = progressInList;
                        break;
                    }
                }

                return Response.Map(AgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_163", ex));
            }
        }

        /// <summary>
        /// Timer callback; all work and error handling is in HandleMspActivity.
        /// </summary>
        private void MspActvityTimerElapsedEvent(object sender, ElapsedEventArgs args)
        {
            HandleMspActivity();
        }

        private void HandleMspActivity()
        {
            try
            {
                // Nothing is sent when the status is null or the portal is not Connected.
                var status = providerFactory.MspProvider.GetStatus();

                if (status != null && status.ConnectionStatus == MspConnectionStatus.Connected)
                {
                    List<ProgressContainer> progressList;

                    // Reuses the list from GetProgress if it is at most three seconds old: a
                    // request 2 seconds ago reuses it, one 5 seconds ago triggers a fresh query. A
                    // freshly queried list is not written back as the stored list.
                    if (DateTime.Now.Subtract(lastRequestedProgressListDate).TotalSeconds > 3)
                    {
                        lock (progressLock)
                        {
                            progressList = JobManager.GetProgress().ToList();
                        }
                    }
                    else
                    {
                        progressList = lastRequestedProgressList;
                    }

                    // An empty list skips SendActivity, so the portal receives activity only while
                    // the job manager reports progress.
                    if (progressList != null && progressList.Any())
                    {
                        providerFactory.MspProvider.SendActivity(progressList);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced, so no exception escapes into the timer callback.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to handle MSP Activity", ex);
            }
        }
        #endregion MspCalls

        #region Operations methods

        /// <summary>
        /// Gets the history of archived operations with support to optional query parameters
        /// </summary>
        public AgentServiceReturn GetArchivedOperations(string sessionToken, ArchivedOperationsQueryParameters archivedOperationsQueryParameters, out IEnumerable<ArchivedJob> archivedJobs, out int totalRecords, out int totalRecordsDisplay, HostType hostType = HostType.Hyper_V)
        {
            // Null records and zero counts are what the caller sees on an invalid token or an
            // error.
            archivedJobs = null;
            totalRecords = totalRecordsDisplay = 0;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_344"));
                }

                // totalRecords counts every archived job regardless of the query, while the
                // provider sets totalRecordsDisplay through the ref argument as it applies the
                // query parameters and hostType, which defaults to Hyper_V.
                totalRecords = ArchivedJobProvider.CountAll();
                archivedJobs = ArchivedJobProvider.Get(archivedOperationsQueryParameters, ref totalRecordsDisplay, hostType);

                return Response.Map(AgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_164", ex));
            }
        }
        #endregion Operations

        #region Error history
        /// <summary>
        /// Retrieve the list of messages currently on the Error list
        /// </summary>
        /// <returns>Whether operation went ok</returns>
        public AgentServiceReturn GetErrorHistory(string sessionToken, ErrorHistoryQueryParameters errorHistoryQueryParameters, out IEnumerable<ErrorMessage> errorMessages, out int totalRecords, out int totalRecordsDisplay)
        {
            errorMessages = null;
            totalRecords = totalRecordsDisplay = 0;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_345"));
                }

                // Same counting pattern as the archived operations: CountAll gives the unfiltered
                // total and Get sets totalRecordsDisplay through the ref argument while applying
                // the query parameters.
                totalRecords = ErrorRepositoryProvider.CountAll();
                errorMessages = ErrorRepositoryProvider.Get(errorHistoryQueryParameters, ref totalRecordsDisplay);

                return Response.Map(AgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_165", ex));
            }
        }
        #endregion
    }
}
