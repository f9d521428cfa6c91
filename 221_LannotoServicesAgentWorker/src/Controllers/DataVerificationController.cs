/*
 * Exposes authenticated Web API endpoints under api/DataVerification for backup data verification:
 * reading and writing the on/off setting, building a report per backup location, and dismissing an
 * affected virtual machine. The setting is stored in the global configuration under
 * BackupHealthMonitorEnabled and is reached through a unit of work from the injected IConfig. The
 * report and the dismissal go through the injected IAgentService. Each action wraps its work in
 * try/catch, traces any exception, and answers through BaseController's MapSuccess or MapFail.
 * Successful payloads are JSON strings, and failures carry an ALTERR code shown as a page alert.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Web.Http;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    /// <summary>
    /// Every action here carries JsonWebToken(true) and a Route relative to this prefix, so the
    /// getter is reached as GET api/DataVerification/GetDataVerificationSettings.
    /// </summary>
    [RoutePrefix("api/DataVerification")]
    public class DataVerificationController : BaseController
    {
        /// <summary>
        /// Provides the location verification statuses, archived job results and the dismissal
        /// operation used below.
        /// </summary>
        private readonly IAgentService agentService;

        /// <summary>
        /// Hands out configuration units of work, and each action opens and disposes its own.
        /// </summary>
        private readonly IConfig config;

        public DataVerificationController(IAgentService agentService, IConfig config)
        {
            this.agentService = agentService;
            this.config = config;
        }

        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetDataVerificationSettings")]
        public IHttpActionResult GetDataVerificationSettings()
        {
            // Any exception is traced and turned into an Error page alert, so callers never
            // get an unhandled 500 from here.
            try
            {
                DataVerificationSettingBrief dataVerificationSettingBrief = new DataVerificationSettingBrief();

                // Here the unit is opened with true, while the setter calls GetConfigUow() without
                // arguments. It is disposed right after the flag is read, before any
                // serialization.
                using (var configUow = this.config.GetConfigUow(true))
                {
                    dataVerificationSettingBrief.DataVerificationSettingEnabled =
                        configUow.Globals.GetState(Globals.BackupHealthMonitorEnabled);
                }

                return this.MapSuccess(
                    JsonConvert.SerializeObject(dataVerificationSettingBrief));

            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetDataVerificationSettings");
                return this.MapFail(
                    "ALTERR_USERINTERFACESERVICE_438",
                    ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("SetDataVerificationSettings")]
        public IHttpActionResult SetDataVerificationSettings([FromBody] DataVerificationSettingBrief dataVerificationSettingBrief)
        {
            // A null request body makes the property access below throw, so that case also ends in
            // the catch with code 439.
            try
            {
                // SaveChanges is called inside the using block, while the unit is still open, to
                // commit the Set.
                using (var configUow = this.config.GetConfigUow())
                {
                    configUow.Globals.Set(
                        Globals.BackupHealthMonitorEnabled,
                        dataVerificationSettingBrief.DataVerificationSettingEnabled);
                    configUow.SaveChanges();
                }

                // Success answers with the JSON literal true and does not reread the stored value.
                return this.MapSuccess(JsonConvert.SerializeObject(true));

            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "SetDataVerificationSettings");
                return this.MapFail(
                    "ALTERR_USERINTERFACESERVICE_439",
                    ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetDataVerificationReport")]
        public IHttpActionResult GetDataVerificationReport()
        {
            try
            {

                List<Contracts.Data.DataVerification.BackupLocationVerificationStatus> backupLocationVerificationStatuses;
                List<BackupLocationVerificationStatusBrief> backupLocationVerificationStatusBriefs = new List<BackupLocationVerificationStatusBrief>();
                // The status list comes back through an out parameter. Like every agent service
                // call in these controllers, the first argument is an empty string.
                ServiceReturn serviceReturn = this.agentService.GetBackupLocationVerificationStatus(string.Empty, out backupLocationVerificationStatuses);
                // When the service fails, the brief list stays empty and the ternary below maps
                // the failure with the service's own result rather than Error.
                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    foreach (var item in backupLocationVerificationStatuses)
                    {


                        bool isLastVerificationResultSuccessful = false;
                        // Only locations that have a previous or current job id get a job lookup.
                        // The others are mapped with the flag left at false.
                        if (!string.IsNullOrEmpty(item.PreviousJobId) || !string.IsNullOrEmpty(item.CurrentJobId))
                        {
                            Contracts.Data.Jobs.ArchivedJob archivedJob;
                            // The previous job is preferred, and the current job is looked up only
                            // when there is no previous id. For example, an empty PreviousJobId
                            // with CurrentJobId "j2" looks up "j2".
                            var jobResultGetResult = this.agentService.GetJobResult(string.Empty, string.IsNullOrEmpty(item.PreviousJobId) ? item.CurrentJobId : item.PreviousJobId, out archivedJob);

                            isLastVerificationResultSuccessful = archivedJob == null ||
                                                                 archivedJob.OperationResult.JobResult ==
                                                                 BaseResult.Failed;

                            // A location whose only id is the current one, and whose archived job
                            // was not found, is left out of the report. A location with a previous
                            // id is always kept.
                            if ((string.IsNullOrEmpty(item.PreviousJobId) && !string.IsNullOrEmpty(item.CurrentJobId)) &&
                                archivedJob == null)
                            {
                                continue;
                            }
                        }

                        // DataVerificationSettingMapper combines each status with the computed
                        // flag into the brief sent to the client.
                        backupLocationVerificationStatusBriefs.Add(
                            DataVerificationSettingMapper.Map(item, isLastVerificationResultSuccessful));
                    }
                }

                // The service-failure path and the catch both use code 440, so the client sees the
                // same alert either way.
                return serviceReturn.ReturnResult != ServiceReturnResult.Success
                    ? this.MapFail(
                        "ALTERR_USERINTERFACESERVICE_440",
                        serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error)
                    : this.MapSuccess(JsonConvert.SerializeObject(backupLocationVerificationStatusBriefs));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetDataVerificationReport");
                return this.MapFail(
                    "ALTERR_USERINTERFACESERVICE_440",
                    ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("DismissAffectedVirtualMachine")]
        public IHttpActionResult DismissAffectedVirtualMachine([FromBody] AffectedVirtualMachineBrief affectedVirtualMachineBrief)
        {
            try
            {
                // The date is parsed with the invariant culture, so its format does not depend on
                // the server locale. SpecifyKind only tags the parsed value as Local and keeps its
                // clock reading without any conversion.
                bool isDismissed = false;
                // A null or unparsable LatestCorruptedVersionDate makes DateTime.Parse throw. That
                // ends in the catch block as an Error rather than a service failure.
                ServiceReturn serviceReturn = this.agentService.DismissAffectedVirtualMachine(string.Empty,
                    affectedVirtualMachineBrief.VirtualMachineSystemId,
                    affectedVirtualMachineBrief.ClusterId,
                    DateTime.SpecifyKind(DateTime.Parse(affectedVirtualMachineBrief.LatestCorruptedVersionDate, CultureInfo.InvariantCulture), DateTimeKind.Local));


                // isDismissed is set only on success, and success is the only path that serializes
                // it, so the success payload is always true.
                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    isDismissed = true;
                }

                return serviceReturn.ReturnResult != ServiceReturnResult.Success
                    ? this.MapFail(
                        "ALTERR_USERINTERFACESERVICE_441",
                        serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error)
                    : this.MapSuccess(JsonConvert.SerializeObject(isDismissed));

            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "DismissAffectedVirtualMachine");
                return this.MapFail(
                    "ALTERR_USERINTERFACESERVICE_441",
                    ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }
    }
}
