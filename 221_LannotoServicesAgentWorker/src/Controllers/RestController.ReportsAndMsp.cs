/*
 * Builds per-VM restore and history reports from the agent's job archive and exposes REST
 * endpoints for the MSP portal link and for reading and deleting retention policies. Each method
 * creates its response model before the try block, calls agentService, and turns the service
 * result into a success or a fail code through ResponseMapper instead of letting errors escape.
 * Authentication exceptions and all other exceptions are logged through Tracer and get separate
 * codes. The restore report resolves the VM first, then opens a job-history query by id, pages
 * through it and always closes it, so those three calls must stay in that order. The retention
 * endpoints load every policy through GetAllRetentionPoliciesWithoutVms, attach VMs with
 * MappingRetentionPoliciesWithVms, and deletion hands the result of MoveVmsToNeverDelete to
 * UpsertRetentionPolicy.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Config;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Rest;
using Lannoto.Contracts.Data.Rest.Responses;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Mappers.Rest;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Web.Http;
using System.Linq;
using Lannoto.Services.Agent.Worker.Attributes;
using System.Net.Http;
using System.Web.Http.Description;
using Lannoto.Contracts.Data.Services;
using System.Security.Authentication;
using Lannoto.Services.Agent.CustomAuth.Interface;
using System;
using Lannoto.Contracts.Data.HostManagement;
using System.Globalization;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using HostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmIdentifier;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using RetentionPolicy = Lannoto.Contracts.Dto.Rest.RetentionPolicy;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    public partial class RestController : BaseController
    {
        /// <summary>
        /// Returns archived restore jobs for one VM. filterInteger 1 keeps only successful jobs, 2
        /// keeps only jobs that ran with warnings, and any other value applies no result filter.
        /// The date strings are optional; when given, each must be a four-digit year followed by
        /// two digits each for month, day, hour, minute and second, separated by hyphens. The
        /// method reports fail code 103 when the VM cannot be resolved, 104 when any query call
        /// fails, and success with the collected list otherwise.
        /// </summary>
        private OperationRestoreDetailsResponse GetRestoreReport(string sessionToken, string lannotoVirtualMachineRef, short filterInteger, int topItemsCountInteger , string dateTimeFrom, string dateTimeTo, JobOperationType jobOperationType)
        {
            // The model exists before the try block so both catch blocks can fill in and return
            // it.
            OperationRestoreDetailsResponse model = new OperationRestoreDetailsResponse();
            try
            {
                ServiceReturn serviceReturn = null;
                DateTime? from = null;
                DateTime? to = null;

                VirtualMachine vm = null;
                if (!string.IsNullOrEmpty(dateTimeFrom))
                {
                    // ParseExact with the invariant culture accepts only the exact pattern; any
                    // other shape throws FormatException, which the generic catch turns into
                    // ALTERR_REST_106.
                    from = DateTime.ParseExact(dateTimeFrom, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                }

                if (!string.IsNullOrEmpty(dateTimeTo))
                {
                    to = DateTime.ParseExact(dateTimeTo, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                }
                

                // Collects a failure from the begin, page or end calls so the query can still be
                // closed before the method reports the error.
                bool errored = false;

                List<OperationRestoreDetails> listRestoreDetails = new List<OperationRestoreDetails>();
                ArchivedJobQueryParameters archivedJobQueryParams = new ArchivedJobQueryParameters();

                // restDetails refers to the same list instance as listRestoreDetails, so entries
                // added through either name appear in both.
                List<OperationRestoreDetails> restDetails = listRestoreDetails;

                List<VirtualMachine> virtualMachines;
                // The lookup takes a one-item list of references; only the first returned VM is
                // used.
                serviceReturn = agentService.ConfigGetVirtualMachine(sessionToken, new List<string>() { lannotoVirtualMachineRef }, out virtualMachines);

                // When the lookup fails or returns no VMs, vm stays null, the history query is
                // skipped, and the method later reports ALTERR_REST_103 with this lookup's result
                // code.
                if (serviceReturn.ReturnResult == ServiceReturnResult.Success && virtualMachines.Any())
                {
                    vm = virtualMachines.First();

                    // Restricts the query to the single host and VM pair resolved above.
                    archivedJobQueryParams.HostVmIdentifiers = new List<HostVmIdentifier>() { new HostVmIdentifier() { HostId = vm.HostId, VirtualMachineSystemId = vm.VirtualMachineSystemId } };
                    // The operation type passed by the caller is converted to the contract enum,
                    // so one report method serves different operation types.
                    archivedJobQueryParams.JobType = new Lannoto.Contracts.Data.Jobs.JobType() {OperationType = Lannoto.Services.Agent.Worker.Mappers.JobOperationTypeMapper.ToContract(jobOperationType) };
                    // Values other than 1 and 2 leave ResultTypes unset, so jobs with any result
                    // are returned.
                    switch (filterInteger)
                    {
                        case 1:
                            archivedJobQueryParams.ResultTypes = new List<Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult>()
                                { Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Success };
                            break;
                        case 2:
                            archivedJobQueryParams.ResultTypes = new List<Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult>()
                                { Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.RanWithExceptionWarnings };
                            break;
                    }
                }

                if (vm is not null)
                {
                    string queryId;
                    // The returned queryId identifies the server-side query and must be passed to
                    // every page request and to the closing call.
                    serviceReturn = agentService.BeginJobHistoryQuery(sessionToken, out queryId, from, to, archivedJobQueryParams);
                    if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                    {
                        bool shouldLoadMoreItems = false;

                        // Pages are pulled until the service reports no more entries or the
                        // collected count reaches topItemsCountInteger. With a limit of 50 and a
                        // service that returns 30 entries per page while more remain, the first
                        // pass holds 30 and continues, and the second holds 60 and stops; nothing
                        // trims the list back to 50. Because this is a do-while, a limit of zero
                        // or below still fetches exactly one page.
                        do
                        {
                            List<ArchivedJob> historyResult;
                            // Each request asks for topItemsCountInteger entries, regardless of
                            // how many have already been collected.
                            serviceReturn = agentService.GetNextJobHistoryEntries(sessionToken, queryId, out historyResult, out shouldLoadMoreItems, topItemsCountInteger);
                            if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                            {
                                // A failed page only sets the flag; the loop condition is still
                                // evaluated with whatever shouldLoadMoreItems the call returned.
                                errored = true;
                            }

                            foreach (ArchivedJob item in historyResult)
                            {
                                // Each archived job is mapped into a restore detail that carries
                                // the current product name from the brand manager.
                                restDetails.Add(JobMapper.MapRestore(item, productBrandManager.ProductName));
                            }
                        } while ((shouldLoadMoreItems) && (restDetails.Count < topItemsCountInteger));
                        
                        //regardless of errors end the historyQuery
                         serviceReturn = agentService.EndJobHistoryQuery(sessionToken, queryId);

                        // This result replaces serviceReturn, so after this point the code passed
                        // to MapFail for ALTERR_REST_104 is the closing call's result.
                        if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                        {
                            errored = true;
                        }
                    }
                    else
                    {
                        // The query could not be started, so there is no queryId to page through
                        // or close.
                        errored = true;
                    }
                }

                // The VM check comes before the error check, so an unresolved VM always reports
                // ALTERR_REST_103 rather than 104.
                if (vm == null)
                {
                    ResponseMapper.MapFail(model, "ALTERR_REST_103", serviceReturn.ReturnResult);
                    return model;
                }

                if (errored)
                {
                    ResponseMapper.MapFail(model, "ALTERR_REST_104", serviceReturn.ReturnResult);
                    return model;
                }

                // ToList copies the collected entries into a new list that becomes the response
                // payload.
                listRestoreDetails = restDetails.ToList();

                model.RestoreReports = listRestoreDetails;
                ResponseMapper.MapSuccess(model);

                return model;
            }
            catch (AuthenticationException e)
            {
                // Authentication failures from any service call are logged and reported as
                // ALTERR_REST_105.
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_105", e);
                return model;
            }
            catch (Exception e)
            {
                // Every other exception, including a date that fails to parse, is logged and
                // reported as ALTERR_REST_106.
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_106", e);
                return model;
            }
        }

        /// <summary>
        /// Returns archived operations for one VM through a table-style query: newest first,
        /// limited to topItemsCountInteger rows, with the date strings passed through unparsed. The
        /// query runs only when isLicensed ends up false; otherwise the method reports
        /// ALTERR_REST_188.
        /// </summary>
        private OperationHistoryDetailsResponse GetHistoryReport(string sessionToken, string virtualMachineRef, int topItemsCountInteger, string dateTimeFrom, string dateTimeTo)
        {
            OperationHistoryDetailsResponse model = new OperationHistoryDetailsResponse();
            try
            {
                ServiceReturn serviceReturn = null;
                // Starts as an empty list so it is non-null when the query is skipped.
                IEnumerable<ArchivedJob> historyList  = new List<ArchivedJob>();
                List<OperationHistoryDetails> listHistoryDetails = new List<OperationHistoryDetails>();
                bool errored = false;
                // Set from the license list below and decides whether the query runs at all.
                bool isLicensed = false;

                ArchivedOperationsQueryParameters archivedOperationsQueryParameters = new ArchivedOperationsQueryParameters();

                // Page size for the query; the service receives the caller's limit unchanged.
                archivedOperationsQueryParameters.IDisplayLength = topItemsCountInteger;
                archivedOperationsQueryParameters.TimeStartedFrom = dateTimeFrom;
                archivedOperationsQueryParameters.TimeStartedTo = dateTimeTo;

                // One sort column, index 0, in descending order; this sort spec and the column
                // mapping of "4" are passed to the service as they are.
                archivedOperationsQueryParameters.SSortDir = new List<string>() { "desc" };
                archivedOperationsQueryParameters.ISortingCols = 1;
                archivedOperationsQueryParameters.ISortCol = new List<int>() { 0 };
                archivedOperationsQueryParameters.ColumnMapping = new List<string>() { "4" };

                // The query is narrowed to the single VM reference given by the caller.
                archivedOperationsQueryParameters.SelectedVirtualMachinesIds = new List<string>() { virtualMachineRef };

                int outTotalResults;
                int outFilteredResults;

                // Licenses are read through the agent service before any history query is made.
                List<LicenseDetails> licenses = agentService.GetLicenses(true);

                if (licenses is not null)
                {
                    // isLicensed becomes true only when a non-null list holds no license of the
                    // Free or Hyperv_HOST edition. A list containing a Free license gives false
                    // and the query runs; an empty list gives true and the method fails with
                    // ALTERR_REST_188. A null list leaves the value false.
                    isLicensed = !licenses.Any(license => license.Edition == LicenseKeyEdition.Free || license.Edition == LicenseKeyEdition.Hyperv_HOST);
                }

                if (!isLicensed)
                {
                    // The out counts are filled by the service but are not put into the response.
                    serviceReturn = agentService.GetArchivedOperations(sessionToken, archivedOperationsQueryParameters, out historyList, out outTotalResults, out outFilteredResults);
                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        // On failure, historyList is not iterated, and the method reports
                        // ALTERR_REST_104 below.
                        errored = true;
                    }
                    else
                    {
                        foreach (ArchivedJob item in historyList)
                        {
                            // Each archived job becomes a history detail labeled with the current
                            // product name.
                            listHistoryDetails.Add(JobMapper.MapHistory(item, productBrandManager.ProductName));
                        }
                    }
                }

                if (isLicensed)
                {
                    // Fails without a service result code, since no history query was made in this
                    // case.
                    ResponseMapper.MapFail(model, "ALTERR_REST_188");
                    return model;
                }

                if (errored)
                {
                    ResponseMapper.MapFail(model, "ALTERR_REST_104", serviceReturn.ReturnResult);
                    return model;
                }

                if (historyList == null)
                {
                    ResponseMapper.MapFail(model, "ALTERR_REST_103", serviceReturn.ReturnResult);
                    return model;
                }

                // On success the response carries only the mapped rows; total and filtered counts
                // are not included.
                model.HistoryReports = listHistoryDetails;
                ResponseMapper.MapSuccess(model);

                return model;
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_105", e);
                return model;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_106", e);
                return model;
            }
        }


        /// <summary>
        /// Method to test connection to MSP
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="portalAuthenticationData">The portal authentication data, includes entity id and access key.</param>
        [Route("msp/test/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(tokenAsUrlParam: true)]
        [ResponseType(typeof(BaseResponse))]
        public BaseResponse TestConnectionToMsp(string sessionToken, [FromBody] PortalAuthenticationData portalAuthenticationData)
        {
            // Tests the portal connection with the posted credentials without keeping any state in
            // the response. Null or empty key and password values are sent as empty strings. A
            // null body raises NullReferenceException, which the generic catch turns into
            // ALTERR_REST_137.
            BaseResponse model = new BaseResponse();
            try
            {
                Lannoto.Contracts.Data.MspClient.MspStatus mspStatus = null;

                // The status returned through mspStatus is not copied into the response; only
                // ReturnResult decides the outcome.
                Lannoto.Contracts.Data.Services.ServiceReturn srv =
                    agentService.MspTestConnection(sessionToken, !string.IsNullOrEmpty(portalAuthenticationData.PortalKeyOrUsername) ? portalAuthenticationData.PortalKeyOrUsername : "", !string.IsNullOrEmpty(portalAuthenticationData.PortalPassword) ? portalAuthenticationData.PortalPassword : "", out mspStatus);

                if (srv.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    ResponseMapper.MapSuccess(model);
                    return model;
                }

                // Any non-success result, including an authentication-type result, is reported as
                // ALTERR_REST_141 with that result attached.
                ResponseMapper.MapFail(model, "ALTERR_REST_141", srv.ReturnResult);
                return model;
            }
            catch (AuthenticationException e)
            {
                // The MSP endpoints share ALTERR_REST_136 for authentication exceptions and 137
                // for all others.
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_136", e);
                return model;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_137", e);
                return model;
            }
        }


        /// <summary>
        /// Method to connect to MSP
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="portalAuthenticationData">The portal authentication data, includes entity id and access key.</param>
        [Route("msp/connect/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(tokenAsUrlParam: true)]
        [ResponseType(typeof(BaseResponse))]
        public BaseResponse ConnectToMsp(string sessionToken, [FromBody] PortalAuthenticationData portalAuthenticationData)
        {
            // Registers the agent with the portal using the posted entity id and credentials and
            // passes the management permission flag through unchanged.
            BaseResponse model = new BaseResponse();
            try
            {
                // The key and password are normalized to empty strings in the same way as in
                // TestConnectionToMsp; EntityId and AllowManagement are forwarded as received.
                Lannoto.Contracts.Data.Services.ServiceReturn srv =
                    agentService.MspConnect(sessionToken, portalAuthenticationData.EntityId, !string.IsNullOrEmpty(portalAuthenticationData.PortalKeyOrUsername) ? portalAuthenticationData.PortalKeyOrUsername : "", !string.IsNullOrEmpty(portalAuthenticationData.PortalPassword) ? portalAuthenticationData.PortalPassword : "", portalAuthenticationData.AllowManagement);

                if (srv.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    ResponseMapper.MapSuccess(model);
                    return model;
                }

                ResponseMapper.MapFail(model, "ALTERR_REST_141", srv.ReturnResult);
                return model;
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_136", e);
                return model;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_137", e);
                return model;
            }
        }

        /// <summary>
        /// Disconnect/Unregister device with MSP
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="userLoginCredentials">The credentials to validate before performing the operation</param>
        [Route("msp/unregister/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(tokenAsUrlParam: true)]
        [ResponseType(typeof(BaseResponse))]
        public BaseResponse UnregisterFromMsp(string sessionToken, [FromBody] UserLoginCredentials userLoginCredentials)
        {
            // Unregisters from the portal only after the posted user credentials pass the
            // service's security challenge.
            BaseResponse model = new BaseResponse();
            try
            {
                // The REST login credentials are converted into security challenge credentials,
                // which the service checks before it unregisters.
                Lannoto.Contracts.Data.Services.ServiceReturn srv =
                    agentService.MspUnregister(sessionToken,Lannoto.Contracts.Mappers.Rest.SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(userLoginCredentials));

                if (srv.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    ResponseMapper.MapSuccess(model);
                    return model;
                }

                // A rejected challenge gets its own code, ALTERR_REST_167, without the result
                // attached, so callers can tell wrong credentials apart from other failures.
                if (srv.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.FailedAuthentication)
                {
                    ResponseMapper.MapFail(model, "ALTERR_REST_167");
                    return model;
                }
                
                // Any other non-success result falls back to the shared ALTERR_REST_141.
                ResponseMapper.MapFail(model, "ALTERR_REST_141", srv.ReturnResult);
                return model;
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_136", e);
                return model;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_137", e);
                return model;
            }
        }

        /// <summary>
        /// Gets the status of the MSP connection.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        [Route("msp/status/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(tokenAsUrlParam: true)]
        [ResponseType(typeof(BaseResponse))]
        public BaseResponse GetMspStatus(string sessionToken, [FromBody] PortalAuthenticationData portalAuthenticationData)
        {
            // Reports only whether the service could read the MSP status; the returned status
            // object and the posted body do not shape the response.
            BaseResponse model = new BaseResponse();
            try
            {
                Lannoto.Contracts.Data.Services.ServiceReturn srv = null;

                Lannoto.Contracts.Data.MspClient.MspStatus mspStatus = null;
                // The status object is written to mspStatus but is not copied into the model.
                srv = agentService.MspGetStatus(sessionToken, out mspStatus);

                if (srv.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    ResponseMapper.MapSuccess(model);
                    return model;
                }

                // A failed status read reports ALTERR_REST_141 with the service result attached,
                // the same code the other MSP endpoints use.
                ResponseMapper.MapFail(model, "ALTERR_REST_141", srv.ReturnResult);
                return model;
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_136", e);
                return model;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_137", e);
                return model;
            }
        }

        /// <summary>
        /// Instructs the agent to send infrastructure details to the MSP backend.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        [Route("msp/send-infrastructure/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(tokenAsUrlParam: true)]
        [ResponseType(typeof(BaseResponse))]
        public BaseResponse SendInfrastructureToMsp(string sessionToken)
        {
            // Starts sending infrastructure details to the portal; success reflects only the
            // result returned by the call, not the completion of the send. This endpoint uses its
            // own codes: 138 for a failed result, 139 for authentication exceptions and 140 for
            // all others.
            BaseResponse model = new BaseResponse();
            try
            {
                Lannoto.Contracts.Data.Services.ServiceReturn srv =
                    agentService.MspSendInfrastructureAsync(sessionToken);

                if (srv.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    ResponseMapper.MapSuccess(model);
                    return model;
                }

                ResponseMapper.MapFail(model, "ALTERR_REST_138", srv.ReturnResult);
                return model;
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_139", e);
                return model;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_140", e);
                return model;
            }
        }

        /// <summary>
        /// Gets all retention policies.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        [Route("retention/{sessionToken}/{retentionPolicyId?}")]
        [HttpGet]
        [JsonWebToken(tokenAsUrlParam: true)]
        public RetentionPolicyResponse GetRetentionPolicies(string sessionToken, string retentionPolicyId = null)
        {
            // Returns all retention policies, or the single policy whose id matches when
            // retentionPolicyId is given, with their VMs attached.
            RetentionPolicyResponse model = new RetentionPolicyResponse();
            try
            {

                
                // The list is passed by ref and filled by the loader; it starts empty so the
                // reference is never null.
                List<RetentionPolicy> policies = new List<RetentionPolicy>();
                var rmv = GetAllRetentionPoliciesWithoutVms(sessionToken, ref policies);

                // A failed load reports ALTERR_REST_173 with no result code attached.
                if (rmv.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    ResponseMapper.MapFail(model, "ALTERR_REST_173");
                    return model;
                }

               

                if (!string.IsNullOrEmpty(retentionPolicyId))
                {
                    // The match uses string equality, which is exact and case-sensitive; an id
                    // that matches nothing reports ALTERR_REST_177.
                    policies = policies.Where(policy => policy.Id == retentionPolicyId).ToList();
                    if (policies.Count == 0)
                    {
                        ResponseMapper.MapFail(model, "ALTERR_REST_177");
                        return model;
                    }
                }

                // VM mapping runs after filtering, so when an id is given only the selected policy
                // is passed in.
                MappingRetentionPoliciesWithVms(policies);

                if (rmv.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    ResponseMapper.MapFail(model, "ALTERR_REST_015");
                    return model;
                }


                // The response returns the same policies list that was passed to
                // MappingRetentionPoliciesWithVms.
                model.RetentionPolicies = policies;
                ResponseMapper.MapSuccess(model);
                return model;
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this);
                // The retention endpoints share ALTERR_REST_074 for authentication exceptions,
                // while other exceptions get a code specific to each endpoint.
                ResponseMapper.MapFail(model, "ALTERR_REST_074", e);
                return model;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_174", e);
                return model;
            }
        }
        
        /// <summary>
        /// Deletes a retention policy.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        [Route("retention/{sessionToken}/{retentionPolicyId}")]
        [HttpDelete]
        [JsonWebToken(tokenAsUrlParam: true)]
        public SimpleResponse DeleteRetentionPolicy(string sessionToken, string retentionPolicyId, [FromBody] SecurityChallengeCredentials securityChallengeCredentials)
        {
            // Deletes a retention policy by first moving its VMs to the never-delete policy and
            // then upserting with the policy marked for removal. The method checks in order for a
            // missing id, missing credentials, a failed load, an unknown id (177) and a policy
            // that cannot be deleted (180). On success the response's Data carries the deleted id.
            SimpleResponse model = new SimpleResponse();

            try
            {

                // Both argument checks throw inside the try block, so they are caught by the
                // generic handler and reported as ALTERR_REST_182.
                if (string.IsNullOrEmpty(retentionPolicyId))
                {
                    throw new ArgumentNullException(nameof(retentionPolicyId));
                }

                if (securityChallengeCredentials is null)
                {
                    throw new ArgumentNullException(nameof(securityChallengeCredentials));
                }

                List<RetentionPolicy> policies = new List<RetentionPolicy>();
                // All policies are loaded, not only the target, because its VMs must be reassigned
                // to another policy.
                var rmvPolicies = GetAllRetentionPoliciesWithoutVms(sessionToken , ref policies);
                
                if (rmvPolicies.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    ResponseMapper.MapFail(model, "ALTERR_REST_173");
                    return model;
                }

               
                // If several policies share the id, FirstOrDefault picks the first one in load
                // order.
                Lannoto.Contracts.Dto.Rest.RetentionPolicy retentionToDelete = policies.Where(policy => policy.Id == retentionPolicyId).FirstOrDefault();

                if (retentionToDelete is null)
                {
                    ResponseMapper.MapFail(model, "ALTERR_REST_177");
                    return model;
                }

                // The CanDelete flag on the loaded policy decides whether deletion is allowed; a
                // policy that cannot be deleted reports ALTERR_REST_180.
                if (!retentionToDelete.CanDelete)
                {
                    ResponseMapper.MapFail(model, "ALTERR_REST_180");
                    return model;
                }

                // VMs are attached to every loaded policy before the reassignment updates are
                // built from them.
                MappingRetentionPoliciesWithVms(policies);

                // The updates move the VMs of the policy being deleted to the never-delete policy;
                // they are sent together with the converted policy in a single upsert call.
                List<RetentionPolicyUpdate> vmUpdates = MoveVmsToNeverDelete(retentionToDelete , policies);
                // The model is replaced by the upsert's own response, so its success flag and fail
                // code are returned as they are, and a later exception writes its code into this
                // new object.
                model = UpsertRetentionPolicy(sessionToken, vmUpdates, null, RetentionPolicyMapper.ToAgentRetentionPolicy(retentionToDelete), securityChallengeCredentials);

                if(model.Success)
                {
                    // Data is set only on success, so a failed upsert returns without the id.
                    model.Data = retentionPolicyId;
                }

                return model;
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this);
                ResponseMapper.MapFail(model, "ALTERR_REST_074", e);
                return model;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this);
                // Unexpected errors during deletion, including the argument checks above, are
                // reported as ALTERR_REST_182.
                ResponseMapper.MapFail(model, "ALTERR_REST_182", e);
                return model;
            }
        }
    }
}
