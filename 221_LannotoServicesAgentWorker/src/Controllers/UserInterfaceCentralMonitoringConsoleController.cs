/*
 * Web API controller under api/remote that serves a central monitoring console: it tests a
 * connection by registering a management-console session, refreshes one instance's state, resets a
 * host's reconnection status and returns saved instances. Each action hands the work to the
 * injected agent service. Failures become error codes through MapFail, and JSON payloads are
 * wrapped by MapSuccess. RefreshAhbInstance keeps a static count of consecutive exceptions per
 * instance, shared by all requests and guarded by a lock. Five in a row mark the instance
 * excluded. Exceptions are traced and turned into results rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Services.Agent.Worker.Mappers;

using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lannoto.Contracts.Interfaces;
using System.Web.Http;
using System.Security.Authentication;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/remote")]
    public class UserInterfaceCentralMonitoringConsoleController : BaseController
    {
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IAgentService agentService;
        private readonly ISessionProvider sessionProvider;
        // Controllers are created per request, so consecutive failures are counted here.
        private static readonly Dictionary<ICmcInstance, int> communicationErrorCounts = new Dictionary<ICmcInstance, int>(new CmcEqualityComparer());

        public UserInterfaceCentralMonitoringConsoleController(
            IProfileFolderProvider profileFolderProvider, IAgentService agentService, ISessionProvider sessionProvider)
        {
            this.profileFolderProvider = profileFolderProvider;
            this.agentService = agentService;
            this.sessionProvider = sessionProvider;
        }

        [Route("TestInstanceConnection")]
        [HttpPost]
        public IHttpActionResult TestInstanceConnection([FromBody] MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
        {
            try
            {
                var connectionDetails = minifiedCmcInstanceBrief.ConnectionDetails;

                // The password is passed as the remembered value only when RememberSettings is
                // set, otherwise null. The three trailing string outputs are discarded.
                ServiceReturn serviceReturn = agentService.RegisterConnection(
                    connectionDetails.Domain,
                    connectionDetails.Username,
                    connectionDetails.Password,
                    "9.0.0.0",
                    connectionDetails.RememberSettings ? connectionDetails.Password : null,
                    ServiceSessionType.ManagementConsole,
                    connectionDetails.RememberSettings,
                    out ServiceSessionData serviceSessionData,
                    out string _,
                    out string _,
                    out string _);

                // The error code depends on the instance type: 514 for AHB and 304 otherwise. Both
                // are reported as Fail rather than IncompatibleVersion.
                if (serviceReturn.ReturnResult == ServiceReturnResult.IncompatibleVersion)
                    return MapFail(connectionDetails.Type == (int)CmcInstanceType.AHB ? "ALTERR_USERINTERFACESERVICE_514" : "ALTERR_USERINTERFACESERVICE_304", ServiceReturnResult.Fail);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    return MapFail("ALTERR_USERINTERFACESERVICE_328", serviceReturn.ReturnResult);

                // The success payload is the JSON for an empty string, i.e. two quote characters.
                var serializedObject = JsonConvert.SerializeObject(string.Empty);
                return MapSuccess(serializedObject);
            }
            catch (AuthenticationException ae)
            {
                Tracer.Info(string.Empty, ae, this, nameof(TestInstanceConnection));

                // Authentication exceptions share code 304 with the non-AHB version mismatch.
                return MapFail("ALTERR_USERINTERFACESERVICE_304", ServiceReturnResult.Fail);
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(TestInstanceConnection));

                // Any other exception maps to 025 with no result code.
                return MapFail("ALTERR_USERINTERFACESERVICE_025");
            }
        }

        [Route("RefreshAhbInstance")]
        [HttpPost]
        public IHttpActionResult RefreshAhbInstance([FromBody] MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
        {
            try
            {
                // This local brief only carries the count and Exclude values computed below and is
                // not itself serialized.
                var oldCmc = new CmcInstanceBrief();
                var instance = minifiedCmcInstanceBrief.Unwrap();
                
                CentralMonitoringConsoleMapper.Map(instance);

                CmcInstance cmcModelBrief = new CmcInstance();
                // failFetchAndSave is cleared only on a successful retrieval, while
                // failFetchConnection is set only when retrieval throws. A non-success result
                // therefore yields the error payload but does not add to the failure count.
                var failFetchAndSave = true;
                var failFetchConnection = false; 
                // The attempt time is stamped in local time before retrieval, so it is recorded
                // even if the call fails.
                instance.LastAttemptedConnect = DateTime.Now;

                // A null label is normalized to empty before mapping.
                instance.Label = instance.Label ?? string.Empty;

                try
                {
                    var result = agentService.RetrieveAgentInstance(false, out cmcModelBrief);

                    if (result.ReturnResult != ServiceReturnResult.Success)
                        cmcModelBrief.ConnectionStatus = CmcConnectionStatus.InvalidContext;
                    else
                        failFetchAndSave = false;
                }
                catch(Exception)
                {
                    failFetchConnection = true;
                    // A thrown exception is reported as ServerNPResult. An ordinary non-success
                    // return is reported as InvalidContext.
                    cmcModelBrief.ConnectionStatus = CmcConnectionStatus.ServerNPResult;
                }
                if(failFetchConnection)
                {
                    // The dictionary is static and shared by concurrent requests, so reads and
                    // writes are locked. Its comparer decides which instances share a count.
                    lock (communicationErrorCounts)
                    {
                        // TryGetValue leaves errorCount at 0 for an unseen instance, so the first
                        // failure stores 1. For example, a stored 4 becomes 5 on the next failure.
                        communicationErrorCounts.TryGetValue(instance, out var errorCount);
                        communicationErrorCounts[instance] = oldCmc.CommunicationErrorCount = errorCount + 1;
                    }
                    instance.CommunicationErrorCount = oldCmc.CommunicationErrorCount;
                    // Once the count reaches 5, both briefs are marked excluded. Later failures
                    // keep counting upward.
                    if(oldCmc.CommunicationErrorCount >= 5)
                    {
                        oldCmc.Exclude = true;
                        instance.Exclude = true;
                    }
                }
                else
                {
                    // Any retrieval that does not throw, even one with a non-success result,
                    // clears the count and lifts the exclusion.
                    lock (communicationErrorCounts)
                    {
                        communicationErrorCounts.Remove(instance);
                    }
                    oldCmc.CommunicationErrorCount = 0;
                    instance.CommunicationErrorCount = 0;
                    oldCmc.Exclude = false;
                    instance.Exclude = false;
                }


                // Version is null when the retrieved model has no VersionDetails.
                instance.Version = cmcModelBrief.VersionDetails?.Version;
                
                // On failure, MapError combines the instance with the retrieved model's connection
                // status. On success, only the instance is mapped.
                var serializedObject = JsonConvert.SerializeObject(failFetchAndSave ? CentralMonitoringConsoleMapper.MapError(instance, cmcModelBrief) : CentralMonitoringConsoleMapper.MapBrief(instance));
                return MapSuccess(serializedObject);
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(RefreshAhbInstance));
                
                return MapFail("ALTERR_USERINTERFACESERVICE_336");
            }
        }

        [Route("ResetHostReconnectionStatus")]
        [HttpPost]
        public IHttpActionResult ResetHostReconnectionStatus(JObject paramters)
        {
            try
            {
                // The parameters come from a raw JObject. A missing key makes the indexer return
                // null, so ToObject throws and the catch returns 346.
                var minifiedCmcInstanceBrief =
                    paramters["minifiedCmcInstanceBrief"].ToObject<MinifiedCmcInstanceBrief>();
                var host = paramters["host"].ToObject<string>();

                CentralMonitoringConsoleMapper.Map(minifiedCmcInstanceBrief.Unwrap());

                var serviceReturn = agentService.ResetHostReconnectionStatus(host);
                // A non-success result keeps its own return code alongside 346.
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    return MapFail("ALTERR_USERINTERFACESERVICE_346", serviceReturn.ReturnResult);
                
                return MapSuccess(string.Empty);
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(ResetHostReconnectionStatus));
                
                return MapFail("ALTERR_USERINTERFACESERVICE_346");
            }
        }

        [Route("RetrieveAhbInstances/{deleteAfterRead}")]
        [HttpGet]
        public IHttpActionResult RetrieveAhbInstances(bool deleteAfterRead = false)
        {
            try
            {
                var instances = agentService.GetSavedCMCInstance(deleteAfterRead);

                // Unlike the other actions, the result goes to Ok directly, without being
                // pre-serialized into MapSuccess.
                return Ok(instances);
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(RetrieveAhbInstances));
                
                // Failures return a bare 500 with no error code.
                return InternalServerError();
            }
        }

    }
}
