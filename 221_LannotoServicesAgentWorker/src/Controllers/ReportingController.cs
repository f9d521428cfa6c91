/*
 * Exposes reporting endpoints under api/Reporting. Three of them read replication history,
 * archived operations and error history from the injected agent service and return the results as
 * JSON. A fourth counts light-theme versus dark-theme selections. The two table endpoints take a
 * body whose options field holds a serialized list of DataTables parameters; they map it into a
 * query object, call the service for the rows and counts, and wrap the result in a
 * DataTableResponse that echoes the request's SEcho. A Success result goes through MapSuccess and
 * any other result through MapFail, each endpoint using its own error codes.
 */
namespace Lannoto.Services.Agent.Worker.Controllers
{

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http;
    using Lannoto.Base.Utilities.DataSerializers;
    using Lannoto.Common.Tracing;
    using Lannoto.Contracts.Data.Charts;
    using Lannoto.Contracts.Data.HostManagement;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Dto;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Providers.Metrics.Providers;
    using Lannoto.Services.Agent.Interface;
    using Attributes;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Mappers;
    using Vmb.SharedContracts.Data.Config;
    using Helpers;
    using JsonSerializer = Lannoto.Base.Utilities.DataSerializers.JsonSerializer;
    using ErrorMessageSeverity = Lannoto.Services.Agent.Worker.Helpers.ErrorMessageSeverity;
    using ThemeUsage = Lannoto.Providers.Metrics.Contracts.ThemeUsage;

    [RoutePrefix("api/Reporting")]
    public class ReportingController : BaseController
    {
        /// <summary>
        /// Set once by constructor injection. The three data endpoints delegate to it, passing
        /// string.Empty as the first argument.
        /// </summary>
        private readonly IAgentService agentService;

