/*
 * Serves the worker's licensing HTTP API under api/Licensing. Each action is marked
 * JsonWebToken(true) and works the same way: it calls IAgentService, maps or serializes the
 * service's return with LicenseMapper and Json.NET, and wraps the string in BaseController's
 * MapSuccess or MapFail. Every action catches all exceptions, traces them at Info level and
 * replies with a fixed error code for that action, so callers never see a raw exception. Assigning
 * or unassigning a host license also forces a subscription-license pass and updates host issues
 * through IHostIssue. GetLicenseOverview joins hosts, virtual machines and licenses into per-host
 * entries and caches the result on the session provider. GetExpiredSmaLicense and GetSmaStatus
 * sort licenses and ask the agent service for SMA expiry, and GetExpiredSmaLicense is throttled by
 * a stored global timestamp.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using CannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using LicenseKeyEdition = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition;
using LicenseType = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType;
using SubscriptionStatus = Lannoto.Vmb.SharedContracts.Data.Licensing.SubscriptionStatus;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    /// <summary>
    /// Each public action follows one pattern: call the agent service, compare ReturnResult with
    /// ServiceReturnResult.Success, and return either a serialized payload or a MapFail whose error
    /// code also names the UiExceptions resource used for its text. The two static helpers at the
    /// end build the placeholder SMA entries that GetSmaStatus uses.
    /// </summary>
    [RoutePrefix("api/Licensing")]
    public class LicensingController : BaseController
    {
        #region Constructors

        /// <summary>
        /// Backend for every licensing operation. The controller keeps no license data in its
        /// fields, so each request reads that data again through this service.
        /// </summary>
        private readonly IAgentService agentService;

        /// <summary>
        /// Used only by AssignLicenseKeyToHost, which opens a config unit of work just long enough
        /// to read the host's details.
        /// </summary>
        private readonly IConfig config;

        /// <summary>
        /// Receives the overview that GetLicenseOverview last built, so code that reads
        /// LicenseOverview from the session sees what this controller last returned.
        /// </summary>
        private readonly ISessionProvider sessionProvider;

        /// <summary>
        /// Updates per-host license issue records after a host's license changes.
        /// AssignLicenseKeyToHost and UnassignLicenseKeyFromHost are its only users here.
        /// </summary>
        private readonly IHostIssue hostIssue;

        /// <summary>
        /// The dependencies are stored as given, with no null checks. A missing dependency only
        /// shows up when an action uses it, and that action's catch then turns the
        /// NullReferenceException into its error response.
        /// </summary>
        public LicensingController(IAgentService agentService, IConfig config, ISessionProvider sessionProvider, IHostIssue hostIssue)
        {
            this.agentService = agentService;
            this.config = config;
            this.sessionProvider = sessionProvider;
            this.hostIssue = hostIssue;
        }

        #endregion

        #region Documented Calls

        /// <summary>
        /// Get the license details for a specific host
        /// </summary>
        /// <param name="hostBrief">the host</param>
        /// <returns>license details</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("GetLicenseDetailsForHost")]
        public IHttpActionResult GetLicenseDetailsForHost([FromBody] HostBrief hostBrief)
        {
            // Declared outside the try so that both the normal path and the catch can assign it.
            // Whichever path runs, the reply is MapSuccess, so this action never reports a failure
            // to the caller.
            LicenseDetailsBrief result;
            try
            {
                LicenseDetails licenseDetails = new LicenseDetails();
                CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;

                // The out value replaces the placeholder LicenseDetails created above. A failed
                // call and a null result both fall through to MapNull. A null hostBrief throws
                // inside the try and ends the same way through the catch.
                if (this.agentService.GetLicenseDetailsForHost(hostBrief.Id, true, out licenseDetails, out cannotUseLicenseKeyReason).ReturnResult == ServiceReturnResult.Success && licenseDetails != null)
                {
                    // The reason returned by the service is mapped together with the details, so
                    // the brief carries both.
                    result = LicenseMapper.Map(licenseDetails, cannotUseLicenseKeyReason);
                }
                else
                {
                    result = LicenseMapper.MapNull();
                }

                return MapSuccess(JsonConvert.SerializeObject(result));
            }
            catch (Exception e)
            {
                // Exceptions are traced with an empty message, as in every action here, but this
                // action then answers with an empty mapped result rather than an error.
                Tracer.Info(string.Empty, e, this, nameof(GetLicenseDetailsForHost));
                result = LicenseMapper.MapNull();
                return MapSuccess(JsonConvert.SerializeObject(result));
            }
        }

        /// <summary>
        /// Get the current Licenses Assignments
        /// </summary>
        /// <returns>Http response with list of license assignments</returns>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetLicensesAssignments")]
        public IHttpActionResult GetLicensesAssignments()
        {
            // Stays empty unless the service succeeds with data. An empty ReturnData list still
            // counts as success and serializes to [].
            var licensesAssignments = new List<LicenseAssignmentsBrief>();
            try
            {
                var serviceResult = agentService.GetLicensesAssignments();
                // A successful call with null ReturnData is treated as a failure and answered with
                // code 523.
                if (serviceResult.ReturnResult == ServiceReturnResult.Success && serviceResult.ReturnData != null)
                {
                    foreach (var la in serviceResult.ReturnData)
                    {
                        licensesAssignments.Add(LicenseMapper.Map(la));
                    }

                    return MapSuccess(JsonConvert.SerializeObject(licensesAssignments));
                }

                return MapFail("ALTERR_USERINTERFACESERVICE_523", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_523"));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(GetLicensesAssignments));
                return MapFail("ALTERR_USERINTERFACESERVICE_523", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_523"));
            }
        }

        /// <summary>
        /// Get the license list
        /// </summary>
        /// <returns>license list</returns>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetLicenses")]
        public IHttpActionResult GetLicenses()
        {
            List<LicenseDetailsBrief> licenses = new List<LicenseDetailsBrief>();
            try
            {
                // Passes false, while GetLicenseOverview passes true. A null list makes the
                // foreach throw, and the catch answers with code 522.
                List<LicenseDetails> licenseDetails = this.agentService.GetLicenses(false);
                foreach (var license in licenseDetails)
                {
                    // Each license supplies its own CannotUseLicenseKeyReason.
                    // GetLicenseDetailsForHost instead gets the reason from an out parameter.
                    licenses.Add(LicenseMapper.Map(license, license.CannotUseLicenseKeyReason));
                }

                return MapSuccess(JsonConvert.SerializeObject(licenses));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(GetLicenses));
                return MapFail("ALTERR_USERINTERFACESERVICE_522", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_522"));
            }
        }

        /// <summary>
        /// Triggers a new subscrption license check
        /// </summary>
        /// <returns>License check result</returns>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("StartNewSubscriptionLicenseCheck")]
        public IHttpActionResult StartNewSubscriptionLicenseCheck()
        {
            try
            {
                // Only ReturnResult is checked; none of the check's ReturnData is sent back.
                var result = this.agentService.StartNewSubscriptionLicenseCheck();
                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // bool.ToString gives "True", which is the success body most write actions
                    // here return.
                    return MapSuccess((true).ToString());
                }

                return MapFail("ALTERR_USERINTERFACESERVICE_526", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_526"));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(StartNewSubscriptionLicenseCheck));
                return MapFail("ALTERR_USERINTERFACESERVICE_526", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_526"));
            }
        }

        /// <summary>
        /// Assign a license to an existing host
        /// </summary>
        /// <param name="merged">the host and the signed license key</param>
        /// <returns></returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("AssignLicenseKeyToHost")]
        public IHttpActionResult AssignLicenseKeyToHost([FromBody] JObject merged)
        {
            try
            {
                // The body is a JSON object with hostBrief and signedLicenseKey properties. If a
                // property is missing, the indexer returns null and the next call throws, which
                // the outer catch answers with code 301.
                var hostBrief = merged["hostBrief"].ToObject<HostBrief>();
                var signedLicenseKey = merged["signedLicenseKey"].Value<string>();
                CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;

                HostBase hostDetails;
                // The unit of work is disposed as soon as the host is read. Its only job is to
                // fetch hostDetails for the service call below.
                using (IConfigUow uow = this.config.GetConfigUow(true))
                {
                    hostDetails = uow.Hosts.GetHostDetailsOnly(hostBrief.Id, false);
                    // Commit should not be made or an exception is thrown
                }

                // cannotUseLicenseKeyReason stays None unless the service reports why the key was
                // rejected. Further down, it decides which error text is shown.
                var result = this.agentService.AssignLicenseKeyToHost(hostDetails, signedLicenseKey, out cannotUseLicenseKeyReason);

                // Make sure that license and subscription license is handled
                try
                {
                    // Passing true runs the subscription pass whether or not the assignment above
                    // succeeded. Because it sits in its own try, a failed result or exception here
                    // is only traced and never changes the response, which depends on result
                    // alone.
                    var forcedResult = this.agentService.HandleSubscriptionLicense(true);
                    if (forcedResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        Tracer.Info("Handle SPLA License forced Failed.", this, nameof(AssignLicenseKeyToHost));
                    }
                }
                catch (Exception e)
                {
                    Tracer.Info(string.Empty, e, this, nameof(AssignLicenseKeyToHost));
                }

                // Host issues are updated only after a successful assignment. If Seek finds
                // nothing for the host id, no issue is handled and the response is still success.
                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    var localHostDetails = this.hostIssue.Seek(hostBrief.Id);
                    // If host needed a license
                    if(localHostDetails != null)
                    {
                        this.hostIssue.Handle(localHostDetails, HostIssueType.License);
                    }
                    return MapSuccess((true).ToString());
                }

                // With no specific reason, the generic 301 text is used. Otherwise the message key
                // is built from the enum name: TooExpired, for example, gives
                // str_CannotUseLicenseKey_TooExpired, which is looked up in UiStrings. Both
                // branches pass on the service's own ReturnResult rather than a fixed Error.
                if (cannotUseLicenseKeyReason == CannotUseLicenseKeyReason.None)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_301", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(UiExceptions.ResourceManager, "ALTERR_USERINTERFACESERVICE_301"));
                }
                else
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_301", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(UiStrings.ResourceManager, "str_CannotUseLicenseKey_" + Enum.GetName(typeof(CannotUseLicenseKeyReason), cannotUseLicenseKeyReason)));
                }
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(AssignLicenseKeyToHost));
                return MapFail("ALTERR_USERINTERFACESERVICE_301", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(UiExceptions.ResourceManager, "ALTERR_USERINTERFACESERVICE_301"));
            }
        }

        /// <summary>
        /// Get the details of a license key
        /// </summary>
        /// <param name="licenseKey">the license key</param>
        /// <returns>http result with the license details</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("GetLicenseDetailsForLicenseKey")]
        public IHttpActionResult GetLicenseDetailsForLicenseKey([FromBody] string licenseKey)
        {
            try
            {
                CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;
                // The service fills the out reason, and it is only read when the call fails.
                var result = this.agentService.GetLicenseDetailsForLicenseKey(licenseKey, out cannotUseLicenseKeyReason);

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // ReturnData is serialized exactly as the service returned it, without going
                    // through LicenseMapper as the list actions do.
                    return MapSuccess(JsonConvert.SerializeObject(result.ReturnData));
                }
                // Picks the message from the reason in the same way as AssignLicenseKeyToHost,
                // with error code 529 in both branches.
                if (cannotUseLicenseKeyReason == CannotUseLicenseKeyReason.None)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_529", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(UiExceptions.ResourceManager, "ALTERR_USERINTERFACESERVICE_529"));
                }
                else
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_529", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(UiStrings.ResourceManager, "str_CannotUseLicenseKey_" + Enum.GetName(typeof(CannotUseLicenseKeyReason), cannotUseLicenseKeyReason)));
                }

            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(GetLicenseDetailsForLicenseKey));
                return MapFail("ALTERR_USERINTERFACESERVICE_529", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(UiExceptions.ResourceManager, "ALTERR_USERINTERFACESERVICE_529"));
            }
        }

        /// <summary>
        /// Add a license
        /// </summary>
        /// <param name="signedLicenseKey">the license key</param>
        /// <returns>http result</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("AddPerpetualLicense")]
        [ResponseType(typeof(SimpleResponse))]
        public IHttpActionResult AddPerpetualLicense([FromBody] string signedLicenseKey)
        {
            try
            {
                ServiceReturn serviceResult = null;
                CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;

                // serviceResult is assigned here, so its null initializer above is never read.
                serviceResult = this.agentService.AddPerpetualLicense(signedLicenseKey, out cannotUseLicenseKeyReason);

                if (serviceResult.ReturnResult == ServiceReturnResult.Success)
                {
                    return MapSuccess((true).ToString());
                }
                // A rejected key with a known reason gets the UiStrings text for that reason;
                // otherwise the generic 527 text is used. The service's ReturnResult is passed on
                // in either case.
                if (cannotUseLicenseKeyReason == CannotUseLicenseKeyReason.None)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_527", serviceResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(UiExceptions.ResourceManager, "ALTERR_USERINTERFACESERVICE_527"));
                }
                else
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_527", serviceResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(UiStrings.ResourceManager, "str_CannotUseLicenseKey_" + Enum.GetName(typeof(CannotUseLicenseKeyReason), cannotUseLicenseKeyReason)));
                }

            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(AddPerpetualLicense));
                return MapFail("ALTERR_USERINTERFACESERVICE_527", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_527"));
            }
        }

        /// <summary>
        /// Add a subscription license token
        /// </summary>
        /// <param name="subscriptionLicenseDetailsBrief">the subscription license token</param>
        /// <returns>http result</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("AddSubscriptionLicense")]
        [ResponseType(typeof(SimpleResponse))]
        public IHttpActionResult AddSubscriptionLicense([FromBody] SubscriptionLicenseDetailsBrief subscriptionLicenseDetailsBrief)
        {
            try
            {
                ServiceReturn serviceResult = null;
                CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;

                // LicenseMapper converts the incoming brief into the service's license type before
                // the call.
                serviceResult = this.agentService.AddSubscriptionLicense(LicenseMapper.Map(subscriptionLicenseDetailsBrief), out cannotUseLicenseKeyReason);

                if (serviceResult.ReturnResult == ServiceReturnResult.Success)
                {
                    return MapSuccess((true).ToString());
                }
                // Picks the message from the reason as the other add actions do, under code 517.
                if(cannotUseLicenseKeyReason == CannotUseLicenseKeyReason.None)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_517", serviceResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(UiExceptions.ResourceManager, "ALTERR_USERINTERFACESERVICE_517"));
                }
                else
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_517", serviceResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(UiStrings.ResourceManager, "str_CannotUseLicenseKey_" + Enum.GetName(typeof(CannotUseLicenseKeyReason), cannotUseLicenseKeyReason)));
                }

            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(AddSubscriptionLicense));
                return MapFail("ALTERR_USERINTERFACESERVICE_517", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_517"));
            }
        }

        /// <summary>
        /// Unassigns a license for a host
        /// </summary>
        /// <param name="hostBrief">the host</param>
        /// <returns>http result</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("UnassignLicenseKeyFromHost")]
        public IHttpActionResult UnassignLicenseKeyFromHost([FromBody] HostBrief hostBrief)
        {
            try
            {
                ServiceReturn serviceResult = null;
                // Placeholder that the out parameter of ConfigGetHostDetailsOnly replaces.
                Host host = new Host();

                // If the host lookup fails, the unassign is skipped and serviceResult keeps the
                // lookup's failure. The response then reports that ReturnResult under code 302.
                serviceResult = this.agentService.ConfigGetHostDetailsOnly(hostBrief.Id, out host);
                if (serviceResult.ReturnResult == ServiceReturnResult.Success)
                {
                    serviceResult = this.agentService.UnassignLicenseKeyFromHost(host);
                }

                // Make sure that license and subscription license is handled
                try
                {
                    // Runs even when the lookup or the unassign failed. Its outcome is only traced
                    // and never affects the response.
                    var forcedResult = this.agentService.HandleSubscriptionLicense(true);
                    if (forcedResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        Tracer.Info("Handle SPLA License forced Failed.", this, nameof(UnassignLicenseKeyFromHost));
                    }
                }
                catch (Exception e)
                {
                    Tracer.Info(string.Empty, e, this, nameof(UnassignLicenseKeyFromHost));
                }

                // Logic for host issue
                if(serviceResult.ReturnResult == ServiceReturnResult.Success)
                {
                    // After a successful unassign, the host gets a License issue with the Failed
                    // flag. AssignLicenseKeyToHost calls Handle without a flag after a successful
                    // assignment.
                    hostIssue.Handle(host, HostIssueType.License, HostIssueFlag.Failed);
                }

                // bool.TrueString is the same "True" text the other actions send on success.
                return serviceResult.ReturnResult == ServiceReturnResult.Success ? MapSuccess(bool.TrueString) : MapFail("ALTERR_USERINTERFACESERVICE_302", serviceResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_302"));

            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(UnassignLicenseKeyFromHost));
                return MapFail("ALTERR_USERINTERFACESERVICE_302", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_302"));
            }
        }

        /// <summary>
        /// Get the license overview
        /// </summary>
        /// <returns>JSON serialized license overview</returns>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetLicenseOverview")]
        public IHttpActionResult GetLicenseOverview()
        {
            try
            {
                // Filled in two passes, perpetual licenses first and subscription licenses second,
                // and then handed to ProcessLicenseOverview.
                LicenseOverviewBrief licenseOverviewBrief = new LicenseOverviewBrief();
                IEnumerable<VirtualMachineBase> virtualMachines = new List<VirtualMachineBase>();

                // Each of the three loads below must succeed. A failure is traced and rethrown as
                // a plain Exception, so the catch answers with code 314 and no partial overview is
                // returned.
                var allHosts = this.agentService.ConfigGetHostsBase();
                if (allHosts.ReturnResult != ServiceReturnResult.Success || allHosts.ReturnData == null)
                {
                    Tracer.Info("Failed to get host details", this, nameof(GetLicenseOverview));
                    throw new Exception("Failed to get host details");
                }

                // Passes an empty filter string. The resulting VM list is reused both to count
                // backed-up VMs per host and to collect the VM ids for each entry.
                var virtualMachineService = this.agentService.ConfigGetVirtualMachines(string.Empty, out virtualMachines);
                if (virtualMachineService.ReturnResult != ServiceReturnResult.Success || virtualMachines == null)
                {
                    Tracer.Info("Failed to get virtual machines details", this, nameof(GetLicenseOverview));
                    throw new Exception("Failed to get virtual machines details");
                }

                // Passes true here, whereas GetLicenses and GetSmaStatus pass false.
                var licenseDetails = this.agentService.GetLicenses(true);
                if (licenseDetails == null)
                {
                    Tracer.Info("Failed to retrieve licenses", this, nameof(GetLicenseOverview));
                    throw new Exception("Failed to retrieve licenses");
                }

                var perpetualLicenses = licenseDetails.Where(l => l.Type == LicenseType.Perpetual).ToList();

                foreach (var perpetualLicense in perpetualLicenses)
                {
                    // A fresh list for each license. Its entries are added to the overview only
                    // after VM ids are attached in the loop at the end of this iteration.
                    List<LicenseOverviewDetailBrief> licenseOverviewDetails = new List<LicenseOverviewDetailBrief>();

                    // Trial, Spla and Spla2 licenses are never marked TooExpired here. For other
                    // licenses, an ExpiryDate before the local DateTime.Today sets the reason on
                    // the license object itself, so the brief mapped next carries it. An expiry of
                    // exactly today does not yet count as expired.
                    if (perpetualLicense.Edition != LicenseKeyEdition.Trial && !perpetualLicense.Spla && !perpetualLicense.Spla2)
                    {
                        if (perpetualLicense.ExpiryDate.HasValue && perpetualLicense.ExpiryDate < DateTime.Today)
                        {
                            Tracer.Info("License with id " + perpetualLicense.LicenseId + " is expired", this, nameof(GetLicenseOverview));
                            perpetualLicense.CannotUseLicenseKeyReason = CannotUseLicenseKeyReason.TooExpired;
                        }
                    }

                    var licenseDetailsBrief = LicenseMapper.Map(perpetualLicense, perpetualLicense.CannotUseLicenseKeyReason);

                    // Perpetual licenses find their hosts through each host's LicenseKeyId.
                    // Subscription licenses, further down, find theirs through the VMs' LicenseId.
                    var licenseHosts = allHosts.ReturnData.Where(h => h.LicenseKeyId == perpetualLicense.LicenseKey);
                    // Shared across the host loop. For Spla or Spla2 licenses the loop never
                    // assigns it, so those entries go out with null overview text.
                    string licenseOverviewText = null;

                    if (licenseHosts.Any())
                    {
                        foreach (var host in licenseHosts)
                        {
                            var licenseOverviewSeverity = LicenseOverviewSeverity.Success;
                            if (!perpetualLicense.Spla && !perpetualLicense.Spla2)
                            {
                                // For non-Spla licenses, LicenseMapper works out severity and text
                                // from the brief and the number of VMs on this host that have
                                // BackupSettings. For example, a host with three VMs, two of them
                                // with BackupSettings, passes 2. Spla and Spla2 entries stay at
                                // Success.
                                licenseOverviewSeverity = LicenseMapper.Map(licenseDetailsBrief, virtualMachines.Count(x => x.BackupSettings != null && x.HostId == host.ID), out licenseOverviewText);
                            }

                            // HostLabel falls back to HostName when the label is null or empty.
                            licenseOverviewDetails.Add(new LicenseOverviewDetailBrief
                            {
                                HostId = host.ID,
                                HostLabel = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                                LicenseDetails = licenseDetailsBrief,
                                LicenseSeverity = (int)licenseOverviewSeverity,
                                LicenseOverview = licenseOverviewText
                            });
                        }
                    }
                    else
                    {
                        // A license with no host is evaluated with a VM count of 0. For Spla and
                        // Spla2 licenses the text is then cleared and the severity forced to
                        // Success, whatever the mapper returned.
                        var licenseOverviewSeverity = LicenseMapper.Map(licenseDetailsBrief, 0, out licenseOverviewText);
                        if (perpetualLicense.Spla || perpetualLicense.Spla2)
                        {
                            licenseOverviewText = string.Empty;
                            licenseOverviewSeverity = LicenseOverviewSeverity.Success;
                        }

                        // Trial licenses with no host are left out entirely, so a trial appears in
                        // the overview only when a host uses it.
                        if (perpetualLicense.Edition != LicenseKeyEdition.Trial)
                        {
                            licenseOverviewDetails.Add(new LicenseOverviewDetailBrief
                            {
                                LicenseDetails = licenseDetailsBrief,
                                LicenseSeverity = (int)licenseOverviewSeverity,
                                LicenseOverview = licenseOverviewText
                            });
                        }
                    }

                    foreach (var licenseOverviewDetails_ in licenseOverviewDetails)
                    {
                        // Lists only the VMs on the entry's host that are also tied to this
                        // license key, with duplicate ids removed. Entries without a host keep
                        // HostId unset, so they match only VMs whose HostId equals that default
                        // value.
                        var currVms = virtualMachines.Where(vm => vm.HostId == licenseOverviewDetails_.HostId && vm.LicenseId == licenseOverviewDetails_.LicenseDetails.LicenseKey).Select(vm => vm.ID).Distinct().ToList();
                        licenseOverviewDetails_.VirtualMachineIds = currVms;
                        licenseOverviewBrief.LicenseOverviewDetails.Add(licenseOverviewDetails_);
                    }
                }

                // Subscription expiry is counted from the UTC calendar date, while the perpetual
                // check above uses the local DateTime.Today.
                DateTime now = DateTime.UtcNow;
                DateTime today = now.Date;

                var subscriptionLicenses = licenseDetails.Where(l => l.Type == LicenseType.Subscription).ToList();
                if (subscriptionLicenses.Any())
                {
                    foreach (var subscriptionLicense in subscriptionLicenses)
                    {
                        List<LicenseOverviewDetailBrief> licenseOverviewDetails = new List<LicenseOverviewDetailBrief>();
                        // Subscription entries are mapped with no CannotUseLicenseKeyReason. Their
                        // state is shown through the severity and text set below instead.
                        var licenseDetailsBrief = LicenseMapper.Map(subscriptionLicense, CannotUseLicenseKeyReason.None);

                        // Hosts are found through the VMs that carry this license, so a
                        // subscription license with no licensed VM gets a single entry without a
                        // host.
                        var hosts = virtualMachines.Where(vm => vm.LicenseId == licenseDetailsBrief.LicenseKey).Select(vm => vm.HostId).Distinct();

                        if (hosts.Any())
                        {
                            foreach (var hostId in hosts)
                            {
                                var host = allHosts.ReturnData.FirstOrDefault(f => f.ID.Equals(hostId));

                                // A VM that points at a host missing from allHosts aborts the
                                // whole overview with code 314 instead of skipping that entry.
                                if (host == null)
                                {
                                    Tracer.Info("Failed to retrieve host details", this, nameof(GetLicenseOverview));
                                    throw new Exception("Failed to retrieve host details");
                                }

                                licenseOverviewDetails.Add(new LicenseOverviewDetailBrief
                                {
                                    HostId = host.ID,
                                    HostLabel = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                                    LicenseDetails = licenseDetailsBrief,
                                    LicenseSeverity = (int)LicenseOverviewSeverity.Success,
                                });
                            }
                        }
                        else
                        {
                            licenseOverviewDetails.Add(new LicenseOverviewDetailBrief
                            {
                                LicenseDetails = licenseDetailsBrief,
                                LicenseSeverity = (int)LicenseOverviewSeverity.Success,
                            });
                        }

                        foreach (var licenseOverviewDetails_ in licenseOverviewDetails)
                        {
                            // Requires ExpiryDate to be set; if it is null, Value throws and the
                            // catch answers 314. The +1 counts today as a remaining day: an expiry
                            // at today's UTC midnight gives 0 + 1 = 1, an expiry yesterday gives 0
                            // and counts as expired, and an expiry ten days ahead gives 11.
                            var daysLeft = (subscriptionLicense.ExpiryDate.Value - today).Days + 1;
                            // The checks run in order: Disabled or expired first, then the 30-day
                            // warning, then Blacklisted, Overuse and OverSubscribed. So a
                            // Blacklisted license 10 days from expiry shows the expiry warning. A
                            // license that matches none of these keeps the Success set when its
                            // entry was built, with no overview text.
                            if (subscriptionLicense.SubscriptionStatus == SubscriptionStatus.Disabled || daysLeft <= 0)
                            {
                                licenseOverviewDetails_.LicenseSeverity = (int)LicenseOverviewSeverity.Error;
                                licenseOverviewDetails_.LicenseOverview = "Subscription license expired";
                            }
                            else if (daysLeft <= 30)
                            {
                                licenseOverviewDetails_.LicenseSeverity = (int)LicenseOverviewSeverity.Warning;
                                // The plural suffix is added only above one day: daysLeft 1 gives
                                // "expires in 1 day", and 5 gives "expires in 5 days".
                                var dayText = daysLeft > 1 ? "s" : "";
                                licenseOverviewDetails_.LicenseOverview = string.Format("Subscription license expires in {0} day{1}", daysLeft, dayText);

                            }
                            else if (subscriptionLicense.SubscriptionStatus == SubscriptionStatus.Blacklisted)
                            {
                                licenseOverviewDetails_.LicenseSeverity = (int)LicenseOverviewSeverity.Error;
                                licenseOverviewDetails_.LicenseOverview = UiStrings.str_LicenseIssue_SubscriptionLicenseBlockedByLannoto;
                            }
                            else if (subscriptionLicense.SubscriptionStatus == SubscriptionStatus.Overuse)
                            {
                                licenseOverviewDetails_.LicenseSeverity = (int)LicenseOverviewSeverity.Error;
                                licenseOverviewDetails_.LicenseOverview = UiStrings.str_LicenseIssue_SubscriptionLicenseOversubscribedError;
                            }
                            else if (subscriptionLicense.SubscriptionStatus == SubscriptionStatus.OverSubscribed)
                            {
                                licenseOverviewDetails_.LicenseSeverity = (int)LicenseOverviewSeverity.Warning;
                                licenseOverviewDetails_.LicenseOverview = UiStrings.str_LicenseIssue_SubscriptionLicenseOversubscribedWarning;
                            }

                            // Collects VM ids the same way as the perpetual pass, matching the
                            // entry's HostId and the license key.
                            var currVms = virtualMachines.Where(vm => vm.HostId == licenseOverviewDetails_.HostId && vm.LicenseId == licenseOverviewDetails_.LicenseDetails.LicenseKey).Select(vm => vm.ID).Distinct().ToList();
                            licenseOverviewDetails_.VirtualMachineIds = currVms;
                            licenseOverviewBrief.LicenseOverviewDetails.Add(licenseOverviewDetails_);
                        }
                    }
                }

                // Runs over the combined entries from both passes before the result is cached and
                // serialized.
                LicenseMapper.ProcessLicenseOverview(licenseOverviewBrief);

                // Stored just before serializing, so the session's LicenseOverview is only
                // replaced when the whole overview was built without an exception.
                sessionProvider.LicenseOverview = licenseOverviewBrief;
                return MapSuccess(JsonConvert.SerializeObject(licenseOverviewBrief));

            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(GetLicenseOverview));
                return MapFail("ALTERR_USERINTERFACESERVICE_314", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_314"));

            }
        }

        /// <summary>
        /// The expired SMA License Check
        /// </summary>
        /// <returns>The check result</returns>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetExpiredSmaLicense")]
        public IHttpActionResult GetExpiredSmaLicense()
        {
            try
            {
                // The defaults mean no problem was found: AllValid true and DaysUntilExpired -1.
                // The early return below also sends these values while the check is postponed.
                var smaCheckBrief = new SmaCheckBrief();

                smaCheckBrief.AllValid = true;
                smaCheckBrief.DaysUntilExpired = -1;

                Global globConfig = null;
                // Reads the stored time before which the SMA check should not run again. If the
                // read fails, the request ends with code 437 and no resource text.
                var agentGlobalRenewalConfig = agentService.ConfigGetGlobal(string.Empty, Globals.CheckForSMARenewalsAfter, out globConfig);
                if (agentGlobalRenewalConfig.ReturnResult != ServiceReturnResult.Success)
                    return MapFail("ALTERR_USERINTERFACESERVICE_437", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

                if (!string.IsNullOrEmpty(globConfig?.Value))
                {
                    // The value is written further down in round-trip "O" format. If it holds a
                    // time still in the future, the default brief is returned without running the
                    // SMA check. A value that cannot be parsed throws and ends in the catch with
                    // 437.
                    if (DateTime.Parse(globConfig.Value) > DateTime.UtcNow)
                    {
                        return MapSuccess(JsonConvert.SerializeObject(smaCheckBrief));
                    }
                }

                List<SmaLicenseApBrief> smaLicenses = new List<SmaLicenseApBrief>();
                List<string> licenseIds = new List<string>();

                // Get all current licenses
                List<LicenseDetails> allLicenses = this.agentService.GetLicenseDetailsForAllHost(true).ReturnData;
                // Only non-Spla Standard, Enterprise and Professional licenses are sent for the
                // SMA check. licenseIds removes duplicates by LicenseKey, so a key listed twice
                // produces one request entry.
                foreach (var license in allLicenses)
                {
                    if (license.Spla || license.Spla2)
                        continue;

                    if (license.Edition == LicenseKeyEdition.Standard || license.Edition == LicenseKeyEdition.Enterprise || license.Edition == LicenseKeyEdition.Professional)
                    {
                        if (!licenseIds.Contains(license.LicenseKey))
                        {
                            licenseIds.Add(license.LicenseKey);
                            smaLicenses.Add(new SmaLicenseApBrief()
                            {
                                LicenseId = license.LicenseKey
                            });
                        }

                    }
                }

                DateTime now = DateTime.UtcNow;
                // twoWeeks holds now plus 30 days, the window inside which an expiry is reported
                // as near.
                DateTime twoWeeks = DateTime.UtcNow.AddDays(30);

                SmaLicenseCheckResultApBrief smaResult = null;
                if (smaLicenses.Any())
                {
                    // Runs only when at least one license qualified. Otherwise smaResult stays
                    // null and RenewalUrl further down ends up null.
                    this.agentService.SafeSmaExpiryCheck(smaLicenses, out smaResult);

                    foreach (var license in smaResult.Licenses)
                    {
                        if (license.ExpiryDate.HasValue)
                        {
                            // An expiry at or before now marks the result invalid with 0 days and
                            // stops the loop, so later licenses cannot change it.
                            if (license.ExpiryDate.Value <= now)
                            {
                                smaCheckBrief.AllValid = false;
                                smaCheckBrief.DaysUntilExpired = 0;
                                break;
                            }
                            // Keeps the smallest whole-day count among near expiries, where -1
                            // means none has been recorded yet. For example, expiries 20.2 and 5.7
                            // days away give 20 and then 5, so DaysUntilExpired ends at 5.
                            if (license.ExpiryDate.Value <= twoWeeks)
                            {
                                smaCheckBrief.AllValid = false;
                                var daysLeft = (license.ExpiryDate.Value - now).Days;

                                if (smaCheckBrief.DaysUntilExpired == -1 || smaCheckBrief.DaysUntilExpired > daysLeft)
                                    smaCheckBrief.DaysUntilExpired = daysLeft;
                            }
                        }
                    }
                }

                // Write back that we should not check for renewal the next day if SMA is expired
                var globalEntry = new Global()
                {
                    Key = Globals.CheckForSMARenewalsAfter,
                    Value = (smaCheckBrief.AllValid && smaLicenses.Any()) ? now.AddDays(10).ToString("O") : now.AddDays(1).ToString("O"),
                };

                // Store this info in local db, it can be a few days old
                bool ret;
                // The stored value is now plus ten days when every checked license is valid. It is
                // now plus one day when any license is near or past expiry, or when no license
                // qualified. It is written in "O" format so that DateTime.Parse above can read it
                // back.
                this.agentService.ConfigSetGlobalValue(string.Empty, globalEntry, out ret);

                // Null when no license was sent for the check.
                smaCheckBrief.RenewalUrl = smaResult?.RenewalUrl;

                return MapSuccess(JsonConvert.SerializeObject(smaCheckBrief));

            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(GetExpiredSmaLicense));
                return MapFail("ALTERR_USERINTERFACESERVICE_437", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Get sma status for all licenses
        /// </summary>
        /// <returns></returns>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetSmaStatus")]
        public IHttpActionResult GetSmaStatus()
        {
            try
            {
                // Collects one entry per sorted license, with the SMA-checked licenses appended
                // after all the others.
                List<SmaStatusDetails> allDetails = new List<SmaStatusDetails>();

                // First categorize the licenses

                List<SmaLicenseApBrief> activeSafeAzureApSmaLicenses = new List<SmaLicenseApBrief>();

                // A null list throws and the catch answers 437. An empty list is handled below
                // with a single placeholder.
                var licenseDetails = this.agentService.GetLicenses(false);
                if (licenseDetails == null)
                {
                    throw new Exception("Failed to get licenses details");
                }

                if (licenseDetails.Any())
                {
                    foreach (var license in licenseDetails)
                    {
                        // The branch order matters. A perpetual non-Spla Standard, Enterprise or
                        // Professional license is queued for the SMA check. A Trial is judged by
                        // its own dates even if it is Spla. Spla and Spla2 then count as valid,
                        // and Consumer as invalid. Any other perpetual license adds no entry.
                        if (license.Type == LicenseType.Perpetual)
                        {
                            if (!license.Spla && !license.Spla2 &&
                                (license.Edition == LicenseKeyEdition.Standard ||
                                license.Edition == LicenseKeyEdition.Enterprise ||
                                license.Edition == LicenseKeyEdition.Professional))
                            {
                                activeSafeAzureApSmaLicenses.Add(new SmaLicenseApBrief()
                                {
                                    LicenseId = license.LicenseKey
                                });
                            }
                            else if (license.Edition == LicenseKeyEdition.Trial)
                            {
                                // Uses the local DateTime.Now and requires ExpiryDate to be set.
                                // TimeSpan.Days truncates toward zero: 2.5 days left gives 2 + 1 =
                                // 3; half a day past expiry gives 0 + 1 = 1 and still counts as
                                // valid; 1.5 days past gives -1 + 1 = 0, which is invalid.
                                int daysLeft = (license.ExpiryDate.Value - DateTime.Now).Days + 1;
                                // When HciTrialEndDate is set, it replaces the count based on
                                // ExpiryDate.
                                if (license.HciTrialEndDate.HasValue)
                                {
                                    daysLeft = (license.HciTrialEndDate.Value - DateTime.Now).Days + 1;
                                }

                                if (daysLeft > 0)
                                {
                                    // Trial entries keep the helper's empty LicenseId, whereas the
                                    // Spla and Consumer entries below have theirs set.
                                    allDetails.Add(GenerateValidSmaStatusDetails(daysLeft: daysLeft));
                                }
                                else
                                {
                                    allDetails.Add(GenerateInvalidSmaStatusDetails(daysLeft: daysLeft));
                                }
                            }
                            else if (license.Spla || license.Spla2)
                            {
                                SmaStatusDetails smaStatusDetails = GenerateValidSmaStatusDetails();
                                smaStatusDetails.LicenseId = license.LicenseId;
                                allDetails.Add(smaStatusDetails);
                            }
                            else if (license.Edition == LicenseKeyEdition.Consumer)
                            {
                                SmaStatusDetails smaStatusDetails = GenerateInvalidSmaStatusDetails();
                                smaStatusDetails.LicenseId = license.LicenseId;
                                allDetails.Add(smaStatusDetails);
                            }
                        }
                        else if (license.Type == LicenseType.Subscription)
                        {
                            // Subscription licenses are judged only by status: Active gives a
                            // valid entry with the default 30 days, and any other status gives an
                            // invalid one with -1.
                            if (license.SubscriptionStatus == SubscriptionStatus.Active)
                            {
                                allDetails.Add(GenerateValidSmaStatusDetails());
                            }
                            else
                            {
                                allDetails.Add(GenerateInvalidSmaStatusDetails());
                            }
                        }
                    }
                }
                else
                {
                    // Add some fake license status
                    allDetails.Add(GenerateInvalidSmaStatusDetails());
                    // An empty license list returns early with one invalid placeholder, so the
                    // response is a one-element list rather than an empty one.
                    return MapSuccess(JsonConvert.SerializeObject(allDetails));
                }

                // Then check the expiry on the safe licenses
                SmaLicenseCheckResultApBrief result = null;

                // SMA results are measured against UTC now, unlike the local-time trial count
                // above.
                DateTime now = DateTime.UtcNow;

                if (activeSafeAzureApSmaLicenses.Any())
                {
                    // Runs only when at least one license was queued; result is filled through the
                    // out parameter.
                    this.agentService.SafeSmaExpiryCheck(activeSafeAzureApSmaLicenses, out result);

                    // Convert the result to a SmaStatusDetails result
                    result.Licenses.OrderByDescending(x => x.ExpiryDate);
                    // Active requires an expiry strictly after now. DaysLeft is the whole days to
                    // expiry, negative once past (1.5 days ago gives -1), or 30 when the check
                    // returned no expiry date. Each entry carries the check result's renewal URL,
                    // not the helpers' fixed one.
                    foreach (var license in result.Licenses)
                    {
                        allDetails.Add(new SmaStatusDetails()
                        {
                            LicenseId = license.LicenseId,
                            Active = (license.ExpiryDate.HasValue && license.ExpiryDate.Value > now),
                            DaysLeft = license.ExpiryDate.HasValue ? (int)(license.ExpiryDate.Value - now).Days : 30,
                            RenewalUrl = result.RenewalUrl
                        });
                    }
                }

                return MapSuccess(JsonConvert.SerializeObject(allDetails));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(GetSmaStatus));
                return MapFail("ALTERR_USERINTERFACESERVICE_437", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Removes a license
        /// </summary>
        /// <param name="licenseKey">the license key</param>
        /// <returns>http result</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("RemoveLicense")]
        public IHttpActionResult RemoveLicense([FromBody] string licenseKey)
        {
            try
            {
                // Any result other than success is reported as Error with code 516; the service's
                // own ReturnResult is not passed on.
                var result = agentService.RemoveLicense(licenseKey);

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return MapSuccess((true).ToString());
                }
                return MapFail("ALTERR_USERINTERFACESERVICE_516", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_516"));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(RemoveLicense));
                return MapFail("ALTERR_USERINTERFACESERVICE_516", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_516"));
            }
        }

        /// <summary>
        /// Reset the inUse count for a subscription license
        /// </summary>
        /// <param name="licenseKey">the license key</param>
        /// <returns>http result</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("ResetSubscriptionLicenseUsage")]
        public IHttpActionResult ResetSubscriptionLicenseUsage([FromBody] string licenseKey)
        {
            try
            {
                // Follows the same pattern as RemoveLicense, with code 525 and a fixed Error on
                // failure.
                var result = agentService.ResetSubscriptionLicenseUsage(licenseKey);

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return MapSuccess((true).ToString());
                }
                return MapFail("ALTERR_USERINTERFACESERVICE_525", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_525"));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(ResetSubscriptionLicenseUsage));
                return MapFail("ALTERR_USERINTERFACESERVICE_525", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_525"));
            }
        }

        /// <summary>
        /// Get all licensingmanagement urls
        /// </summary>
        /// <returns>http result</returns>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetLicensingUrls")]
        public IHttpActionResult GetLicensingUrls()
        {
            try
            {
                // ReturnData is mapped through LicenseMapper before serializing. A failure gives
                // code 518 with a fixed Error.
                var result = agentService.GetLicensingUrls();

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    var mappedResult = LicenseMapper.Map(result.ReturnData);
                    return MapSuccess(JsonConvert.SerializeObject(mappedResult));
                }
                return MapFail("ALTERR_USERINTERFACESERVICE_518", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_518"));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(GetLicensingUrls));
                return MapFail("ALTERR_USERINTERFACESERVICE_518", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_518"));
            }
        }

        /// <summary>
        /// Sets a subscription license as default
        /// </summary>
        /// <param name="licenseKey">the license key</param>
        /// <returns>http result</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("SetSubscriptionLicenseAsDefault")]
        public IHttpActionResult SetSubscriptionLicenseAsDefault([FromBody] string licenseKey)
        {
            try
            {
                // Any result other than success gives code 524 with a fixed Error.
                var result = agentService.SetSubscriptionLicenseAsDefault(licenseKey);

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return MapSuccess((true).ToString());
                }
                return MapFail("ALTERR_USERINTERFACESERVICE_524", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_524"));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(SetSubscriptionLicenseAsDefault));
                return MapFail("ALTERR_USERINTERFACESERVICE_524", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_524"));
            }
        }

        /// <summary>
        /// Toggle the auto renew for a Spla2 license
        /// </summary>
        /// <param name="licenseKey">the license key</param>
        /// <returns>http result</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("ToggleAutoRenew")]
        public IHttpActionResult ToggleAutoRenew([FromBody] string licenseKey)
        {
            try
            {
                // ReturnData is converted with ToString and lower-cased, so a boolean True goes
                // out as "true", unlike the "True" the other actions send. A failure gives code
                // 521.
                var result = agentService.ToggleAutoRenew(licenseKey);

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return MapSuccess((result.ReturnData).ToString().ToLower());
                }
                return MapFail("ALTERR_USERINTERFACESERVICE_521", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_521"));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(ToggleAutoRenew));
                return MapFail("ALTERR_USERINTERFACESERVICE_521", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_521"));
            }
        }


        /// <summary>
        /// Assign a license to virtual machines
        /// </summary>
        /// <param name="merged">the virtual machines, hosts and license key</param>
        /// <returns>http result</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("AssignLicenseKeyToVirtualMachines")]
        public IHttpActionResult AssignLicenseKeyToVirtualMachines([FromBody] AssignLicenseKeyToVirtualMachines merged)
        {
            try
            {
                // A null body makes this property access throw, and the catch answers with code
                // 530.
                var assignLicenseKeyToVirtualMachines = merged.AssignLicenseKeyToVirtualMachinesBrief;
                var licenseKey = merged.LicenseKey;

                var result = agentService.AssignLicenseKeyToVirtualMachines(assignLicenseKeyToVirtualMachines.VirtualMachinesForAssign, assignLicenseKeyToVirtualMachines.HostsForAssign, licenseKey);

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // The whole service return object is serialized, not just its ReturnData.
                    return MapSuccess(JsonConvert.SerializeObject(result));
                }

                return MapFail("ALTERR_USERINTERFACESERVICE_530", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_530"));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(AssignLicenseKeyToVirtualMachines));
                return MapFail("ALTERR_USERINTERFACESERVICE_530", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_530"));
            }
        }

        /// <summary>
        /// Unassign a license to virtual machines
        /// </summary>
        /// <param name="merged">the virtual machine details, host details and license key</param>
        /// <returns>http result</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("UnassignLicenseKeyFromVirtualMachines")]
        public IHttpActionResult UnassignLicenseKeyFromVirtualMachines([FromBody] JObject merged)
        {
            try
            {
                // The body is a JSON object with virtualMachineDetails, hostDetails and licenseKey
                // properties. A missing property throws here and ends in the catch with code 531.
                var virtualMachineDetails = merged["virtualMachineDetails"].ToObject<VirtualMachineDetailsForLicenseAssignment>();
                var hostDetails = merged["hostDetails"].ToObject<HostDetailsForLicenseAssignment>();
                var licenseKey = merged["licenseKey"].Value<string>();

                var result = agentService.UnassignLicenseKeyFromVirtualMachines(virtualMachineDetails, hostDetails, licenseKey);

                // Unlike most actions here, a failure passes on the service's ReturnResult instead
                // of a fixed Error.
                return result.ReturnResult == ServiceReturnResult.Success ? MapSuccess(bool.TrueString) : MapFail("ALTERR_USERINTERFACESERVICE_531", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_531"));

            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(UnassignLicenseKeyFromVirtualMachines));
                return MapFail("ALTERR_USERINTERFACESERVICE_531", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_531"));
            }
        }

        /// <summary>
        /// Unsets a subscription license as default
        /// </summary>
        /// <param name="licenseKey">the license key</param>
        /// <returns>http result</returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("RemoveSubscriptionLicenseAsDefault")]
        public IHttpActionResult RemoveSubscriptionLicenseAsDefault([FromBody] string licenseKey)
        {
            try
            {
                // Any result other than success gives code 528 with a fixed Error.
                var result = agentService.RemoveSubscriptionLicenseAsDefault(licenseKey);

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return MapSuccess((true).ToString());
                }
                return MapFail("ALTERR_USERINTERFACESERVICE_528", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_528"));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this, nameof(RemoveSubscriptionLicenseAsDefault));
                return MapFail("ALTERR_USERINTERFACESERVICE_528", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_528"));
            }
        }

        #endregion

        #region Private help functions

        /// <summary>
        /// Generate a default SmaStatusDetails valid
        /// </summary>
        /// <param name="hostId"></param>
        /// <param name="daysLeft"></param>
        /// <returns></returns>
        public static SmaStatusDetails GenerateValidSmaStatusDetails(string hostId = null, int daysLeft = 30)
        {
            // Returns a new instance on every call, so callers can set LicenseId without affecting
            // other entries. With the defaults, the entry is active with 30 days left, no host, an
            // empty LicenseId and a fixed renewal link.
            return new SmaStatusDetails()
            {
                HostId = hostId,
                LicenseId = string.Empty,
                Active = true,
                DaysLeft = daysLeft,
                RenewalUrl = "https://www.lannoto.example/compare"
            };
        }

        /// <summary>
        /// Generate a default SmaStatusDetails invalid
        /// </summary>
        /// <param name="hostId"></param>
        /// <param name="daysLeft"></param>
        /// <returns></returns>
        public static SmaStatusDetails GenerateInvalidSmaStatusDetails(string hostId = null, int daysLeft = -1)
        {
            // Same shape as the valid helper, but with Active false and DaysLeft defaulting to -1.
            // GetSmaStatus uses it for inactive subscriptions, Consumer licenses and the
            // placeholder for an empty list.
            return new SmaStatusDetails()
            {
                HostId = hostId,
                LicenseId = string.Empty,
                Active = false,
                DaysLeft = daysLeft,
                RenewalUrl = "https://www.lannoto.example/compare"
            };
        }

        #endregion
    }
}
