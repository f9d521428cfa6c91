/*
 * Serves api/Notification endpoints, each marked JsonWebToken(true), that read the agent's error
 * messages and return them as JSON lists of notification briefs. Each action first makes sure the
 * session provider holds a usable error query token: it begins a new query when none is stored or
 * when the agent reports the stored one invalid, and writes the new token back to the session.
 * That token is then passed to every later agent call in the action. GetLatestErrorNotifications
 * also keeps messages in the session's ErrorList, so repeated polls return the growing,
 * de-duplicated list rather than only the newest batch.
 */
namespace Lannoto.Services.Agent.Worker.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http;

    using Lannoto.Common.Tracing;
    using Lannoto.Contracts;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.Config;
    using Lannoto.Contracts.Mappers.Errors;
    using Lannoto.Services.Agent.Interface;
    using Lannoto.Services.Agent.Worker.Attributes;
    using Lannoto.Services.Agent.Worker.Helpers;
    using ErrorMessageSeverity = Lannoto.Services.Agent.Worker.Helpers.ErrorMessageSeverity;

    /// <summary>
    /// The notification controller class.
    /// </summary>
    [RoutePrefix("api/Notification")]
    public class NotificationsController : BaseController
    {
        #region Fields

        /// <summary>
        /// The agent service.
        /// </summary>
        private readonly IAgentService agentService;

        /// <summary>
        /// The config.
        /// </summary>
        private readonly IConfig config;

        /// <summary>
        /// The session provider.
        /// </summary>
        private readonly ISessionProvider sessionProvider;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationsController" /> class.
        /// </summary>
        /// <param name="agentService">The agent service.</param>
        /// <param name="config">The config.</param>
        /// <param name="sessionProvider">The session provider.</param>
        public NotificationsController(
            IAgentService agentService,
            IConfig config,
            ISessionProvider sessionProvider)
        {
            // Dependencies are stored as given, with no null checks.
            this.agentService = agentService;
            this.config = config;
            this.sessionProvider = sessionProvider;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Gets the latest error notifications.
        /// </summary>
        /// <returns>IHttpActionResult.</returns>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetLatestErrorNotifications")]
        public IHttpActionResult GetLatestErrorNotifications()
        {
            try
            {
                // Starts empty, so a failure before any messages are added still serializes a
                // payload of "[]" into MapFail.
                var notifications = new List<ErrorNotificationBrief>();
                ServiceReturn result = null;

                // A missing or empty token means no query has been started for this session yet.
                if (string.IsNullOrEmpty(this.sessionProvider.ErrorsQueryToken))
                {
                    string queryToken;

                    // The out token is saved to the session whatever the call returns; result
                    // keeps the call's status for the check below.
                    result = this.agentService.BeginErrorMessageQuery(
                        string.Empty,
                        out queryToken);
                    this.sessionProvider.ErrorsQueryToken = queryToken;
                }
                else
                {
                    bool isValid;
                    // When the token is valid, result holds this validation call's status; when it
                    // is invalid, result is replaced by the new query's status.
                    result = this.agentService.IsErrorHistoryQueryTokenValid(
                        string.Empty,
                        this.sessionProvider.ErrorsQueryToken,
                        out isValid);
                    if (!isValid)
                    {
                        string queryToken;

                        result = this.agentService.BeginErrorMessageQuery(
                            string.Empty,
                            out queryToken);
                        this.sessionProvider.ErrorsQueryToken = queryToken;
                    }
                }

                // Messages are fetched only when the token step succeeded.
                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    bool hasMore;
                    List<ErrorMessage> errorMessages;

                    // An empty session list means nothing has been loaded yet, so
                    // GetNextErrorMessages is used; once the list has entries, GetNewErrorMessages
                    // is used. Both calls pass 10 as their last argument.
                    if (this.sessionProvider.ErrorList.Any())
                    {
                        // result is overwritten by the fetch status, so the response reflects the
                        // fetch and not the token step.
                        result = this.agentService.GetNewErrorMessages(
                            string.Empty,
                            this.sessionProvider.ErrorsQueryToken,
                            out errorMessages,
                            out hasMore,
                            10);
                    }
                    else
                    {
                        result = this.agentService.GetNextErrorMessages(
                            string.Empty,
                            this.sessionProvider.ErrorsQueryToken,
                            out errorMessages,
                            out hasMore,
                            10);
                    }

                    // A null out list adds nothing but still lets the existing session list be
                    // returned.
                    if (errorMessages != null)
                    {
                        // Checking for duplicates and adding happen under one lock on the shared
                        // list, so two requests on the same session cannot both add the same Guid.
                        lock (this.sessionProvider.ErrorList)
                        {
                            // Where is lazy, so each message is checked against the list including
                            // earlier adds from the same batch. Example: list holds A and B, batch
                            // is A, C, C; only one C is added.
                            foreach (var errorMessage in errorMessages.Where(
                                errorMessage => this.sessionProvider.ErrorList.All(x => x.Guid != errorMessage.Guid)))
                            {
                                this.sessionProvider.ErrorList.Add(errorMessage);
                            }
                        }
                    }

                    // Runs even when the fetch failed, so the whole session list, ordered by
                    // ErrorTime, is returned each time, not only the new messages.
                    notifications.AddRange(this.sessionProvider.ErrorList.OrderBy(s => s.ErrorTime).Select(
                        x => ErrorNotificationMapper.Map(x, Utilities.ProductName)));
                }

                // On a failed fetch the response is a Warning that still carries the accumulated
                // list as its payload.
                return result.ReturnResult == ServiceReturnResult.Success
                           ? MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(notifications))
                           : MapFail(
                               "ALTERR_USERINTERFACESERVICE_127",
                               result.ReturnResult,
                               ErrorDisplayType.PageAlert,
                               ErrorMessageSeverity.Warning,
                               Newtonsoft.Json.JsonConvert.SerializeObject(notifications));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(GetLatestErrorNotifications));
                // Exceptions use code 128 with Error severity and no payload.
                return MapFail(
                    "ALTERR_USERINTERFACESERVICE_128",
                    ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Gets the error notifications by job identifier. Will also return the relevant error message for the Id paramater if there are no other error messages.
        /// This means that it is possible to provide an ID that doesn't correspond to the jobId parameter provided.
        /// Where this is the case only the error message corresponding to the Id field is returned.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="id">The error message id</param>
        /// <returns>IHttpActionResult.</returns>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetErrorNotificationsByJobId")]
        public IHttpActionResult GetErrorNotificationsByJobId(
            [FromUri] string jobId,
            [FromUri] string id)
        {
            try
            {
                // At most one brief is ever added, built from the whole message list.
                var notifications = new List<JobErrorNotificationBrief>();
                ServiceReturn result = null;

                // Same token step as GetLatestErrorNotifications: reuse the session token, or
                // start a new query when it is missing or invalid.
                if (string.IsNullOrEmpty(this.sessionProvider.ErrorsQueryToken))
                {
                    string queryToken;

                    result = this.agentService.BeginErrorMessageQuery(
                        string.Empty,
                        out queryToken);
                    this.sessionProvider.ErrorsQueryToken = queryToken;
                }
                else
                {
                    bool isValid;
                    result = this.agentService.IsErrorHistoryQueryTokenValid(
                        string.Empty,
                        this.sessionProvider.ErrorsQueryToken,
                        out isValid);
                    if (!isValid)
                    {
                        string queryToken;

                        result = this.agentService.BeginErrorMessageQuery(
                            string.Empty,
                            out queryToken);
                        this.sessionProvider.ErrorsQueryToken = queryToken;
                    }
                }

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    List<ErrorMessage> errorMessages;
                    // The return value is not assigned to result, so the final response depends
                    // only on the token step.
                    this.agentService.GetFullErrorMessagesForJobs(
                        string.Empty,
                        this.sessionProvider.ErrorsQueryToken,
                        new List<string>
                        {
                            jobId 
                        },
                        out errorMessages);

                    // The fallback runs only when an id is given and the job lookup gave no
                    // messages: the id is resolved to its own job ID, whose messages are fetched
                    // instead. Example: job "x" has no messages and id belongs to job "y", so y's
                    // messages are returned.
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        if (errorMessages == null || !errorMessages.Any())
                        {
                            var errorJobResult = this.agentService.GetErrorJobIdFromId(
                                string.Empty,
                                this.sessionProvider.ErrorsQueryToken,
                                id);

                            // The resolved job ID must be non-empty as well as the call
                            // succeeding, or errorMessages keeps its empty or null value.
                            if (errorJobResult.ReturnResult == ServiceReturnResult.Success
                                && !string.IsNullOrEmpty(errorJobResult.ReturnData))
                            {
                                this.agentService.GetFullErrorMessagesForJobs(
                                    string.Empty,
                                    this.sessionProvider.ErrorsQueryToken,
                                    new List<string>
                                    {
                                        errorJobResult.ReturnData
                                    },
                                    out errorMessages);
                            }
                        }
                    }

                    // The whole list is mapped into a single job brief, not one brief per message.
                    if (errorMessages != null && errorMessages.Any())
                    {
                        notifications.Add(
                            ErrorNotificationMapper.Map(
                                errorMessages,
                                Utilities.ProductName));
                    }
                }

                // Failures here use Info severity, with code 129 for a failed token step and 130
                // for exceptions.
                return result.ReturnResult == ServiceReturnResult.Success
                           ? MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(notifications))
                           : MapFail(
                               "ALTERR_USERINTERFACESERVICE_129",
                               result.ReturnResult,
                               ErrorDisplayType.PageAlert,
                               ErrorMessageSeverity.Info,
                               Newtonsoft.Json.JsonConvert.SerializeObject(notifications));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(GetErrorNotificationsByJobId));
                return MapFail(
                    "ALTERR_USERINTERFACESERVICE_130",
                    ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Info);
            }
        }

        /// <summary>
        /// Gets the error notification by identifier.
        /// </summary>
        /// <param name="errorId">The error.</param>
        /// <returns>IHttpActionResult.</returns>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetErrorNotificationById/{errorId}")]
        public IHttpActionResult GetErrorNotificationById(string errorId)
        {
            try
            {
                // Holds at most one brief, so the response is an empty list or a single-entry
                // list.
                var notifications = new List<ErrorNotificationBrief>();
                ServiceReturn result = null;

                // Same token step as the other actions.
                if (string.IsNullOrEmpty(this.sessionProvider.ErrorsQueryToken))
                {
                    string queryToken;

                    result = this.agentService.BeginErrorMessageQuery(
                        string.Empty,
                        out queryToken);
                    this.sessionProvider.ErrorsQueryToken = queryToken;
                }
                else
                {
                    bool isValid;
                    result = this.agentService.IsErrorHistoryQueryTokenValid(
                        string.Empty,
                        this.sessionProvider.ErrorsQueryToken,
                        out isValid);
                    if (!isValid)
                    {
                        string queryToken;

                        result = this.agentService.BeginErrorMessageQuery(
                            string.Empty,
                            out queryToken);
                        this.sessionProvider.ErrorsQueryToken = queryToken;
                    }
                }

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    List<ErrorMessage> errorMessages;
                    // Requests a single ID; the return value is not assigned to result, so only
                    // the token step decides success.
                    this.agentService.GetFullErrorMessages(
                        string.Empty,
                        this.sessionProvider.ErrorsQueryToken,
                        new List<string>
                        {
                            errorId
                        },
                        out errorMessages);

                    // Only the first message is mapped, even if several come back for the one ID.
                    if (errorMessages != null && errorMessages.Any())
                    {
                        notifications.Add(
                            ErrorNotificationMapper.Map(
                                errorMessages.First(),
                                Utilities.ProductName));
                    }
                }

                // Uses code 131 for a failed token step and 132 for exceptions, both with Info
                // severity.
                return result.ReturnResult == ServiceReturnResult.Success
                           ? MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(notifications))
                           : MapFail(
                               "ALTERR_USERINTERFACESERVICE_131",
                               result.ReturnResult,
                               ErrorDisplayType.PageAlert,
                               ErrorMessageSeverity.Info,
                               Newtonsoft.Json.JsonConvert.SerializeObject(notifications));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(GetErrorNotificationById));
                return MapFail(
                    "ALTERR_USERINTERFACESERVICE_132",
                    ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Info);
            }
        }

        #endregion Methods
    }
}