        public ReportingController(IAgentService agentService)
        {
            this.agentService = agentService;
        }

        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetReplicationHistory")]
        public IHttpActionResult GetReplicationHistory([FromUri] string virtualMachineId, [FromUri] bool onlyRecent)
        {
            try
            {
                ServiceReturn<List<ReplicationHistoryChart>> returnResult = new ServiceReturn<List<ReplicationHistoryChart>>();
                // Only ReturnResult is copied into this object, and it is used solely to choose
                // between success and failure below.
                ServiceReturn returnValue = new ServiceReturn();
                returnResult = this.agentService.GetReplicationHistory(string.Empty, virtualMachineId, onlyRecent);
                returnValue.ReturnResult = returnResult.ReturnResult;
                // On success the client gets only ReturnData serialized. On failure the whole
                // service return, including its result code, is serialized into the failure
                // payload.
                return returnValue.ReturnResult == ServiceReturnResult.Success ? MapSuccess(JsonConvert.SerializeObject(returnResult.ReturnData)) : MapFail("ALTERR_USERINTERFACESERVICE_121", returnValue.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(returnResult));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetReplicationHistory");
                // Any exception, including one thrown by the service call, is traced and replaced
                // by a fixed error code with an empty payload.
                return MapFail("ALTERR_USERINTERFACESERVICE_122", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("GetArchivedOperations")]
        public IHttpActionResult GetArchivedOperations([FromBody]JObject paramters)
        {
            DataTableResponse dataTableResponse = new DataTableResponse();
            try
            {
                // Convert dataTablesParams into ArchivedOperationsQueryParameters
                string Options = paramters["options"].Value<string>();
                // A value that cannot be read as a bool, such as a missing key, throws here and
                // ends in the catch block.
                bool IncludeVMware = paramters["includeVmWare"].Value<bool>();
                bool IncludeHyperV = paramters["includeHyperV"].Value<bool>();
                bool IncludeProxmox = paramters["includeProxmox"].Value<bool>();
                
                // The options value is itself a JSON string inside the JSON body, so it is
                // deserialized a second time into the DataTables parameter list.
                List<DataTablesParametersItem> dataTablesParams = (List<DataTablesParametersItem>)new JsonSerializer().Deserialize<List<DataTablesParametersItem>>(Options);
                ArchivedOperationsQueryParameters queryParams = new ArchivedOperationsQueryParameters();
                // The mapper fills queryParams in place from the DataTables items, including the
                // SEcho value that is later echoed in the response.
                ArchivedOperationsQueryParametersMapper.Map(ref queryParams, dataTablesParams);
                // Operation type 19 is added after mapping, so it is excluded from every
                // archived-operations query whatever the client sent.
                queryParams.ExcludedOperationTypes.Add(19);
               
                int numberOfArchived = 0;
                int totalNumberArchived = 0;
                IEnumerable<ArchivedJob> archivedJobsList = new List<ArchivedJob>();

                ServiceReturn serviceResult = null;

                // A host-type filter is built only when at least one platform is switched off. For
                // example, VMware and Hyper-V on with Proxmox off yields [VMWare, HyperV]. With
                // all three off, the list is empty.
                if (!IncludeVMware || !IncludeHyperV ||  !IncludeProxmox)
                {
                    List<HostType> hostTypes = new List<HostType>();

                    if (IncludeVMware)
                        hostTypes.Add(HostType.VMWare);

                    if (IncludeHyperV)
                        hostTypes.Add(HostType.HyperV);

                    if (IncludeProxmox)
                        hostTypes.Add(HostType.Proxmox);

                    serviceResult = this.agentService.GetArchivedOperations(string.Empty, queryParams, out archivedJobsList, out numberOfArchived, out totalNumberArchived, hostTypes);
                }
                else
                {
                    // Get archived operations
                    serviceResult = this.agentService.GetArchivedOperations(string.Empty, queryParams, out archivedJobsList, out numberOfArchived, out totalNumberArchived, null);
                }


                if (serviceResult.ReturnResult == ServiceReturnResult.Success)
                {
                    // This overwrites the service's count with the number of rows actually
                    // returned, while the total stays as the service reported it.
                    numberOfArchived = archivedJobsList.Count();
                    dataTableResponse = DataTablesResponseMapper.MapArchivedOperationsList(archivedJobsList.ToList(), numberOfArchived, totalNumberArchived, queryParams.SEcho);
                }

                // dataTableResponse is only mapped on success, so a failure serializes the freshly
                // constructed, unfilled response.
                return serviceResult.ReturnResult == ServiceReturnResult.Success ? MapSuccess(JsonConvert.SerializeObject(dataTableResponse)) : MapFail("ALTERR_USERINTERFACESERVICE_117", serviceResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(dataTableResponse));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetArchivedOperations");
                // The payload is whatever dataTableResponse held when the exception occurred,
                // normally the unfilled instance.
                return MapFail("ALTERR_USERINTERFACESERVICE_118", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(dataTableResponse));
            }
        }
        [JsonWebToken(true)]
        [HttpPost]
        [Route("GetErrorHistory")]
        public IHttpActionResult GetErrorHistory([FromBody]JObject option)
        {
            DataTableResponse dataTableResponse = new DataTableResponse();
            try
            {
                // Convert dataTablesParams into ErrorHistoryQueryParameters
                string Options = option["options"].Value<string>();
                // Same double decoding as in GetArchivedOperations: the options field is a JSON
                // string holding the parameter list.
                List<DataTablesParametersItem> dataTablesParams = (List<DataTablesParametersItem>)new JsonSerializer().Deserialize<List<DataTablesParametersItem>>(Options);
                ErrorHistoryQueryParameters errorsQueryParams = new ErrorHistoryQueryParameters();
                ErrorHistoryQueryParametersMapper.Map(ref errorsQueryParams, dataTablesParams);

                int numberOfErrors = 0;
                int totalNumberErrors = 0;
                IEnumerable<ErrorMessage> errorHistoryList = new List<ErrorMessage>();

                // Get error history
                ServiceReturn serviceResult = this.agentService.GetErrorHistory(string.Empty, errorsQueryParams, out errorHistoryList, out numberOfErrors, out totalNumberErrors);
                // Unlike the archived-operations endpoint, the filtered count here is passed on
                // exactly as the service returned it.
                if (serviceResult.ReturnResult == ServiceReturnResult.Success)
                {
                    dataTableResponse = DataTablesResponseMapper.MapErrorHistoryList(errorHistoryList.ToList(), numberOfErrors, totalNumberErrors, errorsQueryParams.SEcho);
                }

                return serviceResult.ReturnResult == ServiceReturnResult.Success ? MapSuccess(JsonConvert.SerializeObject(dataTableResponse)) : MapFail("ALTERR_USERINTERFACESERVICE_119", serviceResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(dataTableResponse));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetErrorHistory");
                // Exceptions map to the error-history pair of codes, 119 for a service failure and
                // 120 for a thrown exception.
                return MapFail("ALTERR_USERINTERFACESERVICE_120", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(dataTableResponse));
            }
        }
        

        [JsonWebToken(true)]
        [HttpPost]
        [Route("ThemeUsage")]
        public IHttpActionResult PutThemeStatus([FromBody]bool isLightTheme)
        {
            try
            {
                if (isLightTheme)
                {
                    // Increments a counter on a shared singleton, so the tally accumulates across
                    // all requests for the life of that instance.
                    ThemeUsage.Instance.LightMode += 1;
                }
                else
                {
                    ThemeUsage.Instance.DarkMode += 1;
                }
                
                return this.Ok();
            }
            catch (Exception ex)
            {
                // The failure is traced as an error, but the client still receives Ok, so callers
                // never see that the count was not recorded.
                Tracer.Error("Endpoint: ThemeStatus failed", ex, this, "PutThemeStatus");
                return this.Ok();
            }
        }
    }
}
