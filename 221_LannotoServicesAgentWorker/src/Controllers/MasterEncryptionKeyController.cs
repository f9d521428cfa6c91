/*
 * Serves the api/MasterEncryptionKey endpoints, each marked JsonWebToken(true), that read, set and
 * test the agent's master encryption key and pre-check security challenge credentials, all through
 * the injected IAgentService. Results are reduced to short strings for MapSuccess: "1" or null for
 * key presence, "1" or "0" for validity, and the permission-prompt flag as a bool string. After a
 * successful set, a follow-up step grants and saves reset flags for the virtual machines' backups;
 * failures in that step are only traced and do not change the response. Each action catches
 * exceptions, traces them and returns MapFail with its own code.
 */
namespace Lannoto.Services.Agent.Worker.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http;

    using Lannoto;
    using Lannoto.Common.Tracing;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Dto;
    using Lannoto.Services.Agent.Interface;
    using Lannoto.Services.Agent.Worker.Attributes;
    using Lannoto.Services.Agent.Worker.Helpers;
    using Lannoto.Services.Agent.Worker.Mappers;
    using Lannoto.Vmb.SharedContracts.Data.Config;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The Master Encryption key Controller class.
    /// </summary>
    /// <seealso cref="Lannoto.Services.Agent.Worker.Controllers.BaseController" />
    [RoutePrefix("api/MasterEncryptionKey")]
    public class MasterEncryptionKeyController : BaseController
    {
        #region Fields

        /// <summary>
        /// The agent service.
        /// </summary>
        private readonly IAgentService agentService;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MasterEncryptionKeyController" /> class.
        /// </summary>
        /// <param name="agentService">The agent service.</param>
        public MasterEncryptionKeyController(IAgentService agentService)
        {
            // Stored as given, without a null check; every action depends on it.
            this.agentService = agentService;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Gets the master encryption key settings.
        /// </summary>
        /// <returns>IHttpActionResult.</returns>
        [Route("get")]
        [JsonWebToken(true)]
        [HttpGet]
        public IHttpActionResult GetMasterEncryptionKey()
        {
            try
            {
                // Stays null unless a non-empty key comes back, so the response carries "1" or
                // null and never the key itself.
                string isEncryptionKeyPresent = null;
                Contracts.Data.Config.MasterEncryptionKey encryptionKey;

                // The ServiceReturn of this call is not inspected; presence is judged only from
                // the out value.
                this.agentService.ConfigGetMasterEncryptionKey(out encryptionKey);

                // The null-conditional covers a null out value as well as a null or empty Key, so
                // both give null.
                if (!string.IsNullOrEmpty(encryptionKey?.Key))
                {
                    isEncryptionKeyPresent = "1";
                }

                return this.MapSuccess(isEncryptionKeyPresent);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(this.GetMasterEncryptionKey));
                return this.MapFail("ALTERR_USERINTERFACESERVICE_211", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Sets the master encryption key.
        /// </summary>
        /// <param name="setMasterEncryptionKeyRequestBrief">The set master encryption key request brief.</param>
        /// <returns>IHttpActionResult.</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("set")]
        public IHttpActionResult SetMasterEncryptionKey(
            [FromBody] SetMasterEncryptionKeyRequestBrief setMasterEncryptionKeyRequestBrief)
        {
            try
            {
                ServiceReturn serviceReturn = null;
                bool permissionPromptsRequired = false;

                // The brief's credentials are converted by SecurityChallengeCredentialsMapper
                // before the call; a null request body makes the property access throw, which the
                // catch block maps to code 213.
                serviceReturn = this.agentService.ConfigSetMasterEncryptionKey(
                    setMasterEncryptionKeyRequestBrief.EncryptionKey,
                    SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(
                        setMasterEncryptionKeyRequestBrief.SecurityChallengeCredentials),
                    setMasterEncryptionKeyRequestBrief.VerifySecurityChallenge,
                    out permissionPromptsRequired);

                // Reset flags are processed only after the key has been set successfully.
                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    // Materialized with ToList because the list is walked once per brief in the
                    // nested loop below.
                    var backupSettingsBrief =
                    this.agentService.GetVirtualMachineSummary().Select(VirtualMachineSummaryMapper.MapVmBackupSettings)
                        .ToList();

                    IEnumerable<ResetFlag> resetFlags;

                    var result = this.agentService.ConfigGetResetFlags(out resetFlags);

                    if (result.ReturnResult == ServiceReturnResult.Success)
                    {
                        IEnumerable<BackupLocationPool> backupLocationPools = new List<BackupLocationPool>();
                        // The empty list is only a starting value; the out argument replaces it.
                        // The return value of this call is not checked.
                        this.agentService.ConfigGetBackupLocationPools(out backupLocationPools, true, false);

                        // A set of every backup location ID across all pools, giving constant-time
                        // lookups below; duplicate IDs collapse into one entry.
                        var backupLocationIds =
                            backupLocationPools.SelectMany(s => s.BackupLocations.Select(sub => sub.ID))
                                .ToHashSet();

                        var resetFlagsToSave = new List<ResetFlag>();

                        foreach (var brief in backupSettingsBrief)
                        {
                            // For each machine, only flags with its cluster ID and virtual machine
                            // system ID that have not yet been granted are considered, so flags
                            // already granted are never saved again.
                            foreach (var resetFlag in resetFlags.Where(
                                x => x.ClusterId == brief.ClusterId 
                                && x.VirtualMachineSystemId == brief.VirtualMachineSystemId 
                                && !x.ResetPermissionGranted))
                            {
                                // A flag on a pool location is skipped when the machine does not
                                // use encryption; flags on locations outside the pools are granted
                                // either way. Example: UseEncryption false, flag on pool location
                                // 7 is skipped, flag on non-pool location 9 is granted.
                                if (backupLocationIds.Contains(resetFlag.BackupLocationId)
                                    && !brief.UseEncryption)
                                {
                                    continue;
                                }

                                // The flag objects from resetFlags are changed in place, and only
                                // those collected here are sent to the upsert.
                                resetFlag.ResetPermissionGranted = true;
                                resetFlag.ResetRequired = true;

                                resetFlagsToSave.Add(resetFlag);
                            }
                        }

                        // The upsert is called even when no flag was collected.
                        var resetFlagSeiveResult = this.agentService.ConfigUpsertResetFlags(resetFlagsToSave);
                        if (resetFlagSeiveResult.ReturnResult != ServiceReturnResult.Success)
                        {
                            // The trace lists the system IDs of all fetched flags, not only the
                            // ones that were to be saved.
                            Tracer.Info("Failed to upsert Reset Flags", resetFlags.Select(s => s.VirtualMachineSystemId), this, nameof(this.SetMasterEncryptionKey));
                        }
                    }
                    else
                    {
                        // A failure to read reset flags is traced with the service message, and
                        // the action still reports success for the key change.
                        Tracer.Info(string.Empty, result.ReturnMessage, this, nameof(this.SetMasterEncryptionKey));
                    }
                }

                // The response depends only on the key-set result; bool.ToString gives "True" or
                // "False".
                return serviceReturn.ReturnResult == ServiceReturnResult.Success
                    ? this.MapSuccess(permissionPromptsRequired.ToString())
                    : this.MapFail("ALTERR_USERINTERFACESERVICE_212", serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(this.SetMasterEncryptionKey));
                // Code 213 is for exceptions, while 212 is for a non-success ServiceReturn.
                return this.MapFail(
                    "ALTERR_USERINTERFACESERVICE_213",
                    ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Tests the master encryption key.
        /// </summary>
        /// <param name="testKey">The test key.</param>
        /// <returns>IHttpActionResult.</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("Test")]
        public IHttpActionResult TestMasterEncryptionKey(
            [FromBody] JObject testKey)
        {
            try
            {
                // Reads the "key" property of the JSON body; a null body throws here and ends in
                // code 509.
                var encryptionKeyPassword = testKey["key"].Value<string>();

                ServiceReturn serviceReturn = null;
                bool keyIsValid = false;
                serviceReturn = this.agentService.ConfigTestMasterEncryptionKey(
                    string.Empty,
                    encryptionKeyPassword,
                    out keyIsValid);

                // Success returns "1" or "0" from the out flag; a service failure uses code 210,
                // which PreVerifySecurityChallengeCredentials shares.
                return serviceReturn.ReturnResult == ServiceReturnResult.Success
                           ? this.MapSuccess(keyIsValid ? "1" : "0") :
                    this.MapFail("ALTERR_USERINTERFACESERVICE_210", serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(this.TestMasterEncryptionKey));
                return this.MapFail("ALTERR_USERINTERFACESERVICE_509", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Pres the verify security challenge credentials.
        /// </summary>
        /// <param name="securityChallengeCredentialsBrief">The security challenge credentials brief.</param>
        /// <returns>IHttpActionResult.</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("PreVerifySecurityChallengeCredentials")]
        public IHttpActionResult PreVerifySecurityChallengeCredentials(
            [FromBody] SecurityChallengeCredentialsBrief securityChallengeCredentialsBrief)
        {
            try
            {
                ServiceReturn serviceReturn = null;
                bool credentialsAreValid = false;
                // Credentials are converted from the brief by the same mapper
                // SetMasterEncryptionKey uses.
                serviceReturn = this.agentService.ConfigPreVerifySecurityChallengeCredentials(
                    string.Empty,
                    SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(
                        securityChallengeCredentialsBrief),
                    out credentialsAreValid);

                // Codes 210 and 509 are the same as in TestMasterEncryptionKey, so the code alone
                // does not tell a client which of the two actions failed.
                return serviceReturn.ReturnResult == ServiceReturnResult.Success
                           ? this.MapSuccess(credentialsAreValid ? "1" : "0")
                           : this.MapFail(
                               "ALTERR_USERINTERFACESERVICE_210",
                               serviceReturn.ReturnResult,
                               ErrorDisplayType.PageAlert, 
                               ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(this.PreVerifySecurityChallengeCredentials));
                return this.MapFail(
                    "ALTERR_USERINTERFACESERVICE_509",
                    ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        #endregion Methods
    }
}
