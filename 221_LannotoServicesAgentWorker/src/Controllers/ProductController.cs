/*
 * Serves the UI's product-level data under api/Product and stores its update and diagnostics
 * settings through the agent service. The Prereq endpoint fills one ProductPrereqBrief from
 * branding, the log folder, the language, the count of VMs with CDP and the V8 profile-migration
 * status. It logs each failure and still returns success with whatever fields were filled. The
 * update and diagnostics endpoints read or write named global flags with ConfigGetGlobalState and
 * ConfigSetGlobalState, then turn each ServiceReturn into MapSuccess with JSON text or MapFail
 * with a resource key. Prereq also writes the conflicted V8 machines into the session provider,
 * which the profile-migration endpoints use too.
 */
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Base.Utilities.Comparers;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Web.Http;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/Product")]
    public class ProductController : BaseController
    {
        //Private fields
        private readonly IAgentService agentService;
        private readonly Lannoto.Contracts.Interfaces.Config.IConfig config;
        private readonly IProductBrandManager productBrandManager;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IOverrideProvider overrideProvider;
        /// <summary>
        /// The session provider supplies the language, the product version and token checks, and it
        /// holds the conflicted V8 VM list that other controllers also read.
        /// </summary>
        private readonly Lannoto.Contracts.Interfaces.ISessionProvider sessionProvider;
        private readonly IProfileMigrationProvider profileMigrationProvider;

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="agentService"></param>
        /// <param name="productBrandManager"></param>
        /// <param name="profileFolderProvider"></param>
        /// <param name="overrideProvider"></param>
        /// <param name="profileMigrationProvider"></param>
        public ProductController(IAgentService agentService, Lannoto.Contracts.Interfaces.Config.IConfig config, IProductBrandManager productBrandManager, IProfileFolderProvider profileFolderProvider, IOverrideProvider overrideProvider, Lannoto.Contracts.Interfaces.ISessionProvider sessionProvider, IProfileMigrationProvider profileMigrationProvider)
        {
            // Dependencies are stored as given, and none of them is checked for null here.
            this.agentService = agentService;
            this.config = config;
            this.productBrandManager = productBrandManager;
            this.profileFolderProvider = profileFolderProvider;
            this.overrideProvider = overrideProvider;
            this.sessionProvider = sessionProvider;
            this.profileMigrationProvider = profileMigrationProvider;
        }

        //HTTP Posts
        //Retrieves Certain Product Prereq settings for the UI
        [HttpPost]
        [Route("Prereq")]
        public IHttpActionResult GetProductPrereq([FromBodyAttribute]ConnectionBrief connectionBrief)
        {
            // The brief is created outside the try so the final catch can still serialize a partly
            // filled brief instead of returning nothing.
            ProductPrereqBrief preq = new ProductPrereqBrief();
            try
            {
                preq.ProductBrandManager = ProductBrandManagerMapper.Map(productBrandManager);
                // Utilities.ProductName is static, so each Prereq call overwrites a value shared
                // by the whole process.
                Utilities.ProductName = preq.ProductBrandManager.ProductName;

                preq.PathToLogs = profileFolderProvider.LogFolderParent;
                // When the session has no language set, "en" is reported.
                preq.Language = sessionProvider.Language == null ? "en" : sessionProvider.Language.Code;

                // CMC monitoring is reported as off on every call.
                preq.EnableCmcMonitoring = false;

                bool supported = false;

                string agentMachineName = System.Environment.MachineName;
                ServiceReturn<int> vmsWithCdpResult = null;
                ServiceReturn<Contracts.Data.ProfileMigration.ProfileMigrationSupport> profileMigrationSupport = null;

                // supported is set to true before any call, so LannotoRmmAvailable comes out true
                // even when GetVirtualMachineWithCdpCount throws; in that case vmsWithCdpResult
                // stays null and NumberOfVmsWithCdp keeps its default.
                try
                {
                    supported = true;
                    vmsWithCdpResult = agentService.GetVirtualMachineWithCdpCount(string.Empty);
                    // The nested try keeps a migration-status failure from discarding the VM count
                    // already obtained.
                    try
                    {
                        profileMigrationSupport = this.agentService.GetV8ProfileMigrationStatus();
                        // If anything here throws after the assignment above,
                        // profileMigrationSupport is still non-null and is used at the success
                        // check below.
                        if (profileMigrationSupport.ReturnData.HasV8Running && profileMigrationSupport.ReturnData.ShowMigration)
                        {
                            // The conflicted list is saved to the session before filtering, so
                            // later requests can see which V8 VMs were excluded.
                            sessionProvider.V8ConfiguredVirtualMachines = profileMigrationProvider.GetConflictedVirtualMachines();
                            var v8Vms = profileMigrationProvider.GetConfiguredV8VirtualMachines();
                            v8Vms = profileMigrationProvider.FilterOutConflictedVMs(sessionProvider.V8ConfiguredVirtualMachines, v8Vms);
                            // If filtering leaves no V8 VMs, the migration prompt is turned off.
                            // For example, 3 configured VMs of which all 3 are conflicted give an
                            // empty list, so ShowMigration becomes false.
                            if (!v8Vms.Any())
                            {
                                profileMigrationSupport.ReturnData.ShowMigration = false;
                            }
                        }
                    
                    }
                    catch (Exception ex)
                    {
                        Tracer.Info("Error occurred while detecting V8 profile folder", ex);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Info(string.Empty, ex, this);
                }

                // The count is copied only on Success; any other result leaves NumberOfVmsWithCdp
                // at its default.
                if (vmsWithCdpResult != null && vmsWithCdpResult.ReturnResult == ServiceReturnResult.Success)
                {
                    preq.NumberOfVmsWithCdp = vmsWithCdpResult.ReturnData;
                }

                if (profileMigrationSupport != null && profileMigrationSupport.ReturnResult == ServiceReturnResult.Success)
                {
                    preq.ProfileMigration = profileMigrationSupport.ReturnData;
                    // When V9 is already configured, V8 profile support is reported as false, even
                    // though the status call said it was supported.
                    if (preq.ProfileMigration != null&& preq.ProfileMigration.IsV8ProfileSupported && preq.ProfileMigration.V9AlreadyConfigured)
                    {
                        preq.ProfileMigration.IsV8ProfileSupported = false;
                    }
                }

                preq.AgentMachineName = agentMachineName;
                // This reflects the flag set in the inner try, not whether the calls that followed
                // succeeded.
                preq.ProductBrandManager.LannotoRmmAvailable = supported;

                // A connection is returned only when GetJWT yields a non-empty token and the
                // session accepts it for the caller's IP. The token then goes back as the
                // password, and the other fields are copied from the request body. If the body is
                // null, copying them throws, the catch below logs it, and no Connection is sent.
                string jwtPassword = GetJWT();
                var ClientIp = BaseController.GetClientIp(Request);
                if (!string.IsNullOrEmpty(jwtPassword) && sessionProvider.VerifySessionToken(jwtPassword, ClientIp, true))
                {
                    preq.Connection = new ConnectionBrief()
                    {
                        Domain = connectionBrief.Domain,
                        ServerAddress = connectionBrief.ServerAddress,
                        ServerPort = connectionBrief.ServerPort,
                        Username = connectionBrief.Username,
                        Password = jwtPassword,
                        RememberSettings = true, //the password was passed in within the jwt so we can remember
                        Type = (int)ConnectionType.Local
                    };
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the response is still a success holding the fields
                // set before the exception.
                Tracer.Info(string.Empty, ex, this);
            }
            var product = JsonConvert.SerializeObject(preq);
            return MapSuccess(product);
        }

        //Retrieves the selected user Prefrences for every user not just when a user is logged on
        [HttpGet]
        [Route("RetrieveUserPreferences")]
        public IHttpActionResult RetrieveUserPreferences()
        {
            try
            {
                var userPref = new UserPreferencesBrief();
                // The flag is the result of the FileExists check on the AllowCdpOnVmware override,
                // so it is false when that file is absent.
                userPref.AllowCdpOnVmware = overrideProvider.GetOverrides().AllowCdpOnVmware.FileExists();
                return MapSuccess(JsonConvert.SerializeObject(userPref));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                // Unlike Prereq, this endpoint reports a failure when anything throws.
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_460), ServiceReturnResult.Error);
            }
        }

        // Check For Updates
        [JsonWebToken(true)]
        [HttpGet]
        [Route("CheckForUpdates/{backgroundCall}")]
        public IHttpActionResult CheckForUpdates(bool backgroundCall)
        {
            try
            {
                //get update globals
                var service = new ServiceReturn();
                var serviceRetry = new ServiceReturn();
                var serviceReturn = new ServiceReturn<Contracts.Data.Updates.CheckForUpdateDetails>();

                bool state = false;
                bool stateRetry = false;

                // Both update flags and the update check are fetched even for a background call.
                // CheckForUpdate receives !backgroundCall, so a user-started check passes true and
                // a background one passes false. A background call then returns an empty success
                // without looking at any result.
                service = agentService.ConfigGetGlobalState(Globals.ProductUpdate_CheckForFuture, out state);
                serviceRetry = agentService.ConfigGetGlobalState(Globals.ProductUpdate_WaitSevenDays, out stateRetry);
                serviceReturn = agentService.CheckForUpdate(!backgroundCall);

                //if background, then check and return
                if (backgroundCall) { return MapSuccess(string.Empty); }

                //check for result
                if (service.ReturnResult != ServiceReturnResult.Success || serviceRetry.ReturnResult != ServiceReturnResult.Success ||
                    serviceReturn.ReturnResult != ServiceReturnResult.Success || serviceReturn.ReturnData == null)
                {
                    // A failed read of either flag, a failed update check or missing update data
                    // all produce the same error key.
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_001), ServiceReturnResult.Error);
                }

                // Now work out alert status
                bool requiresUpdate = false;
                // Get current Details
                string currentVersion = sessionProvider.ProductVersion;
                // From CompareTwoClientVersions, only 1 marks an update as needed and only -2 is
                // treated as an error. Any other value, such as 0 or -1, yields RequiresUpdate
                // false.
                string candidateVersion = serviceReturn.ReturnData.LatestProductVersion;
                // We can do this safely as we know they are both client versions
                int comparison = VersionComparing.CompareTwoClientVersions(currentVersion, candidateVersion);
                // Check if we need an update
                if (comparison == 1) { requiresUpdate = true; }

                // Check for any errors
                if (comparison == -2) { return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_001), ServiceReturnResult.Error); }

                //pack brief
                UpdateGlobalsBrief updateGlobalsBrief = new UpdateGlobalsBrief { CheckForFuture = state, WaitSevenDays = stateRetry };
                // The brief combines the two stored flags, both version strings and the download
                // details returned by CheckForUpdate.
                CheckForUpdatesBrief checkForUpdatesBrief = new CheckForUpdatesBrief
                {
                    UpdateGlobals = updateGlobalsBrief,
                    CurrentVersion = currentVersion,
                    VersionCandidate = candidateVersion,
                    RequiresUpdate = requiresUpdate,
                    DownloadLink = serviceReturn.ReturnData.DownloadURL,
                    Description = serviceReturn.ReturnData.Description,
                    ManualCheck = serviceReturn.ReturnData.ManualCheck
                };
                string updateInfo = JsonConvert.SerializeObject(checkForUpdatesBrief);
                return MapSuccess(updateInfo);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                // Background callers get an empty success even when an exception occurs, so
                // failures are never reported to them.
                return backgroundCall ? MapSuccess(string.Empty) : MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_001), ServiceReturnResult.Error);
            }
        }

        //----------------------------------------------------------
        [JsonWebToken(true)]
        [HttpPost]
        [Route("SetUpdateGlobals")]
        public IHttpActionResult SetUpdateGlobals(UpdateGlobalsBrief updateGlobalsBrief)
        {
            try
            {
                //set update globals
                var serviceReturn = new ServiceReturn();
                var serviceReturnRetry = new ServiceReturn();

                bool hasCheckedThisSession;
                // The keys are written as string literals here, while CheckForUpdates reads them
                // through the Globals constants. The out value is overwritten by the second call.
                serviceReturn = agentService.ConfigSetGlobalState(string.Empty, "ProductUpdate_CheckForFuture", updateGlobalsBrief.CheckForFuture, out hasCheckedThisSession);
                serviceReturnRetry = agentService.ConfigSetGlobalState(string.Empty, "ProductUpdate_WaitSevenDays", updateGlobalsBrief.WaitSevenDays, out hasCheckedThisSession);

                // The update check runs after both writes, and its result does not affect the
                // response.
                agentService.CheckForUpdate(true);

                //check for result
                if (serviceReturn.ReturnResult == ServiceReturnResult.Success && serviceReturnRetry.ReturnResult == ServiceReturnResult.Success)
                { return MapSuccess(string.Empty); }


                // When both writes fail, the first write's result is reported.
                return serviceReturn.ReturnResult != ServiceReturnResult.Success ? MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_001), serviceReturn.ReturnResult) : MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_001), serviceReturnRetry.ReturnResult);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_001), ServiceReturnResult.Error);
            }
        }

        //----------------------------------------------------------
        [JsonWebToken(true)]
        [HttpPost]
        [Route("SetDiagnosticsGlobals")]
        public IHttpActionResult SetDiagnosticsGlobals(DiagnosticGlobalsBrief diagnosticGlobalsBrief)
        {
            try
            {
                //set diagnostic globals
                var serviceReturnGather = new ServiceReturn();
                var serviceReturnSeen = new ServiceReturn();
                var serviceDiagnosticEmail = new ServiceReturn();
                var serviceErrorReport = new ServiceReturn();

                bool hasCheckedThisSession;

                // Seen and GatherDiagnostics are written on every call. The email and
                // auto-error-report globals are saved only while gathering is on and deleted
                // otherwise, and the results of those deletes are not checked.
                serviceReturnSeen = agentService.ConfigSetGlobalState(string.Empty, "CBT_DiagnosticsSeen", diagnosticGlobalsBrief.Seen, out hasCheckedThisSession);
                serviceReturnGather = agentService.ConfigSetGlobalState(string.Empty, "CBT_GatherDiagnostics", diagnosticGlobalsBrief.GatherDiagnostics, out hasCheckedThisSession);
                if (diagnosticGlobalsBrief.GatherDiagnostics)
                {
                    serviceDiagnosticEmail = agentService.ConfigSetGlobalValue(string.Empty, new Global { Key = "CBT_DiagnosticsEmail", Value = diagnosticGlobalsBrief.EmailAddress }, out hasCheckedThisSession);
                    serviceErrorReport = agentService.ConfigSetGlobalState(string.Empty, "CBT_SendAutoErrorReport", diagnosticGlobalsBrief.SendAutoErrorReport, out hasCheckedThisSession);
                }
                else
                {
                    agentService.ConfigDeleteGlobal(string.Empty, "CBT_DiagnosticsEmail");
                    agentService.ConfigDeleteGlobal(string.Empty, "CBT_SendAutoErrorReport");
                }

                //check for result
                if (serviceReturnGather.ReturnResult == ServiceReturnResult.Success && serviceDiagnosticEmail.ReturnResult == ServiceReturnResult.Success && serviceReturnSeen.ReturnResult == ServiceReturnResult.Success)
                { return MapSuccess(string.Empty); }

                // When gathering is off, the email and error-report results are the ServiceReturn
                // objects created at the top, so the outcome depends on their initial
                // ReturnResult. The success test covers the gather, email and seen writes, and the
                // error-report result is only looked at once one of those has failed.
                if (serviceDiagnosticEmail.ReturnResult != ServiceReturnResult.Success)
                { return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_408), serviceDiagnosticEmail.ReturnResult); }

                if (serviceReturnSeen.ReturnResult != ServiceReturnResult.Success)
                { return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_408), serviceReturnSeen.ReturnResult); }

                if (serviceErrorReport.ReturnResult != ServiceReturnResult.Success)
                { return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_408), serviceErrorReport.ReturnResult); }

                // If none of the earlier checks matched, the gather write's result is reported.
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_408), serviceReturnGather.ReturnResult);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_408), ServiceReturnResult.Error);
            }
        }

        //----------------------------------------------------------
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetDiagnosticsInfo")]
        public IHttpActionResult GetDiagnosticsInfo()
        {
            try
            {
                //get diagnostic globals                
                var serviceReturnGather = new ServiceReturn();
                var serviceReturnSeen = new ServiceReturn();
                var serviceReturnEmail = new ServiceReturn();
                var serviceReturnErrorReport = new ServiceReturn();
                Global diagnosticsEmail = null;

                bool isGatheringDiagnostics = false;
                bool isSeen;
                bool isSendErrorReport = false;

                // All three flags are read on every call, but the email is fetched only when
                // gathering is on. Otherwise serviceReturnEmail stays the ServiceReturn created
                // above and diagnosticsEmail stays null.
                serviceReturnSeen = agentService.ConfigGetGlobalState("CBT_DiagnosticsSeen", out isSeen);
                serviceReturnGather = agentService.ConfigGetGlobalState("CBT_GatherDiagnostics", out isGatheringDiagnostics);
                serviceReturnErrorReport = agentService.ConfigGetGlobalState("CBT_SendAutoErrorReport", out isSendErrorReport);

                if (isGatheringDiagnostics)
                {
                    serviceReturnEmail = agentService.ConfigGetGlobalValue(string.Empty, "CBT_DiagnosticsEmail", out diagnosticsEmail);
                }

                //check for result
                if (serviceReturnEmail.ReturnResult == ServiceReturnResult.Success && serviceReturnSeen.ReturnResult == ServiceReturnResult.Success)
                {
                    // The gather read must succeed only when it reported gathering as on. The
                    // error-report read is not part of the success test.
                    if (!isGatheringDiagnostics || serviceReturnGather.ReturnResult == ServiceReturnResult.Success)
                    {
                        var diagnosticGlobalsBrief = new DiagnosticGlobalsBrief { GatherDiagnostics = isGatheringDiagnostics, Seen = isSeen, SendAutoErrorReport = isSendErrorReport };
                        // With gathering off, diagnosticsEmail is null and EmailAddress is left
                        // unset.
                        if (diagnosticsEmail != null)
                        {
                            diagnosticGlobalsBrief.EmailAddress = diagnosticsEmail.Value;
                        }
                        return MapSuccess(JsonConvert.SerializeObject(diagnosticGlobalsBrief));
                    }
                }

                if (serviceReturnEmail.ReturnResult != ServiceReturnResult.Success)
                { return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_001), serviceReturnEmail.ReturnResult); }

                if (serviceReturnSeen.ReturnResult != ServiceReturnResult.Success)
                { return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_001), serviceReturnSeen.ReturnResult); }

                // An error-report failure is reported before the gather result.
                return serviceReturnErrorReport.ReturnResult != ServiceReturnResult.Success ? MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_001), serviceReturnErrorReport.ReturnResult) : MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_001), serviceReturnGather.ReturnResult);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_001), ServiceReturnResult.Error);
            }
        }

        [JsonWebToken(true)]
        [HttpGet]
        [Route("IsUserInterfaceOnAgentMachine")]
        public IHttpActionResult IsUserInterfaceOnAgentMachine()
        {

            try
            {
                string agentMachine; // get the name of the AgentMachine
                // The agent's reported machine name is compared with this process's machine name,
                // ignoring case, so "HOST1" and "host1" match. The JSON text true or false is
                // returned.
                ServiceReturn serviceReturn = agentService.GetAgentMachineName(string.Empty, out agentMachine);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_470), serviceReturn.ReturnResult);
                }
                else
                {
                    // compare the name to this machine name
                    var checkIfConnectToThisMachine = System.Environment.MachineName.Equals(agentMachine, StringComparison.OrdinalIgnoreCase);
                    return MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(checkIfConnectToThisMachine));
                }
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                // An exception uses key 471, while a failed name lookup uses key 470.
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_471), ServiceReturnResult.Error);
            }
        }
    }
}
