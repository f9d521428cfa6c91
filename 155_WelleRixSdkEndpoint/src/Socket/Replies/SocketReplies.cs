/*
 * Sends the endpoint's answers to cloud instructions back over HTTP. SocketReplies implements
 * seven reply interfaces. Each ReplyToX method traces the instruction id, rejects a context that
 * fails IsValid, and passes its response object (or the literal true when it has none) to
 * ReplyWithSuccess. ReplyWithSuccess reads the entity id and JWT from the shared cache provider,
 * returns RequestGuard.NotRegistered() for an unregistered client, serializes the payload with
 * Json.NET and posts it through the RoeClient as a Respond call. ReplyWithFailure posts an
 * ErrorNotificationBrief by the same route, and each Async variant runs its synchronous twin in a
 * new task.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Endpoint;
using WelleRix.Sdk.Endpoint.Roe;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using Newtonsoft.Json;

namespace WelleRix.Sdk.Endpoint.Socket.Replies
{
    /// <summary>
    /// A single instance serves all seven reply interfaces. Its only state is the three readonly
    /// collaborators set in the constructor, so nothing carries over from one reply to the next and
    /// the order of calls does not matter.
    /// </summary>
    internal class SocketReplies :
        IConfigurationReplies,
        IDriveManagementReplies,
        IInstallationReplies,
        ILicensingReplies,
        IOperationReplies,
        IReportingReplies,
        ISocketReplies
    {
        /// <summary>
        /// Takes an entry trace at the start of each public reply and an exception trace whenever a
        /// catch runs. The constructor makes sure it is never null.
        /// </summary>
        private readonly ILogProvider logProvider;
        /// <summary>
        /// The entity id, client id and JWT are read from here again on every send. A token
        /// replaced in the cache is therefore used by the next reply without rebuilding this
        /// object.
        /// </summary>
        private readonly ICacheProvider cacheProvider;
        /// <summary>
        /// Sends every reply. Both ReplyWithSuccess and ReplyWithFailure call
        /// GetBaseRoeClient().ProcessRequest exactly once per reply that gets past their checks.
        /// </summary>
        private readonly RoeClient roeClient;

        #region Configuration Replies

        #region ReplyToSetBackupLocation

        /// <summary>
        /// Answers an instruction with the given EndpointManagerSetBackupLocationResponse. It
        /// follows the template that every ReplyToX method below repeats: trace, validate the
        /// context, delegate to ReplyWithSuccess, and turn any exception into a CloudReturnResult.
        /// Callers therefore inspect the returned result instead of catching exceptions.
        /// </summary>
        public CloudReturnResult ReplyToSetBackupLocation(InstructionContext instructionContext,
            EndpointManagerSetBackupLocationResponse setBackupLocationResponse)
        {
            // The guard below throws when IsValid returns false. The catch converts that
            // exception, so an invalid context comes back as a result built from an exception
            // whose message is INTERR_SDK_SOCKET_REPLIES_001, and no request is sent.
            try
            {
                // The label joins the runtime type name with the current method name, which is
                // found by reflection. The null-conditional lets a null context be traced before
                // the guard runs; interpolating a null id leaves an empty gap in the message.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToSetBackupLocation)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // This line is reached only after the guard passes, so an invalid context never
                // reaches the cache or the network.
                return ReplyWithSuccess(instructionContext, setBackupLocationResponse);
            }
            catch (Exception ex)
            {
                // Uses the same label as the entry trace, so the start and the failure of one call
                // can be paired in the trace output.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                // ReplyWithSuccess has its own catch, so the exceptions that arrive here are
                // mainly the guard's own throw and anything raised by the entry trace or by
                // IsValid itself.
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs the synchronous reply as a task created by a fresh TaskFactory. The task's result
        /// is whatever CloudReturnResult the synchronous method returns, failure results included,
        /// so awaiting it normally yields a value instead of throwing.
        /// </summary>
        public Task<CloudReturnResult> ReplyToSetBackupLocationAsync(InstructionContext instructionContext,
            EndpointManagerSetBackupLocationResponse setBackupLocationResponse)
        {
            // The lambda captures both arguments, and the synchronous method reads them when the
            // task runs rather than when it is queued.
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToSetBackupLocation(instructionContext, setBackupLocationResponse));
        }

        #endregion

        #region ReplyToApproveEndpoints
        /// <summary>
        /// Sends the EndpointManagerApproveEndpointResponse as the answer, serialized whole by
        /// Json.NET. Only the context is validated. A null response object is not rejected: it is
        /// serialized as the JSON text null and still posted.
        /// </summary>
        public CloudReturnResult ReplyToApproveEndpoints(InstructionContext instructionContext,
            EndpointManagerApproveEndpointResponse endpointManagerApproveEndpointResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToApproveEndpoints)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The generic parameter of ReplyWithSuccess is inferred from the response type,
                // but serialization works from the object passed in, so any fields the object
                // carries go into the reply.
                return ReplyWithSuccess(instructionContext, endpointManagerApproveEndpointResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Wraps ReplyToApproveEndpoints in a task. Awaiting it gives the same result a direct call
        /// would, including failure results.
        /// </summary>
        public Task<CloudReturnResult> ReplyToApproveEndpointsAsync(InstructionContext instructionContext,
            EndpointManagerApproveEndpointResponse endpointManagerApproveEndpointResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToApproveEndpoints(instructionContext, endpointManagerApproveEndpointResponse));
        }

        #endregion

        #region ReplyToSetEndpointAgents
        /// <summary>
        /// Has no response object, so it acknowledges the instruction by sending true.
        /// ReplyWithSuccess&lt;bool&gt; serializes that to the four-character JSON text true before
        /// posting.
        /// </summary>
        public CloudReturnResult ReplyToSetEndpointAgents(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToSetEndpointAgents)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Example: true → JsonConvert.SerializeObject gives "true" →
                // ToInstructionReponse("true") → posted as a Respond call with the cached JWT.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for ReplyToSetEndpointAgents. It takes only the context because the
        /// synchronous method supplies its own payload.
        /// </summary>
        public Task<CloudReturnResult> ReplyToSetEndpointAgentsAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToSetEndpointAgents(instructionContext));
        }

        #endregion

        #region ReplyToAssignBackupPolicies
        /// <summary>
        /// An acknowledgement-only reply like ReplyToSetEndpointAgents: once the context is valid,
        /// the fixed payload true is sent.
        /// </summary>
        public CloudReturnResult ReplyToAssignBackupPolicies(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToAssignBackupPolicies)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The payload is a constant, so two valid calls for the same context produce the
                // same JSON. They are still two separate posts; nothing here suppresses a
                // duplicate.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToAssignBackupPolicies in a new task and passes its CloudReturnResult through
        /// unchanged.
        /// </summary>
        public Task<CloudReturnResult> ReplyToAssignBackupPoliciesAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToAssignBackupPolicies(instructionContext));
        }
        #endregion

        #region ReplyToChangeDefaultBackupPolicies
        /// <summary>
        /// Acknowledges with true after the same context guard. The caller has no way to attach
        /// data to this reply.
        /// </summary>
        public CloudReturnResult ReplyToChangeDefaultBackupPolicies(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToChangeDefaultBackupPolicies)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Which serialized value goes out does not depend on the caller; only whether it
                // is sent depends on IsValid and the registration check.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Queues ReplyToChangeDefaultBackupPolicies on a new task; validation and the send both
        /// happen on that task, not on the caller's thread.
        /// </summary>
        public Task<CloudReturnResult> ReplyToChangeDefaultBackupPoliciesAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToChangeDefaultBackupPolicies(instructionContext));
        }
        #endregion

        #region ReplyToDeleteBackupData
        /// <summary>
        /// Sends the EndpointManagerDeleteBackupDataResponse as the reply body after the context
        /// guard passes.
        /// </summary>
        public CloudReturnResult ReplyToDeleteBackupData(InstructionContext instructionContext,
            EndpointManagerDeleteBackupDataResponse deleteBackupDataResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToDeleteBackupData)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // If the client is not registered for the cached entity id, this returns
                // RequestGuard.NotRegistered() and nothing is posted, even though the context was
                // valid.
                return ReplyWithSuccess(instructionContext, deleteBackupDataResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToDeleteBackupData; both arguments go straight to the synchronous
        /// method.
        /// </summary>
        public Task<CloudReturnResult> ReplyToDeleteBackupDataAsync(InstructionContext instructionContext,
            EndpointManagerDeleteBackupDataResponse deleteBackupDataResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToDeleteBackupData(instructionContext, deleteBackupDataResponse));
        }
        #endregion

        #region ReplyToDeleteBackupLocations
        /// <summary>
        /// Replies with the EndpointManagerDeleteBackupLocationsResponse serialized to JSON. The
        /// trace names the instruction being answered through RespondToInstructionId.
        /// </summary>
        public CloudReturnResult ReplyToDeleteBackupLocations(InstructionContext instructionContext,
            EndpointManagerDeleteBackupLocationsResponse deleteBackupLocationsResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToDeleteBackupLocations)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Returns whatever ReplyWithSuccess produces: a registration refusal, the
                // converted server result, or a converted exception.
                return ReplyWithSuccess(instructionContext, deleteBackupLocationsResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToDeleteBackupLocations on a new task and hands back its result.
        /// </summary>
        public Task<CloudReturnResult> ReplyToDeleteBackupLocationsAsync(InstructionContext instructionContext,
            EndpointManagerDeleteBackupLocationsResponse deleteBackupLocationsResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToDeleteBackupLocations(instructionContext, deleteBackupLocationsResponse));
        }
        #endregion

        #region ReplyToUnconfigureCustomer
        /// <summary>
        /// Replies with the EndpointManagerUnconfigureCustomerResponse. Like the other reply
        /// methods, it reads no cached value until the context is valid.
        /// </summary>
        public CloudReturnResult ReplyToUnconfigureCustomer(InstructionContext instructionContext,
            EndpointManagerUnconfigureCustomerResponse unconfigureCustomerResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToUnconfigureCustomer)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The JWT and entity id are read inside ReplyWithSuccess at the moment of sending,
                // not when this object was built.
                return ReplyWithSuccess(instructionContext, unconfigureCustomerResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToUnconfigureCustomer.
        /// </summary>
        public Task<CloudReturnResult> ReplyToUnconfigureCustomerAsync(InstructionContext instructionContext,
            EndpointManagerUnconfigureCustomerResponse unconfigureCustomerResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToUnconfigureCustomer(instructionContext, unconfigureCustomerResponse));
        }
        #endregion

        #region ReplyToDeleteBackupPolicies
        /// <summary>
        /// Sends the EndpointManagerDeleteBackupPoliciesResponse after the context guard, using the
        /// shared success path.
        /// </summary>
        public CloudReturnResult ReplyToDeleteBackupPolicies(InstructionContext instructionContext,
            EndpointManagerDeleteBackupPoliciesResponse deleteBackupPoliciesResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToDeleteBackupPolicies)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Json.NET serializes the response object; the JSON string, not the object itself,
                // is what ToInstructionReponse receives.
                return ReplyWithSuccess(instructionContext, deleteBackupPoliciesResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Queues ReplyToDeleteBackupPolicies in a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToDeleteBackupPoliciesAsync(InstructionContext instructionContext,
            EndpointManagerDeleteBackupPoliciesResponse deleteBackupPoliciesResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToDeleteBackupPolicies(instructionContext, deleteBackupPoliciesResponse));
        }
        #endregion

        #region ReplyToDeleteEndpoints
        /// <summary>
        /// Replies with the EndpointManagerDeleteEndpointsResponse as JSON once IsValid accepts the
        /// context.
        /// </summary>
        public CloudReturnResult ReplyToDeleteEndpoints(InstructionContext instructionContext,
            EndpointManagerDeleteEndpointsResponse deleteEndpointsResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToDeleteEndpoints)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // An exception thrown while building or posting the reply is caught inside
                // ReplyWithSuccess, which logs it with the instruction id and converts it there.
                return ReplyWithSuccess(instructionContext, deleteEndpointsResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToDeleteGroupLabels, declared just before the synchronous method it
        /// runs.
        /// </summary>
        public Task<CloudReturnResult> ReplyToDeleteGroupLabelsAsync(InstructionContext instructionContext,
            EndpointManagerDeleteGroupLabelsResponse deleteGroupLabelsResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToDeleteGroupLabels(instructionContext, deleteGroupLabelsResponse));
        }

        /// <summary>
        /// Replies with the EndpointManagerDeleteGroupLabelsResponse serialized to JSON, using the
        /// same guard and catch as its neighbours.
        /// </summary>
        public CloudReturnResult ReplyToDeleteGroupLabels(InstructionContext instructionContext,
            EndpointManagerDeleteGroupLabelsResponse deleteGroupLabelsResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToDeleteGroupLabels)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // A null response object is still sent, as the JSON text null, because only the
                // context is checked.
                return ReplyWithSuccess(instructionContext, deleteGroupLabelsResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToDeleteEndpoints.
        /// </summary>
        public Task<CloudReturnResult> ReplyToDeleteEndpointsAsync(InstructionContext instructionContext,
            EndpointManagerDeleteEndpointsResponse deleteEndpointsResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToDeleteEndpoints(instructionContext, deleteEndpointsResponse));
        }
        #endregion

        #region ReplyToRetrieveBackupLocations
        /// <summary>
        /// Replies with the EndpointManagerRetrieveBackupLocationsResponse. Whatever the object
        /// holds is serialized as-is; nothing here filters or validates its contents.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveBackupLocations(InstructionContext instructionContext,
            EndpointManagerRetrieveBackupLocationsResponse retrieveBackupLocationsResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToRetrieveBackupLocations)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The JSON produced from the response becomes the body of the instruction response
                // built by ToInstructionReponse.
                return ReplyWithSuccess(instructionContext, retrieveBackupLocationsResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToRetrieveBackupLocations on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveBackupLocationsAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveBackupLocationsResponse retrieveBackupLocationsResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToRetrieveBackupLocations(instructionContext, retrieveBackupLocationsResponse));
        }
        #endregion

        #region ReplyToRetrieveBackupPolicies
        /// <summary>
        /// Replies with the EndpointManagerRetrieveBackupPoliciesResponse as JSON once the context
        /// is valid.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveBackupPolicies(InstructionContext instructionContext,
            EndpointManagerRetrieveBackupPoliciesResponse retrieveBackupPoliciesResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToRetrieveBackupPolicies)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // A large response object means a correspondingly large JSON string; no size limit
                // is applied before the post.
                return ReplyWithSuccess(instructionContext, retrieveBackupPoliciesResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToRetrieveBackupPolicies.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveBackupPoliciesAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveBackupPoliciesResponse retrieveBackupPoliciesResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToRetrieveBackupPolicies(instructionContext, retrieveBackupPoliciesResponse));
        }
        #endregion

        #region ReplyToSetBackupPolicies
        /// <summary>
        /// Replies with the EndpointManagerSetBackupPoliciesResponse serialized to JSON after the
        /// context guard.
        /// </summary>
        public CloudReturnResult ReplyToSetBackupPolicies(InstructionContext instructionContext,
            EndpointManagerSetBackupPoliciesResponse setBackupPoliciesResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToSetBackupPolicies)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Delegates to the shared sender, so the registration check and the Authorization
                // header are the same as for every other success reply.
                return ReplyWithSuccess(instructionContext, setBackupPoliciesResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToSetGroupLabels. It takes an EndpointManagerSetGroupLabelResponse,
        /// the singular type name, as it stands.
        /// </summary>
        public Task<CloudReturnResult> ReplyToSetGroupLabelsAsync(InstructionContext instructionContext,
            EndpointManagerSetGroupLabelResponse setGroupLabelsResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToSetGroupLabels(instructionContext, setGroupLabelsResponse));
        }

        /// <summary>
        /// Replies with the EndpointManagerSetGroupLabelResponse as JSON, guarded by IsValid like
        /// the rest.
        /// </summary>
        public CloudReturnResult ReplyToSetGroupLabels(InstructionContext instructionContext,
            EndpointManagerSetGroupLabelResponse setGroupLabelsResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToSetGroupLabels)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The result is passed through unchanged, so the caller sees NotRegistered, the
                // server outcome, or the converted exception.
                return ReplyWithSuccess(instructionContext, setGroupLabelsResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToSetBackupPolicies.
        /// </summary>
        public Task<CloudReturnResult> ReplyToSetBackupPoliciesAsync(InstructionContext instructionContext,
            EndpointManagerSetBackupPoliciesResponse setBackupPoliciesResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToSetBackupPolicies(instructionContext, setBackupPoliciesResponse));
        }
        #endregion

        #region ReplyToTestBackupLocationConnectivity
        /// <summary>
        /// Replies with the EndpointManagerTestBackupLocationConnectivityResponse. The outcome the
        /// object reports is sent as data, so a test that failed still produces a successful post
        /// if the request goes through.
        /// </summary>
        public CloudReturnResult ReplyToTestBackupLocationConnectivity(InstructionContext instructionContext,
            EndpointManagerTestBackupLocationConnectivityResponse testBackupLocationConnectivityResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToTestBackupLocationConnectivity)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The send itself decides the CloudReturnResult. Any pass or fail flag inside the
                // response object does not affect it.
                return ReplyWithSuccess(instructionContext, testBackupLocationConnectivityResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToTestBackupLocationConnectivity in a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToTestBackupLocationConnectivityAsync(InstructionContext instructionContext,
            EndpointManagerTestBackupLocationConnectivityResponse testBackupLocationConnectivityResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToTestBackupLocationConnectivity(instructionContext, testBackupLocationConnectivityResponse));
        }
        #endregion

        #region ReplyToModifyIpAddress
        /// <summary>
        /// Replies with the EndpointManagerModifyIpAddressResponse as JSON after IsValid passes.
        /// </summary>
        public CloudReturnResult ReplyToModifyIpAddress(InstructionContext instructionContext,
            EndpointManagerModifyIpAddressResponse modifyIpAddressResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToModifyIpAddress)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // ReplyWithSuccess does not examine the object it serializes, so any field values
                // in it are sent unchanged.
                return ReplyWithSuccess(instructionContext, modifyIpAddressResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToModifyIpAddress.
        /// </summary>
        public Task<CloudReturnResult> ReplyToModifyIpAddressAsync(InstructionContext instructionContext,
            EndpointManagerModifyIpAddressResponse modifyIpAddressResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToModifyIpAddress(instructionContext, modifyIpAddressResponse));
        }
        #endregion

        #region ReplyToUpdateDisabledEndpoint
        /// <summary>
        /// Replies with the EndpointManagerUpdateDisabledEndpointResponse after the context guard.
        /// </summary>
        public CloudReturnResult ReplyToUpdateDisabledEndpoint(InstructionContext instructionContext,
            EndpointManagerUpdateDisabledEndpointResponse updateDisabledEndpointResponse)
        {
            try
            {
                // The message text here is a literal rather than nameof, so a search of the trace
                // output has to look for UpdateDisabledEndpoint, and renaming the method leaves
                // this text as it is.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing UpdateDisabledEndpoint Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The payload is serialized and posted exactly as in the other response-carrying
                // replies.
                return ReplyWithSuccess(instructionContext, updateDisabledEndpointResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToUpdateDisabledEndpoint.
        /// </summary>
        public Task<CloudReturnResult> ReplyToUpdateDisabledEndpointAsync(InstructionContext instructionContext,
            EndpointManagerUpdateDisabledEndpointResponse updateDisabledEndpointResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToUpdateDisabledEndpoint(instructionContext, updateDisabledEndpointResponse));
        }
        #endregion

        #region ReplyToCreateDirectory
        /// <summary>
        /// Replies with the EndpointManagerCreateDirectoryResponse serialized to JSON once the
        /// context is valid.
        /// </summary>
        public CloudReturnResult ReplyToCreateDirectory(InstructionContext instructionContext,
            EndpointManagerCreateDirectoryResponse createDirectoryResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToCreateDirectory)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // When the registration check fails, the caller receives
                // RequestGuard.NotRegistered() and no exception is traced.
                return ReplyWithSuccess(instructionContext, createDirectoryResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToCreateDirectory on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToCreateDirectoryAsync(InstructionContext instructionContext,
            EndpointManagerCreateDirectoryResponse createDirectoryResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToCreateDirectory(instructionContext, createDirectoryResponse));
        }
        #endregion

        #region ReplyToRetrieveDirectoryList
        /// <summary>
        /// Replies with the EndpointManagerRetrieveDirectoryListResponse, which is serialized whole
        /// with no paging or trimming here.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveDirectoryList(InstructionContext instructionContext,
            EndpointManagerRetrieveDirectoryListResponse retrieveDirectoryListResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToRetrieveDirectoryList)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Uses the shared sender, so the cached JWT goes into the Authorization header
                // after passing through Map().
                return ReplyWithSuccess(instructionContext, retrieveDirectoryListResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToRetrieveDirectoryList.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveDirectoryListAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveDirectoryListResponse retrieveDirectoryListResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToRetrieveDirectoryList(instructionContext, retrieveDirectoryListResponse));
        }
        #endregion
        #endregion

        #region Drive Management Replies

        #region ReplyToRetrieveDriveList
        /// <summary>
        /// The only drive-management reply: it sends the EndpointManagerRetrieveDriveListResponse
        /// as JSON after the context guard.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveDriveList(InstructionContext instructionContext,
            EndpointManagerRetrieveDriveListResponse retrieveDriveListResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToRetrieveDriveList)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Delegates the registration check, serialization and HTTP post to
                // ReplyWithSuccess.
                return ReplyWithSuccess(instructionContext, retrieveDriveListResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToRetrieveDriveList on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveDriveListAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveDriveListResponse retrieveDriveListResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToRetrieveDriveList(instructionContext, retrieveDriveListResponse));
        }
        #endregion
        #endregion

        #region Installation Replies

        #region ConfigureInstallation
        /// <summary>
        /// Acknowledges the instruction with the fixed payload true and carries no data from the
        /// caller.
        /// </summary>
        public CloudReturnResult ReplyToConfigureInstallation(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToConfigureInstallation)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // T is bool here, and the payload serializes to the JSON text true.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToConfigureInstallation.
        /// </summary>
        public Task<CloudReturnResult> ReplyToConfigureInstallationAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToConfigureInstallation(instructionContext));
        }
        #endregion

        #region ReplyToGenerateAndSendErrorReports
        /// <summary>
        /// Another acknowledgement-only reply: after the guard it sends true through the shared
        /// success path.
        /// </summary>
        public CloudReturnResult ReplyToGenerateAndSendErrorReports(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToGenerateAndSendErrorReports)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Whether this reply is sent depends only on IsValid and the registration check;
                // the payload is fixed.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToGenerateAndSendErrorReports on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToGenerateAndSendErrorReportsAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToGenerateAndSendErrorReports(instructionContext));
        }
        #endregion

        #region ReplyToRetrieveInstallationConfiguration
        /// <summary>
        /// Replies with the EndpointManagerRetrieveInstallationConfigurationResponse serialized to
        /// JSON.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveInstallationConfiguration(InstructionContext instructionContext,
            EndpointManagerRetrieveInstallationConfigurationResponse retrieveInstallationConfigurationResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToRetrieveInstallationConfiguration)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The response object is serialized by Json.NET with its default settings, since
                // SerializeObject is called without settings.
                return ReplyWithSuccess(instructionContext, retrieveInstallationConfigurationResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToRetrieveInstallationConfiguration.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveInstallationConfigurationAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveInstallationConfigurationResponse retrieveInstallationConfigurationResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToRetrieveInstallationConfiguration(instructionContext, retrieveInstallationConfigurationResponse));
        }
        #endregion

        #region ReplyToStartInstallation
        /// <summary>
        /// Acknowledges with true after the context guard.
        /// </summary>
        public CloudReturnResult ReplyToStartInstallation(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToStartInstallation)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The same constant payload as the other acknowledgement replies; only the
                // instruction the context refers to differs.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToStartInstallation on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToStartInstallationAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToStartInstallation(instructionContext));
        }
        #endregion
        #endregion

        #region Licensing Replies

        #region ReplyToCustomerEncrptionKeySet
        /// <summary>
        /// Replies with the EndpointManagerCustomerEncryptionKeySetResponse as JSON. The object is
        /// serialized by the shared sender without any handling specific to this method.
        /// </summary>
        public CloudReturnResult ReplyToCustomerEncryptionKeySet(InstructionContext instructionContext, EndpointManagerCustomerEncryptionKeySetResponse customerEncryptionKeySetResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToCustomerEncryptionKeySet)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Every serialized member of the response goes into the JSON body that is posted.
                return ReplyWithSuccess(instructionContext, customerEncryptionKeySetResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToCustomerEncryptionKeySet.
        /// </summary>
        public Task<CloudReturnResult> ReplyToCustomerEncryptionKeySetAsync(InstructionContext instructionContext, EndpointManagerCustomerEncryptionKeySetResponse customerEncryptionKeySetResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToCustomerEncryptionKeySet(instructionContext, customerEncryptionKeySetResponse));
        }
        #endregion

        #region ReplyToConfigureCustomerEncryption
        /// <summary>
        /// Acknowledges with true. Like the other no-payload replies, it has no way to report data
        /// back.
        /// </summary>
        public CloudReturnResult ReplyToConfigureCustomerEncryption(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToConfigureCustomerEncryption)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                //Reply through Web Api Boss to the Command
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToConfigureCustomerEncryption on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToConfigureCustomerEncryptionAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToConfigureCustomerEncryption(instructionContext));
        }
        #endregion

        #region ReplyToTestCustomerEncryption
        /// <summary>
        /// Replies with the EndpointManagerTestCustomerEncryptionKeyResponse after the guard. The
        /// object's contents are sent as data and do not change whether the send counts as a
        /// success.
        /// </summary>
        public CloudReturnResult ReplyToTestCustomerEncryption(InstructionContext instructionContext, EndpointManagerTestCustomerEncryptionKeyResponse testCustomerEncryptionKeyResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToTestCustomerEncryption)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The shared sender posts the serialized test response under the cached JWT.
                return ReplyWithSuccess(instructionContext, testCustomerEncryptionKeyResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToTestCustomerEncryption.
        /// </summary>
        public Task<CloudReturnResult> ReplyToTestCustomerEncryptionAsync(InstructionContext instructionContext, EndpointManagerTestCustomerEncryptionKeyResponse testCustomerEncryptionKeyResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToTestCustomerEncryption(instructionContext, testCustomerEncryptionKeyResponse));
        }
        #endregion

        #region ReplyToSetLicenseKey

        /// <summary>
        /// Acknowledges with true after the context guard, following the same pattern as
        /// ReplyToConfigureCustomerEncryption.
        /// </summary>
        public CloudReturnResult ReplyToSetLicenseKey(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToSetLicenseKey)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                //Reply through Web Api Boss to the Command
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToSetLicenseKey on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToSetLicenseKeyAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToSetLicenseKey(instructionContext));
        }
        #endregion
        #endregion

        #region Operation Replies

        #region ReplyToAbortJob
        /// <summary>
        /// Acknowledges the instruction with true. Nothing here touches the job the instruction
        /// concerns; the method only sends the reply.
        /// </summary>
        public CloudReturnResult ReplyToAbortJob(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToAbortJob)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Example: a valid context with a registered client leads to one post whose body
                // is built from the JSON text true.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToAbortJob.
        /// </summary>
        public Task<CloudReturnResult> ReplyToAbortJobAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToAbortJob(instructionContext));
        }
        #endregion

        #region ReplyToConsentToStartFromScratch
        /// <summary>
        /// Acknowledges with true after IsValid accepts the context.
        /// </summary>
        public CloudReturnResult ReplyToConsentToStartFromScratch(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToConsentToStartFromScratch)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // A failure at any stage comes back as a CloudReturnResult rather than an
                // exception.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToConsentToStartFromScratch on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToConsentToStartFromScratchAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToConsentToStartFromScratch(instructionContext));
        }
        #endregion

        #region ReplyToEndGranularRestoreSession
        /// <summary>
        /// Acknowledges with true; it carries no session data.
        /// </summary>
        public CloudReturnResult ReplyToEndGranularRestoreSession(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToEndGranularRestoreSession)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Uses the same constant payload and the same send path as the other
                // acknowledgement replies.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToEndGranularRestoreSession.
        /// </summary>
        public Task<CloudReturnResult> ReplyToEndGranularRestoreSessionAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToEndGranularRestoreSession(instructionContext));
        }
        #endregion

        #region ReplyToSkipFilesMessage
        /// <summary>
        /// Acknowledges with true after the context guard.
        /// </summary>
        public CloudReturnResult ReplyToSkipFilesMessage(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToSkipFilesMessage)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The reply body is always the JSON text true for this method.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToSkipFilesMessage on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToSkipFilesMessageAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToSkipFilesMessage(instructionContext));
        }
        #endregion

        #region ReplyToFilterGranularRestoreFiles
        /// <summary>
        /// Replies with the EndpointManagerFilterGranularRestoreFilesResponse serialized to JSON.
        /// </summary>
        public CloudReturnResult ReplyToFilterGranularRestoreFiles(InstructionContext instructionContext, EndpointManagerFilterGranularRestoreFilesResponse filterGranularRestoreFilesResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToFilterGranularRestoreFiles)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Any filtering has already happened in the object the caller passes in; this
                // method only serializes and sends it.
                return ReplyWithSuccess(instructionContext, filterGranularRestoreFilesResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToFilterGranularRestoreFiles.
        /// </summary>
        public Task<CloudReturnResult> ReplyToFilterGranularRestoreFilesAsync(InstructionContext instructionContext, EndpointManagerFilterGranularRestoreFilesResponse filterGranularRestoreFilesResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToFilterGranularRestoreFiles(instructionContext, filterGranularRestoreFilesResponse));
        }
        #endregion

        #region ReplyToRetrieveGranularRestoreDirectories
        /// <summary>
        /// Replies with the EndpointManagerRetrieveGranularRestoreDirectoriesResponse as JSON after
        /// the guard.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveGranularRestoreDirectories(InstructionContext instructionContext,
            EndpointManagerRetrieveGranularRestoreDirectoriesResponse retrieveGranularRestoreDirectoriesResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToRetrieveGranularRestoreDirectories)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The directory data travels in the JSON body; the headers carry only
                // Authorization.
                return ReplyWithSuccess(instructionContext, retrieveGranularRestoreDirectoriesResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToRetrieveGranularRestoreDirectories on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveGranularRestoreDirectoriesAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveGranularRestoreDirectoriesResponse retrieveGranularRestoreDirectoriesResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToRetrieveGranularRestoreDirectories(instructionContext, retrieveGranularRestoreDirectoriesResponse));
        }
        #endregion

        #region ReplyToRetrieveInstallationDetails
        /// <summary>
        /// Replies with the EndpointManagerRetrieveInstallationDetailsResponse serialized to JSON
        /// once the context is valid.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveInstallationDetails(InstructionContext instructionContext,
            EndpointManagerRetrieveInstallationDetailsResponse retrieveInstallationDetailsResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToRetrieveInstallationDetails)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The shared sender adds the cached entity id as the last argument of the request
                // call.
                return ReplyWithSuccess(instructionContext, retrieveInstallationDetailsResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToRetrieveInstallationDetails.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveInstallationDetailsAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveInstallationDetailsResponse retrieveInstallationDetailsResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToRetrieveInstallationDetails(instructionContext, retrieveInstallationDetailsResponse));
        }
        #endregion

        #region ReplyToRetrieveJobErrorMessage
        /// <summary>
        /// Replies with the EndpointManagerRetrieveJobErrorMessageResponse. Even though the data
        /// describes an error, it goes through the success path rather than ReplyWithFailure.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveJobErrorMessage(InstructionContext instructionContext,
            EndpointManagerRetrieveJobErrorMessageResponse retrieveJobErrorMessageResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToRetrieveJobErrorMessage)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // A posted success reply whose JSON describes a job error is distinct from
                // ReplyWithFailure, which sends an ErrorNotificationBrief instead.
                return ReplyWithSuccess(instructionContext, retrieveJobErrorMessageResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Replies with the EndpointManagerViewSkippedFilesResponse as JSON, with the same guard
        /// and catch as the other reply methods.
        /// </summary>
        public CloudReturnResult ReplyToViewSkippedFilesMessage(InstructionContext instructionContext,
            EndpointManagerViewSkippedFilesResponse viewSkippedFilesResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToViewSkippedFilesMessage)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The skipped-file data is serialized whole by the shared sender.
                return ReplyWithSuccess(instructionContext, viewSkippedFilesResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToRetrieveJobErrorMessage.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveJobErrorMessageAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveJobErrorMessageResponse retrieveJobErrorMessageResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToRetrieveJobErrorMessage(instructionContext, retrieveJobErrorMessageResponse));
        }

        /// <summary>
        /// Task form of ReplyToViewSkippedFilesMessage.
        /// </summary>
        public Task<CloudReturnResult> ReplyToViewSkippedFilesMessageAsync(InstructionContext instructionContext,
            EndpointManagerViewSkippedFilesResponse viewSkippedFilesResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToViewSkippedFilesMessage(instructionContext, viewSkippedFilesResponse));
        }
        #endregion

        #region ReplyToRetrieveRestorableEndpoints
        /// <summary>
        /// Replies with the EndpointManagerRetrieveRestorableEndpointsResponse serialized to JSON.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveRestorableEndpoints(InstructionContext instructionContext,
            EndpointManagerRetrieveRestorableEndpointsResponse retrieveRestorableEndpointsResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToRetrieveRestorableEndpoints)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The registration check and the send happen in ReplyWithSuccess, after the
                // context has passed the guard here.
                return ReplyWithSuccess(instructionContext, retrieveRestorableEndpointsResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToRetrieveRestorableEndpoints on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveRestorableEndpointsAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveRestorableEndpointsResponse retrieveRestorableEndpointsResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToRetrieveRestorableEndpoints(instructionContext, retrieveRestorableEndpointsResponse));
        }
        #endregion

        #region ReplyToRetrieveRestorableVersions
        /// <summary>
        /// Replies with the EndpointManagerRetrieveRestorableVersionsResponse as JSON once IsValid
        /// passes.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveRestorableVersions(InstructionContext instructionContext,
            EndpointManagerRetrieveRestorableVersionsResponse retrieveRestorableVersionsResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToRetrieveRestorableVersions)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The response is serialized by its runtime type, so members of a derived type are
                // included too.
                return ReplyWithSuccess(instructionContext, retrieveRestorableVersionsResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToRetrieveRestorableVersions.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveRestorableVersionsAsync(InstructionContext instructionContext,
            EndpointManagerRetrieveRestorableVersionsResponse retrieveRestorableVersionsResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToRetrieveRestorableVersions(instructionContext, retrieveRestorableVersionsResponse));
        }
        #endregion

        #region ReplyStartBackup
        /// <summary>
        /// Acknowledges with true after the context guard.
        /// </summary>
        public CloudReturnResult ReplyToStartBackups(InstructionContext instructionContext)
        {
            try
            {
                // The message text is a literal that reads ReplyToStartBackup, singular, so trace
                // searches should use that text rather than the method name.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing ReplyToStartBackup Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Sends the constant payload true through the shared success path.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToStartBackups on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToStartBackupsAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToStartBackups(instructionContext));
        }
        #endregion

        #region ReplyToStartGranularRestoreSession
        /// <summary>
        /// Replies with the EndpointManagerStartGranularRestoreSessionResponse serialized to JSON.
        /// </summary>
        public CloudReturnResult ReplyToStartGranularRestoreSession(InstructionContext instructionContext,
            EndpointManagerStartGranularRestoreSessionResponse startGranularRestoreSessionResponse)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToStartGranularRestoreSession)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The session data in the object is sent as it is; this class keeps none of it.
                return ReplyWithSuccess(instructionContext, startGranularRestoreSessionResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToStartGranularRestoreSession.
        /// </summary>
        public Task<CloudReturnResult> ReplyToStartGranularRestoreSessionAsync(InstructionContext instructionContext,
            EndpointManagerStartGranularRestoreSessionResponse startGranularRestoreSessionResponse)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToStartGranularRestoreSession(instructionContext, startGranularRestoreSessionResponse));
        }
        #endregion

        #region ReplyToStartRestore
        /// <summary>
        /// Acknowledges with true once the context is valid.
        /// </summary>
        public CloudReturnResult ReplyToStartRestore(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToStartRestore)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // The reply body is the JSON text true, the same as for ReplyToStartBackups.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs ReplyToStartRestore on a new task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToStartRestoreAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToStartRestore(instructionContext));
        }
        #endregion

        #region ReplyToRequestStorageUsageUpdate
        /// <summary>
        /// Acknowledges with true after the context guard.
        /// </summary>
        public CloudReturnResult ReplyToRequestStorageUsageUpdate(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyToRequestStorageUsageUpdate)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");

                // Like every reply in this class, this sends one request and does not retry if it
                // fails.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name));
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task form of ReplyToRequestStorageUsageUpdate, the last of the success replies.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRequestStorageUsageUpdateAsync(InstructionContext instructionContext)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyToRequestStorageUsageUpdate(instructionContext));
        }
        #endregion
        #endregion

        #region Endpoint Private Methods
        /// <summary>
        /// Internal, so instances are built inside this assembly with all three collaborators
        /// supplied. It rejects a missing one right away, so the reply methods never have to check
        /// the fields for null.
        /// </summary>
        internal SocketReplies(ILogProvider logProvider, ICacheProvider cacheProvider, RoeClient roeClient)
        {
            // The throw expression raises ArgumentNullException naming the parameter, and the
            // object is never constructed.
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            // The cache provider is stored as given; nothing is read from it until a reply is
            // actually sent.
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            // The client is stored for the life of the object; each reply asks it for its base
            // client again at send time.
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        /// <summary>
        /// The single send path shared by every ReplyToX method. In order, it checks registration,
        /// reads the JWT, serializes the payload, builds the instruction response, posts it and
        /// converts the result. It expects a context that has already passed IsValid and does not
        /// check it again.
        /// </summary>
        private CloudReturnResult ReplyWithSuccess<T>(InstructionContext instructionContext, T payload)
        {
            // The entity id is read first because the registration check needs it. The JWT is read
            // only once that check passes, so an unregistered client never touches the token.
            try
            {
                //Request Guard
                string entityId = cacheProvider.GetEntityId();
                // The client id from the cache must count as registered for the cached entity id.
                // If it does not, the method returns NotRegistered without posting and without
                // writing a trace entry.
                if (!cacheProvider.GetClientId().IsClientRegistered(entityId))
                    return RequestGuard.NotRegistered();

                //Jwt
                string jwt = cacheProvider.GetJsonWebToken();

                //Build Response
                string jsonPayload = JsonConvert.SerializeObject(payload);
                // Example: payload true → jsonPayload "true" → response built for the context →
                // POST to the Respond call with a single Authorization header holding jwt.Map()
                // and the cached entity id → the server's result converted by ToCloudReturnResult.
                var response = instructionContext.ToInstructionReponse(jsonPayload);

                //Reply to instruction
                var result = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    EndpointApiCallIdentifier.Respond, response, new Dictionary<string, string>
                    {
                        {"Authorization", jwt.Map()}
                    }, entityId); //Supplying the Cloud Admin Authorization token here

                //Return result to library caller
                return result.ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                // This overload traces only the method name and the instruction id, without the
                // type label the public methods use. The failure is logged here and the caller
                // receives it only as a result.
                logProvider.Trace(ex, MethodInfo.GetCurrentMethod().Name, $"Failed to Reply to Instruction: {instructionContext?.RespondToInstructionId}");
                // Exceptions from the cache, the serializer, the response builder or the HTTP call
                // all end here, so the ReplyToX caller gets a value instead of an exception.
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        ///     Replies to the given Instruction with a failure
        /// </summary>
        /// <param name="instructionContext"></param>
        /// <param name="errorNotificationBrief"></param>
        public CloudReturnResult ReplyWithFailure(InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief)
        {
            // Sends an ErrorNotificationBrief as the answer. The only check is the context's
            // IsValid; the JWT and entity id are then read from the cache and the request is
            // posted under them. Exceptions are caught and converted as in the success replies.
            try
            {
                // The null-conditional lets a null context reach the guard, which then turns the
                // problem into a converted exception instead of a crash in this trace line.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name),
                    $"Processing {nameof(ReplyWithFailure)} Request for Instruction Id: {instructionContext?.RespondToInstructionId}");

                //Guard Statements
                if (!instructionContext.IsValid())
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");


                //Jwt
                string jwt = cacheProvider.GetJsonWebToken();

                //Entity Id
                string entityId = cacheProvider.GetEntityId();
                
                //Build Response
                var response = instructionContext.ToInstructionReponse(errorNotificationBrief);

                //Reply to instruction
                var result = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    EndpointApiCallIdentifier.Respond, response, new Dictionary<string, string>
                    {
                        {"Authorization", jwt.Map()}
                    }, entityId); //Supplying the Cloud Admin Authorization token here

                //Return result to library caller
                return result.ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                // Logged with this method's name, so failures of failure replies can be told apart
                // from those in ReplyWithSuccess.
                logProvider.Trace(ex, MethodInfo.GetCurrentMethod().Name, $"Failed to Reply to Instruction: {instructionContext?.RespondToInstructionId}");
                // The caller gets a CloudReturnResult even when sending the failure itself fails.
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        ///     Replies to the given Instruction with a failure
        /// </summary>
        /// <param name="instructionContext"></param>
        /// <param name="errorNotificationBrief"></param>
        public Task<CloudReturnResult> ReplyWithFailureAsync(InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief)
        {
            // Runs ReplyWithFailure on a new task. Awaiting it normally returns a result rather
            // than throwing, because the synchronous method converts its own exceptions.
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReplyWithFailure(instructionContext, errorNotificationBrief));
        }
        #endregion
    }
}
