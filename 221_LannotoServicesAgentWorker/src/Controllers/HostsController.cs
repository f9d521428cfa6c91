using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FailedHostConnectionReason = Lannoto.Contracts.Data.HostManagement.FailedHostConnectionReason;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    /// <summary>
    /// Each routed action below is mounted under api/hosts and carries JsonWebToken. GET routes
    /// take their arguments as path segments, while POST routes read their input from the body.
    /// Several GET routes (SetHostConcurrency, SetGlobalState, SetGlobalValue) change stored
    /// configuration rather than only reading it.
    /// </summary>
    [RoutePrefix("api/hosts")]
    public class HostsController : BaseController
    {
        /// <summary>
        /// Gateway for nearly all work: config reads and writes, connection and credential tests,
        /// agent installs, discovery and licensing. Results come back as ServiceReturn values whose
        /// ReturnResult the actions compare with Success.
        /// </summary>
        private readonly IAgentService agentService;
        /// <summary>
        /// Opens config units of work for direct repository reads. The read paths pass true to
        /// GetConfigUow; the Proxmox branch of UpdateHost opens one without that argument and
        /// writes through SaveChanges.
        /// </summary>
        private readonly IConfig config;
        /// <summary>
        /// Consulted only for the AllowManagedExsiAsStandalone override, whose file's presence
        /// changes GetManagementServerAddress and the IsEsxiStandalone flag in DetectCluster.
        /// </summary>
        private readonly IOverrideProvider overrideProvider;
        /// <summary>
        /// Holds session values this controller changes: HostDiscrepancies (locked before an entry
        /// is removed), FlrConnectedToHostId (cleared when its host goes away) and
        /// UpdateNotificationSeen (loaded by GetHostStatuses).
        /// </summary>
        private readonly ISessionProvider sessionProvider;
        /// <summary>
        /// Tracks per-host issue and progress flags. Handle with HostIssueFlag.None raises an issue
        /// type for a host; the same type with AlwaysBroadcast is sent on the paths where the
        /// condition no longer applies. DiscoveryInProgress, DiscoveryFinished and
        /// InstallingInProgress mark long-running work.
        /// </summary>
        private readonly IHostIssue hostIssue;
        /// <summary>
        /// Dependencies arrive through the constructor and are kept in read-only fields; no other
        /// set-up happens here.
        /// </summary>
        public HostsController(IAgentService agentService,
            IConfig config,
            IOverrideProvider overrideProvider,
                    ISessionProvider sessionProvider,
                           IHostIssue hostIssue)
        {
            this.agentService = agentService;
            this.config = config;
            this.overrideProvider = overrideProvider;
            this.sessionProvider = sessionProvider;
            this.hostIssue = hostIssue;
        }
        /// <summary>
        /// Sets connectivity issues for one host in two stages. The sub-agent issue follows
        /// HostOperatingSystemType: Unknown raises CannotConnectToSubAgent and sets hasIssues, any
        /// other type broadcasts it. Then Hyperv hosts are tested with TestMachineConnectionStatus,
        /// and Vmware or Proxmox hosts with TestHostConnection, but only when
        /// testNonHyperVHypervisorConnectivity is true. The failure reason goes to
        /// SetFailedHostonnectionReason. Example: a Proxmox host with Unknown type and the flag
        /// false ends with hasIssues true from the sub-agent check alone.
        /// </summary>
        public static void HandleHostConnectivityIssues(HostBase host, IAgentService agentService, IHostIssue hostIssue, out bool hasIssues, bool testNonHyperVHypervisorConnectivity = false)
        {

            // Start false so the out parameter is assigned on every path; later steps can only set
            // it to true, never back to false.
            hasIssues = false;
            //agent not installed or connectivity issue to Agent
            if (host.HostOperatingSystemType == HostOperatingSystemType.Unknown)
            {
                // An Unknown operating system type is read as no reachable sub-agent, so the issue
                // is raised and counted.
                hostIssue.Handle(host, HostIssueType.CannotConnectToSubAgent, HostIssueFlag.None);
                hasIssues = true;
            }
            else
            {
                // A known operating system type sends the same issue type with AlwaysBroadcast
                // instead and leaves hasIssues false.
                hostIssue.Handle(host, HostIssueType.CannotConnectToSubAgent, HostIssueFlag.AlwaysBroadcast);
            }

            // Host types other than Hyperv, Vmware and Proxmox match no case and get no hypervisor
            // check.
            switch (host.HostType)
            {
                //checks for Connectivity to hypervisor and returns error codes that are then dealt with -- this is used for Hyper-V/
                case HostType.Hyperv:

                    // Hyperv hosts are tested whatever testNonHyperVHypervisorConnectivity says.
                    // When the test call itself is not Success, the method returns without
                    // touching InvalidCredentials or CannotConnectToIps.
                    if ((agentService.TestMachineConnectionStatus(host, out HostConnectionResponse hostConnectionResponse)).ReturnResult !=
                        ServiceReturnResult.Success)
                    {
                        return;
                    }

                    // The response already carries the contracts enum, so no ToContract conversion
                    // is needed, unlike the Vmware/Proxmox branch.
                    SetFailedHostonnectionReason(hostConnectionResponse.FailedHostConnectionReason, host, hostIssue, ref hasIssues);
                    return;

                case HostType.Vmware:
                case HostType.Proxmox:
                    // Vmware and Proxmox skip the hypervisor test unless the caller opts in; the
                    // parameter defaults to false and GetHostStatuses passes true.
                    if (!testNonHyperVHypervisorConnectivity)
                    {
                        break;
                    }

                    // Hosts reached through a management server test that connection; otherwise
                    // None is passed. Unlike the TestHostConnection action, this path never
                    // chooses HypervisorOnly.
                    var connectionsToTest = ConnectionsToTest.None;

                    if (host.UseManagementServerConnection)
                    {
                        connectionsToTest = ConnectionsToTest.ManagementServer;
                    }

                    // Only the failure reason is kept; the two connection flags and the management
                    // address are discarded. The final false sits where the TestHostConnection
                    // action passes the request's SkipFullValidation.
                    if ((agentService.TestHostConnection(host, connectionsToTest, out _, out _,
                        out Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason testedReason, out _, false)).ReturnResult !=
                        ServiceReturnResult.Success)
                    {
                        return;
                    }
                    // testedReason is the shared-contracts FailedHostConnectionReason; ToContract
                    // converts it to the contracts enum that SetFailedHostonnectionReason switches
                    // on.
                    SetFailedHostonnectionReason(testedReason.ToContract(), host, hostIssue, ref hasIssues);
                    break;
            }
        }

        /// <summary>
        /// Maps one failure reason onto issue flags. FailedAuthentication raises
        /// InvalidCredentials; Unused, BackupAgentDisconnected, InvalidSsoCredentials and
        /// SoftwareNotStarted raise CannotConnectToIps; None broadcasts both issue types. Other
        /// reasons, such as Unknown, Banned or VmwareLoginFailed, change nothing. hasIssues is
        /// passed by ref so a true from the sub-agent check survives, and it is only ever set to
        /// true here.
        /// </summary>
        private static void SetFailedHostonnectionReason(FailedHostConnectionReason failedHostConnectionReason, HostBase host, IHostIssue hostIssue, ref bool hasIssues)
        {
            switch (failedHostConnectionReason)
            {
                case FailedHostConnectionReason.FailedAuthentication:
                    hostIssue.Handle(host, HostIssueType.InvalidCredentials, HostIssueFlag.None);
                    hasIssues = true;
                    break;
                case FailedHostConnectionReason.Unused:
                case FailedHostConnectionReason.BackupAgentDisconnected:
                case FailedHostConnectionReason.InvalidSsoCredentials:
                case FailedHostConnectionReason.SoftwareNotStarted:
                    hostIssue.Handle(host, HostIssueType.CannotConnectToIps, HostIssueFlag.None);
                    hasIssues = true;
                    break;
                // With None, hasIssues keeps its incoming value, so a host with a sub-agent issue
                // still reports true.
                case FailedHostConnectionReason.None:
                    hostIssue.Handle(host, HostIssueType.InvalidCredentials, HostIssueFlag.AlwaysBroadcast);
                    hostIssue.Handle(host, HostIssueType.CannotConnectToIps, HostIssueFlag.AlwaysBroadcast);
                    break;
            }
        }

        /// <summary>
        /// Reports whether any of the given host names are already stored. Success with the JSON
        /// value true means none were found; otherwise the failure payload lists the names that
        /// matched. Example: names a and b with only b stored give a failure whose payload is the
        /// JSON array holding b.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("HostsExist")]
        public IHttpActionResult HostsExist([FromBody]IEnumerable<string> hostNames)
        {
            HashSet<string> foundHosts;
            // The lookup result is assigned inside the using block and only read after the unit of
            // work is disposed.
            using (var configUow = config.GetConfigUow(true))
            {
                foundHosts = configUow.Hosts.GetFoundHostNamesByHostName(hostNames.ToList());
            }
            if (foundHosts.Count == 0)
            {
                return MapSuccess(JsonConvert.SerializeObject(true));
            }
            // The failure carries Success as its result code. The page alert comes from the error
            // code, not from a failed service call.
            return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_043), ServiceReturnResult.Success, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(foundHosts.ToList()));
        }

        /// <summary>
        /// Authenticates against the host described by the brief and returns the token as plain
        /// text. When authentication succeeds and the brief has an Id, the token is stored on the
        /// host and, if a backup agent is found for that host, on the agent too. The response is
        /// failure 044 when authentication or the last token save that ran did not succeed.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("GetHostAuthenticationToken")]
        public IHttpActionResult GetHostAuthenticationToken([FromBody] HostBrief hostBrief)
        {
            try
            {
                ServiceReturn serviceReturn = null;
                // updateTokenServiceReturn holds the result of the last save that ran: the backup
                // agent save when an agent is found, otherwise the host save. When no save runs,
                // the check below sees the default ReturnResult of a new ServiceReturn.
                ServiceReturn updateTokenServiceReturn = new ServiceReturn();
                string authenticationToken = string.Empty;

                serviceReturn = agentService.Authenticate(HostMapper.MapHost(hostBrief), out authenticationToken);

                // With an empty Id both saves are skipped and the token is only returned to the
                // caller.
                if (serviceReturn.ReturnResult == ServiceReturnResult.Success &&
                    !string.IsNullOrEmpty(hostBrief.Id))
                {
                    updateTokenServiceReturn = agentService.ConfigSetHostAuthenticationToken(string.Empty, hostBrief.Id, authenticationToken);

                    // The backup agent is looked up by host Id; a failed lookup or a null agent
                    // leaves the host save result in place.
                    if (agentService.ConfigGetBackupAgentByHost(string.Empty, hostBrief.Id, out var backupAgent).ReturnResult == ServiceReturnResult.Success &&
                        backupAgent != null)
                    {
                        updateTokenServiceReturn = agentService.ConfigSetBackupAgentAuthenticationToken(string.Empty, backupAgent.Id, authenticationToken);
                    }


                }

                if (updateTokenServiceReturn.ReturnResult != ServiceReturnResult.Success ||
                    serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    // The failure reports the authentication result code even when it was a token
                    // save that failed.
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_044), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }
                return MapSuccess(authenticationToken);
            }
            catch (Exception ex)
            {
                // Exceptions are traced at Info level with the controller as context and then
                // mapped to a fixed code; the same pattern closes most actions below.
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_045), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Lists hosts as HostBrief values. With checkType false all hosts come from ConfigGetHosts
        /// using the three flags and hostType is ignored; with checkType true hostType is cast to
        /// HostType and ConfigGetHostsByType filters by it, without checkConnectedLocations.
        /// Example: a path ending /true/2/false/false/false asks for hosts whose HostType has the
        /// value 2.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("GetHosts/{checkType}/{hostType}/{loadClusterDetails}/{checkConnectedLocations}/{includeRestoreHost}")]
        [ResponseType(typeof(List<HostBrief>))]
        public IHttpActionResult GetHosts(bool checkType, int hostType, bool loadClusterDetails, bool checkConnectedLocations, bool includeRestoreHost)
        {
            try
            {
                IEnumerable<Host> hosts = new List<Host>();
                List<HostBrief> hostReturn = new List<HostBrief>();
                ServiceReturn serviceReturn = null;
                if (!checkType)
                {
                    serviceReturn = agentService.ConfigGetHosts(out hosts, loadClusterDetails, checkConnectedLocations,
                        includeRestoreHost, true);
                }
                else
                {
                    serviceReturn = agentService.ConfigGetHostsByType(out hosts, (HostType)hostType,loadClusterDetails, includeRestoreHost);
                }
                // Licences are fetched before the host result is checked, so this call runs even
                // when the host query failed; every mapped host receives the same list.
                var licenseReturn = agentService.GetLicenses(false);
                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    hostReturn.AddRange(hosts.Select(s => HostMapper.Map(s, licenseReturn)));
                }
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_046), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }
                // Order comes from HostMapper.Sort, not from the service; GetHostsBase instead
                // orders by HostLabel.
                return MapSuccess(JsonConvert.SerializeObject(HostMapper.Sort(hostReturn)));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_047), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Builds HostSafeBrief values straight from the config unit of work instead of
        /// IAgentService. Hosts, cluster details, licences and the per-host set of virtual machine
        /// licence ids are read in one unit of work and joined per host in HostMapper.Map.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("GetSafeHosts/{includeRestoreHost}")]
        [ResponseType(typeof(List<HostSafeBrief>))]
        public IHttpActionResult GetSafeHosts(bool includeRestoreHost)
        {
            try
            {
                List<LicenseDetails> license;
                List<HostCluster> clusters;
                Dictionary<string, HashSet<string>> vmLicense;
                List<HostBase> hosts;
                using (var uow = config.GetConfigUow(true))
                {
                    hosts = uow.Hosts.GetBase(false, includeRestoreHost);
                    // An as cast gives null when a repository returns a sequence that is not a
                    // List, and that null is what the mapper receives.
                    clusters = uow.Clusters.GetDetailsOnly() as List<HostCluster>;
                    license = uow.Licenses.Get(false) as List<LicenseDetails>;
                    vmLicense = uow.VirtualMachines.GetUniqueVirtualMachineLicenseIdsPerHost();
                }
                // Select is lazy, so mapping runs while JsonConvert serialises, after the unit of
                // work is disposed but inside the try; a mapping exception ends in code 047.
                return MapSuccess(JsonConvert.SerializeObject(hosts.Select(s => HostMapper.Map(s, license, clusters, vmLicense))));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_047), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Returns lightweight HostBaseBrief values from ConfigGetHostsBase, ordered by HostLabel
        /// with the default string comparer. A failed read returns 046 with the service's own
        /// result code.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("GetHostsBase/{includeRestoreHost}")]
        [ResponseType(typeof(List<HostBaseBrief>))]
        public IHttpActionResult GetHostsBase(bool includeRestoreHost)
        {
            try
            {
                List<HostBaseBrief> hostReturn = new List<HostBaseBrief>();
                ServiceReturn<IEnumerable<HostBase>> serviceReturn = null;

                serviceReturn = agentService.ConfigGetHostsBase(includeRestoreHost);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    hostReturn.AddRange(serviceReturn.ReturnData.Select(s => HostMapper.Map(s)));
                }
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_046), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }
                return MapSuccess(JsonConvert.SerializeObject(hostReturn.OrderBy(o => o.HostLabel)));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_047), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Turns concurrency on or off for a stored host by writing a new maximum, and returns the
        /// value written as text. isPrimaryLocation picks the target: SetHostMaxConcurrency for the
        /// primary location, SetHostMaxOffsiteConcurrency otherwise. An unknown hostId returns 447
        /// and a write that does not succeed returns 448 with Error as its result code.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("SetHostConcurrency/{hostId}/{isPrimaryLocation}/{concurrencyEnabled}")]
        [ResponseType(typeof(int))]
        public IHttpActionResult SetHostConcurrency(string hostId, bool isPrimaryLocation, bool concurrencyEnabled)
        {
            try
            {
                if (string.IsNullOrEmpty(hostId))
                {
                    MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_447), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                ServiceReturn serviceReturn = null;

                // 1 is the value written when concurrency is turned off. Example: primary location
                // with concurrencyEnabled false writes 1 and returns the text 1.
                int newConcurrencyValue = 1;

                HostBase host;
                using (var configUow = config.GetConfigUow(true))
                {
                    // The host is read to confirm it exists and to learn its HostType for the
                    // default concurrency.
                    host = configUow.Hosts.GetBase(hostId);
                }

                if (host == null)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_447), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                if (isPrimaryLocation)
                {
                    if (concurrencyEnabled)
                    {
                        // Enabling on the primary location writes the per-type default from
                        // HostBase.GetDefaultConcurrency.
                        newConcurrencyValue = HostBase.GetDefaultConcurrency(host.HostType);
                    }

                    serviceReturn = agentService.SetHostMaxConcurrency(string.Empty, hostId, newConcurrencyValue);
                }
                else
                {
                    if (concurrencyEnabled)
                    {
                        newConcurrencyValue = 1;
                    }

                    serviceReturn = agentService.SetHostMaxOffsiteConcurrency(string.Empty, hostId, newConcurrencyValue);
                }


                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_448), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }
                return MapSuccess(newConcurrencyValue.ToString());
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_449), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Adds one or more hosts from the hostBriefs array and returns the new host Ids. Briefs
        /// whose names already exist are dropped; if none are left the result is warning 048.
        /// Clustered input looks up existing clusters by host name: one match attaches the hosts to
        /// it, several stop with 050, none makes ConfigCreateHosts also create the cluster built by
        /// CreateHostCluster. After the insert, trial keys are assigned, the subscription licence
        /// is handled and the hosts named in pushNotifications are notified.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("CreateHost")]
        [ResponseType(typeof(List<string>))]
        public IHttpActionResult CreateHost([FromBody]JObject merged)
        {
            try
            {
                // Both body properties must be present; an absent key gives a null token, the call
                // throws and the outer catch returns 052.
                var hostBriefs = merged["hostBriefs"].ToObject<List<HostBrief>>();
                var pushNotifications = merged["pushNotifications"].ToObject<List<string>>();

                List<HostDei> hostsToInsert = new List<HostDei>();

                // The flags are read after the main block in a fixed order: 048, 049, 050, 051,
                // then success. localHostbool starts true and is cleared once the cluster lookup
                // succeeds or the hosts are standalone; licenseBool starts true and is cleared
                // only by a successful insert, so a skipped or failed insert returns 051.
                bool localHostbool = true;
                bool licenseBool = true;
                bool multipleHostsBool = false;
                bool foundClustersBool = false;
                ServiceReturn serviceReturn = null;
                ServiceReturn serviceReturnInsert = null;
                IEnumerable<HostDei> insertedHosts = new List<HostDei>();
                bool insertCluster = false;

                // CreateHostCluster reads hostBriefs.First(), so an empty array throws there and
                // ends in 052.
                var hostClusterToInsert = CreateHostCluster(ref hostBriefs, out bool isStandAlone);

                // The returned dictionary is keyed by position in the name list, and the filter
                // keeps briefs whose index is absent. Example: briefs A, B, C with B stored give
                // keys {1}, so A and C are inserted. If the existence check itself fails, nothing
                // in this block runs.
                if (agentService.ConfigHostExists(string.Empty, hostBriefs.Select(brief => brief.HostName).ToList(), out Dictionary<int, Host> hostsReturn).ReturnResult == ServiceReturnResult.Success)
                {
                    hostsToInsert.AddRange(hostBriefs.Where((t, i) => !hostsReturn.Keys.Contains(i)).Select(t => HostMapper.Map(t)));

                    if (hostsToInsert.Any())
                    {
                        if (!isStandAlone)
                        {
                            serviceReturn = agentService.ConfigGetClusters(string.Empty,
                                hostBriefs.Select(brief => brief.HostName).ToList(), out var foundClusters);
                            if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                            {
                                localHostbool = false;
                                // Materialising the clusters once keeps Any, Count and First from
                                // re-running the query.
                                foundClusters = foundClusters.ToList();
                                if (foundClusters.Any())
                                {
                                    if (foundClusters.Count() > 1)
                                    {
                                        multipleHostsBool = true;
                                    }

                                    // The first cluster's Id goes on every new host; with several
                                    // clusters this assignment still happens, but the insert below
                                    // is skipped.
                                    string id = foundClusters.First().ID;
                                    foreach (var host in hostsToInsert)
                                    {
                                        host.ClusterId = id;
                                    }
                                }

                                // No existing cluster means the insert must also create
                                // hostClusterToInsert.
                                insertCluster = !foundClusters.Any();
                            }
                        }
                        else
                        {
                            localHostbool = false;
                        }

                        // Insert only when the cluster lookup succeeded or was not needed, and it
                        // found at most one cluster.
                        if (!localHostbool && !multipleHostsBool)
                        {
                            serviceReturnInsert = agentService.ConfigCreateHosts(string.Empty, hostsToInsert,
                                isStandAlone, insertCluster, out insertedHosts, hostClusterToInsert);
                            if (serviceReturnInsert.ReturnResult == ServiceReturnResult.Success)
                            {
                                foreach (var hostDei in insertedHosts)
                                {
                                    var hostBase = HostMapper.MapHost(hostDei);
                                    // Each inserted host gets a trial key; the key and the call's
                                    // result are discarded, so a key failure does not change the
                                    // response.
                                    agentService.GenerateAndAssignTrialKey(hostBase, out LicenseDetails _);
                                }

                                licenseBool = false;
                            }
                        }

                        // Runs whether or not the insert happened, inside its own try so a licence
                        // exception is traced and does not turn the request into 052.
                        try
                        {
                            var serviceRet = agentService.HandleSubscriptionLicense(true);
                            if (serviceRet.ReturnResult != ServiceReturnResult.Success)
                            {
                                Tracer.Info("Handle SPLA License forced Failed.", this);
                            }
                        }
                        catch (Exception ex)
                        {
                            Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                        }

                        List<HostBase> hostBases;
                        // pushNotifications holds host names; they are resolved to HostBase
                        // records and passed to NotifyHostPushed even when the insert was skipped.
                        using (var uow = config.GetConfigUow(true))
                        {
                            hostBases = uow.Hosts.GetBaseByNames(pushNotifications).ToList();

                        }
                        agentService.NotifyHostPushed(string.Empty, hostBases);
                    }
                    else
                    {
                        // Every brief already exists; the other flags are cleared so only 048
                        // applies.
                        foundClustersBool = true;
                        localHostbool = false;
                        multipleHostsBool = false;
                        licenseBool = false;
                    }
                }

                if (foundClustersBool)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_048), ServiceReturnResult.Error,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning);
                }
                if (localHostbool)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_049), serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null);
                }

                if (multipleHostsBool)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_050), serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null);
                }

                if (licenseBool)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_051), serviceReturnInsert.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null);
                }

                return MapSuccess(JsonConvert.SerializeObject(insertedHosts.Select(x => x.Id).ToList()));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_052), ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null);
            }
        }

        /// <summary>
        /// Builds the cluster record and the standalone flag from the briefs. The record gets the
        /// first brief's cluster name (or null) and type Unknown; connection details are copied
        /// only when the first brief has a Cluster, is Vmware or Proxmox, and at least one brief
        /// IsManaged. Examples: one Hyperv brief gives isStandAlone true; one managed Vmware brief
        /// gives false; two briefs of any type give false.
        /// </summary>
        private HostClusterDei CreateHostCluster(ref List<HostBrief> hostBriefs, out bool isStandAlone)
        {
            isStandAlone = false;

            var fistHost = hostBriefs.First();

            var hostClusterToInsert = new HostClusterDei
            {
                ClusterName = fistHost.Cluster?.ClusterName,
                ClusterType = ClusterType.Unknown
            };
            if (fistHost.Cluster != null)
            {
                if ((fistHost.HostType == (int)HostType.Vmware || fistHost.HostType == (int)HostType.Proxmox) && hostBriefs.Any(brief => brief.IsManaged))
                {
                    // it is a cluster
                    hostClusterToInsert.Id = fistHost.Cluster.Id;
                    hostClusterToInsert.ClusterAddress = fistHost.Cluster.ClusterAddress;
                    hostClusterToInsert.ClusterPorts = fistHost.Cluster.ClusterPorts;
                    // The cluster type becomes the ClusterType member whose number equals the
                    // host's HostType value.
                    hostClusterToInsert.ClusterType = (ClusterType)fistHost.HostType;
                    hostClusterToInsert.CredentialsId = fistHost.Cluster.CredentialsId;
                    hostClusterToInsert.Domain = fistHost.Cluster.Domain;
                    hostClusterToInsert.Username = fistHost.Cluster.Username;
                    hostClusterToInsert.Password = fistHost.Cluster.Password;
                    hostClusterToInsert.SsoAddress = fistHost.Cluster.SsoAddress;
                }
            }

            // Lists of two or more briefs leave isStandAlone false whatever their types.
            if (hostBriefs.Count == 1)
            {
                isStandAlone = true;

                if (fistHost.HostType == (int)HostType.Vmware || fistHost.HostType == (int)HostType.Proxmox)
                {
                    if (hostBriefs?.Any(host => host.IsManaged) == true)
                    {
                        isStandAlone = false;
                    }
                }
            }

            return hostClusterToInsert;
        }

        /// <summary>
        /// Adds one host to an existing cluster and returns its Id in a one-element list. A stored
        /// host with the same name is reused when it is already in that cluster or was flagged
        /// Removed: it is revived, moved to the cluster and updated. A stored host in a different
        /// cluster is a conflict. An unknown name is created through ConfigCreateHosts as
        /// non-standalone and without creating a cluster. New or revived hosts get a trial key.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("AddHostToCluster")]
        public IHttpActionResult AddHostToCluster([FromBody]HostBrief hostBrief)
        {
            try
            {
                ServiceReturn serviceReturn = new ServiceReturn();
                ServiceReturn saveResult = new ServiceReturn();

                bool localHostbool = false;
                bool licenseBool = false;
                string newHostID = string.Empty;

                Tracer.Info("AddHostToCluster", this);

                serviceReturn = agentService.ConfigHostExists(string.Empty, new List<string>() { hostBrief.HostName }, out Dictionary<int, Host> hostsReturn);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    if (hostsReturn.Any())
                    {
                        // Only one name is queried, so the first entry is that host.
                        var existingHost = hostsReturn.First().Value;
                        // Example: stored ClusterId c1 and brief ClusterId c1 reuse the host;
                        // stored c2 and not Removed set the conflict flag. This branch is how a
                        // host flagged by FlagStaleHost comes back.
                        if (existingHost.ClusterId == hostBrief.ClusterId || existingHost.Removed)
                        {
                            // The stored host goes Host to HostBrief to HostDei, so the update
                            // carries the stored fields with only Removed and ClusterId changed.
                            var existingHostBrief = HostMapper.Map(existingHost, null);

                            existingHostBrief.Removed = false;
                            existingHostBrief.ClusterId = hostBrief.ClusterId;

                            newHostID = existingHostBrief.Id;

                            saveResult = agentService.ConfigUpdateHosts(string.Empty, new List<HostDei>() { HostMapper.Map(existingHostBrief, null) }, out licenseBool);


                            // The trial key is assigned whether or not the update succeeded.
                            agentService.GenerateAndAssignTrialKey(HostMapper.MapHost(existingHostBrief), out _);
                        }
                        else
                        {
                            localHostbool = true;
                        }
                    }
                    else
                    {
                        // The two false arguments mean not standalone and no cluster to create; no
                        // cluster record is passed.
                        saveResult = agentService.ConfigCreateHosts(string.Empty, new List<HostDei>() { HostMapper.Map(hostBrief, null) }, false, false, out var insertedHosts);
                        // The result is reused as a list if it already is one, so it is enumerated
                        // once.
                        var hostDeis = insertedHosts as IList<HostDei> ?? insertedHosts.ToList();
                        // For a new host, licenseBool means at least one host came back from the
                        // insert; false leads to 349 below.
                        licenseBool = hostDeis.Any();

                        if (licenseBool)
                        {
                            newHostID = hostDeis.First().Id;
                        }

                        if (saveResult.ReturnResult == ServiceReturnResult.Success)
                        {
                            foreach (var hostDei in hostDeis)
                            {
                                var hostBase = HostMapper.MapHost(hostDei);
                                agentService.GenerateAndAssignTrialKey(hostBase, out LicenseDetails _);
                            }
                        }
                    }
                }


                if (localHostbool)
                {
                    // The conflict code depends on the host type: 050 for Hyperv, 348 for the
                    // rest.
                    return MapFail(
                        hostBrief.HostType == (int)HostType.Hyperv
                            ? nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_050)
                            : nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_348), ServiceReturnResult.Error,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null);
                }

                // 349 covers a failed existence check, a failed save, or licenseBool false, which
                // comes from ConfigUpdateHosts for a reused host and from an empty insert result
                // for a new one.
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success || saveResult.ReturnResult != ServiceReturnResult.Success || !licenseBool)
                {

                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_349), ServiceReturnResult.Error,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null);
                }
                return MapSuccess(JsonConvert.SerializeObject(new List<string> { newHostID }));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_347), ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null);
            }
        }

        /// <summary>
        /// Deletes the hosts in hostIds and clears their per-host state. Several Ids go to
        /// ConfigDeleteHosts together with clusterIds; a single Id goes to ConfigDeleteHost and
        /// clusterIds is read but not passed. On success each Id has its discovery marked finished,
        /// its HostDiscrepancies entry removed and FlrConnectedToHostId cleared if it pointed at
        /// that host.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("DeleteHost")]
        public IHttpActionResult DeleteHost([FromBody]JObject merged)
        {
            try
            {
                var hostIds = merged["hostIds"].ToObject<List<string>>();
                var clusterIds = merged["clusterIds"].ToObject<List<string>>();

                ServiceReturn serviceReturn = null;
                bool returnBool = false;
                if (hostIds.Any())
                {
                    serviceReturn = hostIds.Count > 1
                        ? agentService.ConfigDeleteHosts(string.Empty, hostIds, clusterIds, out returnBool)
                        : agentService.ConfigDeleteHost(string.Empty, hostIds.First(), out returnBool);

                    if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                    {
                        foreach (var hostId in hostIds)
                        {
                            hostIssue.DiscoveryFinished(new List<string> { hostId });
                            // Removal happens under a lock on the HostDiscrepancies object itself,
                            // so other code touching that collection must lock the same object.
                            lock (sessionProvider.HostDiscrepancies)
                            {
                                sessionProvider.HostDiscrepancies.Remove(hostId);
                            }

                            // Only a pointer naming this deleted host is cleared; a pointer to
                            // another host stays.
                            if (sessionProvider.FlrConnectedToHostId != null &&
                                sessionProvider.FlrConnectedToHostId == hostId)
                            {
                                sessionProvider.FlrConnectedToHostId = null;
                            }
                        }
                        // The payload is the service's bool as text, True or False.
                        return MapSuccess(returnBool.ToString());
                    }
                }
                // Reached when the delete call does not return Success.
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_053), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_054), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Soft-deletes a host: it reads the stored details, sets Removed on a HostDei built from
        /// them and writes it back, then clears the same per-host state as DeleteHost.
        /// AddHostToCluster can later revive a host flagged this way.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("FlagStaleHost/{hostId}")]
        public IHttpActionResult FlagStaleHost(string hostId)
        {
            try
            {
                ServiceReturn serviceReturnUpdate = null;
                bool returnBool = false;
                var serviceReturnGet = agentService.ConfigGetHostDetailsOnly(hostId, out var hostReturn);
                if (serviceReturnGet.ReturnResult == ServiceReturnResult.Success)
                {
                    // Host to HostBrief to HostDei builds a full record, so the update carries the
                    // stored fields with Removed set.
                    var hostDEI =
                        HostMapper.Map(HostMapper.Map(hostReturn, null), null);
                    hostDEI.Removed = true;
                    serviceReturnUpdate = agentService.ConfigUpdateHosts(string.Empty, new List<HostDei> { hostDEI },
                        out returnBool);
                }

                // Both the read and the update must succeed before the per-host state is cleared.
                if (serviceReturnGet.ReturnResult == ServiceReturnResult.Success &&
                    serviceReturnUpdate.ReturnResult == ServiceReturnResult.Success)
                {
                    hostIssue.DiscoveryFinished(new List<string> { hostId });
                    lock (sessionProvider.HostDiscrepancies)
                    {
                        sessionProvider.HostDiscrepancies.Remove(hostId);
                    }

                    if (sessionProvider.FlrConnectedToHostId != null &&
                        sessionProvider.FlrConnectedToHostId == hostId)
                    {
                        sessionProvider.FlrConnectedToHostId = null;
                    }

                    return MapSuccess(returnBool.ToString());
                }
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_401), serviceReturnUpdate.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_402), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Saves edits to a host. When the brief uses a management server connection, the cluster
        /// record is updated with the brief's ports and credentials and the host record is left
        /// unchanged. Otherwise the host record is updated; a Proxmox host with no
        /// ManagedByBackupAgentId is then bound to the local backup agent for its operating system
        /// type, and the hosts named in pushNotifications are notified.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("UpdateHost")]
        public IHttpActionResult UpdateHost([FromBody]JObject merged)
        {
            try
            {
                var hostBrief = merged["hostBrief"].ToObject<HostBrief>();
                var pushNotifications = merged["pushNotifications"].ToObject<List<string>>();
                ServiceReturn serviceReturn = null;
                bool returnBool = false;

                if (hostBrief.UseManagementServerConnection)
                {
                    if (agentService.ConfigGetCluster(string.Empty, hostBrief.ClusterId, out var managementDetails, false).ReturnResult ==
                        ServiceReturnResult.Success && managementDetails != null)
                    {
                        var hostClusterDei = HostMapper.MapCluster(managementDetails);
                        // The brief's HostPorts become the cluster's ClusterPorts; the cluster's
                        // address and name come from the stored record.
                        hostClusterDei.ClusterPorts = hostBrief.HostPorts;
                        hostClusterDei.Domain = hostBrief.Domain;
                        hostClusterDei.Username = hostBrief.Username;
                        hostClusterDei.Password = hostBrief.Password;
                        hostClusterDei.SsoAddress = hostBrief.SsoAddress;

                        // In this branch serviceReturn and returnBool come from the cluster
                        // update, and pushNotifications is not used.
                        serviceReturn = agentService.ConfigUpdateCluster(string.Empty, hostClusterDei,
                            out returnBool);
                    }
                }
                else
                {
                    var hostDEI = HostMapper.Map(hostBrief, null);

                    serviceReturn = agentService.ConfigUpdateHosts(string.Empty, new List<HostDei> { hostDEI }, out returnBool);

                    if (hostDEI.HostType == HostType.Proxmox)
                    {
                        // Unlike the read paths, this unit of work is opened without true and is
                        // written through SaveChanges.
                        using (var configuow = config.GetConfigUow())
                        {
                            if (string.IsNullOrEmpty(hostDEI.ManagedByBackupAgentId))
                            {
                                //Host is being updated from the settings screen -- make sure it is setup to use the local Agent
                                var os = configuow.Hosts.GetHostOperatingSystemType(hostDEI.Id);


                                // Takes the first backup agent for the host's operating system
                                // type that IsLocalHost; if there is none the host stays unbound.
                                var localBackupAgent = configuow.BackupAgents.GetByHostOperatingSystemType(os).FirstOrDefault(x => x.IsLocalHost());

                                if (localBackupAgent != null)
                                {
                                    configuow.Hosts.SetManagedByBackupAgentId(hostDEI.Id, localBackupAgent.Id);
                                    // The in-memory hostDEI mirrors the stored assignment.
                                    hostDEI.ManagedByBackupAgentId = localBackupAgent.Id;
                                    // SaveChanges commits the assignment made through this unit of
                                    // work.
                                    configuow.SaveChanges();
                                }
                            }
                        }
                    }

                    List<HostBase> hostBases;
                    using (var uow = config.GetConfigUow(true))
                    {
                        hostBases = uow.Hosts.GetBaseByNames(pushNotifications).ToList();

                    }
                    // Notification runs after the update whether or not it succeeded; the result
                    // is checked afterwards.
                    agentService.NotifyHostPushed(string.Empty, hostBases);
                }

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_055), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }
                return MapSuccess(returnBool.ToString());
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_056), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Writes a changed host address through ConfigUpdateHostAddress, notifies the hosts named
        /// in pushNotifications, then reports the update result. The notification is sent before
        /// the result is checked, so it happens on failure too.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("UpdateHostAddress")]
        public IHttpActionResult UpdateHostAddress([FromBody]JObject merged)
        {
            try
            {
                var hostBrief = merged["hostBrief"].ToObject<HostBrief>();
                var pushNotifications = merged["pushNotifications"].ToObject<List<string>>();
                ServiceReturn serviceReturn = null;
                bool returnBool = false;

                var hostDEI = HostMapper.Map(hostBrief, null);

                serviceReturn = agentService.ConfigUpdateHostAddress(string.Empty, hostDEI, out returnBool);

                List<HostBase> hostBases;
                using (var uow = config.GetConfigUow(true))
                {
                    hostBases = uow.Hosts.GetBaseByNames(pushNotifications).ToList();

                }
                agentService.NotifyHostPushed(string.Empty, hostBases);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_055), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }
                return MapSuccess(returnBool.ToString());
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_056), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Renames a host: the stored record is read, its HostLabel replaced, and the whole record
        /// written back through ConfigUpdateHosts. A failed read and a failed update both return
        /// 055, each with its own service result code.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("UpdateHostLabel")]
        public IHttpActionResult UpdateHostLabel([FromBody]JObject merged)
        {
            try
            {
                var hostId = merged["hostId"].Value<string>();
                var newLabel = merged["newLabel"].Value<string>();

                ServiceReturn serviceReturn = null;
                bool returnBool = false;

                var serviceReturnOne = agentService.ConfigGetHostDetailsOnly(hostId, out Host host);
                if (serviceReturnOne.ReturnResult == ServiceReturnResult.Success)
                {
                    var hostBrief = HostMapper.Map(host, null);
                    hostBrief.HostLabel = newLabel;
                    serviceReturn = agentService.ConfigUpdateHosts(string.Empty,
                        new List<HostDei>() { HostMapper.Map(hostBrief, null) },
                        out returnBool);
                }
                else
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_055), serviceReturnOne.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_055), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }
                return MapSuccess(returnBool.ToString());
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_056), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Finds virtual machines on the given hosts that are not configured yet and inserts them,
        /// returning the event messages, keyed by string, as JSON. The hosts are flagged as
        /// discovering for the duration of the call; a failed discovery is warning 057, which still
        /// carries the messages.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("DiscoverUnconfiguredVirtualMachines/{isManuallyTriggered}")]
        public IHttpActionResult DiscoverUnconfiguredVirtualMachines([FromBody]List<string> hostIds, [FromUri]bool isManuallyTriggered)
        {
            try
            {
                SortedList<string, Contracts.Data.Messages.ErrorMessage> eventMessages = new SortedList<string, Contracts.Data.Messages.ErrorMessage>();
                ServiceReturn serviceReturn = new ServiceReturn();

                Tracer.Info("Discover Called " + string.Join(",", hostIds), this);

                // The in-progress flag is set before and cleared after the call; the catch clears
                // it as well, so an exception does not leave the hosts marked as discovering.
                hostIssue.DiscoveryInProgress(hostIds, true);

                serviceReturn = agentService.DiscoverAndInsertVirtualMachines(hostIds, out eventMessages, true, isManuallyTriggered);

                hostIssue.DiscoveryInProgress(hostIds, false);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_057), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(eventMessages));
                }

                return MapSuccess(JsonConvert.SerializeObject(eventMessages));

            }
            catch (Exception ex)
            {

                hostIssue.DiscoveryInProgress(hostIds, false);
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_058), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Refreshes issue flags and returns nothing; its effect is on IHostIssue and the session.
        /// It loads UpdateNotificationSeen into the session, then for each host from
        /// GetLicenseDetailsForHosts decides whether InvalidLicenseKey is raised or broadcast as
        /// clear, and finally runs HandleHostConnectivityIssues with Vmware and Proxmox testing
        /// enabled. Virtual machines and subscription licences are loaded the first time a host
        /// lacks licence details. An exception ends the pass and is traced.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("GetHostStatuses")]
        public void GetHostStatuses()
        {
            try
            {
                // used later on to check the vm are in ab job and hosts are connectable
                IEnumerable<VirtualMachineBase> vms = null;
                // subscriptionLicences stays null if GetLicenses throws or returns null, which
                // later skips the per-VM checks.
                List<LicenseDetails> subscriptionLicences = null;
                ServiceReturn serviceVmReturn = null;

                var hostsAndLicenseDetailTuples = agentService.GetLicenseDetailsForHosts(true);

                bool _updateNotificationSeen;

                // The service result is ignored; whatever the out parameter holds is assigned to
                // the session.
                agentService.ConfigGetGlobalState("UpdateNotificationSeen", out _updateNotificationSeen);

                sessionProvider.UpdateNotificationSeen = _updateNotificationSeen;
                //loop each host indicating if the host is in a valid tier for its license state
                if (hostsAndLicenseDetailTuples == null)
                {
                    return;
                }

                foreach (var results in hostsAndLicenseDetailTuples)
                {
                    bool setLicenseIssues = true;
                    // UnknownError is treated here as no failure: any other reason raises
                    // InvalidLicenseKey straight away.
                    if (results.failureReason != CannotUseLicenseKeyReason.UnknownError)
                    {
                        //Invalid license for use with host.  Mark the host as having an issue.
                        setLicenseIssues = false;
                        hostIssue.Handle(results.host, HostIssueType.InvalidLicenseKey, HostIssueFlag.None);
                    }
                    else if (results.licenseDetails is null)
                    {
                        // Later hosts reuse the loaded lists as long as the virtual machine read
                        // produced a non-null list.
                        if (serviceVmReturn is null || vms is null)
                        {
                            serviceVmReturn = agentService.ConfigGetVirtualMachines(string.Empty, out vms);

                            try
                            {
                                var failovers = agentService.GetLicenses(false);
                                if (failovers != null)
                                {
                                    subscriptionLicences = failovers.Where(x => x.Type == LicenseType.Subscription)
                                        .ToList();
                                }
                            }
                            catch (Exception ex)
                            {
                                Tracer.Info("License issue ignoring", ex, this);
                            }
                        }

                        // If either load failed, no decision is made for this host and
                        // setLicenseIssues stays true, so the issue is broadcast as clear below.
                        if (serviceVmReturn.ReturnResult == ServiceReturnResult.Success && vms != null &&
                            subscriptionLicences != null)
                        {
                            //No valid license for backup job.  Determine reason and mark host state as have an issue.
                            //Is the host envolved in a backup job?
                            var vmLicenses = vms.Where(x => x.HostId.Equals(results.host.ID, StringComparison.OrdinalIgnoreCase))
                                .Where(y => !String.IsNullOrEmpty(y.LicenseId)).Select(z => z.LicenseId).Distinct();
                            //Is the License ID of the vms accounted for?
                            if (!vmLicenses.Any())
                            {
                                // No virtual machine on this host has a LicenseId, so the host is
                                // flagged.
                                setLicenseIssues = false;
                                hostIssue.Handle(results.host, HostIssueType.InvalidLicenseKey, HostIssueFlag.None);
                            }
                            else if (vmLicenses.Select(licenseId =>
                                    subscriptionLicences.Single(license =>
                                        license.LicenseId.Equals(licenseId, StringComparison.OrdinalIgnoreCase)))
                                .Any(x => x.SubscriptionStatus == SubscriptionStatus.Expired
                                            || x.SubscriptionStatus == SubscriptionStatus.SubscriptionCanceled
                                            || x.SubscriptionStatus == SubscriptionStatus.ForceExpire
                                            || x.RefreshKeyExpiryDate < DateTime.UtcNow.Date))
                            {
                                //Key has expired. Mark host with key expired issue.
                                setLicenseIssues = false;
                                // Single requires exactly one subscription licence per VM licence
                                // id; a missing or repeated id throws and the outer catch ends the
                                // pass for the remaining hosts. A licence counts as lapsed when
                                // its status is Expired, SubscriptionCanceled or ForceExpire, or
                                // its RefreshKeyExpiryDate is before today's UTC date. Example: a
                                // refresh expiry of yesterday flags the host whatever its status.
                                hostIssue.Handle(results.host, HostIssueType.InvalidLicenseKey, HostIssueFlag.None);
                            }
                        }
                    }
                    else if (results.licenseDetails.Edition == LicenseKeyEdition.Trial && LicenseMapper.Map(results.licenseDetails, results.failureReason).TrialDaysLeft <= 0)
                    {
                        //The trial license has expired.
                        setLicenseIssues = false;
                        // Trial editions are judged by TrialDaysLeft from LicenseMapper; zero or
                        // fewer days flags the host.
                        hostIssue.Handle(results.host, HostIssueType.InvalidLicenseKey, HostIssueFlag.None);
                    }

                    // Reached when none of the branches above flagged the host, including a
                    // licence lookup that could not be completed.
                    if (setLicenseIssues)
                    {
                        //clear license issues
                        hostIssue.Handle(results.host, HostIssueType.InvalidLicenseKey, HostIssueFlag.AlwaysBroadcast);
                    }

                    // Passing true makes Vmware and Proxmox hosts go through a live connection
                    // test in addition to Hyperv.
                    HandleHostConnectivityIssues(results.host, agentService, hostIssue, out _, true);
                }

            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
            }
        }


        /// <summary>
        /// Wraps TestMachineConnectionStatusBase and returns the updated brief as JSON. If the
        /// probe throws, the discovery flag it set is cleared here before 061 is returned.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("TestMachineConnectionStatus")]
        public IHttpActionResult TestMachineConnectionStatus([FromBody]HostBrief hostBrief)
        {
            try
            {
                var testMachineConnectionResult = TestMachineConnectionStatusBase(hostBrief);

                return MapSuccess(JsonConvert.SerializeObject(testMachineConnectionResult));

            }
            catch (Exception ex)
            {

                hostIssue.DiscoveryInProgress(new List<string> { hostBrief.Id }, false);
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_061), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Probes one host and writes the outcome into the brief it received, which it returns.
        /// When the connection test reports a reason, fixed flags are set and it returns without
        /// authenticating: Unknown and SoftwareNotStarted mean not connected; Banned means
        /// connected but not authenticated; FailedAuthentication and Unused mean connected and
        /// Authenticated. Otherwise it authenticates, fills a missing operating system type and
        /// IsAzureStackHci, and marks the connection successful. DiscoveryInProgress is set at the
        /// start and cleared on both return paths.
        /// </summary>
        private HostBrief TestMachineConnectionStatusBase(HostBrief hostBrief)
        {
            hostIssue.DiscoveryInProgress(new List<string> { hostBrief.Id }, true);

            var isLocalHost = Base.Utilities.Networking.NetworkingUtilities.IsLocalIpAddress(hostBrief.HostAddress);
            if (isLocalHost)
            {
                // A HostAddress accepted by IsLocalIpAddress gets HypervisorAddress LOCALHOST
                // before the brief is mapped for the test.
                hostBrief.HypervisorAddress = "LOCALHOST";
            }
            HostConnectionResponse hostConnectionResponse = new HostConnectionResponse();
            // Only the response's failure reason is used; the ServiceReturn of this call is not
            // checked.
            agentService.TestMachineConnectionStatus(HostMapper.MapHost(hostBrief), out hostConnectionResponse);
            if (hostConnectionResponse.FailedHostConnectionReason != FailedHostConnectionReason.None)
            {
                // Reasons not listed here leave the brief's fields as received but still return
                // early.
                switch (hostConnectionResponse.FailedHostConnectionReason)
                {
                    case FailedHostConnectionReason.Unknown:
                    case FailedHostConnectionReason.SoftwareNotStarted:
                        hostBrief.ConnectionSuccess = false;
                        // These store the UiExceptions member's value, whereas MapFail calls
                        // elsewhere receive the member's name through nameof.
                        hostBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_290;
                        hostBrief.ShowInstall = false;
                        hostBrief.ShowUpdate = false;
                        hostBrief.Authenticated = false;
                        break;
                    case FailedHostConnectionReason.Banned:
                        hostBrief.ConnectionSuccess = true;
                        hostBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_064;
                        hostBrief.ShowInstall = false;
                        hostBrief.ShowUpdate = false;
                        hostBrief.Authenticated = false;
                        break;
                    case FailedHostConnectionReason.FailedAuthentication:
                        hostBrief.ConnectionSuccess = true;
                        hostBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_292;
                        hostBrief.ShowInstall = false;
                        // Example: FailedAuthentication on a remote host sets ShowUpdate true; on
                        // a local address it stays false.
                        hostBrief.ShowUpdate = !isLocalHost;
                        hostBrief.Authenticated = true;
                        break;
                    case FailedHostConnectionReason.Unused:
                        hostBrief.ConnectionSuccess = true;
                        hostBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_290;
                        hostBrief.ShowInstall = !isLocalHost;

                        hostBrief.ShowUpdate = false;
                        hostBrief.Authenticated = true;
                        break;
                }
                hostIssue.DiscoveryInProgress(new List<string> { hostBrief.Id }, false);
                return hostBrief;
            }
            ServiceReturn serviceReturn;
            string authenticationToken = string.Empty;
            //External Agent authentication or using Hyper-V - locally or remote 
            if (string.IsNullOrWhiteSpace(hostBrief.ManagedByBackupAgentId)
                || (!string.IsNullOrWhiteSpace(hostBrief.Username)
                    && !string.IsNullOrWhiteSpace(hostBrief.Password)))
            {
                // Example: ManagedByBackupAgentId set with both Username and Password filled takes
                // this path; the same agent Id with an empty Password takes the delegated path
                // below.
                serviceReturn = agentService.Authenticate(HostMapper.MapHost(hostBrief), out authenticationToken);
            }
            else
                //Local Agent authentication using delegated BUA
            {
                // The delegated path keeps the token the caller already holds and only checks that
                // the backup agent answers.
                authenticationToken = hostBrief.AuthenticationToken;
                serviceReturn = agentService.TestBackupAgentConnection(hostBrief.ManagedByBackupAgentId);
            }

            // 0 is taken as not yet known; for a stored host the type is read from config, and a
            // failed read leaves 0.
            if (hostBrief.HostOperatingSystemType == 0 && !string.IsNullOrEmpty(hostBrief.Id))
            {
                var returnService = agentService.GetHostOperatingSystemType(string.Empty, hostBrief.Id);

                if (returnService.ReturnResult == ServiceReturnResult.Success)
                {
                    hostBrief.HostOperatingSystemType = (int)returnService.ReturnData;
                }
            }

            hostBrief.IsAzureStackHci = agentService.IsAzureStackHci(HostMapper.MapHost(hostBrief));

            // Authenticated is only ever set to true here; a failed authentication leaves the
            // value the caller sent, while ConnectionSuccess is true either way.
            if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
            {
                hostBrief.Authenticated = true;
                hostBrief.AuthenticationToken = authenticationToken;
            }
            hostBrief.ConnectionSuccess = true;
            hostBrief.ConnectionFailedReason = string.Empty;
            hostBrief.ShowInstall = false;
            hostBrief.ShowUpdate = false;
            hostIssue.DiscoveryInProgress(new List<string> { hostBrief.Id }, false);
            return hostBrief;
        }

        /// <summary>
        /// Checks that a machine answers at HostAddress with the given credentials and returns its
        /// machine name. With checkExistence, it also fails when the agent is already installed
        /// there (062) or, if not installed, when another stored host has that machine name (069).
        /// For a Hyperv brief whose operating system type is still 0, an IsWindows10 result of true
        /// returns 457. A reported connection failure reason becomes its own error code.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("TestHostOnline/{checkExistence}")]
        public IHttpActionResult TestHostOnline([FromBody]HostBrief hostBrief, bool checkExistence)
        {
            try
            {
                ServiceReturn serviceReturn = null;
                HostConnectionResponse hostConnectionResponse = new HostConnectionResponse();
                ServiceReturn serviceReturnExist = new ServiceReturn();
                Dictionary<int, Host> hostsReturn = new Dictionary<int, Host>();
                bool agentIsInstalled = false;
                bool win10Agent = false;

                serviceReturn = agentService.TestConnectionToMachine(hostBrief.HostAddress, hostBrief.Username,
                    hostBrief.Password, hostBrief.Domain, out hostConnectionResponse);

                // The single & evaluates both operands; with plain bools the result matches &&.
                if (serviceReturn.ReturnResult == ServiceReturnResult.Success & checkExistence)
                {
                    // serviceReturn is replaced by the IsAgentInstalled result, so the checks
                    // below see that call's outcome, not the connection test's.
                    serviceReturn = agentService.IsAgentInstalled(string.Empty, hostBrief.HostAddress,
                        hostBrief.Username, hostBrief.Password,
                        hostBrief.Domain, out agentIsInstalled);

                    if (serviceReturn.ReturnResult == ServiceReturnResult.Success && !agentIsInstalled)
                    {
                        //Only check the config if the local agent is NOT installed
                        serviceReturnExist = agentService.ConfigHostExists(string.Empty,
                            new List<string>() { hostConnectionResponse.MachineName }, out hostsReturn);
                    }
                }

                if (hostBrief.HostOperatingSystemType == 0 && hostBrief.HostType == (int)HostType.Hyperv)
                {
                    // Domain, a backslash and Username are joined into one string; an empty Domain
                    // still leaves the backslash in front.
                    var win10 = agentService.IsWindows10((HostType)hostBrief.HostType, hostBrief.HostAddress,
                        hostBrief.Domain + "\\" + hostBrief.Username, hostBrief.Password);

                    // An Error result is read as false; any other result casts ReturnData to bool.
                    if (win10.ReturnResult == ServiceReturnResult.Error)
                    {
                        win10Agent = false;
                    }
                    else
                    {
                        win10Agent = (bool)win10.ReturnData;
                    }
                }

                // The checks run in a fixed order: installed agent, IncompatibleVersion,
                // IsWindows10, then the success path.
                if (agentIsInstalled)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_062), serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                if (serviceReturn.ReturnResult == ServiceReturnResult.IncompatibleVersion)
                {
                    var errorData = new Contracts.Dto.ErrorDataBrief
                    {
                        Context = "IP_ADDRESS",
                        ErrorData = hostConnectionResponse.MachineName
                    };
                    // The error data carries the machine name under the IP_ADDRESS context.
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_456), serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                        JsonConvert.SerializeObject(errorData));
                }

                if (win10Agent)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_457), ServiceReturnResult.Error,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    // Passes when existence was not requested, or the check succeeded and found
                    // nothing or only this brief's own Id. Example: editing stored host h1 and
                    // finding only h1 passes; finding h2 falls through to 069.
                    if (!checkExistence ||
                        serviceReturnExist.ReturnResult == ServiceReturnResult.Success &&
                        (hostsReturn.Count == 0 || hostsReturn.Values.All(x => x.ID == hostBrief.Id)))
                    {
                        if (hostConnectionResponse.FailedHostConnectionReason != FailedHostConnectionReason.None)
                        {
                            string errorCode = "";
                            switch (hostConnectionResponse.FailedHostConnectionReason)
                            {
                                case FailedHostConnectionReason.SoftwareNotStarted:
                                    errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_063);
                                    break;
                                case FailedHostConnectionReason.Banned:
                                    errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_064);
                                    break;
                                case FailedHostConnectionReason.FailedAuthentication:
                                    errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_065);
                                    break;
                                case FailedHostConnectionReason.Unused:
                                    errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_066);
                                    break;
                                case FailedHostConnectionReason.Unknown:
                                    errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_067);
                                    break;
                            }
                            return MapFail(errorCode, serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                        }
                        // On success the payload is the machine name as plain text.
                        return MapSuccess(hostConnectionResponse.MachineName);
                    }
                }

                // The payload lists the matched dictionary keys.
                if (checkExistence && serviceReturnExist.ReturnResult == ServiceReturnResult.Success && hostsReturn.Count != 0)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_069), serviceReturnExist.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(hostsReturn.Keys.ToList()));
                }
                // Fallback for any other outcome, carrying the latest service result code.
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_070), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_071), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Tests reachability of a host and, if configured, its management server, returning the
        /// management server address on success. Which connections count depends on the brief:
        /// without a management server connection the host IP must connect; with one for an
        /// unmanaged host only the server must connect; for a managed host both must. A false
        /// outcome maps the failure reason to an error code plus flags naming the part that failed.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("TestHostConnection")]
        public IHttpActionResult TestHostConnection([FromBody] HostBrief hostBrief)
        {
            try
            {
                var hostFinal = HostMapper.MapHost(hostBrief);
                // Read from the brief before hostFinal may be replaced, so the request's choice
                // holds either way.
                bool skipFullValidation = hostBrief.SkipFullValidation;

                // A stored host sent without a password is tested with its stored record, so
                // stored credentials are used; the brief's own fields still decide the connections
                // tested and the success rule.
                if (!string.IsNullOrWhiteSpace(hostBrief.Id) && string.IsNullOrWhiteSpace(hostBrief.Password))
                {
                    using (var configUow = config.GetConfigUow(true))
                    {
                        hostFinal = configUow.Hosts.GetBase(hostBrief.Id);
                    }
                }

                var connectionsToTest = ConnectionsToTest.None;
                if (hostBrief.UseManagementServerConnection)
                {
                    // Example: a management server connection with IsManaged true tests
                    // ManagementServer, with IsManaged false tests HypervisorOnly; without a
                    // management server connection None is passed.
                    connectionsToTest = hostBrief.IsManaged ? ConnectionsToTest.ManagementServer : ConnectionsToTest.HypervisorOnly;
                }

                // The preset Unknown never survives, since the call in the next statement must
                // assign its out parameter and that value is converted right after.
                FailedHostConnectionReason failedHostConnectionReason = FailedHostConnectionReason.Unknown;

                var serviceReturn = agentService.TestHostConnection(hostFinal,
                    connectionsToTest, out bool isManagementServerConnected, out bool isHostIpConnected,
                    out var testedReason, out string managementServerAddress, skipFullValidation); failedHostConnectionReason = testedReason.ToContract();

                bool success;

                if (!hostBrief.UseManagementServerConnection)
                {
                    success = isHostIpConnected;
                }
                else if (hostBrief.UseManagementServerConnection && !hostBrief.IsManaged)
                {
                    success = isManagementServerConnected;
                }
                else
                {
                    // Example: host IP connected but management server not gives false for a
                    // managed host.
                    success = isHostIpConnected & isManagementServerConnected;
                }

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    if (!success)
                    {
                        var errorCode = string.Empty;
                        bool showMgmtIndex = false;
                        bool showHostIpIndex = false;
                        bool showDataStore = false;

                        switch (failedHostConnectionReason)
                        {
                            case FailedHostConnectionReason.SoftwareNotStarted:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_063);
                                break;
                            case FailedHostConnectionReason.Banned:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_064);
                                break;
                            case FailedHostConnectionReason.FailedAuthentication:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_065);
                                showHostIpIndex = true;
                                break;
                            case FailedHostConnectionReason.InvalidSsoCredentials:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_551);
                                break;
                            case FailedHostConnectionReason.VmwareLoginFailed:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_409);
                                break;
                            case FailedHostConnectionReason.BackupAgentDisconnected:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_BackupAgentDisconnected);
                                showMgmtIndex = true;
                                break;
                            case FailedHostConnectionReason.UnknownVmwareStatusCode:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_456);
                                break;
                            case FailedHostConnectionReason.Unused:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_066);
                                break;
                            case FailedHostConnectionReason.Unknown:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_067);
                                break;
                            // None with a false outcome means the service gave no reason for the
                            // missing connection.
                            case FailedHostConnectionReason.None:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_068);
                                break;
                            case FailedHostConnectionReason.VmwareNotStarted:
                                showDataStore = true;
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_552);
                                break;
                        }

                        // The payload is JSON with showManagementServerIndex, showHostIndex and
                        // showDataStore; they are true only for BackupAgentDisconnected,
                        // FailedAuthentication and VmwareNotStarted respectively.
                        return MapFail(errorCode, serviceReturn.ReturnResult, ErrorDisplayType.PageAlert,ErrorMessageSeverity.Error, 
                                JsonConvert.SerializeObject(new { 
                                    showManagementServerIndex = showMgmtIndex, 
                                    showHostIndex = showHostIpIndex, 
                                    showDataStore = showDataStore}));
                    }

                    return MapSuccess(managementServerAddress);
                }

                // 072 is returned when the test call itself did not succeed, whatever the
                // connection flags say.
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_072), serviceReturn.ReturnResult,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_073), ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Lists the fleecing storages of a Proxmox host as a JSON array of names. As in
        /// TestHostConnection, a stored host sent without a password is replaced by its stored
        /// record before the call.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("GetProxmoxFleecingStorages")]
        public IHttpActionResult GetProxmoxFleecingStorages([FromBody] HostBrief hostBrief)
        {
            try
            {
                var hostFinal = HostMapper.MapHost(hostBrief);

                if (!string.IsNullOrWhiteSpace(hostBrief.Id) && string.IsNullOrWhiteSpace(hostBrief.Password))
                {
                    using (var configUow = config.GetConfigUow(true))
                    {
                        hostFinal = configUow.Hosts.GetBase(hostBrief.Id);
                    }
                }

                List<string> storages = new List<string>();

                var serviceReturn = agentService.GetProxmoxFleecingStorage(hostFinal, out storages);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    return MapSuccess(JsonConvert.SerializeObject(storages));
                }

                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_072), serviceReturn.ReturnResult,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_073), ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Checks whether an unmanaged Vmware or Proxmox host reached through a management server
        /// points at a cluster that already exists. The payload is a key/value pair: 0 with empty
        /// text means no clash and is returned as success; 1 with the existing cluster's Id is
        /// returned as Info-level failure 349. Other briefs skip the check and succeed with 0.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("VerifyNewCluster")]
        public IHttpActionResult VerifyNewCluster([FromBody]HostBrief hostBrief)
        {
            try
            {
                KeyValuePair<int, string> index = new KeyValuePair<int, string>(0, string.Empty);

                if ((hostBrief.HostType == (int)HostType.Vmware || hostBrief.HostType == (int)HostType.Proxmox) && hostBrief.UseManagementServerConnection && !hostBrief.IsManaged)
                {
                    //check if there is a cluster with this already set up
                    var clusterType = (ClusterType)hostBrief.HostType;
                    var existing = agentService.ConfigGetClustersByType(clusterType);
                    // Addresses are compared with string.Equals, so a difference in case or form
                    // counts as a different cluster.
                    if (existing.Any(x => x.ClusterAddress.Equals(hostBrief.ManagementServerAddress)))
                    {
                        index = new KeyValuePair<int, string>(1, existing.First(x => x.ClusterAddress.Equals(hostBrief.ManagementServerAddress)).ID);
                        return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_349), ServiceReturnResult.Error,
                            ErrorDisplayType.PageAlert, ErrorMessageSeverity.Info, JsonConvert.SerializeObject(index));
                    }
                }

                return MapSuccess(JsonConvert.SerializeObject(index));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_350), ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Returns the management server address for a host. If the AllowManagedExsiAsStandalone
        /// override file exists, the lookup is skipped and success carries empty text. A lookup
        /// that does not succeed returns 465; an exception in the lookup is traced and the action
        /// still returns success with the address as it stood.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("GetManagementServerAddress")]
        public IHttpActionResult GetManagementServerAddress([FromBody] HostBrief hostBrief)
        {
            string managementServerAddress = string.Empty;

            bool esxiManagedAsStandalone = false;


            try
            {
                // An exception while checking the override is traced and the lookup proceeds as if
                // the override were absent.
                if (overrideProvider.GetOverrides().AllowManagedExsiAsStandalone.FileExists())
                {
                    esxiManagedAsStandalone = true;
                }
            }
            catch (Exception ex)
            {
                Common.Tracing.Tracer.Info("Failed to check for 'AllowManagedExsiAsStandalone' override", ex);
            }

            try
            {

                if (!esxiManagedAsStandalone)
                {
                    var serviceReturn = agentService.GetManagementServerAddress(HostMapper.MapHost(hostBrief), out managementServerAddress);
                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_465), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Tracing.Tracer.Info(string.Empty, ex, this);
            }

            return MapSuccess(managementServerAddress);
        }

        /// <summary>
        /// Asks whether the sub-agent on the host is up to date and returns the bool as text, True
        /// or False.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("TestSubAgentVersion")]
        public IHttpActionResult TestSubAgentVersion([FromBody] HostBrief hostBrief)
        {
            try
            {
                ServiceReturn serviceReturn = null;
                bool isSpecificVersion = false;
                serviceReturn = agentService.IsSubAgentUpToDate(HostMapper.MapHost(hostBrief), out isSpecificVersion);

                return serviceReturn.ReturnResult == ServiceReturnResult.Success ? MapSuccess(isSpecificVersion.ToString()) : MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_074), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_075), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Installs the backup agent on HostAddress with the given credentials. A successful call
        /// can still report failure through the out flag, and OperationCancelledReason then picks
        /// the error code. On a clean install the address is flagged as installing and the text
        /// True is returned. ProcessClusterNodesCredentials also calls this and ignores the result.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("PushSubAgent")]
        [ResponseType(typeof(bool))]
        public IHttpActionResult PushSubAgent([FromBody]HostBasicBrief hostBrief)
        {
            try
            {
                Tracer.Info("Push backup Agent: " + hostBrief.HostAddress, this);
                ServiceReturn serviceReturn = agentService.InstallBackupAgent(hostBrief.HostAddress, hostBrief.Domain, hostBrief.Username, hostBrief.Password, out bool failure, string.Empty, hostBrief.Id, out OperationCancelledReason operationCancelledReason);
                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    if (failure)
                    {
                        string errorCode = "";
                        switch (operationCancelledReason)
                        {
                            case OperationCancelledReason.UserExistsWithDifferentPermissions:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_076);
                                break;
                            case OperationCancelledReason.InstallationIsAConflict:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_077);
                                break;
                            case OperationCancelledReason.Unknown:
                                errorCode = nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_078);
                                break;
                        }
                        return MapFail(errorCode, serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                    }
                    else
                    {
                        // The installing flag is keyed by HostAddress, whereas the discovery flags
                        // use host Ids.
                        hostIssue.InstallingInProgress(new List<string> { hostBrief.HostAddress }, true);
                        return MapSuccess(true.ToString());
                    }

                }
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_079), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_080), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Installs the hypervisor agent on the host from the brief, flags its address as
        /// installing and returns True. The trace runs before the try, and the catch returns 081
        /// without tracing the exception.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("InstallHypervisorAgent")]
        public IHttpActionResult InstallHypervisorAgent([FromBody]HostBrief hostBrief)
        {
            Tracer.Info("Push Hypervisor Agent: " + hostBrief.HostAddress, this);

            try
            {
                ServiceReturn serviceReturn = agentService.InstallHypervisorAgent(HostMapper.MapHost(hostBrief));

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    hostIssue.InstallingInProgress(new List<string> { hostBrief.HostAddress }, true);
                    bool returnResult = true;
                    return MapSuccess(returnResult.ToString());
                }

                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_078), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch
            {
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_081), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);

            }
        }

        /// <summary>
        /// Queries the cluster the given host belongs to and returns its other members as HostBrief
        /// values carrying the brief's credentials; the queried host itself is removed. Members
        /// already stored are marked AlreadyExists and get the credentials as hypervisor
        /// credentials; for those with a stored cluster, IsEsxiStandalone is set when the override
        /// is absent, the stored host is Vmware and its cluster type is VmWare. A failed cluster
        /// query returns 081.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("DetectCluster")]
        public IHttpActionResult DetectCluster([FromBody]HostBrief hostBrief)
        {
            try
            {
                HostCluster hostCluster = new HostCluster();
                ServiceReturn serviceReturn = new ServiceReturn();
                ServiceReturn serviceReturnExist = new ServiceReturn();
                Dictionary<int, Host> hostsReturn = new Dictionary<int, Host>();
                List<HostBrief> hostBriefReturn = new List<HostBrief>();

                // checks for Connectivity to the cluster
                serviceReturn = agentService.GetCluster(HostMapper.MapHost(hostBrief), out hostCluster);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success & hostCluster != null)
                {
                    // This existence check runs before the queried host is removed, so its name is
                    // included in the lookup.
                    serviceReturnExist = agentService.ConfigHostExists(string.Empty, hostCluster.Hosts.Select(x => x.HostName).ToList(), out hostsReturn);
                }

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success & hostCluster != null)
                {
                    // Iterates a copy so removing from hostCluster.Hosts does not disturb the
                    // loop; names compare case-insensitively.
                    foreach (var host in hostCluster.Hosts.ToList())
                    {
                        if (host.HostName.Equals(hostBrief.HostName, StringComparison.OrdinalIgnoreCase))
                        {
                            hostCluster.Hosts.Remove(host);
                        }
                    }

                    // This is the shared-contracts NetworkCredential from the alias at the top,
                    // not the System.Net type; its first argument is null.
                    var updatedCredentials = new NetworkCredential(null, hostBrief.Username, hostBrief.Password, hostBrief.Domain);

                    if (hostCluster.ClusterType == ClusterType.Vcenter)
                    {
                        // Example: a Vcenter cluster at address vc01 is named VCENTER (VC01).
                        hostCluster.ClusterName = ("vCenter (" + hostCluster.ClusterAddress + ")").ToUpper();
                    }

                    hostBriefReturn = HostMapper.MapCluster(hostCluster, updatedCredentials);

                    //checks for local hosts
                    if (serviceReturnExist.ReturnResult == ServiceReturnResult.Success && hostsReturn.Count > 0)
                    {
                        foreach (var existingHost in hostsReturn)
                        {
                            var hostFound = hostBriefReturn.FirstOrDefault(x =>
                                x.HostName.Equals(existingHost.Value.HostName, StringComparison.OrdinalIgnoreCase));
                            if (hostFound != null)
                            {
                                hostFound.HypervisorDomain = updatedCredentials.Domain;
                                hostFound.HypervisorUsername = updatedCredentials.Username;
                                hostFound.HypervisorPassword = updatedCredentials.Password;
                                hostFound.AlreadyExists = true;

                                if (existingHost.Value.Cluster != null)
                                {
                                    bool esxiManagedAsStandalone = false;

                                    try
                                    {
                                        // The override file is checked again for each stored
                                        // member that has a cluster.
                                        if (overrideProvider.GetOverrides().AllowManagedExsiAsStandalone.FileExists())
                                        {
                                            esxiManagedAsStandalone = true;

                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Common.Tracing.Tracer.Info("Failed to check for 'AllowManagedExsiAsStandalone' override", ex);
                                    }



                                    hostFound.IsEsxiStandalone = !esxiManagedAsStandalone && (existingHost.Value.HostType == HostType.Vmware) &&
                                                                 (existingHost.Value.Cluster.ClusterType == ClusterType.VmWare);
                                }
                            }
                        }
                    }
                }

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_081), serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }
                return MapSuccess(JsonConvert.SerializeObject(hostBriefReturn));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_082), ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Returns the number of virtual machines on the host as invariant-culture text; a failure
        /// is a warning that still carries the count.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("GetVirtualMachineCount/{hostId}")]
        public IHttpActionResult GetVirtualMachineCount(string hostId)
        {
            try
            {
                int vmCount = 0;
                ServiceReturn serviceReturn = agentService.GetVirtualMachineCount(string.Empty, hostId, out vmCount);
                return serviceReturn.ReturnResult == ServiceReturnResult.Success
                    ? MapSuccess(vmCount.ToString(CultureInfo.InvariantCulture))
                    : MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_083), serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, vmCount.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_084), ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Reads a named boolean global state and returns it as JSON true or false. A failed read
        /// is a warning that carries the value as returned.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("GetGlobalState/{name}")]
        public IHttpActionResult GetGlobalState(string name)
        {
            try
            {
                ServiceReturn serviceReturn;
                serviceReturn = agentService.ConfigGetGlobalState(name, out bool returnBool);
                return serviceReturn.ReturnResult == ServiceReturnResult.Success
                    ? MapSuccess(JsonConvert.SerializeObject(returnBool))
                    : MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_085), serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(returnBool));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_086), ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Writes a named boolean global state through a GET route and returns the service's bool
        /// as JSON.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("SetGlobalState/{name}/{state}")]
        public IHttpActionResult SetGlobalState(string name, bool state)
        {
            try
            {
                ServiceReturn serviceReturn = new ServiceReturn();
                bool returnBool = false;
                serviceReturn = agentService.ConfigSetGlobalState(string.Empty, name, state, out returnBool);
                return serviceReturn.ReturnResult == ServiceReturnResult.Success
                    ? MapSuccess(JsonConvert.SerializeObject(returnBool))
                    : MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_087), serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(returnBool));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_088), ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Writes a named global value as text, wrapped in a Global with Key and Value; it shares
        /// error codes 087 and 088 with SetGlobalState.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("SetGlobalValue/{name}/{state}")]
        public IHttpActionResult SetGlobalValue(string name, string state)
        {
            try
            {
                ServiceReturn serviceReturn = new ServiceReturn();
                bool returnBool = false;
                var g = new Global { Key = name, Value = state };
                serviceReturn = agentService.ConfigSetGlobalValue(string.Empty, g, out returnBool);
                return serviceReturn.ReturnResult == ServiceReturnResult.Success
                    ? MapSuccess(JsonConvert.SerializeObject(returnBool))
                    : MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_087), serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(returnBool));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_088), ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Reads the RequireClusterNodesCredentials global through GetGlobalState, so it returns
        /// the same JSON and error codes.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("RequireClusterNodesCredentials")]
        public IHttpActionResult RequireClusterNodesCredentials()
        {
            return GetGlobalState(Globals.RequireClusterNodesCredentials);
        }

        /// <summary>
        /// Applies one set of credentials to stored hosts whose address is not local. Each is
        /// probed with TestMachineConnectionStatusBase using the credentials as hypervisor
        /// credentials; when the probe reports connected and authenticated, the backup agent is
        /// pushed with the host brief's own Domain, Username and Password. A failure for one host
        /// is traced and the loop moves on. The response is True unless reading the body or an
        /// outer step throws.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("ProcessClusterNodesCredentials")]
        public IHttpActionResult ProcessClusterNodesCredentials([FromBody]JObject merged)
        {
            try
            {
                var domain = merged["domain"].ToString();
                var username = merged["username"].Value<string>();
                var password = merged["password"].Value<string>();

                // If the host read does not succeed, no host is processed and the response is
                // still True.
                if (agentService.ConfigGetHosts(out var returnVal, false, false).ReturnResult ==
                    ServiceReturnResult.Success)
                {
                    foreach (var host in returnVal)
                    {
                        if (!Base.Utilities.Networking.NetworkingUtilities.IsLocalIpAddress(host.HostAddress))
                        {
                            var hostBrief = HostMapper.Map(host, null);
                            hostBrief.HypervisorDomain = domain;
                            hostBrief.HypervisorUsername = username;
                            hostBrief.HypervisorPassword = password;
                            try
                            {
                                var results = TestMachineConnectionStatusBase(hostBrief);
                                // Both flags are true after a clean probe and also for the
                                // FailedAuthentication and Unused reasons in
                                // TestMachineConnectionStatusBase.
                                if (results.ConnectionSuccess && results.Authenticated)
                                {
                                    // The install result is ignored; PushSubAgent sets the
                                    // installing flag itself on success.
                                    PushSubAgent(new HostBasicBrief
                                    {
                                        Id = hostBrief.Id,
                                        Domain = hostBrief.Domain,
                                        HostAddress = hostBrief.HostAddress,
                                        Username = hostBrief.Username,
                                        Password = hostBrief.Password
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                Tracer.Info("Failed test Connection for " + host.ID, ex, this);
                            }
                        }
                    }
                }
                var returnBool = true;
                return MapSuccess(returnBool.ToString());
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_089), ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Stores a single host marked RestoreOnly and returns it as JSON; if a host already has
        /// this address, that stored host is returned instead through HostMapper.ToHostDei. For a
        /// managed Vmware brief with a Cluster, a Vcenter cluster record is prepared and clusters
        /// are looked up by host name as in CreateHost: one match attaches the host, several return
        /// 050, none creates the cluster. No trial key, licence handling or notification follows.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("SaveUnconfiguredHostToSession")]
        public IHttpActionResult SaveUnconfiguredHostToSession([FromBody]HostBrief hostBrief)
        {
            try
            {
                List<HostDei> hostsToInsert = new List<HostDei>();

                bool localHostbool = true;
                bool licenseBool = true;
                bool multipleHostsBool = false;
                bool hostExistsBool = false;
                ServiceReturn serviceReturn = null;
                ServiceReturn serviceReturnInsert = null;
                IEnumerable<HostDei> insertedHosts = new List<HostDei>();
                bool insertCluster = false;

                var hostClusterToInsert = new HostClusterDei
                {
                    ClusterName = hostBrief.Cluster?.ClusterName,
                    ClusterType = ClusterType.Unknown
                };

                if (hostBrief.Cluster != null && hostBrief.HostType == (int)HostType.Vmware && hostBrief.IsManaged)
                {
                    // it is a cluster

                    hostClusterToInsert.Id = hostBrief.Cluster.Id;
                    hostClusterToInsert.ClusterAddress = hostBrief.Cluster.ClusterAddress;
                    hostClusterToInsert.ClusterPorts = hostBrief.Cluster.ClusterPorts;
                    hostClusterToInsert.ClusterType = ClusterType.Vcenter;
                    hostClusterToInsert.CredentialsId = hostBrief.Cluster.CredentialsId;
                    hostClusterToInsert.Domain = hostBrief.Cluster.Domain;
                    hostClusterToInsert.Username = hostBrief.Cluster.Username;
                    hostClusterToInsert.Password = hostBrief.Cluster.Password;
                    hostClusterToInsert.SsoAddress = hostBrief.Cluster.SsoAddress;
                }


                // Examples: Hyperv gives true, unmanaged Vmware gives true, managed Vmware gives
                // false. Proxmox is standalone here, unlike in CreateHostCluster.
                bool isStandAlone = hostBrief.HostType != (int)HostType.Vmware || !hostBrief.IsManaged;

                // A Success result with null ReturnData means no stored host has this address.
                var hostReturn =
                    agentService.ConfigHostExistsByAddress(string.Empty, hostBrief.HostAddress, true);
                if (hostReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    if (hostReturn.ReturnData == null)
                    {
                        var hostDei = HostMapper.Map(hostBrief, null);
                        // Each host inserted by this action is RestoreOnly.
                        hostDei.RestoreOnly = true;
                        if (!isStandAlone)
                        {
                            serviceReturn = agentService.ConfigGetClusters(string.Empty, new List<string>(){hostBrief.HostName}, out var foundClusters);
                            if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                            {
                                localHostbool = false;
                                foundClusters = foundClusters.ToList();
                                if (foundClusters.Any())
                                {
                                    if (foundClusters.Count() > 1)
                                    {
                                        multipleHostsBool = true;
                                    }

                                    string id = foundClusters.First().ID;

                                    hostDei.ClusterId = id;
                                }

                                insertCluster = !foundClusters.Any();
                            }
                        }
                        else
                        {
                            localHostbool = false;
                        }

                        hostsToInsert.Add(hostDei);

                        if (!localHostbool && !multipleHostsBool)
                        {
                            serviceReturnInsert = agentService.ConfigCreateHosts(string.Empty, hostsToInsert,
                                isStandAlone, insertCluster, out insertedHosts, hostClusterToInsert);
                            if (serviceReturnInsert.ReturnResult == ServiceReturnResult.Success)
                            {
                                licenseBool = false;
                            }
                        }

                    }
                    else
                    {
                        hostExistsBool = true;
                        localHostbool = false;
                        multipleHostsBool = false;
                        licenseBool = false;
                    }
                }

                // An existing host takes precedence over every other outcome.
                if (hostExistsBool && hostReturn != null)
                {
                    return MapSuccess(
                            JsonConvert.SerializeObject(
                                HostMapper.ToHostDei(hostReturn.ReturnData)));
                }

                if (localHostbool)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_049), serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null);
                }

                if (multipleHostsBool)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_050), serviceReturn.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null);
                }

                if (licenseBool)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_051), serviceReturnInsert.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null);
                }

                // The first inserted host is returned whole, not just its Id.
                return MapSuccess(
                    JsonConvert.SerializeObject(
                        insertedHosts.First()));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_052), ServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null);
            }
        }

        /// <summary>
        /// Returns datastore names for hosts as a JSON list of key/value pairs, host Id to
        /// datastore name, with repeated pairs dropped by a linear scan. Example: H1 with ds1, ds1,
        /// ds2 gives (H1, ds1) and (H1, ds2).
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("GetHostsDatastores")]
        public IHttpActionResult GetHostsDatastores()
        {
            try
            {
                ServiceReturn serviceReturn = null;
                List<KeyValuePair<string, string>> hostDataStoreReturn = new List<KeyValuePair<string, string>>();
                Dictionary<HostBase, List<string>> dataStoreReturn = null;

                serviceReturn = agentService.GetHostsDatastores(out dataStoreReturn);

                if (serviceReturn != null && serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    foreach (var dataStore in dataStoreReturn)
                    {
                        foreach (var store in dataStore.Value)
                        {
                            if (!hostDataStoreReturn.Any(x => x.Key == dataStore.Key.ID && x.Value == store))
                            {
                                hostDataStoreReturn.Add(new KeyValuePair<string, string>(dataStore.Key.ID, store));
                            }
                        }
                    }
                }

                return serviceReturn.ReturnResult != ServiceReturnResult.Success
                    ? MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_339), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert,ErrorMessageSeverity.Error)
                    : MapSuccess(JsonConvert.SerializeObject(hostDataStoreReturn));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_340), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Returns the datastores of one host as pairs keyed by the brief's Id, dropping repeated
        /// names. The list is built before the result is checked but is returned only on success.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("GetHostDatastores")]
        public IHttpActionResult GetHostDatastores([FromBody] HostBrief hostBrief)
        {
            try
            {
                ServiceReturn serviceReturn = null;
                List<KeyValuePair<string, string>> hostDataStoreReturn = new List<KeyValuePair<string, string>>();
                List<string> dataStores = new List<string>();

                serviceReturn = agentService.GetHostDatastores(HostMapper.MapHost(hostBrief), out dataStores);

                foreach (var dataStore in dataStores)
                {
                    if (hostDataStoreReturn.All(x => x.Value != dataStore))
                    {
                        hostDataStoreReturn.Add(new KeyValuePair<string, string>(hostBrief.Id, dataStore));
                    }
                }

                return serviceReturn.ReturnResult != ServiceReturnResult.Success
                    ? MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_339), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error)
                    : MapSuccess(JsonConvert.SerializeObject(hostDataStoreReturn));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_340), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Loads the stored host for the brief's Id, runs environment discovery on it and returns
        /// the discovered hosts mapped to briefs. Mapping happens before the result check.
        /// </summary>
        [JsonWebToken]
        [HttpPost]
        [Route("DiscoverEnvironment")]
        public IHttpActionResult DiscoverEnvironment([FromBody] HostBrief hostBrief)
        {
            try
            {
                ServiceReturn serviceReturn = null;
                List<Host> dataStoreReturn = new List<Host>();
                HostBase host;
                using (var uow = config.GetConfigUow(true))
                {
                    host = uow.Hosts.GetBase(hostBrief.Id);
                }

                serviceReturn = agentService.DiscoverEnvironment(host, out dataStoreReturn);

                // The method group binds to the HostMapper.Map overload that takes one Host.
                var hosts = dataStoreReturn.Select(HostMapper.Map).ToList(); ;

                return serviceReturn.ReturnResult != ServiceReturnResult.Success
                    ? MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_342), serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error)
                    : MapSuccess(JsonConvert.SerializeObject(hosts));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_343), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Lists hosts with their virtual machine licence usage, reading hosts with
        /// includeRestoreHost false. Hosts, licences and the virtual machine summary are read up
        /// front, and each host is mapped against the same licence list and summary. Only a failed
        /// host read fails the request, with 519.
        /// </summary>
        [JsonWebToken]
        [HttpGet]
        [Route("GetHostsWithVirtualMachineLicenses")]
        public IHttpActionResult GetHostsWithVirtualMachineLicenses()
        {
            try
            {
                ServiceReturn<IEnumerable<HostBase>> serviceReturnhosts = null;
                List<HostsWithVirtualMachineLicensesBrief> hostReturn = new List<HostsWithVirtualMachineLicensesBrief>();

                IEnumerable<VirtualMachineSummary> summaryVirtualMachines = new List<VirtualMachineSummary>();

                serviceReturnhosts = agentService.ConfigGetHostsBase(false);

                List<LicenseDetails> licenseDetails = agentService.GetLicenses(false);

                summaryVirtualMachines = agentService.GetVirtualMachineSummary();

                if (serviceReturnhosts.ReturnResult == ServiceReturnResult.Success)
                {
                    hostReturn.AddRange(serviceReturnhosts.ReturnData.Select(host => HostMapper.MapHostsWithVirtualMachineLicensesBrief(host, summaryVirtualMachines, licenseDetails)));
                }
                if (serviceReturnhosts.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_519), serviceReturnhosts.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }
                return MapSuccess(JsonConvert.SerializeObject(hostReturn));
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Info(string.Empty, ex, this);
                return MapFail(nameof(UiExceptions.ALTERR_USERINTERFACESERVICE_520), ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
    }
}
