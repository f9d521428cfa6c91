/*
 * Exposes REST endpoints that report job progress, assign a signed license key to a host, and list
 * configured hosts filtered by platform. Each endpoint creates its response object first, calls
 * agentService, and marks the response as success or failure through ResponseMapper with an error
 * code. An AuthenticationException gets its own error code, separate from the one used for any
 * other exception, and both are traced before the response is returned. The methods share no state
 * apart from agentService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Web.Http;
using System.Web.Http.Description;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Rest;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Data.Rest.Responses;
using Lannoto.Contracts.Mappers.Rest;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using OperationControllerStatus = Lannoto.Vmb.SharedContracts.Data.Controllers.OperationControllerStatus;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    #region RestController

    public partial class RestController : BaseController
    {
        #region Activity Controller
            #region GetOperationStatus

            /// <summary>
            /// Returns one JobStatus per tracked job, or just the job matching operationGuid when
            /// one is given. Lookup failures are not reported as errors: a failed or empty lookup
            /// yields a successful response with an empty Statuses list.
            /// </summary>
            [Route("activity/operation-status/{sessionToken}/{operationGuid?}")]
            [HttpGet]
            [JsonWebToken(true)]
            [ResponseType(typeof(JobStatusesResponse))]
            public JobStatusesResponse GetOperationStatus(string sessionToken, string operationGuid = null)
            {
                JobStatusesResponse response = new JobStatusesResponse();

                try
                {
                    ServiceReturn<List<ProgressContainer>> progressReturn = null;
                    ServiceReturn<ProgressContainer> singleProgressReturn = null;

                    List<JobStatus> jobStatuses = new List<JobStatus>();
                    bool operationFound = true;

                    List<ProgressContainer> progressContainers = new List<ProgressContainer>();

                    // A null or empty guid selects the all-activity query; any other value queries
                    // that single job.
                    if (string.IsNullOrEmpty(operationGuid))
                    {
                        progressReturn = agentService.GetActivity();

                        if (progressReturn.ReturnResult == ServiceReturnResult.Success && progressReturn.ReturnData.Any())
                        {
                            progressContainers.AddRange(progressReturn.ReturnData);
                        }
                    }
                    else
                    {
                        singleProgressReturn = agentService.GetActivityForJob(operationGuid);

                        // A single-job lookup that returns null data adds nothing, so the list
                        // stays empty and the method ends in success rather than ALTERR_REST_081.
                        if (singleProgressReturn.ReturnResult == ServiceReturnResult.Success &&
                            singleProgressReturn.ReturnData != null)
                        {
                            progressContainers.Add(singleProgressReturn.ReturnData);
                        }
                    }

                    // This is the only "not found" case: exactly one gathered container, and it is
                    // null. Only the all-activity list can supply that null, because the
                    // single-job branch skips null data.
                    if (progressContainers.Count == 1 && progressContainers.First() == null)
                    {
                        operationFound = false;
                    }

                    if (operationFound && progressContainers.Any())
                    {
                        foreach (ProgressContainer container in progressContainers)
                        {
                            Lannoto.Vmb.SharedContracts.Data.Jobs.SlimJob jobMetadata = container.Job;
                            Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject jobStatus = container.Progress;

                            // Percentage truncates toward zero, so Current 3 of Total 8 gives
                            // 0.375 * 100 = 37.5, reported as 37. A missing progress object or a
                            // Total of zero gives 0. Without a progress object, Status is also
                            // left null even though the container has a status.
                            JobStatus status = new JobStatus()
                            {
                                JobId = jobMetadata?.ID,
                                Abortable = jobStatus != null && jobStatus.AllowAbort,
                                Percentage = jobStatus != null && jobStatus.Total > 0
                                    ? (int) ((jobStatus.Current/(double) jobStatus.Total)*100)
                                    : 0, // Percent complete
                                Status = jobStatus != null ? container.Status.ToString() : null,
                                Operation = jobStatus?.CurrentOperationCode,
                                SubOperation = jobStatus?.CurrentSubOperationCode
                            };

                            // If we've finished, try and get the job result from history and fill in the result properties.
                            if (container.Status == Contracts.Data.Controllers.OperationControllerStatus.Processed && jobMetadata != null)
                            {
                                // The archived result is looked up only for processed jobs that
                                // have metadata. If the lookup fails, Result and BackupVersionTime
                                // stay unset, but the status is still added.
                                ArchivedJob archivedJob;
                                var gjrResult = agentService.GetJobResult(sessionToken, jobMetadata.ID, out archivedJob);
                                if (gjrResult.ReturnResult == ServiceReturnResult.Success)
                                {
                                    status.Result = archivedJob.OperationResult.JobResult.ToString();
                                    // The time is written as dash-separated year, month, day,
                                    // 24-hour hour, minute and second. The invariant culture keeps
                                    // the digits and calendar the same whatever the server locale.
                                    status.BackupVersionTime =
                                        archivedJob.OperationTime.ToString("yyyy-MM-dd-HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
                                }
                            }

                            jobStatuses.Add(status);
                        }
                    }

                    // This check runs after the loop. When nothing was found the loop never ran,
                    // so no partial statuses are returned.
                    if (!operationFound)
                    {
                        ResponseMapper.MapFail(response, "ALTERR_REST_081");
                        return response;
                    }

                    response.Statuses = jobStatuses;

                    ResponseMapper.MapSuccess(response);

                    return response;
                }
                catch (AuthenticationException authEx)
                {
                    Tracer.Error("Call failed", authEx, this, "GetOperationStatus");
                    ResponseMapper.MapFail(response, "ALTERR_REST_076", authEx);
                    return response;
                }
                catch (Exception ex)
                {
                    Tracer.Error("Call failed", ex, this, "GetOperationStatus");
                    ResponseMapper.MapFail(response, "ALTERR_REST_049", ex);
                    return response;
                }
            }

            #endregion
        #endregion

        #region License Controller
            #region AssignLicense

            /// <summary>
            /// Assigns a signed license key to the host named in the body. After that it always
            /// tries to reload the subscription license, and that reload never changes the
            /// response.
            /// </summary>
            [Route("license/{sessionToken}")]
            [HttpPost]
            [JsonWebToken(true)]
            public SimpleResponse AssignLicense(string sessionToken, [FromBody] LicenseData licenseData)
            {
                SimpleResponse response = new SimpleResponse();

                try
                {
                    // Validation failures throw ArgumentNullException. The general catch below
                    // handles it, so they come back as ALTERR_REST_183.
                    ValidateParameters(licenseData);

                    ServiceReturn serviceReturn = null;
                    CannotUseLicenseKeyReason invalidLicenseReason = CannotUseLicenseKeyReason.None;

                    // Get Host
                    Host currentHost = null;
                    // serviceReturn is assigned inside the condition. If the host lookup fails,
                    // the assignment is skipped and that lookup failure is the result reported
                    // further down.
                    if ((serviceReturn = agentService.ConfigGetHostDetailsOnly(licenseData.HostId, out currentHost)).ReturnResult == ServiceReturnResult.Success)
                    {
                        // Try and Assign License
                        serviceReturn = agentService.AssignLicenseKeyToHost(currentHost, licenseData.SignedKey, out invalidLicenseReason);
                    }

                    // Reload license if this is an MSP host.
                    try
                    {
                        if (agentService.HandleSubscriptionLicense(true).ReturnResult != ServiceReturnResult.Success)
                        {
                            Tracer.Warn("Handle SPLA License forced Failed", this, "AssignLicense");
                        }
                    }
                    catch(Exception ex)
                    {
                        Tracer.Error("Call failed", ex, this, "AssignLicense");
                    }

                    // Success and failure both depend only on the host lookup or the key
                    // assignment. A failure reports ALTERR_REST_183 together with the
                    // ReturnResult.
                    if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                    {
                        // Success
                        ResponseMapper.MapSuccess(response);
                        return response;
                    }
                    else
                    {
                        ResponseMapper.MapFail(response, "ALTERR_REST_183",
                            serviceReturn.ReturnResult);
                        return response;
                    }
                }
                catch (AuthenticationException authEx)
                {
                    // Authentication errors map to ALTERR_REST_074. Everything else, including
                    // parameter validation errors, maps to ALTERR_REST_183.
                    Tracer.Error("Call failed", authEx, this, "AssignLicense");
                    ResponseMapper.MapFail(response, "ALTERR_REST_074", authEx);
                    return response;
                }
                catch (Exception ex)
                {
                    Tracer.Error("Call failed", ex, this, "AssignLicense");
                    ResponseMapper.MapFail(response, "ALTERR_REST_183", ex);
                    return response;
                }
            }
            #endregion

            #region ValidateLicenses
            /// <summary>
            /// Rejects a null body, an empty HostId or an empty SignedKey. The parameter name in
            /// the exception identifies which one failed. Strings made only of whitespace pass.
            /// </summary>
            private void ValidateParameters(LicenseData licenseData)
            {
                if (licenseData == null)
                {
                    throw new ArgumentNullException("licenseData");
                }

                if (string.IsNullOrEmpty(licenseData.HostId))
                {
                    throw new ArgumentNullException("HostId");
                }

                if (string.IsNullOrEmpty(licenseData.SignedKey))
                {
                    throw new ArgumentNullException("SignedKey");
                }
            }
            #endregion
        #endregion
        #region Host Controller

        #region Fetch hosts
        /// <summary>
        /// Builds the host list for the public endpoints. It fetches all configurable hosts,
        /// optionally including the restore host, filters them by platform, and attaches a virtual
        /// machine count to each one before mapping.
        /// </summary>
        private HostsResponse FetchHosts(string sessionToken, string platformType, bool includeRestoreHost = false)
        {
            HostsResponse response = new HostsResponse();

            try
            {
                ServiceReturn<IEnumerable<HostBase>> hosts = null;

                List<Lannoto.Contracts.Dto.Rest.Host> hostList = new List<Lannoto.Contracts.Dto.Rest.Host>();

                // Get All user configurable hosts.
                hosts = agentService.ConfigGetHostsBase(includeRestoreHost);

                // Only a successful host query produces a list. A failed query returns
                // ALTERR_REST_008 with the service result.
                if (hosts.ReturnResult == ServiceReturnResult.Success)
                {
                    IEnumerable<HostBase> filteredHosts;
                    // Matching is case-insensitive because the input is upper-cased, so "hyperv"
                    // and "HyperV" both select Hyper-V hosts. Unrecognised values fall through to
                    // every host. A null platformType throws inside ToUpper, and that surfaces as
                    // ALTERR_REST_009.
                    switch (platformType.ToUpper())
                    {
                        case "HYPERV":
                            // Where is lazy, so the filter runs while the foreach below enumerates
                            // it.
                            filteredHosts = hosts.ReturnData.Where(h => h.HostType == Lannoto.Vmb.SharedContracts.Data.Config.HostType.HyperVHost);
                            break;
                        case "VMWARE":
                            filteredHosts = hosts.ReturnData.Where(h => h.HostType == Lannoto.Vmb.SharedContracts.Data.Config.HostType.VmwareHost);
                            break;
                        case "PROXMOX":
                            filteredHosts = hosts.ReturnData.Where(h => h.HostType == Lannoto.Vmb.SharedContracts.Data.Config.HostType.ProxmoxHost);
                            break;
                        default:
                            filteredHosts = hosts.ReturnData;
                            break;
                    }
                    // Each host costs one extra agentService call to fetch its VM count before
                    // HostMapper builds the DTO.
                    foreach (HostBase host in filteredHosts)
                    {
                        int virtualMachineCount;
                        // The ServiceReturn from this call is not inspected. The mapper receives
                        // whatever value the out parameter holds afterwards.
                        agentService.GetVirtualMachineCount(sessionToken, host.ID, out virtualMachineCount);
                        hostList.Add(HostMapper.MapHost(host, virtualMachineCount));
                    }
                    response.Hosts = hostList;

                    ResponseMapper.MapSuccess(response);

                    return response;
                }
                else
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_008",
                        hosts.ReturnResult);
                    return response;
                }
            }
            catch (AuthenticationException authEx)
            {
                // Authentication failures map to ALTERR_REST_058. Any other exception maps to
                // ALTERR_REST_009.
                Tracer.Error("Call failed", authEx, this, "FetchHosts");
                ResponseMapper.MapFail(response, "ALTERR_REST_058", authEx);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, "FetchHosts");
                ResponseMapper.MapFail(response, "ALTERR_REST_009", ex);
                return response;
            }
        }
        #endregion

        #endregion
    }
    #endregion
}
