/*
 * Exposes a POST endpoint that turns a request's per-VM free-space briefs into retention
 * parameters and asks the agent service to delete old backup versions. Host records are fetched
 * once from the agent service and matched to each brief by ID, ignoring case. Briefs whose
 * DeleteFrom is neither a parseable date nor "DeleteAll" are skipped. When at least one parameter
 * is built, retention runs once for all of them, and the bytes freed for each host, VM and
 * location key are summed into a JSON brief. Any exception becomes a generic failure result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Common.Tracing;
using Newtonsoft.Json;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using StringComparison = System.StringComparison;
using ErrorMessageSeverity = Lannoto.Services.Agent.Worker.Helpers.ErrorMessageSeverity;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    /// <summary>
    /// Routes resolve under api/FreeSpaceWizard, so the action below answers POST
    /// api/FreeSpaceWizard/FreeSpace.
    /// </summary>
    [RoutePrefix("api/FreeSpaceWizard")]
    public class FreeSpaceWizardController : BaseController
    {
        /// <summary>
        /// Injected through the constructor and used both to look up hosts and to perform
        /// retention.
        /// </summary>
        private readonly IAgentService agentService;

        public FreeSpaceWizardController(IAgentService agentService)
        {
            this.agentService = agentService;
        }

        [JsonWebToken(true)]
        [HttpPost, Route("FreeSpace")]
        public IHttpActionResult FreeSpace([FromBody]DeleteBackupVersionsRequestBrief deleteBackupVersionsRequestBrief)
        {
            // Any exception in this block is logged and returned as error 287 instead of
            // propagating, including the one SingleOrDefault throws when two hosts share an ID.
            try
            {
                List<RetentionParameters> retentionParameters = new List<RetentionParameters>();
                agentService.ConfigGetHosts(out var hosts, true, false, false, true);
                // Materializes the hosts once so the per-item lookup below does not re-enumerate
                // the source on every brief.
                IList<Host> hostsList = hosts as IList<Host> ?? hosts.ToList();

                foreach (var item in deleteBackupVersionsRequestBrief.VirtualMachineFreeSpaceBriefs)
                {
                    // The host is null when no ID matches; that case is only traced below, not
                    // rejected.
                    var host = hostsList.SingleOrDefault(x => x.ID.Equals(item.HostId, StringComparison.OrdinalIgnoreCase));

                    var deleteOlderThan = new DateTime();
                    // isDeleteAll is true only when DeleteFrom fails to parse as a date and equals
                    // "DeleteAll", ignoring case; a parseable date wins, leaving the parsed value
                    // in deleteOlderThan and isDeleteAll false.
                    var isDeleteAll = !DateTime.TryParse(item.DeleteFrom, out deleteOlderThan) && string.Equals(item.DeleteFrom, "DeleteAll", StringComparison.OrdinalIgnoreCase);

                    // Items where neither holds leave deleteOlderThan at its default and are
                    // skipped silently, adding no retention parameter.
                    if (deleteOlderThan != default(DateTime) || isDeleteAll)
                    {
                        if (!isDeleteAll)
                        {
                            // For a dated delete, the parsed DeleteFrom only decides entry; for
                            // the latest format the cutoff is replaced by UtcTimeStamp, and any
                            // other format throws, ending the whole request.
                            if (((BackupVersionFormat)item.VersionFormat).IsLatestBackupVersionFormat())
                            {
                                //We expect UTC here
                                deleteOlderThan = JsonConvert.DeserializeObject<DateTime>(item.UtcTimeStamp);
                                // A timestamp deserialized with Local or Unspecified kind aborts
                                // the request through the catch below.
                                if (deleteOlderThan.Kind != DateTimeKind.Utc) throw new InvalidOperationException("DateTime not UTC");
                            }
                            else
                            {
                                throw new BackupFormatNotSupportedException(((BackupVersionFormat)item.VersionFormat).ToString());
                            }
                        }

                        // For DeleteAll the cutoff stays default(DateTime); ClusterId comes from
                        // the matched host for the Original format (null when no host matched) and
                        // from the request for other formats.
                        RetentionParameters retentionParameter = new RetentionParameters
                        {
                            VirtualMachine = VirtualMachineMapper.Map(item.VirtualMachine),
                            Host = host,
                            ClusterId = (BackupVersionFormat)item.VersionFormat == BackupVersionFormat.Original ? host?.ClusterId : item.ClusterId,
                            BackupLocation = BackupLocationMapper.MapBackupLocation(item.BackupLocation),
                            DeleteOlderThan = deleteOlderThan,
                            IsPrimaryLocation = item.IsPrimary,
                            VmBackupFolderPath = item.SourcePath,
                            DeleteFolder = item.DeleteAll,
                            VersionFormat = (BackupVersionFormat)item.VersionFormat,
                            CustomerId = item.CustomerId,
                            ShrinkDataFiles = item.ShrinkDataFiles
                        };

                        var currentMethod = MethodBase.GetCurrentMethod().Name;
                        // A missing host, VM or location is only traced; the parameter is still
                        // added and passed to retention.
                        if (retentionParameter.Host == null)
                        {
                            Tracer.Info($"Host is NULL for Virtual Machine with HostId: {item.HostId}", this);
                        }
                        if (retentionParameter.VirtualMachine == null)
                        {
                            Tracer.Info($"Virtual Machine is NULL.", this);
                        }
                        if (retentionParameter.BackupLocation == null)
                        {
                            Tracer.Info($"Backup Location is NULL.", this);
                        }

                        retentionParameters.Add(retentionParameter);
                    }
                }

                // An empty batch skips retention and returns success with an empty body.
                if (retentionParameters.Any())
                {
                    ServiceReturn deleteBackupVersionsOperationResult = null;
                    var freeSpaceFreedPerHostVmBackupLocation = new Dictionary<HostVmBackupLocationIdentifier, long>();

                    // The out dictionary receives the bytes freed for each host, VM and backup
                    // location key.
                    deleteBackupVersionsOperationResult = agentService.PerformRetention(string.Empty, retentionParameters, SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(deleteBackupVersionsRequestBrief.SecurityChallengeCredentials), out freeSpaceFreedPerHostVmBackupLocation);

                    if (deleteBackupVersionsOperationResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        // A non-success result maps to error 286 carrying the service's own result
                        // code, distinct from the 287 used for exceptions.
                        return MapFail("ALTERR_USERINTERFACESERVICE_286", deleteBackupVersionsOperationResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                    }

                    // Sums the long values as a double; for example, 1,000 and 2,500 bytes give
                    // 3500.0, which is cast back to long for the readable text.
                    double freedSpaceBytes = freeSpaceFreedPerHostVmBackupLocation.Aggregate(0.0, (current, keyValuePair) => current + keyValuePair.Value);
                    var freedSpaceBrief = new FreedSpaceBrief()
                    {
                        FreedSpaceBytes = freedSpaceBytes,
                        FreedSpaceText = ((long)freedSpaceBytes).FormatBytesReadable()
                    };

                    // The brief is serialized to a JSON string before it is passed to MapSuccess.
                    return MapSuccess(JsonConvert.SerializeObject(freedSpaceBrief));
                }

                return MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                // Logs the exception with an empty message, then maps it to error 287 with a
                // generic Error result.
                Tracer.Info(string.Empty, ex, this);

                return MapFail("ALTERR_USERINTERFACESERVICE_287", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
    }
}
